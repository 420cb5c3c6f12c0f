/*
 * Builds HwSetting entries from enum values: type and act are the member names of the target and
 * the action, and tgt holds the profile number, then the button name when a button is targeted
 * (profile 2 and Button3 give ["2", "Button3"]). Without a profile tgt stays empty, and without an
 * action act stays empty.
 */
namespace ReferenceSource;

public static class HwSettingFactory
{
    public static HwSetting CreateHwSetting(TargetDeviceType targetDeviceType, object value)
    {
        return new HwSetting(targetDeviceType.ToString(), string.Empty, value);
    }

    public static HwSetting CreateHwSetting(TargetDeviceType targetDeviceType, HwDeviceAction action, object value)
    {
        return new HwSetting(targetDeviceType.ToString(), action.ToString(), value);
    }

    public static HwSetting CreateHwSetting(ushort profileId, TargetDeviceType targetDeviceType, HwDeviceAction action, object value)
    {
        return new HwSetting([profileId.ToString()], targetDeviceType.ToString(), action.ToString(), value);
    }

    public static HwSetting CreateHwSetting(ushort profileId, ButtonType targetButton, TargetDeviceType targetDeviceType, HwDeviceAction action, object value)
    {
        return new HwSetting([profileId.ToString(), targetButton.ToString()], targetDeviceType.ToString(), action.ToString(), value);
    }
}
