/*
 * Holds the identity of a Plus series device reached through a dongle, including its MAC address.
 * Every property except RevisionUi is fixed once a constructor has run.
 */
using System;
using DeviceControl.SW;

namespace DeviceControl.HW
{
    public class PlusSeriesDongleChildDeviceInfo : IFilterDriverHwDeviceInfo
    {
        public ushort VendorId { get; }
        public ushort ProductId { get; }
        public ushort Revision { get; }
        public ushort RevisionUi { get; internal set; }
        public byte[] Serial { get; }
        public string UsbCompositeOrBtHidInstancePath { get; }
        public byte[] MacAddress { get; }

        public PlusSeriesDongleChildDeviceInfo(ushort vendorId, ushort productId, ushort revision, byte[] serial, string usbCompositeOrBtHidInstancePath, byte[] macAddress)
        {
            VendorId = vendorId;
            ProductId = productId;
            Revision = revision;
            // RevisionUi starts at 0 and can later be changed only through its internal setter.
            RevisionUi = 0;
            Serial = serial;
            UsbCompositeOrBtHidInstancePath = usbCompositeOrBtHidInstancePath;
            MacAddress = macAddress;
            Revision = revision;
        }

        /// <summary>
        /// Copies every value, but Serial and MacAddress are arrays, so the copy shares the same
        /// array instances with other.
        /// </summary>
        public PlusSeriesDongleChildDeviceInfo(PlusSeriesDongleChildDeviceInfo other)
        {
            VendorId = other.VendorId;
            ProductId = other.ProductId;
            Revision = other.Revision;
            RevisionUi = other.RevisionUi;
            Serial = other.Serial;
            UsbCompositeOrBtHidInstancePath = other.UsbCompositeOrBtHidInstancePath;
            MacAddress = other.MacAddress;
        }

        /// <summary>
        /// Leaves the IDs and revisions at zero, and the arrays and path empty rather than null.
        /// </summary>
        public PlusSeriesDongleChildDeviceInfo()
        {
            Serial = Array.Empty<byte>();
            UsbCompositeOrBtHidInstancePath = string.Empty;
            MacAddress = Array.Empty<byte>();
        }
    }
}
