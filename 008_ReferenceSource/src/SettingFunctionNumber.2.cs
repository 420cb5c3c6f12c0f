/*
 * Function codes as 16-bit values: the high byte picks a group (0x01 clicks and scrolls, 0x03
 * media controls) and the low byte numbers entries within it; None is 0.
 */
namespace ReferenceSource;
public enum SettingFunctionNumber
{
	None                 = 0x0000,
	LeftClick            = 0x0101,
	RightClick           = 0x0102,
	QuickAutoScroll      = 0x0103,
	DoubleClick          = 0x0104,
	BrowserBack          = 0x0105,
	BrowserForward       = 0x0106,
	LeftScroll           = 0x0107,
	RightScroll          = 0x0108,
	UpScroll             = 0x0109,
	DownScroll           = 0x010A,

	Gesture              = 0x0201,
	Multi                = 0x0202,
	Macro                = 0x0203,
	Mode                 = 0x0204,
	Off                  = 0x0205,
	Text                 = 0x0206,
	Launch               = 0x0207,
	CursorSwitch         = 0x0208,
	CursorHold           = 0x0209,
	HwDeviceCpiTemp      = 0x020A,

	VolumeUp             = 0x0301,
	VolumeDown           = 0x0302,
	VolumeMute           = 0x0303,
	TrackRewind          = 0x0304,
	TrackForward         = 0x0305,
	PlayOrPause          = 0x0306,

	/// <summary>
	/// Group 0x04 starts at low byte 0x12 rather than 0x01, so its values are not contiguous from
	/// the group start.
	/// </summary>
	AppSwitcher          = 0x0412,
	ControlPanelOpen     = 0x0413,
}
