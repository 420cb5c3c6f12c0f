/*
 * The identity every controlled device shows, whether the filter driver or the hardware controls
 * it.
 */
namespace DeviceControl;

public interface IReadOnlyControlledDeviceInfo
{
    ushort VendorId { get; }
    ushort ProductId { get; }
    ushort RevisionUi { get; }
    string UsbCompositeOrBtHidInstancePath { get; }
}
