/*
 * Lifecycle states for software and hardware device controls, plus the hardware function action
 * kinds.
 */
namespace DeviceControl;

public enum State
{
    /// <summary>
    /// Invalid is value 0, so an unset State starts as Invalid.
    /// </summary>
    Invalid,
    Initialized,
    Started,
    Stopped,
    Initializing
}

public enum HwState
{
    Invalid,
    Initialized,
    HwIoInitialized
}

public enum HwFuncActionType
{
    None,
    OneShot,
    OneShot_Async,
    PressHold,
}
