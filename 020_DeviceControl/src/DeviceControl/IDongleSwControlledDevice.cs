/*
 * A receiver whose paired children the software controls through one filter driver bridge. It
 * starts and stops the bridge as a whole and takes new settings per child.
 */
namespace DeviceControl;

public interface IDongleSwControlledDevice
{
    bool Start();
    bool Stop();

    /// <summary>
    /// Applies args to every child that matches childDeviceInfo.
    /// </summary>
    bool UpdateChildDevice(IFilterDriverDeviceInfo childDeviceInfo, ControlledDeviceArgs args);
}
