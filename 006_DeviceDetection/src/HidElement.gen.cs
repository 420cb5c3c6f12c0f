/*
 * Holds raw HID data for one interface. Its string properties start null, but Hid.GetHidElement
 * always sets both, to empty on failure.
 */
namespace DeviceDetection
{
    internal class HidElement
    {
        public string InstancePath { get; internal set; }
        public ushort VendorId { get; internal set; }
        public ushort ProductId { get; internal set; }
        public ushort Revision { get; internal set; }
        public ushort Usage { get; internal set; }
        public ushort UsagePage { get; internal set; }
        public string InstanceId { get; internal set;}
    }
}
