/*
 * Request kinds with explicit numeric values; because every value is written out, inserting or
 * reordering members leaves the existing numbers unchanged.
 */
namespace UICommunication
{
    public enum ReceiveRequestType
    {
        /// <summary>
        /// Zero, the value of an uninitialized field of this type.
        /// </summary>
        none = 0,
        LoadUserSetting = 1,
        OpenWinTouchpadSetting = 2,
        OpenWinBluetoothSetting = 3,
        OpenVirtualKeyboard = 4,
        ReloadMappSetting = 5,
        SetGestureInputForwarding = 6,
        SetFgWindowWatchinStatus = 7,
        RequestBatteryLevel = 8,
        UiCreated = 9,
        RequestAppList = 10,
        RequestCurose =11,
        EditHwSetting = 12,
        ResetHwSetting = 13,
        UpdateDeviceFw = 14,
        RequestDongleStatus = 15,
        StartPairing = 16,
        StopPairing = 17,
        RemovePortSetting = 18,
        RequestHwSetting = 19,
        RequestScanResult = 20,
        PairingCompleted = 21,
        RemoveForgetPasingDevice = 22,
        RestartScanMode = 23,
        ConnectScannedDevice = 24,
        RemovePairing = 25,
    }

}
