/*
 * Holds one enumerated HID device as DeviceEnumeration builds it; the setters are internal, so
 * outside code only reads it.
 */
namespace DeviceDetection
{
    public class DeviceInformation
    {
        public string InstanceId { get; internal set; } = string.Empty;
        public string InstancePath { get; internal set; } = string.Empty;
        public ushort VendorId { get; internal set; }
        public ushort ProductId { get; internal set; }
        public ushort Revision { get; internal set; }
        public ushort Usage { get; internal set; }
        public ushort UsagePage { get; internal set; }
        public ConnectionType ConnectionType { get; internal set; }
        public ulong BluetoothAddress { get; internal set; }
        /// <summary>
        /// BluetoothAepId and UsbCompositeOrBtHidInstancePath start null rather than empty, so a
        /// blank DeviceInformation from a failed add or remove holds null here.
        /// </summary>
        public string BluetoothAepId { get; internal set; }
        public string UsbCompositeOrBtHidInstancePath { get; internal set; }
        public byte MultiInterfaceNumber { get; internal set; }
    }
}
