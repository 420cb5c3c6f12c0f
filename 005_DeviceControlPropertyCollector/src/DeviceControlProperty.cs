/*
 * Holds the identity and control data of one detected HID device: instance ID and path, vendor,
 * product and revision numbers, connection details, derived device class and hardware config.
 * Setters are internal, and in this code DeviceControlPropertyCollection fills them.
 */
using DeviceDetection;
using ReferenceSource;

namespace DeviceControlPropertyCollector
{
    public class DeviceControlProperty : IDeviceIdentifier
    {
        public string DeviceInstanceId { get; internal init; }
        public string DeviceInstancePath { get; internal init; }
        public ushort VendorId { get; internal set; }
        public ushort ProductId { get; internal set; }
        public ushort Revision { get; internal set; }
        /// <summary>
        /// Zero when no device setting is selected or its rev is zero; part of the key the
        /// collection uses to drop duplicates.
        /// </summary>
        public ushort RevisionUi { get; internal set; }
        public DeviceType DeviceType { get; internal set; } = DeviceType.Other;
        public ConnectionType ConnectionType { get; internal set; } = ConnectionType.USB;
        public ulong BluetoothAddress { get; internal set; } = 0;
        public string BluetoothAepId { get; internal set; } = string.Empty;
        public string UsbCompositeOrBtHidInstancePath { get; internal set; } = string.Empty;
        public byte MultiInterfaceNumber { get; internal set; }
        public DeviceClassType DeviceClassType { get; internal set; } = DeviceClassType.None;
        public HardwareConfig HardwareConfig { get; internal set; } = new HardwareConfig();
    }
}
