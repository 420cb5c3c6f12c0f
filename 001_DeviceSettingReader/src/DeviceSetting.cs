/*
 * Defines the object model that a JSON device-settings file deserializes into. Each DeviceSetting
 * entry holds identity (vid, pid, rev, name), display data under view, hardware capabilities under
 * hw_device and input-report layouts under agent. Nesting runs from DeviceSetting to
 * HardwareDevice to HardwareFunction, and from DeviceSetting to Agent to Device to the Mouse,
 * Keyboard, Consumer and Feature arrays. Constructors fill strings with empty strings, arrays with
 * empty arrays and nested objects with fresh instances. A newly constructed object, such as the
 * fallback the loader returns when nothing matches, can therefore be walked without null checks.
 */
using static DeviceSettingReader.DeviceSettingLoader;

namespace DeviceSettingReader
{
    /// <summary>
    /// Each of the three enums below starts with None = 0, so a default-initialized field or
    /// variable of these types reads as None.
    /// </summary>
    public enum HwControlType
    {
        None = 0,
        ist_pro = 1,
        g1000 = 2,
    };

    public enum OptionHwType
    {
        None = 0,
        rotary = 1,
        cpi_switch = 2,
    };

    public enum OptionFuncType
    {
        None = 0,
        connection_type = 1,
        cpi = 2,
        report_rate = 3,
        cpi_temp = 4,
    };

    /// <summary>
    /// Implements both interfaces, so code can depend on just the shared identity and agent part or
    /// just the device-specific part; the loader's device-type check takes it as ISharedSetting.
    /// </summary>
    public class DeviceSetting : ISharedSetting, IDeviceSettingSpecific
    {
        public int vid { get; set; }
        public int pid { get; set; }
        /// <summary>
        /// The loader matches rev through Revision.IsEqual, and an entry whose rev passes
        /// Revision.IsZero serves as a fallback for other revisions of the same vid and pid.
        /// </summary>
        public int rev { get; set; }
        public string name { get; set; }
        public string connect { get; set; }
        public string[] same_device { get; set; }
        public string default_file_name { get; set; }
        public int button { get; set; }
        public bool tilt { get; set; }
        public bool wheel { get; set; }
        public string type { get; set; }
        /// <summary>
        /// The loader rejects an entry whose invalid_os is exactly "Windows", using a
        /// case-sensitive string comparison.
        /// </summary>
        public string invalid_os { get; set; }
        public string[] invalid_button { get; set; }
        public View view { get; set; }
        public HardwareDevice hw_device { get; set; }
        /// <summary>
        /// Whether this entry matches a requested device type depends on which of agent.device's
        /// mouse, keyboard and consumer arrays are non-empty.
        /// </summary>
        public Agent agent { get; set; }

