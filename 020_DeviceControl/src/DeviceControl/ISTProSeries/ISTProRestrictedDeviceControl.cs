/*
 * Controls an ISTPro device that accepts only a small set of commands. Initialize opens a
 * transmission, checks the device info and that the live connection matches the user-selected one,
 * and enables external changes on supported firmware. Its main job is switching the hardware mouse
 * mode. A mode change broadcasts a start or stop filter-driver command, and a one-second timer
 * repeats the start command until the driver reports back through Control(OnStartedDriver). Two
 * locks guard the MA-mode flags shared between the timer thread and callers. CPI values go to
 * volatile config, and reads answer only device information.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using Sytemex.ErrorCollector;
using ValreDex;
using ValreDex.ISTProSeries;
using ValreDex.StructDefinition;

namespace DeviceControl.ISTProSeries;

internal class ISTProRestrictedDeviceControl : IControlledTargetG1000Device
{
    private readonly IISTProHardwareService hardwareService;

    private readonly IErrorLogger logger;

    /// <summary>
    /// The timer is created stopped, with infinite due time and period; only a successful
    /// mouse-mode change starts it.
    /// </summary>
    public ISTProRestrictedDeviceControl(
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
        DriverStateUpdateTimer = new Timer(UpdateFilterDriverState, null, Timeout.Infinite, Timeout.Infinite);
        UsbCompositeOrBtHidInstancePath = usbCompositeOrBtHidInstancePath;
    }

    public SytemexDeviceInformation DeviceInfo { get; private set; }

    public string DeviceInstancePath { get; }

    public byte LinkNo { get; }

    public byte ReportId { get; }

    public int SupportedFwMajor { get; }

    public ulong TransmissionId { get; private set; }

    public HwState State { get; private set; } = HwState.Invalid;

    public event EventHandler? DeviceStateUpdate;

    /// <summary>
    /// Payloads are wrapped in DeviceStateBroadcastEventArgs with this instance as sender.
    /// </summary>
    protected void OnDeviceStateUpdate(ControlProperty controlProperty, object? data) =>
        DeviceStateUpdate?.Invoke(this, new DeviceStateBroadcastEventArgs(controlProperty, data));

    #region MA_MODE_STATE_UPDATE

    public string UsbCompositeOrBtHidInstancePath { get; }
    public byte DriverInterfaceNum { get; }
    /// <summary>
    /// True after the last successful mouse-mode change selected Ma; written under
    /// _isEnableMaModeLock.
    /// </summary>
    private bool IsEnableMaMode { get; set; }
    public Timer DriverStateUpdateTimer { get; }
    
    private readonly object _isEnableMaModeLock = new object();
    /// <summary>
    /// Set by OnStartedDriver and cleared by OnStoppedDriver; the timer compares it with
    /// IsEnableMaMode.
    /// </summary>
    private bool IsStartedFilterDriver { get; set; }
    private readonly object _timerProcessLockObj = new object();
    /// <summary>
    /// Keeps timer callbacks from overlapping: a tick that arrives while another is still
    /// broadcasting returns at once.
    /// </summary>
    private bool IsTimerProcessing { get; set; }

    /// <summary>
    /// Timer callback. It acts only when MA mode is on and the driver has not yet reported started.
    /// For example, with Ma selected and no driver start reported, each tick broadcasts
    /// StartFilterDriver until OnStartedDriver stops the timer.
    /// </summary>
    private void UpdateFilterDriverState(object? o)
    {
        lock (_timerProcessLockObj)
        {
            if (IsTimerProcessing
                || !IsEnableMaMode
                || IsStartedFilterDriver == IsEnableMaMode)
            {
                return;
            }

            // The flag is claimed under the lock so only one tick goes on; finally releases it
            // even if a handler throws.
            IsTimerProcessing = true;
        }

        try
        {
            // Holding _isEnableMaModeLock keeps a concurrent mode change from altering
            // IsEnableMaMode while the command is chosen and sent.
            lock (_isEnableMaModeLock)
            {
                OnDeviceStateUpdate(
                    IsEnableMaMode ? ControlProperty.Hw_FeatureCmd_StartFilterDriver : ControlProperty.Hw_FeatureCmd_StopFilterDriver,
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
            IsTimerProcessing = false;
        }
    }
    #endregion

    /// <summary>
    /// Fails on a second call. Every failure after the transmission opens destroys it again, so
    /// State becomes Initialized only when all checks pass.
    /// </summary>
    public bool Initialize()
    {
        if (State != HwState.Invalid)
        {
            logger.LogWarning($"[{nameof(ISTProRestrictedDeviceControl)}] This instance has already initialized. Device:{DeviceInstancePath}",
                nameof(Initialize));
            return false;
        }

        if (!hardwareService.Initialize(DeviceInstancePath, ReportId, LinkNo, out var transmissionId))
        {
            logger.LogError($"[{nameof(ISTProRestrictedDeviceControl)}] Fail {nameof(hardwareService.Initialize)} Func. Device:{DeviceInstancePath}",
                nameof(Initialize));
            return false;
        }

        if (!hardwareService.GetDeviceInformation(DeviceInstancePath, ReportId, LinkNo, out var information)
            || information.vendorId == 0
            || information.productId == 0)
        {
            logger.LogError($"[{nameof(ISTProRestrictedDeviceControl)}] " +
                            $"Fail Get DeviceInformation. Device:{DeviceInstancePath}",
                nameof(Initialize));
            hardwareService.Destroy(transmissionId);
            return false;
        }

        // The connection method in use must equal the user-selected one after conversion; a device
        // on any other method is rejected.
        if (information.connection.method != HwDefinitionConverter.ToConnectionType(information.connection.userSelectedConnectionMethod))
        {
            logger.LogError($"[{nameof(ISTProRestrictedDeviceControl)}] " +
                            $"The connection type was not selected by the user. Device:{DeviceInstancePath}",
                nameof(Initialize));
            hardwareService.Destroy(transmissionId);
            return false;
        }

        DeviceInfo = information;
        TransmissionId = transmissionId;

        // External changes are enabled only on the supported firmware major. On other firmware
        // Initialize still succeeds, but Control later refuses hardware commands.
        if (DeviceInfo.firmware.firmVersion.major == SupportedFwMajor
            && !hardwareService.SetAllowExternalChanges(DeviceInstancePath, TransmissionId, true))
        {
            logger.LogError($"[{nameof(ISTProRestrictedDeviceControl)}] " +
                            $"External Changes not allowed. Device:{DeviceInstancePath}",
                nameof(Initialize));
            hardwareService.Destroy(transmissionId);
            return false;
        }

        State = HwState.Initialized;
        return true;
    }

    /// <summary>
    /// From Invalid, ret stays false and the timer and state are left alone. The timer is stopped
    /// and State reset only when the hardware destroy succeeds.
    /// </summary>
    public bool Destroy()
    {
        var ret = false;
        switch (State)
        {
            case HwState.Initialized:
            {
                ret = hardwareService.Destroy(TransmissionId);
                break;
            }
            case HwState.HwIoInitialized:
            {
                // Device IO is torn down first, and && skips the transmission destroy if that step
                // fails.
                ret = hardwareService.DestroyDeviceIo(TransmissionId)
                      && hardwareService.Destroy(TransmissionId);
                break;
            }
        }

        if (ret)
        {
            DriverStateUpdateTimer.Change(Timeout.Infinite, Timeout.Infinite);
            State = HwState.Invalid;
        }

        return ret;
    }

    public bool Control(ControlProperty property, object? value = null)
    {
        // Driver start and stop reports are handled before the initialization check, so they are
        // accepted in any state; the timer stops once the driver state matches the selected mode.
        switch (property)
        {
            case ControlProperty.OnStartedDriver:
            {
                lock (_isEnableMaModeLock)
                {
                    IsStartedFilterDriver = true;

                    if (IsEnableMaMode == IsStartedFilterDriver)
                    {
                        DriverStateUpdateTimer.Change(Timeout.Infinite,Timeout.Infinite);
                    }
                }

                return true;
            }
            case ControlProperty.OnStoppedDriver:
            {
                lock (_isEnableMaModeLock)
                {
                    IsStartedFilterDriver = false;
                    if (IsEnableMaMode == IsStartedFilterDriver)
                    {
                        DriverStateUpdateTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                }

                return true;
            }
        }

        if (State == HwState.Invalid)
        {
            logger.LogError($"[{nameof(ISTProRestrictedDeviceControl)}] " +
                            $"This instance is not initialized. Device:{DeviceInstancePath}, Property:{property}",
                nameof(Control));
            return false;
        }

        // Uses the same (serial, data) tuple addressing as the other controls; a wrong serial or
        // null data returns false without logging.
        if (value is not ITuple { Length: 2 } t
            || t[0] is not byte[] serial
            || t[1] is not { } data
            || !serial.SequenceEqual(DeviceInfo.serialNumber))
        {
            return false;
        }

        // Firmware update is not offered through this control.
        if (property == ControlProperty.Hw_UpdateFW)
        {
            return false;
        }

        if (DeviceInfo.firmware.firmVersion.major != SupportedFwMajor)
        {
            logger.LogWarning($"[{nameof(ISTProRestrictedDeviceControl)}] " +
                              $"Unsupported FW version. Device:{DeviceInstancePath}, Property:{property}",
                nameof(Control));
            return false;
        }

        switch (property)
        {
            case ControlProperty.Hw_ChangeHwControlMode:
            {
                if (data is not MouseMode mouseMode
                    || !hardwareService.SetMouseMode(DeviceInstancePath, TransmissionId, mouseMode))
                {
                    return false;
                }

                // Due time and period are both 1000 ms: the first repeat comes one second after
                // the immediate broadcast below, then one each second while the mode is
                // unconfirmed.
                DriverStateUpdateTimer.Change(1000, 1000);

                lock (_isEnableMaModeLock)
                {
                    // Only Ma turns MA mode on; any other mode sets it false, and each tick then
                    // returns until OnStoppedDriver stops the timer.
                    IsEnableMaMode = mouseMode == MouseMode.Ma;
                }

                // Sends the start or stop command at once instead of waiting for the first tick.
                OnDeviceStateUpdate(
                    IsEnableMaMode ? ControlProperty.Hw_FeatureCmd_StartFilterDriver : ControlProperty.Hw_FeatureCmd_StopFilterDriver,
                    new FilterDriverHwDongleInfo(
                        DeviceInfo.serialNumber,
                        DeviceInfo.vendorId,
                        DeviceInfo.productId,
                        DeviceInfo.revision,
                        UsbCompositeOrBtHidInstancePath,
                        DriverInterfaceNum));
                return true;
            }
            case ControlProperty.Hw_SetMaModeCpi: // Main function mode change event update.
            {
                // Requires a ushort array, such as per-switch values or a zeroed reset array,
                // which is written to the volatile CPI switch config.
                return data is ushort[] cpi
                       && hardwareService.SetCpiSwitchVolatileConfig(DeviceInstancePath, TransmissionId, cpi);
            }
            case ControlProperty.Hw_SetMaModeCpiTempVal: // Function mode changes and temporary CPI changes update event.
            {
                if (data is not ushort hwCpiTempVal)
                {
                    return false;
                }

                // Writes a single ushort as the volatile current CPI; 0 goes through like any
                // other value.
                return hardwareService.SetCurrentCpiVolatileConfig(DeviceInstancePath, TransmissionId, hwCpiTempVal);
            }
            default:
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Only device information is readable; every other property, and any read while Invalid,
    /// returns new object().
    /// </summary>
    public object? Read(ReadProperty property, object? value = null)
    {
        if (State == HwState.Invalid)
        {
            logger.LogError($"[{nameof(ISTProRestrictedDeviceControl)}] " +
                            $"This instance is not initialized. Device:{DeviceInstancePath}, Property:{property}",
                nameof(Read));
            return new object();
        }

        if (property == ReadProperty.Hw_Information)
        {
            return DeviceInfo;
        }

        return new object();
    }

    public bool Write(WriteProperty property, object? value = null)
    {
        return false;
    }

    /// <summary>
    /// These three control properties are flagged for connection confirmation; no read or write
    /// property is.
    /// </summary>
    public bool IsConnectionConfirmation(ControlProperty property) 
        => property is 
            ControlProperty.Hw_ChangeHwControlMode or
            ControlProperty.Hw_StartFilterDriver or
            ControlProperty.Hw_StopFilterDriver;
    
    public bool IsConnectionConfirmation(ReadProperty property) => false;

    public bool IsConnectionConfirmation(WriteProperty property) => false;
}
