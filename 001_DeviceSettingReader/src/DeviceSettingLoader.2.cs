/*
 * Loads the device-setting JSON array into a static cache and answers lookups by vid, pid,
 * revision and device type. The constructor reads the file through the injected IJsonReader, so
 * each new loader rereads it and replaces the cache that all instances share. A lookup prefers an
 * entry whose revision matches and otherwise falls back to the first revision-zero entry for the
 * same vid and pid. Either one is accepted only if its invalid_os is not "Windows" and its agent
 * arrays fit the requested type.
 */
using Sytemex.ErrorCollector;
using JsonIO;
using ReferenceSource;

namespace DeviceSettingReader
{
    /*****************************
     * DeviceSettingLoader
     *****************************/
    /// <summary>
    /// This class handle the device setting JSON file.<br />
    /// </summary>
    public class DeviceSettingLoader : IDeviceSettingLoader
    {
        private readonly IErrorLogger log;
        private readonly IJsonReader jsonReader;

        /// <summary>
        /// The field is static, so every loader instance reads the same array; it starts empty, so
        /// a lookup before any successful read finds nothing.
        /// </summary>
        private static DeviceSetting[] _deviceSettingCache = Array.Empty<DeviceSetting>();
        private static readonly string deviceSettingFilePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + @"\SYTEMEX\MouseAssistant\DeviceSetting\device_setting.json";

        public DeviceSettingLoader(IJsonReader reader, IErrorLogger logger)
        {
            log = logger;
            jsonReader = reader;

            ReloadCache();
        }

        /// <summary>
        /// Get the selected device setting by vid, pid, rev and deviceType.<br />
        /// </summary>
        /// <param name="vid">The device's vid.</param>
        /// <param name="pid">The device's pid.</param>
        /// <param name="rev">The device's rev.</param>
        /// <param name="deviceType">This device's type(mouse, keyboard or consumer).</param>
        /// <returns>if found - true and device setting, else - false and a default device setting</returns>
        public (bool, DeviceSetting) GetSelectedDeviceSetting(int vid, int pid, int rev, ReferenceSource.DeviceType deviceType)
        {
            // Holds the first entry with matching vid and pid whose rev passes Revision.IsZero;
            // later zero-rev entries are ignored even if this one fails validation.
            DeviceSetting rev_zero = null;
            foreach (var setting in _deviceSettingCache)
            {
                if (vid == setting.vid && pid == setting.pid)
                {
                    if (Revision.IsEqual(rev, setting.rev))
                    {
                        // The first revision match ends the search: if it fails validation, the
                        // result is false, and neither later entries nor the zero-rev fallback are
                        // tried.
                        if (!IsValidDeviceSetting(setting, deviceType))
                        {
                            return (false, new DeviceSetting());
                        }

                        return (true, setting);
                    }
                    else
                    {
                        if (Revision.IsZero(setting.rev) && rev_zero == null)
                        {
                            rev_zero = setting;
                        }
                    }
                }
            }
            // Example: with entries (vid 1, pid 2, rev 0) and (1, 2, rev 5) and a query for rev 3,
            // if IsEqual rejects both, the rev 0 entry is kept and returned when it is valid.
            if (rev_zero != null && IsValidDeviceSetting(rev_zero, deviceType))
            {
                return (true, rev_zero);
            }
            return (false, new DeviceSetting());
        }

        private void ReloadCache()
        {
            try
            {
                var cache = jsonReader.ReadJsonFile<DeviceSetting[]>(deviceSettingFilePath);
                if (cache != null)
                {
                    _deviceSettingCache = cache;
                }
                else
                {
                    // Ensure the empty array.
                    log.LogError($"[DeviceSettingLoader] The result of reading the JSON file is null: {deviceSettingFilePath}");
                    _deviceSettingCache = Array.Empty<DeviceSetting>();
                }
            }
            catch (Exception inner)
            {
                // A read failure is only logged, and the cache keeps its previous contents, which
                // stay empty if no read has succeeded.
                log.LogError($"{inner}");
            }
        }

        private static bool IsValidDeviceSetting(DeviceSetting deviceSetting, ReferenceSource.DeviceType deviceType)
        {
            return (deviceSetting.invalid_os != "Windows") && DeviceTypeIsSame(deviceType, deviceSetting);
        }

        /// <summary>
        /// Takes ISharedSetting so any type exposing agent can be checked; the fully qualified
        /// ReferenceSource.DeviceType is needed because DeviceType alone resolves to this
        /// namespace's own Soft/Hard enum.
        /// </summary>
        public static bool DeviceTypeIsSame(ReferenceSource.DeviceType type, ISharedSetting setting)
        {
            switch (type)
            {
                case ReferenceSource.DeviceType.Mouse:
                    return setting.agent.device.mouse.Length > 0;
                case ReferenceSource.DeviceType.Keyboard:
                    return setting.agent.device.keyboard.Length > 0;
                case ReferenceSource.DeviceType.Consumer:
                    return setting.agent.device.consumer.Length > 0;
                case ReferenceSource.DeviceType.Raw:
                    return true; // Raw type is just for checking a pre-install device.
                default:
                    return false;
            }
        }
    }
    /*****************************
     * END DeviceSettingLoader
     *****************************/

}
