/*
 * Reads the dongle settings JSON file into a static array when constructed, then answers lookups
 * against that array. The cache is static, so every instance shares it, and each new instance
 * reloads and replaces it. The full-list call hands back the cached array itself. A lookup matches
 * VID and PID, then the revision, then the device type.
 */
using Sytemex.ErrorCollector;
using JsonIO;
using ReferenceSource;

namespace DongleSettingReader
{
    public class DongleSettingLoader : IDongleSettingLoader
    {

        /// <summary>
        /// Never null: failed reads and exceptions both fall back to an empty array.
        /// </summary>
        private static DongleSetting[] _dongleSettingCache = Array.Empty<DongleSetting>();
        private readonly IErrorLogger log;
        private readonly IJsonReader jsonReader;
        public DongleSettingLoader(IJsonReader reader, IErrorLogger logger)
        {
            log = logger;
            jsonReader = reader;

            ReloadCache();
        }

        public DongleSetting[] GetDongleSettingAll()
        {
            return _dongleSettingCache;
        }

        /// <summary>
        /// Entries are scanned in file order and the first one whose VID, PID and revision check
        /// pass decides the result. An entry listed earlier therefore hides any later entries with
        /// the same VID and PID.
        /// </summary>
        public (bool, DongleSetting) GetSelectedDongleSetting(int vid, int pid, int rev, DeviceType deviceType)
        {
            foreach (DongleSetting setting in _dongleSettingCache)
            {
                if ((vid == setting.vid) && (pid == setting.pid))
                {
                    //ルールが追加・変更された場合は、個別に修正する必要がある。
                    if (Revision.IsEqual(rev, setting.rev) || Revision.IsZero(setting.rev))
                    {
                        // A device type mismatch returns failure right away, without trying later
                        // entries or logging the warning.
                        if (!DeviceSettingReader.DeviceSettingLoader.DeviceTypeIsSame(deviceType, setting))
                        {
                            return (false, new DongleSetting());
                        }
                        return (true, setting);

                    }
                }
            }

            log.LogWarning($"[DongleSettingLoader] No matching dongle setting found for VID: {vid}, PID: {pid}, REV: {rev}, DeviceType: {deviceType}");
            return (false, new DongleSetting());
        }

        private static readonly string dongleSettingFilePath =
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\SYTEMEX\\MouseAssistant\\DongleSetting\\dongle_setting.json";

        private void ReloadCache()
        {
            try
            {
                var setteings = jsonReader.ReadJsonFile<DongleSetting[]>(dongleSettingFilePath);
                // A null result becomes an empty array, so lookups find nothing instead of
                // throwing.
                _dongleSettingCache = setteings ?? Array.Empty<DongleSetting>();

                if (setteings == null)
                {
                    log.LogError("[DongleSettingLoader] Failed to read dongle setting file: " + dongleSettingFilePath);
                }
            }
            catch (Exception ex)
            {
                log.LogError($"Exception occurred while reading dongle setting file: {dongleSettingFilePath} - {ex}");
                // Any earlier cache contents are discarded here, so all instances see an empty
                // list.
                _dongleSettingCache = Array.Empty<DongleSetting>();

            }
        }
    }
}
