/*
 * How a HID interface reaches the host; Invalid when undetermined.
 */
namespace DeviceDetection
{
    public enum ConnectionType
    {
        Invalid = 0,
        USB,
        Bluetooth,
        BluetoothLE
    }
}
