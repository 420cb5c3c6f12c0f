namespace DeviceControl;

/// <summary>
/// Lets callers ask, per property, whether a connection check is needed before the operation.
/// </summary>
public interface IControlledTargetG1000Device : IControlledHwDevice
{
    bool IsConnectionConfirmation( ControlProperty property );
    bool IsConnectionConfirmation( ReadProperty property );
    bool IsConnectionConfirmation( WriteProperty property );
}
