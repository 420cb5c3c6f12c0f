/*
 * Contract for one hardware device: Initialize and Destroy for its lifecycle, untyped Control,
 * Read and Write keyed by property enums, and a state update event.
 */
using DeviceControl.HW;

namespace DeviceControl;

public interface IHwDeviceControl
{
    HwDeviceInformation DeviceInfo { get; }
    HwState State { get; }

    event EventHandler DeviceStateUpdate;

    bool Initialize();
    bool Destroy();

    bool Control( ControlProperty property, object? value = null );
    object? Read( ReadProperty property, object? args = null );
    bool Write( WriteProperty property, object? value = null );

}
