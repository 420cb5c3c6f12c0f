/*
 * Describes one device's hardware: its name, whether it is a mouse or a dongle along with the
 * matching setting object, its buttons, and the layout of its input reports. Mouse, keyboard and
 * consumer reports are lists, and each entry is tied to a report ID and places its fields as bit
 * positions within that report; the feature report has only an ID. Every member starts as an empty
 * or default object, so readers of an unfilled config need no null checks.
 */
using DeviceSettingReader;
using DongleSettingReader;
using ReferenceSource;

namespace DeviceControlPropertyCollector
{
    public class HardwareConfig
    {
        public string DeviceName { get; internal set; } = string.Empty;
        public HardwareType HardwareType { get; internal set; } = HardwareType.None;
        /// <summary>
        /// When the collection derives the control class, it reads only the setting that matches
        /// HardwareType; the other one keeps its default.
        /// </summary>
        public IDeviceSettingSpecific DeviceSettingSpecific { get; internal set; } = new DeviceSetting();
        public IDongleSettingSpecific DongleSettingSpecific { get; internal set; } = new DongleSetting();
        public bool IsMargeReport { get; internal set; } = false;
        public IReadOnlyList<ButtonType> ButtonList { get; internal set; } = new List<ButtonType>();
        public IReadOnlyList<Mouse> Mouse { get; internal set; } = new List<Mouse>();
        public IReadOnlyList<Keyboard> Keyboard { get; internal set; } = new List<Keyboard>();
        public IReadOnlyList<Consumer> Consumer { get; internal set; } = new List<Consumer>();
        public Feature Feature { get; internal set; } = new Feature();
    }

    public class Mouse
    {
        public byte ReportID { get; internal set; }
        public BitPosition Button { get; internal set; } = new BitPosition();
        public BitPosition Wheel { get; internal set; } = new BitPosition();
        public BitPosition Tilt { get; internal set; } = new BitPosition();
        public BitPosition X { get; internal set; } = new BitPosition();
        public BitPosition Y { get; internal set; } = new BitPosition();
        public BitPosition Identifier { get; internal set; } = new BitPosition();
        public BitPosition ChildButton { get; internal set; } = new BitPosition();
    }

    /// <summary>
    /// Locates one field inside a report as a start bit and a length in bits; for example, start 8
    /// and size 16 is a field filling the second and third bytes.
    /// </summary>
    public class BitPosition
    {
        public int StartBitPosition { get; internal set; }
        public int RequiredBitSize { get; internal set; }
    }

    public class Keyboard
    {
        public byte ReportID { get; internal set; }
        public BitPosition ModifierBitPos { get; internal set; } = new BitPosition();
        public BitPosition BitArrayBitPos { get; internal set; } = new BitPosition();
        public IReadOnlyDictionary<ButtonType, InputKey> InputKey { get; internal set; } = new Dictionary<ButtonType, InputKey>();
    }

    public class InputKey
    {
        public string[] Modifier { get; set; } = [];
        public string[] Key { get; set; } = [];
    }

    public class Consumer
    {
        public byte ReportID { get; internal set; }
        public BitPosition BitPosition { get; internal set; } = new BitPosition();
        public IReadOnlyDictionary<ButtonType, string[]> Button { get; internal set; } = new Dictionary<ButtonType, string[]>();
    }

    public class Feature
    {
        public byte ReportID { get; set; }
    }
}
