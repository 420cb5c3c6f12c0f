/*
 * Identity of a device behind the filter driver as the broadcasts compare it: a device or child of
 * the same model has the same vendor id, product id and UI revision, and the composite or Bluetooth
 * HID path tells apart the interfaces of one physical device.
 */
namespace DeviceControl;

public interface IFilterDriverDeviceInfo
{
    ushort VendorId { get; }
    ushort ProductId { get; }
    ushort RevisionUi { get; }
    string UsbCompositeOrBtHidInstancePath { get; }
}
