/*
 * Describes one HID interface as the enumeration sees it: HID identifiers and capabilities,
 * connection type, Bluetooth data and the instance ID of its composite or Bluetooth parent. The
 * setters are internal, so only this assembly fills it.
 */
namespace DeviceDetection
{
    public class DeviceInformation
    {
        public ushort VendorId { get; internal set; }
        public ushort ProductId { get; internal set; }
        public ushort Revision { get; internal set; }
        //HID Usage Tables > Vendor Defined Usage
        public ushort Usage { get; internal set; }
        //HID Usage Tables > 0xFF00 - 0xFFFF
        public ushort UsagePage { get; internal set; }
        public ConnectionType ConnectionType { get; internal set; }
        /// <summary>
        /// Stays zero unless ConnectionType is BluetoothLE.
        /// </summary>
        public ulong BluetoothAddress { get; internal set; }
        public string? BluetoothAepId { get; internal set; }
        public string InstanceId { get; internal set; } = string.Empty;
        public string InstancePath { get; internal set; } = string.Empty;
        public string? UsbCompositeOrBtHidInstancePath { get; internal set; }
        public byte MultiInterfaceNumber { get; internal set; }
    }
}
