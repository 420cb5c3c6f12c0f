/*
 * The two callback shapes of device control: the handler of device state changes that the
 * registry and the connector raise, and the callback a running function uses to hand a control
 * property with its payload back to its device.
 */
namespace DeviceControl;

/// <summary>
/// Signature of the handler raised when a device's state changes.
/// </summary>
public delegate void DeviceStateChangeEventHandler( object? sender, DeviceStateChangedEventArgs e );

/// <summary>
/// Callback that receives the ControlProperty that ran together with its payload.
/// </summary>
public delegate void FuncExecuteEventState( ControlProperty property, Object data );
