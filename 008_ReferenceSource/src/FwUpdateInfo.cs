/*
 * Firmware file path and version; DeviceUpdateInfo adds the target HwDevice. All fields default to
 * empty or blank.
 */
namespace ReferenceSource;

public class DeviceUpdateInfo : FwUpdateInfo
{
    public DeviceUpdateInfo()
    {
        device = new HwDevice();
    }

    public HwDevice device { get; init; }
}

public class FwUpdateInfo
{
    public FwUpdateInfo()
    {
        path = string.Empty;
        version = string.Empty;
    }

    public string path { get; init; }

    public string version { get; init; }
}
