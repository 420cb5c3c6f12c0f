/*
 * Mouse inputs numbered 0 to 13 from Button1 to TiltRight, with None at 255.
 */
namespace ReferenceSource;

public enum ButtonType
{
    Button1 = 0,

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

    None = 255
}
