/*
 * Declares the connector contract for querying and commanding devices, together with delegate
 * types for its state change event and a function execution callback. Most hardware operations
 * address a device by its serial byte array, while device selection and the port device map use a
 * device instance path. Commands report success as bool, and because the connector is IDisposable
 * its holder must dispose it.
 */
using System.Collections.ObjectModel;
using DeviceControl.HW;
using DeviceControlPropertyCollector;
using ReferenceSource;

namespace DeviceControl;

public delegate void DeviceStateChangeEventHandler( object? sender, DeviceStateChangedEventArgs e );

/// <summary>
/// Pairs the ControlProperty that ran with untyped data, which the handler must cast itself.
/// </summary>
public delegate void FuncExecuteEventState( ControlProperty property, Object data );

public interface IDeviceControlConnector : IDisposable
{
    event DeviceStateChangeEventHandler DeviceStateChanged;

    IReadOnlyList<Battery> GetBatteryStatusAll(  );
    void ReloadUserSetting( int vid, int pid, int rev );

    // デバイス選択
    DeviceControlProperty GetSelectDeviceProperty( string deviceInstancePath );
    HwDeviceInformation GetHwDeviceInfo( string deviceInstancePath );
    byte GetSelectionConnectId( byte[] serial );

    IReadOnlyList<HwSetting> GetHwUserSetting( byte[] serial );
    IReadOnlyList<HwSetting> GetHwUserSetting( byte[] serial, HwSetting[] settings );
    bool EditHwUserSetting( byte[] serial, HwSetting[] setting );
    (DeviceClassType, DongleStatus) GetDongleStatus( byte[] serial );
    ReadOnlyDictionary<byte, HwDeviceInformation> GetPortDeviceInfoMap( string deviceInstancePath );
    (DeviceClassType, ushort[]) GetAvailableCommands( byte[] serial );
    bool RunFactoryReset( byte[] serial, FactoryResetCategory[] categories );
    /// <summary>
    /// Overloaded: this form names a port number, and the next one omits it.
    /// </summary>
    bool StartPairing( byte[] serial, byte portNum );
    bool StartPairing( byte[] serial );
    bool StopPairing( byte[] serial );
    /// <summary>
    /// A port setting can be removed by port number or, in the next overload, by MAC address
    /// string.
    /// </summary>
    bool RemovePortSetting( byte[] serial, byte portNum );
    bool RemovePortSetting( byte[] serial, string macAddress );
    bool UpdateFirmware( byte[] serial, FwUpdateInfo fwUpdateInfo );
    bool RebootDevice( byte[] serial );
    bool ConnectScannedDevice( byte[] serial, string targetMacAddress, string deviceType );
}
