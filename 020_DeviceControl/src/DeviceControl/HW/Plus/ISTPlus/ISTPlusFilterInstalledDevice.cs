/*
 * Drives a Plus series mouse from the software side through a filter driver, building on
 * FilterInstalledDevice as ISTProFilterInstalledDevice does for a Pro mouse. Start only keeps the
 * arguments: the filter starts when a StartFilterDriver control delivers the device's serial, and
 * stops on a StopFilterDriver control carrying the same serial. Every hardware request it raises
 * is a (serial, value) broadcast for the mouse's ISTPlusDeviceControl. The temporary CPI (the
 * DPI held in the mouse's DRAM) goes back to the first CPI of the settings (Hw_SetMaModeCpi)
 * when the filter starts, the assignment content changes, or the setting mode changes. Button
 * input runs the assigned function and records whether a non-zero temporary CPI is in force.
 */
using DeviceControl.SW.FilterDriver;
using DeviceControl.SW.FunctionExecute;
using DeviceControlPropertyCollector;
using Sytemex.ErrorCollector;
using Launcher;
using ReferenceSource;

namespace DeviceControl.HW.Plus.ISTPlus;

internal sealed class ISTPlusFilterInstalledDevice
    : FilterInstalledDevice, ISwControlledDevice
{
    /// <summary>
    /// Whether the last temporary CPI a function sent was non-zero; handed to the next function run.
    /// </summary>
    public bool IsApplyHwCpiTemp { get; private set; } = false;

    /// <summary>
    /// Serial from StartFilterDriver; empty while no filter driver session is running.
    /// </summary>
    private byte[] Serial { get; set; } = [];
    private readonly IErrorLogger log;

    public ISTPlusFilterInstalledDevice(DeviceControlProperty setting, ControlledDeviceArgs controlledDeviceArgs, DeviceControlInfrastructure infrastructure, IErrorLogger logger)
    : base(setting, controlledDeviceArgs, infrastructure, logger)
    {
        log = logger;
    }

    /// <summary>
    /// Only stores the arguments; the filter starts with StartFilterDriver.
    /// </summary>
    bool ISwControlledDevice.Start(ControlledDeviceArgs args)
    {
        CurrentControlDevice = args;
        return true;
    }

    /// <summary>
    /// The filter stops only through StopFilterDriver.
    /// </summary>
    bool ISwControlledDevice.Stop()
    {
        return true;
    }

    /// <summary>
    /// Before the filter has started the arguments are only stored. Afterwards a new assignment
    /// resets the temporary CPI from the new settings before they are applied.
    /// </summary>
    public override bool Update(ControlledDeviceArgs args)
    {
        if (CurrentState != State.Started)
        {
            CurrentControlDevice = args;
            return true;
        }

        if (CurrentControlDevice.AssignmentContentId != args.AssignmentContentId)
        {
            ResetCpiTemp(args);
        }

        return Serial.Length != 0 && base.Update(args);
    }

    public override bool Control(ControlProperty property, object? value = default)
    {
        switch (property)
        {
            case ControlProperty.StartFilterDriver:
                if (value is not IFilterDriverHwDeviceInfo info)
                {
                    return false;
                }
                if (CurrentState == State.Started)
                {
                    return true;
                }
                if (!base.Start(CurrentControlDevice))
                {
                    return false;
                }
                // The serial is set first, so the reset below already carries it.
                Serial = info.Serial;
                ResetCpiTemp(CurrentControlDevice);
                return true;
            case ControlProperty.StopFilterDriver:
                if (CurrentState != State.Started)
                {
                    return true;
                }
                // A stop for another device's serial leaves this session running.
                if (value is not IFilterDriverHwDeviceInfo stopInfo || !Serial.SequenceEqual(stopInfo.Serial))
                {
                    return false;
                }
                if (!base.Stop())
                {
                    return false;
                }
                Serial = [];
                return true;
            case ControlProperty.UpdateFunctionSettingMode:
                // A mode change from another device of the same model resets the temporary CPI,
                // then goes on to the base handling.
                ResetCpiTemp(CurrentControlDevice);
                break;
        }

        return Serial.Length != 0 && base.Control(property, value);
    }

    /// <summary>
    /// Runs the function assigned to the pressed button with the temporary CPI state, and
    /// broadcasts each hardware request of the function as (serial, value).
    /// </summary>
    protected override bool UpdateInput(ControlInputUpdateArgs? value)
    {
        if (value == default)
        {
            log.LogError($"[{nameof(ISTPlusFilterInstalledDevice)}] UpdateInput argument is null.");
            return false;
        }

        if (!CurrentControlDevice.FunctionSetting.GetButtonSetting(CurrentSettingMode).TryGetValue(value.ButtonPos, out Function? button) || button == default)
        {
            return false;
        }

        if (!MappConfigDataAdapter.IsMatchAppFunctionId(value.RandomId, button.Guid))
        {
            return false;
        }

        FunctionRunOption option = new(
            value.AppButtonState, value.PressedFunction, value.ButtonPos,
            CurrentControlDevice.FunctionSetting.Gesture.GestureCollection, CurrentControlDevice.FunctionSetting.Gesture.ShowStroke,
            DeviceInstancePath,
            button.InputKey,
            CurrentControlDevice.CurrentForegroundAppFileName,
            Installer, StateUpdateCallback,
            IsApplyHwCpiTemp,
            CurrentControlDevice.FunctionSetting.HwDeviceOnly.cpi_temp);

        return FunctionRun.Execute(option, Gesture, new CrossLauncher(), SwapMouseButtonsWatcher,
            (property, data) =>
            {
                if (property == ControlProperty.Hw_SetMaModeCpiTempVal && data is ushort cpiTemp)
                {
                    IsApplyHwCpiTemp = cpiTemp != 0;
                }
                OnDeviceStateUpdate(this, new DeviceStateBroadcastEventArgs(property, new ValueTuple<byte[], object?>(Serial, data)));
            });
    }

    /// <summary>
    /// This device's own mode switch resets the temporary CPI before the mode flips.
    /// </summary>
    protected override bool StateUpdateCallback(SettingFunctionNumber no, ButtonType pos)
    {
        if (no == SettingFunctionNumber.Mode)
        {
            ResetCpiTemp(CurrentControlDevice);
        }

        return base.StateUpdateCallback(no, pos);
    }

    /// <summary>
    /// Asks the mouse to take the CPI of the given settings again, and clears the applied flag.
    /// </summary>
    private void ResetCpiTemp(ControlledDeviceArgs args)
    {
        OnDeviceStateUpdate(ControlProperty.Hw_SetMaModeCpi, new ValueTuple<byte[], ushort[]>(Serial, args.FunctionSetting.HwDeviceOnly.cpi));
        IsApplyHwCpiTemp = false;
    }
}
