/*
 * Holds the identity of one hardware device for IFilterDriverHwDeviceInfo consumers: serial,
 * vendor, product and revision ids, instance path and interface number, all get-only and fixed at
 * construction.
 */
namespace DeviceControl
{
    internal class FilterDriverHwDongleInfo : IFilterDriverHwDeviceInfo
    {
        public byte[] Serial { get; }
        public ushort VendorId { get; }
        public ushort ProductId { get; }
        public ushort Revision { get; }
        public string UsbCompositeOrBtHidInstancePath { get; }
        public byte MultiInterfaceNumber { get; }

        /// <summary>
        /// multiInterfaceNumber is 0 when omitted; the serial array is stored by reference, so
        /// later changes to the caller's array show through Serial.
        /// </summary>
        public FilterDriverHwDongleInfo(byte[] serial, ushort vendorId, ushort productId,
            ushort revision, string usbCompositeOrBtHidInstancePath, byte multiInterfaceNumber = 0)
        {
            Serial = serial;
            VendorId = vendorId;
            ProductId = productId;
            Revision = revision;
            UsbCompositeOrBtHidInstancePath = usbCompositeOrBtHidInstancePath;
            MultiInterfaceNumber = multiInterfaceNumber;
        }
    }
}
