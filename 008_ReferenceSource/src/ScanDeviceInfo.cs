/*
 * Scanned device entry; the MAC bytes become hyphenated hex, so {0x01, 0xFF} reads "01-FF".
 */
namespace ReferenceSource;

public class ScanDeviceInfo
{
    public ScanDeviceInfo(byte[] macAddress, string name, string deviceType)
    {
        this.macAddress = BitConverter.ToString(macAddress);
        this.name = name;
        this.type = deviceType;
    }

    public string macAddress { get; init; }

    public string name { get; init; }

    public string type { get; init; }
}
