/*
 * Wraps one IST PRO Series device behind a hardware service and moves it through the Invalid,
 * Initialized and HwIoInitialized states. Initialize opens the link and reads device information.
 * The first Read or Write that needs the device database opens device IO, and Destroy tears down
 * whichever level was reached. Control, Read and Write each take a two-item tuple whose first item
 * is a target serial number, and they act only when it matches this device; most operations also
 * require the firmware major version to equal SupportedFwMajor. Switching MA mode starts a
 * one-second timer that keeps raising DeviceStateUpdate until the filter driver reports a matching
 * state through Control, and CPI temp settings are stored as macro byte commands that this class
 * both builds and parses.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Sytemex.ErrorCollector;
using ValreDex;
using ValreDex.ISTProSeries;
using ValreDex.StructDefinition;
using ValreDex.V1;
using ReferenceSource;
using static ReferenceSource.UcMessageDefinition;

namespace DeviceControl.ISTProSeries;

/// <summary>
///     Class that defines the IST PRO Series device.
/// </summary>
internal class ISTProDeviceControl : IControlledTargetG1000Device, IControlledHwDevice
{
    /// <summary>
    /// Hardware config ID that CreateCpiTempCommand writes as two bytes through BitConverter,
    /// naming CPI as the setting the temp commands change.
    /// </summary>
    private readonly byte HW_CONFIG_ID_CPI = 0x01;
    /// <summary>
    /// Macro ID placed after MACRO_COMMAND_ID_EXECUTE_MACRO in the hold form of the CPI temp
    /// command.
    /// </summary>
    private readonly byte MACRO_ID_BASIC_NONE = 0x01;

    /// <summary>
    /// Scale between report-rate setting values and protocol exponents: setting = 31.25 *
    /// 2^(protocol - 1), so protocol 6 reads as 1000, and 1000 writes back as 6.
    /// </summary>
    private const double CPI_COEFFICIENT = 31.25;
    /// <summary>
    /// Opcodes for the macro command bytes built by CreateCpiTempCommand; GetCpiTempOperationType
    /// recognises the two SET_TMP opcodes when they appear at index 0.
    /// </summary>
    private const byte MACRO_COMMAND_ID_EXECUTE_MACRO = 0x03;
    private const byte MACRO_COMMAND_ID_HW_CONFIG_SET_TMP_VALUE = 0x0A;
    private const byte MACRO_COMMAND_ID_HW_CONFIG_REVERT = 0x0B;
    private const byte MACRO_COMMAND_ID_HW_CONFIG_SET_TMP_VALUE_TOGGLE = 0x0C;
    private const byte MACRO_COMMAND_ID_END = 0x00;
    /// <summary>
    /// Byte lengths of the hold form (5 + 4 + 3 + 1 bytes) and the toggle form (7 bytes) built by
    /// CreateCpiTempCommand; GetCpiTempOperationType uses them to tell the two forms apart.
    /// </summary>
    private const int CpiTempHoldCommandLength = 13;
    private const int CpiTempToggleCommandLength = 7;
    private readonly IISTProHardwareService hardwareService;

    private readonly IErrorLogger logger;
    /// <summary>
    /// Taken when Control changes IsEnableMaMode or IsStartedFilterDriver, and when the timer
    /// callback raises its event, so the mode read for the event is not half-updated.
    /// </summary>
    private readonly object _isEnableMaModeLock = new();
    /// <summary>
    /// Serialises the check-and-set of IsTimerProcessing so that overlapping timer ticks skip
    /// instead of running together.
    /// </summary>
    private readonly object _timerProcessLockObj = new();

    /// <summary>
    /// Filled by Initialize; its serial number is what Control, Read and Write compare the caller's
    /// target against.
    /// </summary>
    public SytemexDeviceInformation DeviceInfo { get; private set; }

    public string DeviceInstancePath { get; }
    public byte LinkNo { get; }
    public byte ReportId { get; }
    public int SupportedFwMajor { get; }
    /// <summary>
    /// Handle returned by hardwareService.Initialize; most later service calls pass it, while
    /// GetDeviceInformation uses ReportId and LinkNo instead.
    /// </summary>
    public ulong TransmissionId { get; private set; }
    /// <summary>
    /// Invalid until Initialize succeeds, HwIoInitialized after the first Read (other than
    /// Hw_Information) or Write, and Invalid again only after Destroy succeeds.
    /// </summary>
    public HwState State { get; private set; }
    public string UsbCompositeOrBtHidInstancePath { get; }
    public byte DriverInterfaceNum { get; }

    public event EventHandler DeviceStateUpdate;

    /// <summary>
    /// Raises DeviceStateUpdate with DeviceStateBroadcastEventArgs; the MA and non-MA mode
    /// announcements go through here.
    /// </summary>
    protected void OnDeviceStateUpdate(ControlProperty controlProperty, object data)
    {
        DeviceStateUpdate?.Invoke(this, new DeviceStateBroadcastEventArgs(controlProperty, data));
    }

    /// <summary>
    /// Raises DeviceStateUpdate with DeviceStateChangedEventArgs; here it carries firmware update
    /// progress.
    /// </summary>
    private void OnDeviceStateUpdate(DeviceStateNotificationType notificationType, object data)
    {
        DeviceStateUpdate?.Invoke(this, new DeviceStateChangedEventArgs(notificationType, data));
    }

    /// <summary>
    /// Mode last applied successfully through Hw_ChangeHwControlMode; true means MA mode.
    /// </summary>
    private bool IsEnableMaMode { get; set; }
    /// <summary>
    /// Created idle; Hw_ChangeHwControlMode starts it with a one-second period, and Control stops
    /// it once IsStartedFilterDriver equals IsEnableMaMode.
    /// </summary>
    public Timer DriverStateUpdateTimer { get; }
    /// <summary>
    /// Filter driver state as last reported by the OnStartedDriver and OnStoppedDriver controls.
    /// </summary>
    private bool IsStartedFilterDriver { get; set; }
    /// <summary>
    /// Set while a tick is raising its event, so a tick that fires meanwhile returns at once.
    /// </summary>
    private bool IsTimerProcessing { get; set; }

    /// <summary>
    /// Timer callback that re-announces MA mode until the filter driver reports that its state
    /// matches. It does nothing when the driver already agrees, or while a previous tick is still
    /// running.
    /// </summary>
    private void UpdateFilterDriverState(object o)
    {
        lock (_timerProcessLockObj)
        {
            if (IsTimerProcessing || IsStartedFilterDriver == IsEnableMaMode) return;

            // Claimed inside the lock so only one tick goes on; the event itself is raised under
            // _isEnableMaModeLock, so it reads a consistent IsEnableMaMode.
            IsTimerProcessing = true;
        }

        try
        {
            lock (_isEnableMaModeLock)
            {
                OnDeviceStateUpdate(
                    IsEnableMaMode ? ControlProperty.MaMode : ControlProperty.NonMaMode,
                    new FilterDriverHwDongleInfo(
                        DeviceInfo.serialNumber,
                        DeviceInfo.vendorId,
                        DeviceInfo.productId,
                        DeviceInfo.revision,
                        UsbCompositeOrBtHidInstancePath,
                        DriverInterfaceNum)
                );
            }
        }
        finally
        {
            // Released in finally, so an exception from an event handler does not make every later
            // tick skip.
            IsTimerProcessing = false;
        }
    }

    /// <summary>
    /// Stores the link parameters without touching the hardware: the LinkNo enum is narrowed to a
    /// byte, and the timer is created with due time and period -1, so it stays idle until the mode
    /// changes.
    /// </summary>
    public ISTProDeviceControl(
        string deviceInstancePath,
        LinkNo linkNo,
        byte reportId,
        int supportedFwMajor,
        IISTProHardwareService hardwareService,
        string usbCompositeOrBtHidInstancePath,
        IErrorLogger logger,
        byte driverInterfaceNum = 0)
    {
        this.hardwareService = hardwareService;
        this.logger = logger;
        DeviceInstancePath = deviceInstancePath;
        LinkNo = (byte)linkNo;
        ReportId = reportId;
        SupportedFwMajor = supportedFwMajor;
        DriverInterfaceNum = driverInterfaceNum;
        DriverStateUpdateTimer = new Timer(UpdateFilterDriverState, null, -1, -1);
        UsbCompositeOrBtHidInstancePath = usbCompositeOrBtHidInstancePath;
    }

    /// <summary>
    /// Succeeds only once per instance: it opens the transmission, then reads device information,
    /// treating a zero vendor or product ID as failure and releasing the transmission in that case.
    /// Only firmware whose major version matches SupportedFwMajor is asked to allow external
    /// changes. Other firmware still reaches Initialized, so it can later take a firmware update
    /// through Control.
    /// </summary>
    public bool Initialize()
    {
        // If the Device has already been initialized, return an error.
        if (State != HwState.Invalid)
        {
            logger.LogWarning($"[ISTProDeviceControl] This instance has already initialized. Device:{DeviceInstancePath}");
            return false;
        }

        // Initialize it.
        if (!hardwareService.Initialize(DeviceInstancePath, ReportId, LinkNo, out var transmissionId))
        {
            logger.LogError($"[ISTProDeviceControl] Fail Initialize Func. Device:{DeviceInstancePath}");
            return false;
        }

        if (!hardwareService.GetDeviceInformation(DeviceInstancePath, ReportId, LinkNo, out var devInfo) ||
            devInfo.vendorId == 0 ||
            devInfo.productId == 0)
        {
            logger.LogError($"[ISTProDeviceControl] Fail Get DeviceInformation. Device:{DeviceInstancePath}");
            hardwareService.Destroy(transmissionId);
            return false;
        }

        DeviceInfo = devInfo;
        TransmissionId = transmissionId;

        // Only if the FW is of the supported main revision, allow external settings
        if (DeviceInfo.firmware.firmVersion.major == SupportedFwMajor &&
            !hardwareService.SetAllowExternalChanges(DeviceInstancePath, TransmissionId, true))
        {
            logger.LogError($"[ISTProDeviceControl] External Changes not allowed. Device:{DeviceInstancePath}");
            return false;
        }

        State = HwState.Initialized;

        return true;
    }

    /// <summary>
    /// Releases resources by how far setup went: Initialized needs only Destroy, while
    /// HwIoInitialized needs DestroyDeviceIo first, and &amp;&amp; skips Destroy if that fails.
    /// State returns to Invalid only on success, so a failed call can be repeated; an Invalid
    /// instance returns false.
    /// </summary>
    public bool Destroy()
    {
        var result = false;
        switch (State)
        {
            case HwState.Initialized:
                result = hardwareService.Destroy(TransmissionId);
                break;
            case HwState.HwIoInitialized:
                result = hardwareService.DestroyDeviceIo(TransmissionId) &&
                         hardwareService.Destroy(TransmissionId);
                break;
        }

        if (result) State = HwState.Invalid;

        return result;
    }

    /// <summary>
    ///     Control the device.
    /// </summary>
    /// <param name="property">Control Property</param>
    /// <param name="value">Data to be set</param>
    /// <returns>Success or failure of processing</returns>
    public bool Control(ControlProperty property, object? value = null)
    {
        // Driver start and stop notices are handled before the initialization and serial checks,
        // so they need no target tuple and are accepted even while the instance is Invalid.
        switch (property)
        {
            case ControlProperty.OnStartedDriver:
            {
                lock (_isEnableMaModeLock)
                {
                    IsStartedFilterDriver = true;
                    // Once the reported driver state agrees with the requested mode, the retry
                    // timer is stopped; a mismatch leaves it running.
                    if (IsEnableMaMode == IsStartedFilterDriver) DriverStateUpdateTimer.Change(-1, -1);
                }

                return true;
            }
            case ControlProperty.OnStoppedDriver:
            {
                lock (_isEnableMaModeLock)
                {
                    IsStartedFilterDriver = false;
                    if (IsEnableMaMode == IsStartedFilterDriver) DriverStateUpdateTimer.Change(-1, -1);
                }

                return true;
            }
        }

        // If it is uninitialized, return an error
        if (State == HwState.Invalid)
        {
            logger.LogError($"[ISTProDeviceControl] This instance is not initialized. Device:{DeviceInstancePath}, Property:{property}");
            return false;
        }

        // Obtain and verify the command target serial number
        if (!(
                value is ITuple
                {
                    Length: 2
                } valueTuple &&
                valueTuple[0] as byte[] is { } snTarget &&
                valueTuple[1] is { } data &&
                snTarget.SequenceEqual(DeviceInfo.serialNumber) // It is the same as your own serial number
            ))
            return false;

        // Firmware updates are prioritized
        if (property == ControlProperty.Hw_UpdateFW)
        {
            if (data is not FwUpdateInfo fwfile)
            {
                logger.LogError($"[G1000DeviceControl] Invalid FW update info. Device:{DeviceInstancePath}, Property:{property}");
                return false;
            }

            // The firmware update is handled before the firmware-version gate, so a device with an
            // unsupported major version can still be updated. Each progress percentage is
            // forwarded as a FwUpdateState event paired with DeviceInfo.
            return hardwareService.UpdateFw(DeviceInstancePath, TransmissionId, fwfile.path, percentage =>
            {
                OnDeviceStateUpdate(
                    DeviceStateNotificationType.FwUpdateState,
                    (DeviceInfo, percentage));
            });
        }

        // Cancel the processing if FW does not support it
        if (DeviceInfo.firmware.firmVersion.major != SupportedFwMajor)
        {
            logger.LogWarning($"[ISTProDeviceControl] Unsupported FW version. Device:{DeviceInstancePath}, Property:{property}");
            return false;
        }

        switch (property)
        {
            // Factory default recovery
            case ControlProperty.Hw_FactoryReset:
                if (data is not FactoryResetCategory[] categories)
                    return false;

                return hardwareService.FactoryReset(DeviceInstancePath, TransmissionId, categories);

            // reboot
            case ControlProperty.Hw_Reboot:
                return hardwareService.RunReboot(DeviceInstancePath, TransmissionId);

            // Ma mode settings
            case ControlProperty.Hw_ChangeHwControlMode:
            {
                // The mode is applied to the device first. Only on success is the timer started
                // and the flag changed, so a failed SetMouseMode leaves both untouched.
                if (data is not MouseMode mode || !hardwareService.SetMouseMode(DeviceInstancePath, TransmissionId, mode)) return false;

                // Starts the one-second retry that UpdateFilterDriverState performs until the
                // driver reports the new state.
                DriverStateUpdateTimer.Change(1000, 1000);

                // mode1 is computed under the lock, but the event is raised after leaving it,
                // carrying the device's serial, vendor, product, revision, HID path and interface
                // number.
                var mode1 = ControlProperty.None;
                lock (_isEnableMaModeLock)
                {
                    IsEnableMaMode = mode == MouseMode.Ma;
                    mode1 = IsEnableMaMode ? ControlProperty.MaMode : ControlProperty.NonMaMode;
                }

                OnDeviceStateUpdate(
                    mode1,
                    new FilterDriverHwDongleInfo(
                        DeviceInfo.serialNumber,
                        DeviceInfo.vendorId,
                        DeviceInfo.productId,
                        DeviceInfo.revision,
                        UsbCompositeOrBtHidInstancePath,
                        DriverInterfaceNum));

                return true;
            }
            // Ma mode CPI configuration
            case ControlProperty.Hw_SetMaModeCpi:
                // The CPI list and the single CPI value are passed straight to the volatile-config
                // calls; any other data type makes Control return false.
                return data is ushort[] cpiList &&
                       hardwareService.SetCpiSwitchVolatileConfig(DeviceInstancePath, TransmissionId, cpiList);
            // Ma mode current CPI configuration
            case ControlProperty.Hw_SetMaModeCpiTempVal:
                if (data is ushort cpi) return hardwareService.SetCurrentCpiVolatileConfig(DeviceInstancePath, TransmissionId, cpi);

                break;
        }

        // Any property without a case, or one whose data has the wrong type, ends here as false.
        return false;
    }

    /// <summary>
    ///     Referencing device status
    /// </summary>
    /// <param name="property">Reference property</param>
    /// <param name="value">Referenced value</param>
    /// <returns>Reference result (basically in the same order as the property argument, return null if an error occurs)</returns>
    public object? Read(ReadProperty property, object? value = null)
    {
        // Error if uninitialized
        if (State == HwState.Invalid)
        {
            logger.LogError($"[ISTProDeviceControl] This instance is not initialized. Device:{DeviceInstancePath}, Property:{property}");
            return new object();
        }

        // Only device information can be referenced
        if (property is ReadProperty.Hw_Information)
            return DeviceInfo;

        // If no database initialization has been performed, perform it only once
        if (State == HwState.Initialized)
        {
            // The first other Read moves the device to HwIoInitialized, and later Reads and Writes
            // skip this step. A failure leaves State at Initialized, so the next call tries again.
            if (!hardwareService.InitializeDeviceIo(DeviceInstancePath, TransmissionId))
            {
                logger.LogError($"[ISTProDeviceControl] Fail Database initialize. Device:{DeviceInstancePath}, Property:{property}");
                return new object();
            }

            State = HwState.HwIoInitialized;
        }

        if (!(
                value is ITuple
                {
                    // The second tuple item must be non-null, but none of the reads below uses it.
                    Length: 2
                } valueTuple &&
                valueTuple[0] as byte[] is { } snTarget &&
                valueTuple[1] is { } && // data
                snTarget.SequenceEqual(DeviceInfo.serialNumber) // It is the same as your own serial number
            ))
            return new object();

        // Cancel the processing if FW does not support it
        if (DeviceInfo.firmware.firmVersion.major != SupportedFwMajor)
        {
            logger.LogWarning($"[ISTProDeviceControl] Unsupported FW version. Device:{DeviceInstancePath}, Property:{property}");
            return false;
        }

        switch (property)
        {
            case ReadProperty.BatteryLevel:
                // The battery level is read again through GetDeviceInformation with ReportId and
                // LinkNo rather than taken from the cached DeviceInfo, so it reflects the current
                // charge.
                if (hardwareService.GetDeviceInformation(DeviceInstancePath, ReportId, LinkNo, out var devInfo))
                    return devInfo.powerState.batteryChargeLevel;

                break;

            // User table free space/warning information
            case ReadProperty.Hw_TableSpace:
                // Returns a pair of flags: used length above the warning length, and used length
                // above the critical length. A used length equal to a threshold counts as not
                // exceeded.
                if (hardwareService.GetUserTableSpace(DeviceInstancePath, TransmissionId, out var usageMetrics))
                    return (usageMetrics.usedLength > usageMetrics.warningLength,
                        usageMetrics.usedLength > usageMetrics.criticalLength);

                break;

            // Preset macro features
            case ReadProperty.Hw_PresetMacro:
                // Returns only the function numbers of the preset macros; the second out value is
                // discarded.
                if (hardwareService.GetMacro(TransmissionId, MacroCategory.Preset, out var hwMacro, out _))
                {
                    var macroFunctions = new List<MacroFunction>();
                    foreach (var function in hwMacro.function) macroFunctions.Add(function.functionNo);

                    return macroFunctions.ToArray();
                }

                break;

            // report rate
            case ReadProperty.Hw_ReportRate:
                // Uses only the first reported value: protocol value 4 gives 31.25 * 2^3 = 250. A
                // report with no values falls through to the fallback object.
                if (hardwareService.GetReportRate(TransmissionId, out var reportRate) &&
                    reportRate.valueCount >= 1)
                    return (ushort)(CPI_COEFFICIENT *
                                     Math.Pow(2, reportRate.values[0] - 1));

                break;

            // Connection settings
            case ReadProperty.Hw_Connection:
                if (hardwareService.GetConnectionSetting(TransmissionId, out var connections))
                    return connections.ToHwConnectionTypeArray();

                break;

            // Profile list
            case ReadProperty.Hw_Profile:
                // A failing profile query yields an empty dictionary here rather than the fallback
                // object.
                return GetProfileSettingDictionary();

            // Connection detail settings
            case ReadProperty.Hw_ConnectId:
                // Picks the connect ID out of the connection settings for the connection recorded
                // in the cached DeviceInfo.
                if (hardwareService.GetConnectionSetting(TransmissionId, out var connectIds))
                    return connectIds.GetConnectId(DeviceInfo.connection);

                break;
        }

        // Fallback for failed queries and unhandled properties: a plain object rather than null.
        return new object();
    }

    /// <summary>
    ///     Write device state
    /// </summary>
    /// <param name="property">Write property</param>
    /// <param name="value">Value of write content</param>
    /// <returns>Administration results</returns>
    public bool Write(WriteProperty property, object? value = null)
    {
        // Change to enable Write Mode
        switch (State)
        {
            case HwState.Invalid:
                logger.LogError($"[ISTProDeviceControl] This instance is not initialized. Device:{DeviceInstancePath}, Property:{property}");
                return false;
            // Write opens device IO before it looks at the target tuple, so even a rejected Write
            // can move State to HwIoInitialized.
            case HwState.Initialized:
                // Initialize database to get exclusive control
                if (!hardwareService.InitializeDeviceIo(DeviceInstancePath, TransmissionId))
                {
                    logger.LogError($"[ISTProDeviceControl] Fail Database initialize. Device:{DeviceInstancePath}, Property:{property}");
                    return false;
                }

                State = HwState.HwIoInitialized;
                break;
        }

        // Command target serial number check
        if (!(
                value is ITuple
                {
                    // The second item must be an HwSetting: its tgt strings carry the profile ID
                    // and button, and val carries the new value.
                    Length: 2
                } valueTuple &&
                valueTuple[0] as byte[] is { } snTarget &&
                valueTuple[1] as HwSetting is { } setting &&
                snTarget.SequenceEqual(DeviceInfo.serialNumber) // It is the same as your own serial number
            ))
            return false;

        // Cancel the processing if FW does not support it
        if (DeviceInfo.firmware.firmVersion.major != SupportedFwMajor)
        {
            logger.LogWarning($"[ISTProDeviceControl] Unsupported FW version. Device:{DeviceInstancePath}, Property:{property}");
            return false;
        }

        switch (property)
        {
            // report rate
            case WriteProperty.Hw_EditReportRate:
                // Converts the setting back to a protocol value: 1000 / 31.25 = 32, log2 gives 5,
                // plus 1 sends 6. The cast truncates, so 900 gives log2(28.8) + 1 ≈ 5.85, sent as
                // 5.
                if (setting.val is ushort val)
                    return hardwareService.EditReportRate(DeviceInstancePath, TransmissionId,
                        (ushort)(Math.Log2(val / CPI_COEFFICIENT) + 1)); // Convert from setting value to protocol value

                break;

            // Connection settings
            case WriteProperty.Hw_EditConnection:
                // Only switch positions whose type differs are edited, each with its 1-based
                // position. The result is the AND of those edits, and &= does not short-circuit,
                // so every differing position is tried even after a failure. Identical lists
                // return true with no edit, and a length mismatch returns false.
                if (setting.val is HwConnectionType[] conVals &&
                    hardwareService.GetConnectionSetting(TransmissionId, out var currentConList))
                {
                    var currentCon = currentConList.ToHwConnectionTypeArray();
                    if (currentCon.Length == conVals.Length)
                    {
                        var result = true;
                        for (var i = 0; i < currentCon.Length; i++)
                            if (currentCon[i] != conVals[i])
                                result &= hardwareService.EditConnectionSetting(DeviceInstancePath, TransmissionId,
                                    (byte)(i + 1), ToHardwareConnectorNameAlias(conVals[i], i + 1));

                        return result;
                    }
                }

                break;

            // CPI
            case WriteProperty.Hw_EditCpi:
                // Each per-profile edit first makes the profile active through
                // UpdateActiveProfile, whose outcome is not checked.
                if (setting.tgt.Length >= 1 &&
                    byte.TryParse(setting.tgt[0], out var cpiProfileId) &&
                    setting.val is ushort[] cpiVals)
                {
                    UpdateActiveProfile(cpiProfileId);
                    return hardwareService.EditCpi(DeviceInstancePath, TransmissionId, cpiProfileId, cpiVals);
                }

                break;

            // CPI temp operation
            case WriteProperty.Hw_EditCpiTempAction:
                // val is parsed from its string form, so either an OperationType name or its
                // numeric value is accepted.
                if (setting.tgt.Length >= 1 &&
                    byte.TryParse(setting.tgt[0], out var cpiTypeProfileId) &&
                    Enum.TryParse<OperationType>(setting.val.ToString(), out var operationType))
                {
                    UpdateActiveProfile(cpiTypeProfileId);

                    // Reads the profile's existing CPI temp command to keep its value; a profile
                    // without one makes the edit fail.
                    var cmd = GetProfileMacroCmd(cpiTypeProfileId, MacroFunction.ProfileCpiTemp);
                    if (cmd.Length == 0) return false;

                    var cpiTempVal = GetCpiTempVal(cmd);
                    var category = ToMacroCategory(cpiTypeProfileId);
                    // The command and the button behavior are updated together, and the behavior
                    // only if the command write succeeds.
                    return hardwareService.EditCustomMacroCmd(DeviceInstancePath, TransmissionId,
                               category, MacroFunction.ProfileCpiTemp, CreateCpiTempCommand(cpiTempVal, operationType)) &&
                           hardwareService.EditCustomMacroAction(DeviceInstancePath, TransmissionId,
                               category, MacroFunction.ProfileCpiTemp, operationType.ToCpiTempMacroBehavior());
                }

                break;

            // CPI temp value
            case WriteProperty.Hw_EditCpiTempVal:
                if (setting.tgt.Length >= 1 &&
                    byte.TryParse(setting.tgt[0], out var cpiValProfileId) &&
                    setting.val is ushort tempVal)
                {
                    UpdateActiveProfile(cpiValProfileId);

                    var cmd = GetProfileMacroCmd(cpiValProfileId, MacroFunction.ProfileCpiTemp);
                    if (cmd.Length == 0) return false;

                    // Keeps the current hold or toggle form and replaces only the value, the
                    // reverse of Hw_EditCpiTempAction, which keeps the value and replaces the
                    // form.
                    var tempOperationType = GetCpiTempOperationType(cmd);
                    return hardwareService.EditCustomMacroCmd(DeviceInstancePath, TransmissionId,
                        ToMacroCategory(cpiValProfileId), MacroFunction.ProfileCpiTemp,
                        CreateCpiTempCommand(tempVal, tempOperationType));
                }

                break;

            // Button feature
            case WriteProperty.Hw_EditButtonFunc:
                // tgt[1] is parsed as a HardwareButtonNameAlias name or number, and val must
                // already be a MacroFunction.
                if (setting.tgt.Length >= 2 &&
                    byte.TryParse(setting.tgt[0], out var funcProfileId) &&
                    Enum.TryParse(setting.tgt[1], out HardwareButtonNameAlias button) &&
                    setting.val is MacroFunction macro)
                {
                    UpdateActiveProfile(funcProfileId);
                    return hardwareService.EditButtonSetting(DeviceInstancePath, TransmissionId, funcProfileId, button,
                        macro);
                }

                break;

            // Macro designation
            case WriteProperty.Hw_EditMacroCmd:
                // The macro bytes are stored as given; the button type picks the custom macro slot
                // through GetCustomMacroDefinition.
                if (setting.tgt.Length >= 2 && byte.TryParse(setting.tgt[0], out var macroProfileId) &&
                    Enum.TryParse(setting.tgt[1], out ButtonType buttonType) &&
                    setting.val is byte[] cmds)
                {
                    UpdateActiveProfile(macroProfileId);
                    return hardwareService.EditCustomMacroCmd(DeviceInstancePath, TransmissionId,
                        ToMacroCategory(macroProfileId), buttonType.GetCustomMacroDefinition(), cmds);
                }

                break;

            // Macro button behavior specification
            case WriteProperty.Hw_EditMacroAction when setting.tgt.Length >= 2 && byte.TryParse(setting.tgt[0], out var actionProfileId) &&
                                                       Enum.TryParse(setting.tgt[1], out ButtonType actionButtonType) &&
                                                       Enum.TryParse(setting.val.ToString(), out HwFuncActionType actionType):
            {
                // Profile IDs outside 1 to 3, or an unmapped action type, leave the switch as
                // false before the profile is activated. Buttons other than 4 to 6 map to
                // MacroFunction.Custom rather than being rejected.
                var category = ToMacroCategory(actionProfileId);
                var function = ToMacroFunction(actionButtonType);
                var behavior = ToMacroBehavior(actionType);
                if (category == MacroCategory.None ||
                    behavior == MacroBehavior.None)
                    break;

                UpdateActiveProfile(actionProfileId);
                return hardwareService.EditCustomMacroAction(DeviceInstancePath, TransmissionId, category, function, behavior);
            }

            // Change the name of the profile
            case WriteProperty.Hw_EditProfileName:
                // Renaming does not activate the profile.
                if (setting.tgt.Length >= 1 &&
                    byte.TryParse(setting.tgt[0], out var namingProfileId) &&
                    setting.val is string { } name)
                    return hardwareService.EditProfileName(DeviceInstancePath, TransmissionId, namingProfileId, name);

                break;

            // Removes the ID from the active profile list by filtering, so an ID that was not
            // active writes back the same list. A val that is not a byte, or a failed
            // active-profile query, fails the when clause and Write returns false.
            case WriteProperty.Hw_RemoveProfile when setting.val is byte { } removeId &&
                                                     hardwareService.GetActiveProfile(TransmissionId, out var profiles):
                profiles = profiles.Where(value => value != removeId).ToArray();
                return hardwareService.EditActiveProfile(DeviceInstancePath, TransmissionId, profiles);
        }

        return false;
    }

    /// <summary>
    /// Returns true only for the five hardware operations listed, so OnStartedDriver,
    /// OnStoppedDriver and Hw_UpdateFW return false.
    /// </summary>
    public bool IsConnectionConfirmation(ControlProperty property)
    {
        return property switch
        {
            ControlProperty.Hw_FactoryReset or
                ControlProperty.Hw_Reboot or
                ControlProperty.Hw_ChangeHwControlMode or
                ControlProperty.Hw_SetMaModeCpi or
                ControlProperty.Hw_SetMaModeCpiTempVal => true,
            _ => false
        };
    }

    /// <summary>
    /// Every property Read handles after the device-information shortcut returns true;
    /// Hw_Information returns false.
    /// </summary>
    public bool IsConnectionConfirmation(ReadProperty property)
    {
        return property switch
        {
            ReadProperty.BatteryLevel or
                ReadProperty.Hw_TableSpace or
                ReadProperty.Hw_PresetMacro or
                ReadProperty.Hw_ReportRate or
                ReadProperty.Hw_Connection or
                ReadProperty.Hw_Profile or
                ReadProperty.Hw_ConnectId => true,
            _ => false
        };
    }

    /// <summary>
    /// Among the properties Write handles, button functions, macro commands, macro actions and
    /// profile names return false.
    /// </summary>
    public bool IsConnectionConfirmation(WriteProperty property)
    {
        return property switch
        {
            WriteProperty.Hw_EditReportRate or
                WriteProperty.Hw_EditConnection or
                WriteProperty.Hw_EditCpi or
                WriteProperty.Hw_EditCpiTempAction or
                WriteProperty.Hw_EditCpiTempVal or
                WriteProperty.Hw_RemoveProfile => true,
            _ => false
        };
    }

    /// <summary>
    ///     profile active state
    /// </summary>
    private void UpdateActiveProfile(byte profileId)
    {
        // Does nothing if the profile is already active or either query fails. Otherwise it
        // appends the ID and sorts, so active {1,3} plus 2 is written as {1,2,3}. The profile list
        // is fetched only as a precondition.
        if (!hardwareService.GetActiveProfile(TransmissionId, out var activeProfiles) ||
            !hardwareService.GetProfileList(TransmissionId, out var profiles) ||
            activeProfiles.Contains(profileId))
            return;

        var newProfileList = new List<byte>(activeProfiles) { profileId };
        newProfileList.Sort();
        hardwareService.EditActiveProfile(DeviceInstancePath, TransmissionId, newProfileList.ToArray());
    }

    /// <summary>
    /// Builds one HwProfileSetting per active profile, keyed by its ID, which serves as a 1-based
    /// index into the profile list: ID 2 reads profiles[1]. An ID of 0 or beyond the list, or any
    /// failed button, CPI or macro query, silently leaves that profile out.
    /// </summary>
    private ReadOnlyDictionary<ushort, HwProfileSetting> GetProfileSettingDictionary()
    {
        var hwDic = new Dictionary<ushort, HwProfileSetting>();
        if (!hardwareService.GetActiveProfile(TransmissionId, out var activeProfiles) ||
            !hardwareService.GetProfileList(TransmissionId, out var profiles))
            return hwDic.AsReadOnly();

        foreach (var activeProfile in activeProfiles)
            if (profiles.Length >= activeProfile && activeProfile >= 1 &&
                hardwareService.GetButtonSetting(TransmissionId, profiles[activeProfile - 1].buttonId, out var button) &&
                hardwareService.GetCpi(TransmissionId, profiles[activeProfile - 1].cpiGroupId, out var hwCpi) &&
                hardwareService.GetMacro(TransmissionId, ToMacroCategory(activeProfile), out var hwMacro,
                    out _))
            {
                var name = profiles[activeProfile - 1].name;

                // Copies CPI values only up to valueCount.
                var cpiVals = new ushort[hwCpi.valueCount];
                for (var i = 0; i < hwCpi.valueCount; i++)
                    cpiVals[i] = hwCpi.values[i].value;

                var hwFuncDic = new Dictionary<ButtonType, MacroFunction>();
                var macroCmdDic = new Dictionary<ButtonType, byte[]>();
                foreach (var hwButtonFunction in button.function)
                {
                    // Buttons that fail to map, long-press and platform-specific entries, and
                    // buttons whose macro cannot be read are left out of both dictionaries.
                    var key = hwButtonFunction.name.ToHwButtonNameAlHardwareButtonNameAlias();
                    if (key == ButtonType.Invalid ||
                        hwButtonFunction.category == HardwareButtonCategory.MouseLongPress ||
                        hwButtonFunction.category == HardwareButtonCategory.PlatformSpecific ||
                        !hardwareService.GetMacroFunction(TransmissionId, hwButtonFunction.macro.macroId,
                            out var macroFunction))
                        continue;

                    hwFuncDic[key] = macroFunction.functionNo;
                    macroCmdDic[key] = macroFunction.command;
                }

                // CPI temp settings extraction
                ushort cpiTempVal = 0;
                var operationType = OperationType.hold;
                foreach (var mFunction in hwMacro.function)
                {
                    if (mFunction.functionNo != MacroFunction.ProfileCpiTemp)
                        continue;

                    cpiTempVal = GetCpiTempVal(mFunction.command);
                    operationType = GetCpiTempOperationType(mFunction.command);
                }

                hwDic.Add((ushort)activeProfile,
                    new HwProfileSetting(
                        name,
                        cpiVals,
                        hwFuncDic,
                        macroCmdDic,
                        cpiTempVal,
                        operationType));
            }

        return hwDic.AsReadOnly();
    }

    /// <summary>
    /// Only profiles 1 to 3 have their own macro category; any other ID yields None, which
    /// Hw_EditMacroAction rejects.
    /// </summary>
    private MacroCategory ToMacroCategory(byte profileId)
    {
        return profileId switch
        {
            1 => MacroCategory.Profile1,
            2 => MacroCategory.Profile2,
            3 => MacroCategory.Profile3,
            _ => MacroCategory.None
        };
    }

    /// <summary>
    /// Buttons 4 to 6 map to the preset button functions; every other button type, including
    /// Invalid, becomes Custom.
    /// </summary>
    private MacroFunction ToMacroFunction(ButtonType buttonType)
    {
        return buttonType switch
        {
            ButtonType.Button4 => MacroFunction.PresetButton1,
            ButtonType.Button5 => MacroFunction.PresetButton2,
            ButtonType.Button6 => MacroFunction.PresetButton3,
            _ => MacroFunction.Custom
        };
    }

    /// <summary>
    /// Action types without a case give None, which Hw_EditMacroAction rejects.
    /// </summary>
    private MacroBehavior ToMacroBehavior(HwFuncActionType actionType)
    {
        return actionType switch
        {
            HwFuncActionType.OneShot => MacroBehavior.OneShot,
            HwFuncActionType.OneShot_Async => MacroBehavior.OneShotAsync,
            HwFuncActionType.PressHold => MacroBehavior.ContinuousOnPressing,
            _ => MacroBehavior.None
        };
    }

    /// <summary>
    /// Encodes CPI in hundreds, truncating: 850 becomes 8 and reads back as 800. The two-byte
    /// fields come from BitConverter in machine byte order. The hold form sets a temporary value,
    /// executes macro MACRO_ID_BASIC_NONE, then reverts, in 13 bytes; the toggle form puts the
    /// value at index 4 in 7 bytes. Other operation types produce an empty array.
    /// </summary>
    private byte[] CreateCpiTempCommand(uint cpiVal, OperationType operationType)
    {
        var valBytes = BitConverter.GetBytes((ushort)(cpiVal / 100));
        var hwconfigIdBytes = BitConverter.GetBytes((ushort)HW_CONFIG_ID_CPI);
        switch (operationType)
        {
            case OperationType.hold:
            {
                var macroIdBytes = BitConverter.GetBytes((ushort)MACRO_ID_BASIC_NONE);
                return new byte[]
                {
                    MACRO_COMMAND_ID_HW_CONFIG_SET_TMP_VALUE, hwconfigIdBytes[0], hwconfigIdBytes[1], valBytes[0], valBytes[1],
                    MACRO_COMMAND_ID_EXECUTE_MACRO, 0x01, macroIdBytes[0], macroIdBytes[1],
                    MACRO_COMMAND_ID_HW_CONFIG_REVERT, hwconfigIdBytes[0], hwconfigIdBytes[1],
                    MACRO_COMMAND_ID_END
                };
            }
            case OperationType.toggle:
                return new byte[]
                {
                    MACRO_COMMAND_ID_HW_CONFIG_SET_TMP_VALUE_TOGGLE, hwconfigIdBytes[0], hwconfigIdBytes[1], 0x01, valBytes[0], valBytes[1], MACRO_COMMAND_ID_END
                };
            default:
                return Array.Empty<byte>();
        }
    }

    /// <summary>
    /// Returns the command of the first function that matches macroFunction in the profile's macro
    /// category. It returns an empty array when the profile list cannot be read, the ID exceeds its
    /// length, the macro read fails, or no function matches.
    /// </summary>
    private byte[] GetProfileMacroCmd(byte profileId, MacroFunction macroFunction)
    {
        if (!hardwareService.GetProfileList(TransmissionId, out var profiles) ||
            profiles.Length < profileId ||
            !hardwareService.GetMacro(TransmissionId, ToMacroCategory(profileId), out var profileMacro, out _)
           )
        {
            return Array.Empty<byte>();
        }

        foreach (var function in profileMacro.function)
            if (function.functionNo == macroFunction)
                return function.command;

        return Array.Empty<byte>();
    }

    /// <summary>
    /// Reads the two value bytes at the offset each form uses, index 3 for hold and index 4 for
    /// toggle, and multiplies by 100; bytes 8 and 0 give 800 on a little-endian machine.
    /// </summary>
    private ushort GetCpiTempVal(byte[] command)
    {
        switch (GetCpiTempOperationType(command))
        {
            case OperationType.hold:
                return (ushort)(BitConverter.ToUInt16(command.AsSpan(3, 2).ToArray()) * 100);
            case OperationType.toggle:
                return (ushort)(BitConverter.ToUInt16(command.AsSpan(4, 2).ToArray()) * 100);
            default: return 0;
        }
    }

    /// <summary>
    /// A command counts as hold if it is 13 bytes long or starts with the SET_TMP opcode, as toggle
    /// if it is 7 bytes long or starts with the toggle opcode, and as hold otherwise. Write checks
    /// for an empty command before calling, since command[0] is read whenever the length is not 13.
    /// </summary>
    private OperationType GetCpiTempOperationType(byte[] command)
    {
        if (command.Length == CpiTempHoldCommandLength || command[0] == MACRO_COMMAND_ID_HW_CONFIG_SET_TMP_VALUE)
            return OperationType.hold;

        if (command.Length == CpiTempToggleCommandLength || command[0] == MACRO_COMMAND_ID_HW_CONFIG_SET_TMP_VALUE_TOGGLE)
            return OperationType.toggle;

        return OperationType.hold;
    }

    /// <summary>
    /// Maps a connection type and a 1-based switch position to a connector alias; alias numbers
    /// differ from positions, so Bluetooth at position 1 is Bluetooth2. A position without a case,
    /// such as 2.4 GHz at position 2, or any other connection type gives Invalid.
    /// </summary>
    private static HardwareConnectorNameAlias ToHardwareConnectorNameAlias(HwConnectionType connectType, int switchPos)
    {
        switch (connectType)
        {
            case HwConnectionType.Usb:
                return HardwareConnectorNameAlias.Usb;
            case HwConnectionType.Wl2_4ghz:
                switch (switchPos)
                {
                    case 1:
                        return HardwareConnectorNameAlias.WirelessDongle2;
                    case 3:
                        return HardwareConnectorNameAlias.WirelessDongle5;
                    case 4:
                        return HardwareConnectorNameAlias.WirelessDongle6;
                    case 5:
                        return HardwareConnectorNameAlias.WirelessDongle3;
                    case 6:
                        return HardwareConnectorNameAlias.WirelessDongle4;
                }

                break;
            case HwConnectionType.Bluetooth:
                switch (switchPos)
                {
                    case 1:
                        return HardwareConnectorNameAlias.Bluetooth2;
                    case 2:
                        return HardwareConnectorNameAlias.Bluetooth1;
                    case 3:
                        return HardwareConnectorNameAlias.Bluetooth5;
                    case 4:
                        return HardwareConnectorNameAlias.Bluetooth6;
                    case 5:
                        return HardwareConnectorNameAlias.Bluetooth3;
                    case 6:
                        return HardwareConnectorNameAlias.Bluetooth4;
                }

                break;
        }

        return HardwareConnectorNameAlias.Invalid;
    }
}
