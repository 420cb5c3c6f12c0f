/*
 * Describes one device's hardware: its name, hardware type, device and dongle setting objects,
 * report layouts for mouse, keyboard and consumer input, and the feature report. The constructor
 * sets HardwareType to None and gives every other reference member an empty, non-null value. A
 * default config can therefore be read without null checks, and it yields stdmouse in
 * GetDeviceControlType because neither the Mouse nor the Dongle branch applies.
 */
using DeviceSettingReader;
using DongleSettingReader;
using ReferenceSource;

namespace DeviceControlPropertyCollector
{
    public class HardwareConfig
    {
        public string DeviceName { get; internal set; }
        public HardwareType HardwareType { get; internal set; }
        public IDeviceSettingSpecific DeviceSettingSpecific { get; internal set; }
        public IDongleSettingSpecific DongleSettingSpecific { get; internal set; }
        public bool IsMargeReport { get; internal set; }
        public IReadOnlyList<ButtonType> ButtonList { get; internal set; }
        public IReadOnlyList<Mouse> Mouse { get; internal set; }
        public IReadOnlyList<Keyboard> Keyboard { get; internal set; }
        public IReadOnlyList<Consumer> Consumer { get; internal set; }
        public Feature Feature { get; internal set; }


        public HardwareConfig()
        {
            DeviceName = string.Empty;
            HardwareType = HardwareType.None;
            DeviceSettingSpecific = new DeviceSetting();
            DongleSettingSpecific = new DongleSetting();
            ButtonList = new List<ButtonType>();
            Mouse = new List<Mouse>();
            Keyboard = new List<Keyboard>();
            Consumer = new List<Consumer>();
            Feature = new Feature();
        }
    }
}
