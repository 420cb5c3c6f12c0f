/*
 * Reads and removes installer_setting.json, which the installer leaves beside ma_setting.json with
 * the language chosen during setup ({"Language":"ja"}). The settings app gets that language on its
 * first start, and the file is deleted once it has been sent.
 */
using Sytemex.ErrorCollector;
using JsonIO;
using System;
using System.IO;

namespace InstallerSetting {
    public class InstallerSettingIo : IInstallerSettingIo {
        private readonly IErrorLogger log;
        private readonly IJsonReader jsonReader;
        public InstallerSettingIo(IJsonReader reader, IErrorLogger logger) {
            log = logger;
            jsonReader = reader;
        }

        public bool IsExist() {
            return File.Exists(installerSettingFilePath);
        }

        /// <summary>
        /// Always returns a usable setting: a missing or unreadable file is logged and gives the
        /// defaults.
        /// </summary>
        public InstallerSetting GetInstallerSetting() {
            InstallerSetting? installerSetting = jsonReader.ReadJsonFile<InstallerSetting>(installerSettingFilePath);
            if(installerSetting != null) {
                return installerSetting;
            }
            else {
                log.LogError("Failed to load InstallerSetting.");
                return new InstallerSetting();
            }
        }

        /// <summary>
        /// True when the file is gone afterwards, also when it was not there.
        /// </summary>
        public bool DeleteInstallerSetting() {
            try {
                File.Delete(installerSettingFilePath);
                return true;
            }
            catch(Exception e) when(e is IOException || e is UnauthorizedAccessException) {
                log.LogError($"Failed to delete InstallerSetting. {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Built as AppSettingLoader builds the path of ma_setting.json, in the same folder.
        /// </summary>
        private static readonly string installerSettingFilePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Programs\\SYTEMEX\\MouseAssistant\\installer_setting.json";
    }
}
