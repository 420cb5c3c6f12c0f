/*
 * Maps a HID usage and usage page pair to a DeviceType, so usage 0x06 on page 0x01 gives Keyboard.
 */
namespace ReferenceSource;

public static class DeviceUsage
{
    public static DeviceType GetType(ushort usage, ushort usagepage)
    {
        // Both values must match one arm, so usage 0x02 on page 0x0C falls through to Other.
        return usage switch
        {
            0x02 when usagepage == 0x01 => DeviceType.Mouse,
            0x02 when usagepage == 0xFF00 => DeviceType.HardwareFeature,
            0x06 when usagepage == 0x01 => DeviceType.Keyboard,
            0x01 when usagepage == 0x0C => DeviceType.Consumer,
            0x01 when usagepage == 0xFF20 => DeviceType.HardwareFeature,
            0x00 when usagepage == 0xFFEF => DeviceType.HardwareFeature,
            _ => DeviceType.Other,
        };
    }
}
