/*
 * Loads the dongle records from a fixed path under Program Files into a static array and serves
 * all lookups from that array without touching the file again. Read failures, whether a null
 * result or an exception, are logged and leave the cache empty, so callers see no records rather
 * than an error.
 */
using Sytemex.ErrorCollector;
using ReferenceSource;
using DeviceSettingReader;
using JsonIO;

namespace DongleSettingReader
{
    public interface IDongleSettingLoader
    {
        DongleSetting[] GetDongleSettingAll();
        (bool, DongleSetting) GetSelectedDongleSetting(int vid, int pid, int rev, DeviceType deviceType);
    }

    public class DongleSettingLoader : IDongleSettingLoader
    {
        /// <summary>
        /// Static, so constructing a second loader rereads the file and replaces the records that
        /// every existing instance returns.
        /// </summary>
        private static DongleSetting[] _dongleSettingCache = Array.Empty<DongleSetting>();
        private readonly IErrorLogger log;
        private readonly IJsonReader jsonReader;

        private static readonly string dongleSettingFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\SYTEMEX\\MouseAssistant\\DongleSetting\\dongle_setting.json";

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


        public (bool, DongleSetting) GetSelectedDongleSetting(int vid, int pid, int rev, DeviceType deviceType)
        {
            // Scans in file order and stops at the first record whose vid, pid and revision fit;
            // if that record's device type differs, it returns failure without checking later
            // records.
            foreach (var setting in _dongleSettingCache)
            {
                if (setting.vid == vid && setting.pid == pid)
                {

                    if (Revision.IsEqual(rev, setting.rev) || Revision.IsZero(setting.rev))
                    {

                        if (!DeviceSettingLoader.DeviceTypeIsSame(deviceType, setting))
                        {
                            return (false, new DongleSetting());
                        }
                        return (true, setting);
                    }
                }
            }
            log.LogWarning($"[DongleSettingLoader] No matching dongle setting found for VID: {vid}, PID: {pid}, REV: {rev}, DeviceType: {deviceType}", nameof(GetSelectedDongleSetting), 113);
            return (false, new DongleSetting()); // 見つからない場合は空の設定を返す
        }

        private void ReloadCache()
        {
            try
            {
                var result = jsonReader.ReadJsonFile<DongleSetting[]>(dongleSettingFilePath);
                
                // Keeps the cache non-null even when the reader yields null, so
                // GetDongleSettingAll and the lookup can iterate it without checks.
                _dongleSettingCache = result ?? Array.Empty<DongleSetting>();
                if (result == null)
                {
                    log.LogError("[DongleSettingLoader] Failed to read dongle setting file: " + dongleSettingFilePath, nameof(ReloadCache), 130);
                }
            }
            catch (Exception ex)
            {
                log.LogError($"Exception occurred while reading dongle setting file: {dongleSettingFilePath} - {ex}", nameof(ReloadCache), 135);
                _dongleSettingCache = Array.Empty<DongleSetting>(); // エラー時には空の配列をセット
            }
        }
    }
}
