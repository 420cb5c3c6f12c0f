/*
 * What a Bridge-E receiver offers about its paired children, looked up by the child's serial
 * number: the driver API and cached information of a connected child, whether it is connected,
 * dropping its cached information so it is read again, and a scope that pauses the receiver's read
 * monitoring while a child is talked to.
 */
using DeviceControlPropertyCollector;
using PlusSeriesHardwareService;
using PlusSeriesHardwareService.Models.Generic;

namespace DeviceControl.HW.Plus.M_ER10;

internal interface IBridgeEChildDeviceAccess
{
    bool TryGetBridgeBaseHardwareService(DeviceClassType deviceClassType, byte[] serialNumber,
        out IDriverApi driverApi, out SytemexPlusDeviceInformation cachedDeviceInformation, out byte addrType, out byte[] macAddress);

    IDisposable CreateReadMonitoringPauseScope();

    bool IsChildDeviceConnected(byte[] serialNumber);

    void ReloadDeviceInfo(byte[] targetSerial);
}
