/*
 * Binds a filter-driver device entry to a hardware dongle, matched by interface number and serial,
 * and passes reads, controls and button input to the base class only while a dongle is bound. A
 * StartFilterDriver control swaps in the dongle's vendor, product, revision and serial. A
 * StopFilterDriver control carrying the same serial restores the configured values and clears the
 * serial. Around these transitions and on setting changes it broadcasts CPI and temporary-CPI
 * resets, and IsApplyHwCpiTemp, which tracks whether a nonzero temporary CPI is in effect, is
 * passed into each function run.
 */
using System;
using Sytemex.ErrorCollector;
using Launcher;
using DeviceControl.FilterDriver;
using DeviceControl.FunctionExecute;
using HidInput;
using JsonIO;
using MappDriver;
using ReferenceSource;
using DeviceControlPropertyCollector;

namespace DeviceControl.G1000Series
{
    sealed class G1000FilterInstalledDevice : FilterInstalledDevice, IReadOnlyControlledDevice
    {
        /// <summary>
        /// Configured identity from the setting, kept so StopFilterDriver can restore VendorId,
        /// ProductId and Revision after a dongle's values replaced them.
        /// </summary>
        private ushort OriginalVendorId { get; }
        private ushort OriginalProductId { get; }
        private ushort OriginalRevision { get; }
        
        public byte MultiInterfaceNumber { get; }
        /// <summary>
        /// Set to true when a nonzero temporary CPI is reported through the function-run callback;
        /// every reset path here sets it back to false.
        /// </summary>
        public bool IsApplyHwCpiTemp { get; private set; }

        const ushort CPI_TEMP_RESET_VAL = 0;
        /// <summary>
        /// Zero-filled array with one slot per hardware CPI switch, e.g. cpi_switch of 3 gives
        /// {0,0,0}; it is sent as the CPI value when the driver stops or the setting mode changes.
        /// </summary>
        readonly ushort[] _cpiSwitchResetVal;
        /// <summary>
        /// Empty while no dongle is bound; the guards compare by reference against Array.Empty, so
        /// unbinding assigns Array.Empty rather than a new empty array.
        /// </summary>
        private byte[] Serial { get; set; }
        private readonly IErrorLogger log;

        public G1000FilterInstalledDevice(
            DeviceControlProperty setting, 
            DeviceControlInfrastructure infrastructure, 
            IErrorLogger logger) : base(setting, infrastructure, logger)
        {
            // init serial
            Serial = Array.Empty<byte>();
            this.MultiInterfaceNumber = setting.MultiInterfaceNumber;
            
            this.OriginalVendorId = setting.VendorId;
            this.OriginalProductId = setting.ProductId;
            
            this.OriginalRevision = setting.Revision;
            this._cpiSwitchResetVal = new ushort[setting.HardwareConfig.DeviceSettingSpecific.hw_device.hw.cpi_switch];
            this.log = logger;
        }

        public bool Start(ControlledDeviceArgs args)
        {
            // Only records the arguments; the base driver is started later by the
            // StartFilterDriver control, which uses them.
            CurrentControlDevice = args;
            return true;
        }

        bool IReadOnlyControlledDevice.Start(ControlledDeviceArgs args)
        {
            return this.Start(args);
        }

        public override bool Update(ControlledDeviceArgs args)
        {
            switch (CurrentState)
            {
                case State.Started:
                    // When the function setting changes while started, its configured CPI is
                    // pushed and the temporary CPI is cleared before the update continues.
                    if (CurrentControlDevice.FunctionSetting.FunctionSettingId != args.FunctionSetting.FunctionSettingId)
                    {
                        OnDeviceStateUpdate(ControlProperty.Hw_SetMaModeCpi, (Serial, args.FunctionSetting.HwDeviceOnly.cpi));
                        OnDeviceStateUpdate(ControlProperty.Hw_SetMaModeCpiTempVal, (Serial, CPI_TEMP_RESET_VAL));
                        IsApplyHwCpiTemp = false;
                    }
                    // With no bound dongle the update ends here, after those broadcasts have
                    // already gone out.
                    if(Serial == Array.Empty<byte>())
                        return false;
                    return base.Update(args);
                default:
                    // Before the driver starts, the arguments are only stored so StartFilterDriver
                    // can start the base with them.
                    CurrentControlDevice = args;
                    return true;
            }
        }

        public bool Stop()
        {
            return true;
        }

        bool IReadOnlyControlledDevice.Stop()
        {
            return this.Stop();
        }

        public override object Read(ReadProperty property, object value = null)
        {
            // Battery level is answered with -1 without asking the base, even when no dongle is
            // bound.
            if (property == ReadProperty.BatteryLevel)
                return -1;
            if (Serial == Array.Empty<byte>())
                return false;
            // The caller's value is dropped; the base always receives null.
            return base.Read(property, null);
        }


