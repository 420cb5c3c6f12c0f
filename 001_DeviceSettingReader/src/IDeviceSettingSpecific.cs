/*
 * Holds the device-specific members of a setting, apart from the identity and agent members in
 * ISharedSetting; DeviceSetting implements both, so together they cover all its properties except
 * view.
 */
namespace DeviceSettingReader
{
    public interface IDeviceSettingSpecific
    {
        public string connect { get; set; }
        public string[] same_device { get; set; }
        public string default_file_name { get; set; }
        public int button { get; set; }
        public bool tilt { get; set; }
        public bool wheel { get; set; }
        public string type { get; set; }
        public string invalid_os { get; set; }
        public string[] invalid_button { get; set; }
        public HardwareDevice hw_device { get; set; }
    }
}
