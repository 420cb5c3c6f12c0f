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
        /// <summary>
        /// Through a wireless receiver; DeviceEnumeration never gives it (a receiver's child reads USB).
        /// </summary>
        Dongle,
    }
}
