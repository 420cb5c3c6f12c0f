/*
 * A snapshot of a controlled device's identity, taken when a toggle is broadcast, so the receivers
 * compare against the values the sender had at that moment.
 */
namespace DeviceControl;

internal class FilterDriverDeviceInfo : IFilterDriverDeviceInfo
{
    public ushort VendorId { get; }
    public ushort ProductId { get; }
    public ushort RevisionUi { get; }
    public string UsbCompositeOrBtHidInstancePath { get; }

    public FilterDriverDeviceInfo(IReadOnlyControlledDeviceInfo device)
    {
        VendorId = device.VendorId;
        ProductId = device.ProductId;
        RevisionUi = device.RevisionUi;
        UsbCompositeOrBtHidInstancePath = device.UsbCompositeOrBtHidInstancePath;
    }
}
