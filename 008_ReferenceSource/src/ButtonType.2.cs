/*
 * Ten buttons, wheel and tilt directions numbered 0 to 13; None is 0xFF.
 */
namespace ReferenceSource;
public enum ButtonType
{
	Button1,
	Button2,
	Button3,
	Button4,
	Button5,
	Button6,
	Button7,
	Button8,
	Button9,
	Button10,
	WheelUp,
	WheelDown,
	TiltLeft,
	TiltRight,
	None = 0xFF
}
