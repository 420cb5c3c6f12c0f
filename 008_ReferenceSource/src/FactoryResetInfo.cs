/*
 * Payloads keyed by serial: DongleAddressInfo adds a MAC address string, and FactoryResetInfo adds
 * the categories to reset. Both default to empty strings and arrays.
 */
namespace ReferenceSource;

public class DongleAddressInfo
{
    public DongleAddressInfo()
    {
        serial = string.Empty;
        macAddress = string.Empty;
    }

    public string serial { get; init; }

    public string macAddress { get; init; }
}

public class FactoryResetInfo
{
    public FactoryResetInfo()
    {
        serial = string.Empty;
        categories = [];
    }

    public string serial { get; init; }

    public FactoryResetCategory[] categories { get; init; }
}
