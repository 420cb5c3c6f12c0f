/*
 * Firmware update request that adds a target device to the inherited path and version.
 */
namespace ReferenceSource;
public class DeviceUpdateInfo : FwUpdateInfo
{
	/// <summary>
	/// デバイス情報
	/// </summary>
	public HwDevice device { get; init; }

	public DeviceUpdateInfo()
	{
		device = new();
	}
}
