/*
 * Serial, MAC address and device type strings of a scanned device to pair, all empty by default.
 */
namespace ReferenceSource;

public class ScannedDevicePairingInfo
{
    public ScannedDevicePairingInfo()
    {
        serial = string.Empty;
        macAddress = string.Empty;
        deviceType = string.Empty;
    }

    public string serial { get; init; }

    public string macAddress { get; init; }

    public string deviceType { get; init; }
}
