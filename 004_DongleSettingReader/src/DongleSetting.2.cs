/*
 * Holds one dongle entry read from the settings JSON: USB identifiers, name, dongle-specific
 * values, a control type, and nested View and Agent objects. Every string and object member starts
 * filled, so a default instance has no null members.
 */
using DeviceSettingReader;
using ReferenceSource;

namespace DongleSettingReader
{
    public class DongleSetting : ISharedSetting, IDongleSettingSpecific
    {
        public int vid { get; set; }
        public int pid { get; set; }
        public int rev { get; set; }
        public string name { get; set; }

        public int fw_major { get; set; }
        public int feature_interface_id { get; set; }
        public int port_num { get; set; }

        public string control_type { get; set; }
        public View view { get; set; }
        public Agent agent { get; set; }

        /// <summary>
        /// The loader returns this blank instance whenever a lookup fails, so callers can read its
        /// members without a null check.
        /// </summary>
        public DongleSetting()
        {
            name = string.Empty;
            control_type = string.Empty;
            view = new View();
            agent = new Agent();
        }
    }

    public class View
    {
        public string image_home { get; set; }
        public View() => image_home = string.Empty;
    }
}
