/*
 * Adds a serial byte array and a revision to the filter driver device info.
 */
namespace DeviceControl;

public interface IFilterDriverHwDeviceInfo : IFilterDriverDeviceInfo
{
    byte[] Serial { get; }
    ushort Revision { get; }
}
