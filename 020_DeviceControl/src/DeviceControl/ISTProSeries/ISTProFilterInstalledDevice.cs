/*
 * Adds ISTPro behaviour to a filter-driver-installed device. The filter driver is started and
 * stopped only through Control requests that carry the hardware device info. The serial recorded
 * at start gates the Read and Control calls that reach the base class, and Update passes through
 * to the base only while the driver is started. Around start, stop, setting changes and CPI
 * toggles it broadcasts CPI commands as (Serial, value) pairs. IsApplyHwCpiTemp tracks whether a
 * non-zero temporary CPI is in effect.
 */
using DeviceControl.FilterDriver;
using DeviceControl.FunctionExecute;
using DeviceControlPropertyCollector;
using ReferenceSource;
using Sytemex.ErrorCollector;
using Launcher;
using MappDriver;

namespace DeviceControl.ISTProSeries;

internal sealed class ISTProFilterInstalledDevice(
    DeviceControlProperty setting,
    DeviceControlInfrastructure infrastructure,
    IErrorLogger logger)
    : FilterInstalledDevice(setting, infrastructure, logger),
        IReadOnlyControlledDevice
{
    /// <summary>
    /// Set true when an executed function reports a non-zero temporary CPI; cleared whenever the
    /// temporary value is reset to 0.
    /// </summary>
    public bool IsApplyHwCpiTemp { get; private set; }

    /// <summary>
    /// Empty until StartFilterDriver succeeds and emptied again on stop; it heads every broadcast
    /// payload.
    /// </summary>
    private byte[] Serial { get; set; } = [];

    private const ushort CPI_TEMP_RESET_VAL = 0;

    /// <summary>
    /// A zeroed array with one entry per CPI switch from the hardware config, sent as the CPI value
    /// when the driver stops; e.g. cpi_switch 4 gives [0,0,0,0].
    /// </summary>
    private readonly ushort[] _cpiSwitchResetVal = new ushort[setting.HardwareConfig.DeviceSettingSpecific.hw_device.hw
        .cpi_switch];
    private readonly IErrorLogger log = logger;
    
    /// <summary>
    /// Hides the base Start and only stores the arguments; Control(StartFilterDriver) later starts
    /// the driver with them.
    /// </summary>
    public new bool Start(ControlledDeviceArgs args)
    {
        CurrentControlDevice = args;
        return true;
    }
    
    /// <summary>
    /// This explicit interface implementation routes interface callers to the hiding Start instead
    /// of the base one.
    /// </summary>
    bool IReadOnlyControlledDevice.Start(ControlledDeviceArgs args)
    {
        return Start(args);
    }
    
    /// <summary>
    /// While started, a different FunctionSettingId pushes the new setting's CPI and resets the
    /// temporary CPI to 0 before the base update. When not started, the arguments are only kept for
    /// the next start.
    /// </summary>
    public override bool Update(ControlledDeviceArgs args)
    {
        if (CurrentState == State.Started)
        {
            if (CurrentControlDevice.FunctionSetting.FunctionSettingId !=
                args.FunctionSetting.FunctionSettingId)
            {
                OnDeviceStateUpdate(ControlProperty.Hw_SetMaModeCpi, (Serial, args.FunctionSetting.HwDeviceOnly.cpi));
                OnDeviceStateUpdate(ControlProperty.Hw_SetMaModeCpiTempVal, (Serial, CPI_TEMP_RESET_VAL));
                IsApplyHwCpiTemp = false;
            }

            if (Serial.Equals(Array.Empty<byte>()))
            {
                return false;
            }

            return base.Update(args);
        }

        CurrentControlDevice = args;
        return true;
    }

    public new bool Stop()
    {
        return true;
    }
    
    bool IReadOnlyControlledDevice.Stop()
    {
        return Stop();
    }
    
    public override object? Read(ReadProperty property, object? value = null)
    {
        if (property == ReadProperty.BatteryLevel)
        {
            // Battery level is not read from the hardware; -1 is returned.
            return -1;
        }

        if (Serial.Equals(Array.Empty<byte>()))
        {
            return false;
        }
        return base.Read(property, value);
    }
    
    public override bool Control(ControlProperty property, object? value = null)
    {
        switch (property)
        {
            case ControlProperty.StartFilterDriver:
                // Refused when the payload is not the hardware device info or the driver is
                // already started.
                if (value is not IFilterDriverHwDeviceInfo info || CurrentState == State.Started)
                {
                    return false;
                }

                // Starts with the arguments last stored by Start or Update; the serial and the
                // broadcasts follow only on success.
                var startRes = base.Start(CurrentControlDevice);
                if (startRes)
                {
                    Serial = info.Serial;
                    OnDeviceStateUpdate(ControlProperty.OnStartedDriver, (Serial, new object()));
                    OnDeviceStateUpdate(ControlProperty.Hw_SetMaModeCpi,
                        (Serial, CurrentControlDevice.FunctionSetting.HwDeviceOnly.cpi));
                    OnDeviceStateUpdate(ControlProperty.Hw_SetMaModeCpiTempVal, (Serial, CPI_TEMP_RESET_VAL));
                    IsApplyHwCpiTemp = false;
                }

                return startRes;

            case ControlProperty.StopFilterDriver:
                // Only the serial that started the driver can stop it, compared by content.
                if (value is not IFilterDriverHwDeviceInfo stopInfo || !Serial.AsSpan().SequenceEqual(stopInfo.Serial) || CurrentState != State.Started)
                {
                    return false;
                }

                var stopRes = base.Stop();
                if (stopRes)
                {
                    OnDeviceStateUpdate(ControlProperty.OnStoppedDriver, (Serial, new object()));
                    OnDeviceStateUpdate(ControlProperty.Hw_SetMaModeCpi,
                        (Serial, _cpiSwitchResetVal));
                    OnDeviceStateUpdate(ControlProperty.Hw_SetMaModeCpiTempVal, (Serial, CPI_TEMP_RESET_VAL));
                    // Cleared after the stop broadcasts, so those broadcasts still carry the old
                    // serial.
                    Serial = [];
                    IsApplyHwCpiTemp = false;
                }

                return stopRes;
            case ControlProperty.UpdateFunctionSettingMode:
                // A mode change resets the temporary CPI, then continues to the base handling
                // below instead of returning.
                OnDeviceStateUpdate(ControlProperty.Hw_SetMaModeCpiTempVal, (Serial, CPI_TEMP_RESET_VAL));
                break;
        }

        if (Serial.Equals(Array.Empty<byte>()))
        {
            return false;
        }

        return base.Control(property, value);
    }

    protected override bool UpdateInput(ControlInputUpdateArgs? value)
    {
        if (value is null)
        {
            log.LogError($"[{nameof(ISTProFilterInstalledDevice)}]" +
                         $" {nameof(UpdateInput)} argument is null.", nameof(UpdateInput));
            return false;
        }

        // Input runs only when the current setting mode maps the button to a non-null mapping
        // whose Guid matches the input's RandomId.
        if (!CurrentControlDevice.FunctionSetting.GetButtonSetting(CurrentSettingMode)
                .TryGetValue(value.ButtonPos, out var btnMapping) || btnMapping is null)
        {
            return false;
        }

        if (!MappConfigDataAdapter.IsMatchAppFunctionId(value.RandomId, btnMapping.Guid))
        {
            return false;
        }
        
        var options = new FunctionRunOption(
            value.AppButtonState,
            value.PressedFunction,
            value.ButtonPos,
            CurrentControlDevice.FunctionSetting.Gesture.GestureCollection,
            CurrentControlDevice.FunctionSetting.Gesture.ShowStroke,
            DeviceInstancePath,
            btnMapping.InputKey,
            CurrentControlDevice.CurrentForegroundAppFileName,
            Installer,
            StateUpdateCallback,
            IsApplyHwCpiTemp,
            CurrentControlDevice.FunctionSetting.HwDeviceOnly.cpi_temp
        );

        // The callback tracks temporary CPI updates: any ushort other than 0 marks the temporary
        // CPI as applied, and 0 clears it. Every update is rebroadcast with Serial attached.
        return FunctionRun.Execute(options, Gesture, new CrossLauncher(), (property, data) =>
        {
            if (property == ControlProperty.Hw_SetMaModeCpiTempVal && data is ushort hwCpiTempVal)
            {
                IsApplyHwCpiTemp = hwCpiTempVal != 0;
            }

            OnDeviceStateUpdate(this, new DeviceStateBroadcastEventArgs(property, (Serial, data)));
        });
    }

    protected override bool StateUpdateCallback(SettingFunctionNumber no, ButtonType pos)
    {
        // A CPI-toggle function resets the temporary CPI to 0 before the base handling.
        if (no == SettingFunctionNumber.MouseSpecial_CPIToggle)
        {
            OnDeviceStateUpdate(ControlProperty.Hw_SetMaModeCpiTempVal, (Serial, CPI_TEMP_RESET_VAL));
            IsApplyHwCpiTemp = false;
        }
        return base.StateUpdateCallback(no, pos);
    }
}
