/*
 * Identifies a dongle port by serial and port byte.
 */
namespace ReferenceSource;

public class DonglePortInfo
{
    public string serial { get; init; }

    public byte port { get; init; }
}
