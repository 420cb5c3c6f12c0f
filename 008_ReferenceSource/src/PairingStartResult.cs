/*
 * Outcome of starting a pairing, kept as display strings.
 */
namespace ReferenceSource;

public class PairingStartResult
{
    public PairingStartResult()
    {
        macAddress = string.Empty;
        deviceType = string.Empty;
        pinCode = string.Empty;
    }

    public PairingStartResult(byte[] macAddress, string deviceType, int pincode)
    {
        // Bytes become hyphenated hex, so {0xA1, 0x0B} gives "A1-0B".
        this.macAddress = BitConverter.ToString(macAddress);
        this.deviceType = deviceType;
        // The PIN becomes eight uppercase hex digits, so 255 gives "000000FF".
        this.pinCode = string.Format("{0:X8}", pincode);
    }

    public string macAddress { get; init; }

    public string deviceType { get; init; }

    public string pinCode { get; init; }
}
