/*
 * Describes the input reports an entry declares under agent.device, grouped into mouse, keyboard,
 * consumer and feature arrays. It also declares the ISharedSetting interface, which exposes
 * identity and agent. Constructors set every array to empty, so a default entry declares no
 * inputs. The loader only tests whether the mouse, keyboard, consumer and feature arrays are
 * non-empty; it does not read their contents.
 */
namespace DeviceSettingReader
{
    public class Agent
    {
        public Device device { get; set; }
        public Agent()
        {
            device = new Device();
        }
    }
    /// <summary>
    /// An empty mouse, keyboard, consumer or feature array makes DeviceTypeIsSame reject a request
    /// for that kind; a Hid request needs any of the four.
    /// </summary>
    public class Device
    {
        public Mouse[] mouse { get; set; }
        public Keyboard[] keyboard { get; set; }
        public Consumer[] consumer { get; set; }
        public Feature[] feature { get; set; }
        public Device()
        {
            mouse = [];
            keyboard = [];
            consumer = [];
            feature = [];
        }
    }
    public class Mouse
    {
        /// <summary>
        /// Report id fields are bytes, so their values run from 0 to 255.
        /// </summary>
        public byte id { get; set; }
        public int[] button { get; set; }
        public int[] wheel { get; set; }
        public int[] tilt { get; set; }
        public int[] x { get; set; }
        public int[] y { get; set; }
        public int[] identifier { get; set; }
        public int[] childButton { get; set; }
        public Mouse()
        {
            button = [];
            wheel = [];
            tilt = [];
            x = [];
            y = [];
            identifier = [];
            childButton = [];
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
            modifier_pos = [];
            byte_array_pos = [];
            input_key = [];
        }
    }
    public class InputKey
    {
        public int mouse_button_num { get; set; }
        public string[] modifier { get; set; }
        public string[] key { get; set; }
        public InputKey()
        {
            modifier = [];
            key = [];
        }
    }
    public class Consumer
    {
        public byte id { get; set; }
        public int[] pos { get; set; }
        public InputButton[] input_button { get; set; }
        public Consumer()
        {
            pos = [];
            input_button = [];
        }
    }
    public class InputButton
    {
        public int mouse_button_num { get; set; }
        public string[] button { get; set; }
        public InputButton()
        {
            button = [];
        }
    }
    public class Feature
    {
        public byte id { get; set; }
        /// <summary>
        /// usage_page and usage are 16-bit, 0 through 65535.
        /// </summary>
        public ushort usage_page { get; set; }
        public ushort usage { get; set; }
    }
    /// <summary>
    /// DeviceTypeIsSame takes this narrower interface because it needs only agent.
    /// </summary>
    public interface ISharedSetting
    {
        // 共通
        int vid { get; set; }
        int pid { get; set; }
        int rev { get; set; }
        string name { get; set; }
        // 共通固有
        Agent agent { get; set; }
    }
}
