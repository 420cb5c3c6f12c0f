/*
 * Kinds of device notifications: dongle port arrival, removal and connection change, pairing,
 * firmware update progress, toasts and scan results.
 */
namespace DeviceControl;

public enum DeviceStateNotificationType
{
    None,
    OnArrivalDonglePortDevice,
    OnRemovalDonglePortDevice,
    OnInitDonglePortDevice,
    OnPairingTimeout,
    DisplayToast,
    FwUpdateState,
    OnDonglePortDeviceConnectionChanged,
    PairingCompleted,
    PinCodeReceived,
    PinPressProgress,
    ScanDevicesDetected
}
