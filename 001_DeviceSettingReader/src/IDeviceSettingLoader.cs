/*
 * Lookup contract that returns a found flag together with the matching or default device setting.
 */
using ReferenceSource;

namespace DeviceSettingReader
{
    public interface IDeviceSettingLoader
    {
        public (bool, DeviceSetting) GetSelectedDeviceSetting(int vid, int pid, int rev, ReferenceSource.DeviceType deviceType);
    }
}
