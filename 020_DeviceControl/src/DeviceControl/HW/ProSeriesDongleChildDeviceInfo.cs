/*
 * Holds the identity of a Pro series device reached through a dongle: USB IDs, revisions, serial,
 * instance path and interface number. It is filled by one of two constructors and later through
 * internal setters.
 */
using DeviceControl.SW;

namespace DeviceControl.HW
{
    public class ProSeriesDongleChildDeviceInfo : IFilterDriverHwDeviceInfo
    {
        public ushort VendorId { get; internal set; }
        public ushort ProductId { get; internal set; }
        public ushort Revision { get; internal set; }
        public ushort RevisionUi { get; internal set; }
        public byte[] Serial { get; internal set; }
        public string UsbCompositeOrBtHidInstancePath { get; internal set; }
        public byte MultiInterfaceNumber { get; internal set; }

        /// <summary>
        /// スキャンで見つかるデバイスにはMultiInterfaceNumberの値が含まれないためデフォルト付きを用いる
        /// </summary>
        public ProSeriesDongleChildDeviceInfo(byte multiInterfaceNumber)
        {
            // Serial and instance path start empty rather than null, while the IDs and revisions
            // stay zero until set internally.
            Serial = Array.Empty<byte>();
            UsbCompositeOrBtHidInstancePath = string.Empty;
            MultiInterfaceNumber = multiInterfaceNumber;
        }

        /// <summary>
        /// デバイス登録時にのみ用いることを想定
        /// </summary>
        /// <param name="multiInterfaceNumber">MultiInterfaceNumberが来ないデバイスは0を設定する必要がある</param>
        public ProSeriesDongleChildDeviceInfo(ushort vendorId, ushort productId, ushort revision, byte[] serial, string usbCompositeOrBtHidInstancePath, byte multiInterfaceNumber = 0) 
        {
            VendorId = vendorId;
            ProductId = productId;
            Revision = revision;
            // RevisionUi always starts at 0 here, and its internal setter is the only way to give
            // it another value.
            RevisionUi = 0;
            Serial = serial;
            UsbCompositeOrBtHidInstancePath = usbCompositeOrBtHidInstancePath;
            MultiInterfaceNumber = multiInterfaceNumber;
        }
    }
}
