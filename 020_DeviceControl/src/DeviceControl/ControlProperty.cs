/*
 * Enumerations naming what a caller can ask of a device: ControlProperty lists the commands passed
 * to Control, ReadProperty the values fetched with Read, and WriteProperty the settings sent with
 * Write, as IHwDeviceControl uses them; OperationType separates holding from toggling.
 */
namespace DeviceControl;

public enum OperationType
{
    hold,
    toggle      // ON/OFF入れ替え
}

public enum ControlProperty
{
    /// <summary>
    /// None comes first, so it has the value 0 and any default-initialized ControlProperty equals
    /// None.
    /// </summary>
    None,
    SaveState,
    RestoreState,
    UpdateInput,
    UpdateFunctionSettingMode,
    UpdateFunctionSettingCursorSwitch,
    StartFilterDriver,
    StopFilterDriver,
    OnStartedDriver,
    OnStoppedDriver,
    
    /// <summary>
    /// Values are implicit and positional, so inserting a member before the end renumbers every
    /// later member; anything that stores or compares the numbers would change.
    /// </summary>
    Hw_UpdateFW,
    Hw_FactoryReset,
    Hw_Reboot,
    Hw_StartDonglePairing,
    Hw_StopDonglePairing,
    Hw_RemovePortSetting,
    Hw_ChangeHwControlMode,
    Hw_UpdatePortDevice,
    Hw_SetMaModeCpi,
    Hw_SetMaModeCpiTempVal,
    ConnectedChildDevice,
    DisconnectedChildDevice,
    RequestKeepAlive,
    ReapplyFilterConfig,
    Hw_ConnectScannedDevice,
    Hw_StartChildDeviceMonitoring,
}

public enum ReadProperty
{
    /// <summary>
    /// None is value 0, the default for an unset ReadProperty.
    /// </summary>
    None,
    BatteryLevel,
    Hw_Information,
    Hw_TableSpace,
    Hw_PresetMacro,
    Hw_ReportRate,
    Hw_Connection,
    Hw_Profile,
    Hw_PortPairedState,
    Hw_PortDeviceInfoMap,
    Hw_IsPortConnect,
    Hw_IsPairing,
    Hw_ConnectId,
    Sw_ControlledChildDeviceList,
    PlusSeries_UserSetting,
    GR10_PortPairedState,
    ER10_PortPairedState,
    Hw_AvailableCommands,
}

public enum WriteProperty
{
    /// <summary>
    /// None is value 0, the default for an unset WriteProperty.
    /// </summary>
    None,
    Macro,
    Hw_EditReportRate,
    Hw_EditConnection,
    Hw_EditCpi,
    Hw_EditCpiTempAction,
    Hw_EditCpiTempVal,
    Hw_EditButtonFunc,
    Hw_EditMacroCmd,
    Hw_EditMacroAction,
    Hw_EditProfileName,
    Hw_RemoveProfile,
    PlusSeries_UserSetting
}
