/*
 * Drives one wireless child device behind an input filter, matched by its multi-interface number.
 * Control handles connect, disconnect and filter start/stop requests, and checks each one against
 * the stored child's serial and interface number before acting. Starting or stopping the filter
 * resets the temporary cpi value and broadcasts it together with the child's serial. UpdateInput
 * looks up the function assigned to a button in the current setting mode and runs it, and a
 * callback from that run keeps IsApplyHwCpiTemp in step with any temporary cpi value sent.
 * ConnectedChildDevice must come before StartFilterDriver, because the start request is compared
 * with the stored child's serial.
 */
using System;
using System.Linq;
using Sytemex.ErrorCollector;
using DeviceControl.SW.FilterDriver;
using DeviceControl.SW.FunctionExecute;
using ReferenceSource;
using DeviceControlPropertyCollector;
using MappDriver;

namespace DeviceControl.HW.Pro.G1000Series
{
    internal sealed class G1000FilterInstalledDevice
        : FilterInstalledDevice, ISwControlledDevice
    {
        private byte MultiInterfaceNumber { get; }
        /// <summary>
        /// Set on ConnectedChildDevice and cleared on DisconnectedChildDevice; while it is null,
        /// broadcasts carry an empty or null serial, and a request only matches it if the request's
        /// serial is empty.
        /// </summary>
        private ProSeriesDongleChildDeviceInfo? controlledChildDeviceInfo;
        /// <summary>
        /// True while a nonzero temporary cpi value has been sent during a function run; it is
        /// passed into each FunctionRunOption and cleared by ResetCpiTemp.
        /// </summary>
        private bool IsApplyHwCpiTemp { get; set; }
        /// <summary>
        /// Sent as Hw_SetMaModeCpiTempVal to clear the temporary cpi; any other ushort reported
        /// back from a run sets IsApplyHwCpiTemp.
        /// </summary>
        private const ushort CPI_TEMP_RESET_VAL = 0;

        private readonly ushort[] _cpiSwitchResetVal;

        private readonly IErrorLogger log;

        public G1000FilterInstalledDevice(
            DeviceControlProperty setting,
            ControlledDeviceArgs controlledDeviceArgs,
            DeviceControlInfrastructure infrastructure,
            IErrorLogger logger)
            : base(
                setting,
                controlledDeviceArgs,
                infrastructure,
                logger)
        {
            // Every child-device request is checked against this number, and requests for another
            // interface return false.
            this.MultiInterfaceNumber = setting.MultiInterfaceNumber;
            this._cpiSwitchResetVal = new ushort[setting.HardwareConfig.DeviceSettingSpecific.hw_device.hw.cpi_switch];
            this.log = logger;
        }

        public bool Start(ControlledDeviceArgs args)
        {
            // Only records the args; the filter itself is started later through
            // ControlProperty.StartFilterDriver.
            CurrentControlDevice = args;
            return true;
        }

        // ISwControlledDeviceの明示的実装で、既存のメソッドを呼び出す
        bool ISwControlledDevice.Start(ControlledDeviceArgs args)
        {
            return Start(args);
        }

        public override bool Update(ControlledDeviceArgs args)
        {
            // Once the filter runs, a change of assignment content first clears the temporary cpi
            // and resends the new settings' cpi to the child, then passes the args to the base
            // update; before that, the args are only stored for a later start.
            if (CurrentState == State.Started)
            {
                if (CurrentControlDevice.AssignmentContentId != args.AssignmentContentId)
                {
                    ResetCpiTemp();
                    OnDeviceStateUpdate(
                        ControlProperty.Hw_SetMaModeCpi,
                        (controlledChildDeviceInfo?.Serial ?? [], args.FunctionSetting.HwDeviceOnly.cpi));
                }

                return base.Update(args);
            }

            CurrentControlDevice = args;
            return true;
        }

        public bool Stop()
        {
            return true;
        }

        bool ISwControlledDevice.Stop()
        {
            return Stop();
        }

        public override object Read(ReadProperty property, object? value = null)
        {
            switch (property)
            {
                case ReadProperty.BatteryLevel:
                    // HIDが差し込まれていないため、バッテリー情報を取得できない
                    return -1;
                case ReadProperty.Sw_ControlledChildDeviceList:
                    // Yields an empty array, or a one-element array holding the connected child.
                    return controlledChildDeviceInfo == null ?
                                Array.Empty<IFilterDriverDeviceInfo>() : [controlledChildDeviceInfo];
                default:
                    return base.Read(property);
            }
        }

        public override bool Control(ControlProperty property, object? value = null)
        {
            switch (property)
            {
                case ControlProperty.ConnectedChildDevice:
                {
                    // Expects a two-item tuple such as (info, args); any other shape, or a child
                    // on another interface number, is refused with false and leaves state
                    // untouched.
                    if (value is not System.Runtime.CompilerServices.ITuple { Length: 2 } tuple ||
                        tuple[0] is not ProSeriesDongleChildDeviceInfo serialWithMultiInterface ||
                        tuple[1] is not ControlledDeviceArgs controlledDeviceArgs ||
                        serialWithMultiInterface.MultiInterfaceNumber != this.MultiInterfaceNumber)
                    {
                        return false;
                    }
                    this.controlledChildDeviceInfo = serialWithMultiInterface;
                    this.CurrentControlDevice = controlledDeviceArgs;
                    return true;
                }
                case ControlProperty.DisconnectedChildDevice:
                {
                    // Acts only for the stored child, meaning the same serial bytes and the same
                    // interface number.
                    if (value is not ProSeriesDongleChildDeviceInfo serialWithMultiInterface ||
                       !serialWithMultiInterface.Serial.SequenceEqual(controlledChildDeviceInfo?.Serial ?? []) ||
                        serialWithMultiInterface.MultiInterfaceNumber != this.MultiInterfaceNumber)
                    {
                        return false;
                    }
                    // The hardware reset runs only if the base stop succeeded, and it runs before
                    // the child is cleared so its broadcasts still carry the serial; the child is
                    // forgotten either way.
                    var result = base.Stop();
                    if (result)
                    {
                        this.ResetHwControlStateAll();
                    }
                    this.controlledChildDeviceInfo = null;
                    return result;
                }
                case ControlProperty.StartFilterDriver:
                {
                    if (value is not ProSeriesDongleChildDeviceInfo serialWithMultiInterface ||
                       !serialWithMultiInterface.Serial.SequenceEqual(controlledChildDeviceInfo?.Serial ?? []) ||
                        serialWithMultiInterface.MultiInterfaceNumber != this.MultiInterfaceNumber)
                    {
                        return false;
                    }
                    // An already started filter counts as success, so repeated start requests
                    // don't resend the cpi.
                    if (CurrentState == State.Started)
                    {
                        return true;
                    }
                    // Starts with the args stored at connect time; on success the temporary cpi is
                    // cleared and the current settings' cpi is sent to the child.
                    var result = base.Start(CurrentControlDevice);
                    if (result)
                    {
                        ResetCpiTemp();
                        OnDeviceStateUpdate(ControlProperty.Hw_SetMaModeCpi, (serialWithMultiInterface.Serial, CurrentControlDevice.FunctionSetting.HwDeviceOnly.cpi));
                    }
                    return result;
                }
                case ControlProperty.StopFilterDriver:
                {
                    if (value is not ProSeriesDongleChildDeviceInfo serialWithMultiInterface ||
                       !serialWithMultiInterface.Serial.SequenceEqual(controlledChildDeviceInfo?.Serial ?? []) ||
                        serialWithMultiInterface.MultiInterfaceNumber != this.MultiInterfaceNumber)
                    {
                        return false;
                    }
                    // Stopping a filter that isn't started succeeds without resetting anything.
                    if (CurrentState != State.Started)
                    {
                        return true;
                    }
                    var result = base.Stop();
                    if (result)
                    {
                        this.ResetHwControlStateAll();
                    }
                    return result;
                }
                case ControlProperty.UpdateFunctionSettingMode:
                    // A setting-mode change clears the temporary cpi and still falls through to
                    // the base handling below.
                    ResetCpiTemp();
                    break;
                default:
                    break;
            }

            // Only unmatched properties and the mode change reach the base; every child-device
            // case above returns earlier.
            return base.Control(property, value);
        }
        protected override bool UpdateInput(ControlInputUpdateArgs value)
        {
            if (value == null)
            {
                log.LogError("[G1000FilterInstalledDevice.UpdateInput] UpdateInput argument is null.");
                return false;
            }

            // The button needs a non-null function in the current mode's table, and its Guid must
            // match the event's RandomId; otherwise the input is left unhandled with false.
            if (!CurrentControlDevice.FunctionSetting.GetButtonSetting(CurrentSettingMode).TryGetValue(value.ButtonPos, out var settingFunc) || settingFunc == null)
            {
                return false;
            }

            if (!MappConfigDataAdapter.IsMatchAppFunctionId(value.RandomId, settingFunc.Guid))
            {
                return false;
            }

            // Bundles the button event, gesture settings, foreground app, the current
            // temporary-cpi state and the settings' cpi_temp value for the function runner.
            var runOption = new FunctionRunOption(
                value.AppButtonState,
                value.PressedFunction,
                value.ButtonPos,
                CurrentControlDevice.FunctionSetting.Gesture.GestureCollection,
                CurrentControlDevice.FunctionSetting.Gesture.ShowStroke,
                DeviceInstancePath,
                settingFunc.InputKey,
                CurrentControlDevice.CurrentForegroundAppFileName,
                Installer!,
                StateUpdateCallback,
                IsApplyHwCpiTemp,
                CurrentControlDevice.FunctionSetting.HwDeviceOnly.cpi_temp
                );

            // Each state update from the run is rebroadcast tagged with the child's serial; for a
            // temporary-cpi update carrying a ushort, IsApplyHwCpiTemp is set first, e.g. 0 clears
            // it and 800 sets it.
            return FunctionRun.Execute(runOption, Gesture, new Launcher.CrossLauncher(), SwapMouseButtonsWatcher,
                (property, data) =>
                {
                    if (property == ControlProperty.Hw_SetMaModeCpiTempVal && data is ushort cpiTemp)
                    {
                        IsApplyHwCpiTemp = cpiTemp != CPI_TEMP_RESET_VAL;
                    }
                    this.OnDeviceStateUpdate(this, new DeviceStateBroadcastEventArgs(property, (controlledChildDeviceInfo?.Serial, data)));
                });
        }

        protected override bool StateUpdateCallback(SettingFunctionNumber no, ButtonType pos)
        {
            // Switching the setting mode through this function number drops the temporary cpi
            // before the base handles the update.
            if ((no == SettingFunctionNumber.Mode))
            {
                ResetCpiTemp();
            }
            return base.StateUpdateCallback(no, pos);
        }

        /// <summary>
        /// Sends the cpi reset array and then clears the temporary cpi; it is called only after a
        /// successful filter stop.
        /// </summary>
        private void ResetHwControlStateAll()
        {
            OnDeviceStateUpdate(ControlProperty.Hw_SetMaModeCpi, (controlledChildDeviceInfo?.Serial, _cpiSwitchResetVal));
            ResetCpiTemp();
        }
        private void ResetCpiTemp()
        {
            // Always broadcasts the reset value and clears the flag, even if no temporary value
            // was applied.
            OnDeviceStateUpdate(ControlProperty.Hw_SetMaModeCpiTempVal, (controlledChildDeviceInfo?.Serial, CPI_TEMP_RESET_VAL));
            IsApplyHwCpiTemp = false;
        }
    }
}
