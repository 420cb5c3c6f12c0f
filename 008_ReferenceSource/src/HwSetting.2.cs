/*
 * One hardware setting entry: a target path in tgt, a type and an action held as enum member
 * names, and an arbitrary value. The constructors differ only in how much of tgt and act they
 * fill; type always comes from TargetDeviceType.ToString().
 */
using System;

namespace ReferenceSource;
public class HwSetting
{
	public string[] tgt { get; set; } = Array.Empty<string>();
	public string type { get; set; }
	public string act { get; set; }
	public object val { get; set; }

	public HwSetting()
	{
		type = string.Empty;
		act = string.Empty;
		val = new();
	}
	/// <summary>
	/// act stays empty and tgt keeps the empty array from its initializer.
	/// </summary>
	public HwSetting(TargetDeviceType targetDeviceType, object value)
	{
		type = targetDeviceType.ToString();
		act = string.Empty;
		val = value;
	}
	public HwSetting(TargetDeviceType targetDeviceType, HwDeviceAction action, object value)
	{
		type = targetDeviceType.ToString();
		act = action.ToString();
		val = value;
	}
	/// <summary>
	/// tgt holds the profile id as decimal text, e.g. profile 3 gives ["3"].
	/// </summary>
	public HwSetting(ushort profileId, TargetDeviceType targetDeviceType, HwDeviceAction action, object value)
	{
		tgt = new string[] { profileId.ToString() };
		type = targetDeviceType.ToString();
		act = action.ToString();
		val = value;
	}
	/// <summary>
	/// tgt holds the profile id, then the button name, e.g. ["3", "WheelUp"].
	/// </summary>
	public HwSetting(ushort profileId, ButtonType targetButton, TargetDeviceType targetDeviceType, HwDeviceAction action, object value)
	{
		tgt = new string[] { profileId.ToString(), targetButton.ToString() };
		type = targetDeviceType.ToString();
		act = action.ToString();
		val = value;
	}
}
