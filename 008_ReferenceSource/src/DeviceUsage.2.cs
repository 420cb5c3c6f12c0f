/*
 * Maps a usage and usage page pair to a DeviceType; any pair not matched below falls back to
 * Other.
 */
namespace ReferenceSource;
public static class DeviceUsage
{
	public static DeviceType GetType(ushort usage, ushort usagepage)
	{
		switch (usage)
		{
			case 2:
				if (usagepage == 1)
				{
					return DeviceType.Mouse;
				}
				// 65280 is 0xFF00, the start of the HID vendor-defined usage page range.
				if (usagepage == 65280)
				{
					return DeviceType.HardwareFeature;
				}
				break;
			case 6:
				if (usagepage == 1)
				{
					return DeviceType.Keyboard;
				}
				break;
			case 1:
				if (usagepage == 12)
				{
					return DeviceType.Consumer;
				}
				break;
		}
		return DeviceType.Other;
	}
}
