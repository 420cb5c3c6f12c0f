/*
 * Holds the per-device record that the property collection builds from detected device
 * information. It carries the instance id and path, the vendor, product and revision numbers,
 * connection and Bluetooth details, and the parent composite or HID path with its interface
 * number. It also holds the derived class type and the hardware-config and function-setting
 * objects. The parameterless constructor starts the record as USB with an undefined device type
 * and gives the Bluetooth strings, the config and the selector non-null defaults. The copy
 * constructor copies each property value.
 */
using DeviceDetection;
using ReferenceSource;

namespace DeviceControlPropertyCollector
{
    public class DeviceControlProperty
    {
        public string DeviceInstanceId { get; internal init; }
        public string DeviceInstancePath { get; internal init; }
        /// <summary>
        /// These identity numbers are settable after construction because UpdateForPortDevice
        /// rewrites them, together with RevisionUi and the selector, when the parent port reports
        /// new values.
        /// </summary>
        public ushort VendorId { get; internal set; }
        public ushort ProductId { get; internal set; }
        public ushort Revision { get; internal set; }
        public ushort RevisionUi { get; internal set; }
        public DeviceType DeviceType { get; internal set; }
        public ConnectionType ConnectionType { get; internal set; }
        public ulong BluetoothAddress { get; internal set; }
        public string BluetoothAepId { get; internal set; }
        public string UsbCompositeOrBtHidInstancePath { get; internal set; }
        public byte MultiInterfaceNumber { get; internal set; }
        public DeviceClassType DeviceClassType { get; internal set; }
        public HardwareConfig HardwareConfig { get; internal set; }
        public FunctionSettingSelector FunctionSettingSelector { get; internal set; }


        /// <summary>
        /// This is a shallow copy. Value members are duplicated, but HardwareConfig and
        /// FunctionSettingSelector are class instances, so the copy and the source share the same
        /// objects, and later changes made through either one show in both.
        /// </summary>
        public DeviceControlProperty(DeviceControlProperty property)
        {
            DeviceInstanceId = property.DeviceInstanceId;
            DeviceInstancePath = property.DeviceInstancePath;
            VendorId = property.VendorId;
            ProductId = property.ProductId;
            Revision = property.Revision;
            RevisionUi = property.RevisionUi;
            DeviceType = property.DeviceType;
            ConnectionType = property.ConnectionType;
            BluetoothAddress = property.BluetoothAddress;
            BluetoothAepId = property.BluetoothAepId;
            UsbCompositeOrBtHidInstancePath = property.UsbCompositeOrBtHidInstancePath;
            MultiInterfaceNumber = property.MultiInterfaceNumber;
            DeviceClassType = property.DeviceClassType;
            HardwareConfig = property.HardwareConfig;
            FunctionSettingSelector = property.FunctionSettingSelector;
        }

        public DeviceControlProperty()
        {
            DeviceType = DeviceType.Undefined;
            ConnectionType = ConnectionType.USB;
            BluetoothAddress = 0x0;
            BluetoothAepId = string.Empty;
            UsbCompositeOrBtHidInstancePath = string.Empty;
            DeviceClassType = DeviceClassType.None;
            HardwareConfig = new HardwareConfig();
            FunctionSettingSelector = new FunctionSettingSelector();
        }
    }
}
