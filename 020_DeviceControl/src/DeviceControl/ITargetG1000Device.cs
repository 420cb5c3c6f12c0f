/*
 * A Pro series device control that the G1000 feature device keeps per link (the dongle and its
 * paired devices).
 */
namespace DeviceControl;

/// <summary>
/// Lets callers ask, per property, whether a connection check is needed before the operation.
/// </summary>
public interface ITargetG1000Device : IHwDeviceControl
{
    bool IsConnectionConfirmation( ControlProperty property );
    bool IsConnectionConfirmation( ReadProperty property );
    bool IsConnectionConfirmation( WriteProperty property );
}
