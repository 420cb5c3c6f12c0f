/*
 * Names how a HID device is attached; Invalid, the zero default, marks failed lookups.
 */
namespace DeviceDetection
{
    public enum ConnectionType
    {
        Invalid,
        USB,
        Bluetooth,
        BluetoothLE,
    }
}
