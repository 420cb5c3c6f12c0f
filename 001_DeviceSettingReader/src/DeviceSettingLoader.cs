/*
 * Loads an array of device entries from a JSON file under Program Files into a static cache when
 * constructed, then answers lookups by scanning that cache. A lookup prefers an entry whose
 * revision matches and keeps the first zero-revision entry as a fallback. It returns an entry only
 * if IsValidDeviceSetting accepts it for the requested ReferenceSource.DeviceType. Failures come
 * back as false paired with a fresh empty DeviceSetting, never as null.
 */
using Sytemex.ErrorCollector;
using JsonIO;
using ReferenceSource;

#nullable enable
namespace DeviceSettingReader
{
    public class DeviceSettingLoader : IDeviceSettingLoader
    {

        public DeviceSettingLoader(IJsonReader reader, IErrorLogger logger)
        {
            log = logger;
            jsonReader = reader;
            // The cache is static, so every new loader rereads the file and replaces the entries
            // that all instances see; a lookup made before any loader is constructed scans an
            // empty array.
            ReloadCache();
        }

        /// <summary>
        /// 引数のvid,pidに一致するデバイス設定を取得する
        /// </summary>
        /// <param name="vid"></param>
        /// <param name="pid"></param>
        /// <returns>取得に成功したかどうかと取得したデバイス設定情報</returns>
        public (bool isLoadSucceed,DeviceSetting deviceSetting) GetSelectedDeviceSetting(int vid, int pid, int rev, ReferenceSource.DeviceType? deviceType = null)
        {
            DeviceSetting? revZeroSetting = null;
            foreach (DeviceSetting setting in _deviceSettingCache)
            {
                if (vid == setting.vid && pid == setting.pid)
                {
                    // An exact revision match ends the search at once, even when that entry fails
                    // validation; the zero-revision fallback is then not consulted.
                    if (Revision.IsEqual(rev, setting.rev))
                    {
                        if (!IsValidDeviceSetting(setting, deviceType))
                        {
                            return (false, new DeviceSetting());
                        }
                        return (true, setting);
                    }
                    else if (Revision.IsZero(setting.rev) && revZeroSetting == null) //revが0は後回し
                    {
                        // Only the first zero-revision entry for this vid and pid is kept.
                        // Example: with two rev 0 entries and no revision match, the first one is
                        // returned if it is valid.
                        revZeroSetting = setting;
                    }
                }
            }
            if (revZeroSetting != null)//見つからなかったとき / revが0も見つかった時
            {
                if (IsValidDeviceSetting(revZeroSetting, deviceType))
                {
                    return (true, revZeroSetting);
                }
            }
            return (false, new DeviceSetting()); //ここに来る時点で見つからなかった
        }

        private static DeviceSetting[] _deviceSettingCache = [];
        private static readonly string deviceSettingFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\SYTEMEX\MouseAssistant\DeviceSetting\device_setting.json";
        private readonly IErrorLogger log;
        private readonly IJsonReader jsonReader;

        /// <summary>
        /// Soft always counts as present; Hid matches an entry whose agent lists any device, and
        /// HardwareFeature one with a non-empty feature list; any other value is rejected.
        /// </summary>
        public static bool DeviceTypeIsSame(ReferenceSource.DeviceType type, ISharedSetting setting)
        {
            return type switch
            {
                ReferenceSource.DeviceType.Mouse => setting.agent.device.mouse.Length != 0,
                ReferenceSource.DeviceType.Keyboard => setting.agent.device.keyboard.Length != 0,
                ReferenceSource.DeviceType.Consumer => setting.agent.device.consumer.Length != 0,
                ReferenceSource.DeviceType.Soft => true,
                ReferenceSource.DeviceType.Hid => setting.agent.device.mouse.Length != 0 || setting.agent.device.keyboard.Length != 0
                                                  || setting.agent.device.consumer.Length != 0 || setting.agent.device.feature.Length != 0,
                ReferenceSource.DeviceType.HardwareFeature => setting.agent.device.feature.Length != 0,
                _ => false,
            };
        }

        private void ReloadCache()
        {
            try
            {
                var deviceSettings = jsonReader.ReadJsonFile<DeviceSetting[]>(deviceSettingFilePath);
                if (deviceSettings != null)
                {
                    _deviceSettingCache = deviceSettings;
                }
                else
                {
                    log.LogError("[DeviceSettingLoader] The result of reading the JSON file is null: " + deviceSettingFilePath,
                                 nameof(ReloadCache));
                    _deviceSettingCache = ([]);
                }
            }
            catch (Exception e)
            {
                // On an exception the cache keeps whatever it held before, so a failed reload
                // after a good one leaves the earlier entries in use.
                log.LogError("" + e, nameof(ReloadCache));
            }
        }

        private static bool IsValidDeviceSetting(DeviceSetting deviceSetting, ReferenceSource.DeviceType? deviceType)
        {
            // A null deviceType makes every entry invalid, so a lookup that omits the argument
            // always returns false.
            return deviceSetting.invalid_os != "Windows" && deviceType.HasValue && DeviceTypeIsSame(deviceType.Value, deviceSetting);
        }
    }

    public interface IDeviceSettingLoader
    {
        public (bool isLoadSucceed, DeviceSetting deviceSetting) GetSelectedDeviceSetting(int vid, int pid, int rev, ReferenceSource.DeviceType? deviceType = null);
    }
}
