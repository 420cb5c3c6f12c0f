/*
 * Function codes are grouped by high byte: clicks and scrolls start at 0x101, tools at 0x201,
 * media at 0x301, and AppSwitcher sits at 0x412. Members count up, so RightClick is 0x102 and
 * ControlPanelOpen is 0x413. Ctrl_Pressed and Shift_Pressed continue the tools group at 0x20B.
 * The members after them continue their groups: MiddleClick 0x10B, BindingA 0x20D, Pause 0x307.
 */
namespace ReferenceSource;

public enum SettingFunctionNumber
{
    None = 0,

    LeftClick = 0x100 + 1,

    RightClick,

    QuickAutoScroll,

    DoubleClick,

    BrowserBack,

    BrowserForward,

    LeftScroll,

    RightScroll,

    UpScroll,

    DownScroll,

    Gesture = 0x200 + 1,

    Multi,

    Macro,

    Mode,

    Off,

    Text,

    Launch,

    CursorSwitch,

    CursorHold,

    HwDeviceCpiTemp,

    VolumeUp = 0x300 + 1,

    VolumeDown,

    VolumeMute,

    TrackRewind,

    TrackForward,

    PlayOrPause,

    AppSwitcher = 0x400 + 0x12,

    ControlPanelOpen,

    Ctrl_Pressed = 0x200 + 0x0B,

    Shift_Pressed,

    MiddleClick = 0x100 + 0x0B,

    ClickOneTimeFunction,

    Cursor_No_Change,

    BindingA = 0x200 + 0x0D,

    Nop,

    MacroReFunction,

    DpiCycle,

    AcPin,

    Pause = 0x300 + 0x07,

    PrintScreen,

    MacroSearch,

    MacroBrowser,

    MacroMultimediaPlayer,

    MacroOnscreenKeyboard,

    ShortcutAlphRightShift,

    ShortcutAlphEnter,

    ShortcutAlphEsc,

    ShortcutAlphDelete,
}
