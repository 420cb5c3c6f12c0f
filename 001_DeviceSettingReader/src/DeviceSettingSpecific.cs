/*
 * Declares the per-device entry that the loader deserializes, plus the nested view and hardware
 * sections it carries. Each class is a property bag whose constructor sets strings to empty and
 * sets arrays and nested objects to new instances. A freshly built entry therefore has no null
 * members and can be returned as a placeholder. Numeric and bool members stay at 0 and false.
 * DeviceSetting implements both interfaces, so code can take just the shared identity and agent
 * part or just the device-specific part.
 */
using ReferenceSource;

namespace DeviceSettingReader
{
    public class DeviceSetting : ISharedSetting, IDeviceSettingSpecific
    {
        // 共通
        public int vid { get; set; }
        public int pid { get; set; }
        /// <summary>
        /// The loader compares this against the requested revision; a value that Revision.IsZero
        /// accepts marks a fallback entry, used when no revision matches.
        /// </summary>
        public int rev { get; set; }
        public string name { get; set; }
        public string connect { get; set; }
        public string[] same_device { get; set; }
        // soft固有
        public string default_file_name { get; set; }
        public int button { get; set; }
        public bool tilt { get; set; }
        public bool wheel { get; set; }
        public string type { get; set; }
        /// <summary>
        /// The loader rejects the entry when this equals "Windows" exactly; the comparison is
        /// ordinal and case-sensitive, so any other text, including the default empty string,
        /// leaves the entry usable.
        /// </summary>
        public string invalid_os { get; set; }
        public string[] invalid_button { get; set; }
        // 以下共通
        public View view { get; set; }
        // hard固有 
        public HardwareDevice hw_device { get; set; }

        /// <summary>
        /// This parameterless instance is also what GetSelectedDeviceSetting returns on failure, so
        /// a caller that gets false still receives empty strings and arrays rather than nulls.
        /// </summary>
        public DeviceSetting()
        {
            name = string.Empty;
            connect = string.Empty;
            same_device = [];
            type = string.Empty;
            hw_device = new();
            default_file_name = string.Empty;
            invalid_os = string.Empty;
            invalid_button = [];
            name = string.Empty;
            view = new();
            agent = new();
        }

        /// <summary>
        /// Through DeviceTypeIsSame, its device arrays decide whether the entry supports the
        /// requested input kind.
        /// </summary>
        public Agent agent { get; set; }
    }

    public interface IDeviceSettingSpecific
    {
        // 共通
        string connect { get; set; }
        string[] same_device { get; set; }
        // soft固有
        string default_file_name { get; set; }
        int button { get; set; }
        bool tilt { get; set; }
        bool wheel { get; set; }
        string type { get; set; }
        string invalid_os { get; set; }
        string[] invalid_button { get; set; }
        // hard固有
        public HardwareDevice hw_device { get; set; }
    }

    public class View
    {
        public string image_setting { get; set; }
        public string image_home { get; set; }
        public string logo { get; set; }
        public ButtonLocation[] button_location { get; set; }
        public Windows windows { get; set; }
        public View()
        {
            image_setting = string.Empty;
            image_home = string.Empty;
            logo = string.Empty;
            button_location = [];
            windows = new();
        }
    }

    public class ButtonLocation
    {
        public string name { get; set; }
        public float[] location { get; set; }
        public ButtonLocation()
        {
            name = string.Empty;
            location = [];
        }
    }

    public class HardwareDevice
    {
        public string control_type { get; set; }
        public string min_supported_fw_ver { get; set; }
        public int profile_max_num { get; set; }
        public string[] option_hw { get; set; }
        public Hardware hw { get; set; }
        public string[] option_func { get; set; }
        public HardwareFunction func { get; set; }
        public int[] rotary_ediable { get; set; }
        public ProductCode product_code { get; set; }
        /// <summary>
        /// Every nested section is built here, so paths such as hw_device.func.report_rate.wired
        /// can be read on a default entry without null checks.
        /// </summary>
        public HardwareDevice()
        {
            control_type = string.Empty;
            min_supported_fw_ver = string.Empty;
            option_hw = [];
            hw = new();
            option_func = [];
            func = new();
            rotary_ediable = [];
            product_code = new();
        }
    }
    
    /// <summary>
    /// Hardware, Cpi, ProductCode and Windows hold only value-type members and need no constructor;
    /// a new instance has all zeros and false.
    /// </summary>
    public class Hardware
    {
        public int rotary { get; set; }
        public int cpi_switch { get; set; }
    }
    public class HardwareFunction
    {
        public ConnectionType connection_type { get; set; }
        public Cpi cpi { get; set; }
        public ReportRate report_rate { get; set; }
        public EahpSetting eahp { get; set; }
        public HardwareFunction()
        {
            connection_type = new();
            cpi = new();
            report_rate = new();
            eahp = new();
        }
    }
    public class ConnectionType
    {
        public int setting_num { get; set; }
        public int[] editable_num { get; set; }

        public ConnectionType()
        {
            editable_num = [];
        }
    }
    public class Cpi
    {
        public int default_stage { get; set; }
        public int max { get; set; }
        public int min { get; set; }
    }
    public class ReportRate
    {
        public int[] wired { get; set; }
        public int[] wireless { get; set; }
        public int[] bluetooth { get; set; }
        public ReportRate()
        {
            wired = [];
            wireless = [];
            bluetooth = [];
        }
    }

    public class EahpSetting
    {
        /// <summary>
        /// ushort elements limit each command to 0 through 65535.
        /// </summary>
        public ushort[] command_list { get; set; }
        public EahpSetting()
        {
            command_list = [];
        }
    }
    public class ProductCode
    {
        public ushort hid { get; set; }
        public ushort bt_update { get; set; }
        public ushort bridgeE_update { get; set; }
    }
    public class Windows
    {
        public bool pointer { get; set; }
    }
}