        public override bool Control(ControlProperty property, object value = null)
        {
            var returnVal = false;
            switch (property)
            {
                case ControlProperty.StartFilterDriver:
                    // Rejected when the value is not dongle info, the driver already runs, or the
                    // dongle belongs to another interface number.
                    if (value is not FilterDriverHwDongleInfo val ||
                        CurrentState == State.Started ||
                        val.MultiInterfaceNumber != MultiInterfaceNumber)
                    {
                        return returnVal;
                    }

                    // Identity and serial are taken over only after the base starts, so a failed
                    // start leaves the device unbound.
                    returnVal = base.Start(CurrentControlDevice);
                    if (returnVal)
                    {
                        this.VendorId = val.VendorId;
                        this.ProductId = val.ProductId;
                        this.Revision = val.Revision;
                        Serial = val.Serial;
                        // The started notice goes first, then the setting's CPI and a zero
                        // temporary CPI, all tagged with the new serial.
                        OnDeviceStateUpdate(ControlProperty.OnStartedDriver, (Serial, new object()));
                        OnDeviceStateUpdate(ControlProperty.Hw_SetMaModeCpi, (Serial, CurrentControlDevice.FunctionSetting.HwDeviceOnly.cpi));
                        OnDeviceStateUpdate(ControlProperty.Hw_SetMaModeCpiTempVal, (Serial, CPI_TEMP_RESET_VAL));
                        IsApplyHwCpiTemp = false;
                    }

                    return returnVal;
                case ControlProperty.StopFilterDriver:
                    // Stopping requires the serial that started the driver, so a stop for a
                    // different dongle is refused.
                    if (value is not FilterDriverHwDongleInfo value2 ||
                        !Serial.AsSpan().SequenceEqual(value2.Serial) ||
                        CurrentState != State.Started ||
                        value2.MultiInterfaceNumber != MultiInterfaceNumber)
                    {
                        return returnVal;
                    }

                    returnVal = base.Stop();
                    if (returnVal)
                    {
                        // These broadcasts use the serial before it is cleared below, so listeners
                        // still see which dongle stopped.
                        OnDeviceStateUpdate(ControlProperty.OnStoppedDriver, (Serial, new object()));
                        OnDeviceStateUpdate(ControlProperty.Hw_SetMaModeCpi, (Serial, _cpiSwitchResetVal));
                        OnDeviceStateUpdate(ControlProperty.Hw_SetMaModeCpiTempVal, (Serial, CPI_TEMP_RESET_VAL));
                        IsApplyHwCpiTemp = false;
                        this.VendorId = OriginalVendorId;
                        this.ProductId = OriginalProductId;
                        this.Revision = OriginalRevision;
                        Serial = Array.Empty<byte>();
                    }

                    return returnVal;
                case ControlProperty.UpdateFunctionSettingMode:
                    // Resets CPI to the zeroed switch array and clears the temporary value, then
                    // continues to the serial guard and base.Control.
                    OnDeviceStateUpdate(ControlProperty.Hw_SetMaModeCpi, (Serial, _cpiSwitchResetVal));
                    OnDeviceStateUpdate(ControlProperty.Hw_SetMaModeCpiTempVal, (Serial, CPI_TEMP_RESET_VAL));
                    IsApplyHwCpiTemp = false;
                    break;
                default:
                    break;
            }

            // Start and stop return earlier, so only other properties reach this guard.
            if(Serial == Array.Empty<byte>())
                return false;
            return base.Control(property, value);
        }

        protected override bool UpdateInput(ControlInputUpdateArgs? value)
        {
            if (value == null)
            {
                this.log.LogError("[G1000FilterInstalledDevice.UpdateInput] UpdateInput argument is null.");
                return false;
            }

            // Input is ignored when the current mode has no function assigned to the pressed
            // button.
            if (!this.CurrentControlDevice.FunctionSetting.GetButtonSetting(CurrentSettingMode).TryGetValue(value.ButtonPos, out var func) || func == null)
            {
                return false;
            }
            // The input's RandomId must match the function's Guid, so events meant for another
            // assignment are dropped.
            if (!MappConfigDataAdapter.IsMatchAppFunctionId(value.RandomId, func.Guid))
            {
                return false;
            }

            var option = new FunctionRunOption(
                value.AppButtonState,
                value.PressedFunction,
                value.ButtonPos,
                CurrentControlDevice.FunctionSetting.Gesture.GestureCollection,
                CurrentControlDevice.FunctionSetting.Gesture.ShowStroke,
                DeviceInstancePath,
                func.InputKey,
                CurrentControlDevice.CurrentForegroundAppFileName,
                (ISoftwareDriverSendMacro)Installer,
                StateUpdateCallback,
                IsApplyHwCpiTemp,
                CurrentControlDevice.FunctionSetting.HwDeviceOnly.cpi_temp
            );

            return FunctionRun.Execute(option, Gesture, new CrossLauncher(),
                (property, data) =>
                {
                    // A ushort temporary CPI sets the flag, e.g. 800 makes it true and 0 makes it
                    // false; any other data leaves it unchanged.
                    if (property == ControlProperty.Hw_SetMaModeCpiTempVal && data is ushort applyCpiTempVal)
                    {
                        IsApplyHwCpiTemp = applyCpiTempVal != 0;
                    }

                    // Every callback is rebroadcast with this device's serial attached.
                    this.OnDeviceStateUpdate(this, new DeviceStateBroadcastEventArgs(property, (this.Serial, data)));
                }
            );
        }

        protected override bool StateUpdateCallback(SettingFunctionNumber no, ButtonType pos)
        {
            // Running the CPI function cancels any temporary CPI before the base handles the
            // update.
            if (no == SettingFunctionNumber.Cpi)
            {
                OnDeviceStateUpdate(ControlProperty.Hw_SetMaModeCpiTempVal, (Serial, CPI_TEMP_RESET_VAL));
                IsApplyHwCpiTemp = false;
            }
            return base.StateUpdateCallback(no, pos);
        }
    }
}
