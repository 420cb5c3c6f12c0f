/*
 * The service interfaces of the Plus series layer, as HardwareService, its adapters and DriverApi
 * implement them: opening and closing a link to a HID or BLE device, reading its device
 * information, fetching a per-link function service, and the three firmware update forms (HID,
 * BLE, a child behind a Bridge-E dongle). Callers pass the update arguments by the names
 * parameters and progressReport.
 */
using PlusSeriesHardwareService.Update;
using static PlusSeriesHardwareService.NativeApiFunction;

namespace PlusSeriesHardwareService;

public interface IPlusHardwareServiceBase
{
    bool Destroy(uint transmissionId);
}

public interface IHidPlusHardwareService : IPlusHardwareServiceBase
{
    bool Initialize(string deviceInstancePath, byte reportId, ProductCode productCode, out ShortBindInformation bindInfo);

    bool GetDeviceInformation(string deviceInstancePath, byte reportId, ProductCode productCode, out SytemexPlusDeviceInformation result);
}

public interface IBlePlusHardwareService : IPlusHardwareServiceBase
{
    bool Initialize(WinBleEahpDeviceInfo deviceInfo, ProductCode productCode, out ShortBindInformation bindInfo);

    bool GetDeviceInformation(WinBleEahpDeviceInfo deviceInfo, byte reportId, ProductCode productCode, out SytemexPlusDeviceInformation result);
}

/// <summary>
/// A service for a device whose transport is known only once its link is open.
/// TryGetPlusFunctionService hands out the per-link service of type T (IDriverApi, IBridgeEDriverApi).
/// </summary>
public interface IUnknownPlusHardwareService : IHidPlusHardwareService
{
    bool TryGetPlusFunctionService<T>(uint transmissionId, out T service);
}

public interface IHidFwUpdatable
{
    Task<bool> UpdateFw(HidUpdater.UpdateParameters parameters, Action<double> progressReport);
}

public interface IBleFwUpdatable
{
    Task<bool> UpdateFw(BleUpdater.BleUpdateParameters parameters, Action<double> progressReport);
}

public interface IBridgeEChildFwUpdatable
{
    Task<bool> UpdateFw(BridgeEUpdater.UpdateParameters parameters, Action<double> progressReport);
}
