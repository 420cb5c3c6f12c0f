using ValreDex;

namespace DeviceControl;

/// <summary>
/// Exposes the hardware serial that connector calls use to pick a device.
/// </summary>
internal interface IFilterDriverHwDeviceInfo
{
    byte[] Serial { get; }
}