        /// <summary>
        /// GetSelectedDeviceSetting returns this default instance when a lookup fails; all its
        /// agent arrays are empty, so it would not pass the mouse, keyboard or consumer type check.
        /// </summary>
        public DeviceSetting()
        {
            name = string.Empty;
            connect = string.Empty;
            same_device = Array.Empty<string>();
            type = string.Empty;
            hw_device = new HardwareDevice();
            default_file_name = string.Empty;
            invalid_os = string.Empty;
            invalid_button = Array.Empty<string>();

            name = string.Empty;
            view = new View();
            agent = new Agent();
        }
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
            button_location = Array.Empty<ButtonLocation>();
            windows = new Windows();
        }
    }

    public class ButtonLocation
    {
        public string name { get; set; }
        public float[] location { get; set; }

        public ButtonLocation()
        {
            name = string.Empty;
            location = Array.Empty<float>();

        }
    }

    public class HardwareDevice
    {
        public string control_type { get; set; }
        public int fw_major { get; set; }
        public int profile_max_num { get; set; }
        public string[] option_hw { get; set; }
        public Hardware hw { get; set; }
        public string[] option_func { get; set; }
        public HardwareFunction func { get; set; }
        public int[] rotary_ediable { get; set; }

        public HardwareDevice()
        {
            control_type = string.Empty;
            option_hw = Array.Empty<string>();
            hw = new Hardware();
            option_func = Array.Empty<string>();
            func = new HardwareFunction();
            rotary_ediable = Array.Empty<int>();
        }
    }

    /// <summary>
    /// There is no constructor, so rotary and cpi_switch stay 0 until set; Cpi and Windows likewise
    /// default to 0 and false.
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

        public HardwareFunction()
        {
            connection_type = new ConnectionType();
            cpi = new Cpi();
            report_rate = new ReportRate();
        }
    }

    public class ConnectionType
    {
        public int setting_num { get; set; }
        public int[] editable_num { get; set; }

        public ConnectionType()
        {
            editable_num = Array.Empty<int>();
        }
    }

    public class Cpi
    {
        public int default_stage { get; set; }
        public int max { get; set; }
        public int min { get; set; }
    }

    /// <summary>
    /// Each connection kind has its own array, and the constructor starts each one empty, so
    /// reading Length gives 0 rather than failing on null when none is assigned.
    /// </summary>
    public class ReportRate
    {
        public int[] wired { get; set; }
        public int[] wireless { get; set; }
        public int[] bluetooth { get; set; }

        public ReportRate()
        {
            wired = Array.Empty<int>();
            wireless = Array.Empty<int>();
            bluetooth = Array.Empty<int>();
        }
    }

    public class Windows
    {
        public bool pointer { get; set; }
    }

    /*****************************
     * PC Agent
     *****************************/
    public class Agent
    {
        public Device device { get; set; }

        public Agent()
        {
            device = new Device();
        }
    }
    
    /// <summary>
    /// The loader checks only whether mouse, keyboard and consumer are empty; feature plays no part
    /// in the device-type check.
    /// </summary>
    public class Device
    {
        public Mouse[] mouse { get; set; }
        public Keyboard[] keyboard { get; set; }
        public Consumer[] consumer { get; set; }
        public Feature[] feature { get; set; }
        
        public Device()
        {
            mouse = Array.Empty<Mouse>();
            keyboard = Array.Empty<Keyboard>();
            consumer = Array.Empty<Consumer>();
            feature = Array.Empty<Feature>();
        }
    }

    public class Mouse
    {
        public byte id { get; set; }
        public int[] button { get; set; }
        public int[] wheel { get; set; }
        public int[] tilt { get; set; }
        public int[] x { get; set; }
        public int[] y { get; set; }
        
        public Mouse()
        {
            button = Array.Empty<int>();
            wheel = Array.Empty<int>();
            tilt = Array.Empty<int>();
            x = Array.Empty<int>();
            y = Array.Empty<int>();
        }
    }

    public class Keyboard
    {
        public byte id { get; set; }
        public int[] modifier_pos { get; set; }
        public int[] byte_array_pos { get; set; }
        public InputKey[] input_key { get; set; }

        public Keyboard()
        {
            modifier_pos = Array.Empty<int>();
            byte_array_pos = Array.Empty<int>();
            input_key = Array.Empty<InputKey>();
        }
    }

    /// <summary>
    /// Pairs a mouse button number with lists of modifier and key names; both lists start empty, so
    /// an entry with no modifiers needs no null handling.
    /// </summary>
    public class InputKey
    {
        public int mouse_button_num { get; set; }
        public string[] modifier { get; set; }
        public string[] key { get; set; }

        public InputKey()
        {
            modifier = Array.Empty<string>();
            key = Array.Empty<string>();
        }
    }

    public class Consumer
    {
        public byte id { get; set; }
        public int[] pos { get; set; }
        public InputButton[] input_button { get; set; }

        public Consumer()
        {
            pos = Array.Empty<int>();
            input_button = Array.Empty<InputButton>();
        }
    }
    
    public class InputButton
    {
        public int mouse_button_num { get; set; }
        public string[] button { get; set; }

        public InputButton()
        {
            button = Array.Empty<string>();
        }
    }

    public class Feature
    {
        public byte id { get; set; }
        public ushort usage_page { get; set; }
        public ushort usage { get; set; }
    }

}
