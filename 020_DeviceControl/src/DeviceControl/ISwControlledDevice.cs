/*
 * A device whose button functions the software sets through the filter driver: it starts with the
 * settings of the current foreground application, takes new ones when the application or the user
 * settings change, and stops when it is paused or removed.
 */
namespace DeviceControl;

public interface ISwControlledDevice
{
    ControlledDeviceArgs CurrentControlDevice { get; }

    bool Start(ControlledDeviceArgs args);
    bool Update( ControlledDeviceArgs args );
    bool Stop();
}
