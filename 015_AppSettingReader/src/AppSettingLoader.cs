/*
 * Loads the settings from a fixed JSON file through the injected reader. When the reader returns
 * null, it logs an error and returns default settings instead, so callers always get an object.
 */
using Sytemex.ErrorCollector;
using JsonIO;
using System;
using System.Diagnostics.CodeAnalysis;

namespace AppSettingReader {
    public class AppSettingLoader : IAppSettingLoader {
        private readonly IErrorLogger log;
        private readonly IJsonReader jsonReader;
        public AppSettingLoader(IJsonReader reader, IErrorLogger logger) {
            log = logger;
            jsonReader = reader;
        }

        public AppSetting GetAppSetting() {
            AppSetting? appSetting = jsonReader.ReadJsonFile<AppSetting>(appSettingFilePath);
            if(appSetting != null) {
                return appSetting;
            }
            else {
                log.LogError("Failed to load AppSetting.");
                // These defaults come from the property initializers in AppSetting.
                return new AppSetting();
            }
        }

        /// <summary>
        /// Built once, the first time the class is used, from the per-user local application data
        /// folder plus a backslash-separated relative path.
        /// </summary>
        private static readonly string appSettingFilePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Programs\\SYTEMEX\\MouseAssistant\\ma_setting.json";
    }
}
