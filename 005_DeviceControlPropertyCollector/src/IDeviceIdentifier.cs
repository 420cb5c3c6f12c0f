/*
 * Identifies one device as the controllers see it: vendor, product and UI revision numbers, its
 * derived control class and its hardware config. DeviceControlProperty implements it, and
 * DeviceControlPropertyCollection.CreateDeviceIdentifier returns one for a device known only by
 * its numbers, such as a device on a receiver port.
 */
namespace DeviceControlPropertyCollector
{
    public interface IDeviceIdentifier
    {
        ushort VendorId { get; }
        ushort ProductId { get; }
        ushort RevisionUi { get; }
        DeviceClassType DeviceClassType { get; }
        HardwareConfig HardwareConfig { get; }
    }
}
