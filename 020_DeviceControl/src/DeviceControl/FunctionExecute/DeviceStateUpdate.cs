/*
 * Delegate signature taking a setting function number and button position, returning bool.
 */
using ReferenceSource;

namespace DeviceControl.SW.FunctionExecute;

public delegate bool DeviceStateUpdate( SettingFunctionNumber number, ButtonType buttonPos );
