/*
 * Wraps one mouse, keyboard or consumer-control device behind its filter driver instance and moves
 * it through Initialize, Start, Update or Control, and Stop, with CurrentState deciding what each
 * step may do. Initialize opens the filter handle and sends the report layout built by
 * MappConverter. Start and Update send the button and speed config, also built by MappConverter
 * from the stored ControlledDeviceArgs, the current setting mode and the current cursor speed.
 * Button presses arrive through Control as UpdateInput and run their assigned function. That
 * function can call back to toggle gesture mode or pointer speed, which resends the config and
 * raises DeviceStateUpdate with the new value and a toast.
 */
using System;
using System.Runtime.CompilerServices;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using BluetoothLE;
using DeviceSetting = DeviceControlPropertyCollector;
using Sytemex.ErrorCollector;
using Gesture;
using Launcher;
using UiNotification;
using static DeviceDetection.FilterDriver;
using static DeviceControl.SW.SpecificAppExtension.FunctionsHandler;
using static UiNotification.NotificationType;
using DeviceControl.SW.FunctionExecute;

namespace DeviceControl.SW.FilterDriver
{
    internal class FilterInstalledDevice
        : ISwControlledDevice, IReadOnlyControlledDevice, IReadOnlyControlledDeviceInfo
    {
        /// <summary>
        /// Driver access shared by every step: handle update, hardware layout, start, stop and
        /// reset of the filter, all keyed by DriverInstancePath.
        /// </summary>
        protected readonly MappDriver.ISingleControlledSoftwareDriver Installer;
        protected readonly IGestureEntry Gesture;
        /// <summary>
        /// Runs the function assigned to a pressed button; one instance lives for the whole life of
        /// the device object.
        /// </summary>
        protected readonly MouseAssistantFeature FunctionRun;
        protected readonly IGattAccessProvider GattAccessProvider;
        private readonly IErrorLogger log;
        public event EventHandler DeviceStateUpdate;
        protected void OnDeviceStateUpdate(object sender, EventArgs args) => DeviceStateUpdate?.Invoke(sender, args);

        /// <summary>
        /// Used for toast requests; listeners get a DeviceStateChangedEventArgs carrying the
        /// notification type and its payload.
        /// </summary>
        private void OnDeviceStateUpdate(DeviceStateNotificationType notificationType, object data)
            => DeviceStateUpdate?.Invoke(this, new DeviceStateChangedEventArgs(notificationType, data));

        /// <summary>
        /// Used when a toggle changes mode or cursor speed; the payload is a (device info, value)
        /// tuple of the same shape that Control's tuple branch accepts.
        /// </summary>
        protected void OnDeviceStateUpdate(ControlProperty controlProperty, object data)
            => DeviceStateUpdate?.Invoke(this, new DeviceStateBroadcastEventArgs(controlProperty, data));

        /// <summary>
        /// Selects which button setting set, normal or gesture, is sent to the driver and consulted
        /// when a button press comes back.
        /// </summary>
        protected DeviceSetting.FunctionSettingMode CurrentSettingMode { get; private set; }

        public ushort VendorId { get; protected set; }

        public ushort ProductId { get; protected set; }
        public ushort Revision { get; protected set; }
        public ushort RevisionUi { get; protected set; }
        public string DeviceInstancePath { get; }
        public ControlledDeviceArgs CurrentControlDevice { get; protected set; }
        public ReferenceSource.DeviceType DeviceType { get; }
        private string DriverInstancePath { get; }
        private DeviceDetection.ConnectionType ConnectionType { get; }
        private ulong BluetoothAddress { get; }
        public DeviceSetting.HardwareConfig HardwareConfig { get; }
        public State CurrentState { get; private set; }
        /// <summary>
        /// Holds either the profile's PointerSpeed or a button's PointerSwitch value; when it
        /// differs from the profile value, ToConfig sends it instead.
        /// </summary>
        private int CurrentCursorSpeed { get; set; }
        public string UsbCompositeOrBtHidInstancePath { get; }
        public RegistryWatcher.ISwapMouseButtonsWatcher SwapMouseButtonsWatcher { get; }

        /// <summary>
        /// Only copies identity and settings, and derives the filter driver path from the instance
        /// id; no driver call is made here, so CurrentState keeps its default until Initialize
        /// succeeds.
        /// </summary>
        public FilterInstalledDevice(DeviceSetting.DeviceControlProperty setting,
            ControlledDeviceArgs controlledDeviceArgs, DeviceControlInfrastructure infrastructure,
            IErrorLogger logger)
        {
            DeviceInstancePath = setting.DeviceInstancePath;
            DriverInstancePath = GetFilterDriverInstancePath(setting.DeviceInstanceId);

            Installer = infrastructure.SoftwareDriver;
            Gesture = infrastructure.GestureEntry;
            GattAccessProvider = infrastructure.GattAccessProvider;
            SwapMouseButtonsWatcher = infrastructure.SwapMouseButtonsWatcher;

            log = logger;

            VendorId = setting.VendorId;
            ProductId = setting.ProductId;
            Revision = setting.Revision;
            RevisionUi = setting.RevisionUi;
            DeviceType = setting.DeviceType;
            HardwareConfig = setting.HardwareConfig;
            ConnectionType = setting.ConnectionType;
            BluetoothAddress = setting.BluetoothAddress;
            CurrentControlDevice = controlledDeviceArgs;
            UsbCompositeOrBtHidInstancePath = setting.UsbCompositeOrBtHidInstancePath;

            FunctionRun = new MouseAssistantFeature();
            CurrentSettingMode =  DeviceSetting.FunctionSettingMode.Main;
            CurrentCursorSpeed = CurrentControlDevice.FunctionSetting.SpeedSetting.PointerSpeed;
        }

        /// <summary>
        /// The hardware layout is sent only after the filter handle for DriverInstancePath has been
        /// updated; CurrentState becomes Initialized only when both calls succeed, otherwise Start
        /// will refuse to run.
        /// </summary>
        public bool Initialize()
        {
            var ret = false;
            // PnPドライバの設定を有効にする。
            if (!Installer.UpdateFilterHandle(DriverInstancePath))
            {
                log.LogError($"[{nameof(FilterInstalledDevice)}] Failed to update filter handle. Device:" + DeviceInstancePath);
                return ret;
            }

            ret = UpdateHardwareConfig();
            if (ret)
            {
                CurrentState = State.Initialized;
            }
            return ret;
        }

        /// <summary>
        /// Initialized and Stopped both go on to send the function config. If args are disabled,
        /// UpdateFilterFunction stores them and returns true without a driver call, and the state
        /// is left as it was.
        /// </summary>
        public bool Start(ControlledDeviceArgs args)
        {
            switch (CurrentState)
            {
                case State.Invalid:
                    log.LogWarning($"[{nameof(FilterInstalledDevice)}] This instance is not initialized.");
                    return false;
                case State.Started:
                    log.LogInformation($"[{nameof(FilterInstalledDevice)}] This instance has already started.");
                    return true;
            }

            var ret = UpdateFilterFunction(args);
            if (ret && args.IsEnabled)
            {
                CurrentState = State.Started;
            }
            return ret;
        }

        /// <summary>
        /// A change in IsEnabled is handled first, by Start or Stop. Any other change needs the
        /// Started state.
        /// </summary>
        public virtual bool Update(ControlledDeviceArgs args)
        {
            if (CurrentControlDevice.IsEnabled != args.IsEnabled)
            {
                if (args.IsEnabled)
                {
                    return Start(args);
                }
                else
                {
                    // Disabled args are stored before stopping, so the next enabled Update sees a
                    // change in IsEnabled and goes through Start.
                    CurrentControlDevice = args;
                    return Stop();
                }
            }

            if (CurrentState != State.Started)
            {
                log.LogWarning($"[{nameof(FilterInstalledDevice)}] Setting has already stopped or initialized.");
                return false;
            }

            // A new assignment content ends any running gesture and returns to normal mode, so the
            // new config is built from the normal button set.
            if (CurrentControlDevice.AssignmentContentId != args.AssignmentContentId)
            {
                var notificationType = None;
                if (CurrentSettingMode == DeviceSetting.FunctionSettingMode.Sub)
                {
                    notificationType = ModeChange_Main;
                    CurrentSettingMode = DeviceSetting.FunctionSettingMode.Main;
                }

                Gesture.EndGesture(DeviceInstancePath);
                // For an enabled mouse with a foreground app name, the toast becomes
                // ProfileChange and replaces ModeChange_Main; otherwise a toast is shown only if
                // gesture mode was left.
                if (args.CurrentForegroundAppFileName != string.Empty && args.IsEnabled && this.DeviceType == ReferenceSource.DeviceType.Mouse)
                {
                    notificationType = ProfileChange;
                }
                if (notificationType is ModeChange_Main or ProfileChange)
                {
                    OnDeviceStateUpdate(DeviceStateNotificationType.DisplayToast, new ToastDisplay(notificationType,
                        HardwareConfig.DeviceName,new[] { args.FunctionSetting.ProfileName }));
                }
            }
            else if (!IsSpecificApp(CurrentControlDevice.CurrentForegroundAppFileName)
                     && !IsSpecificApp(args.CurrentForegroundAppFileName))
            {
                // The same content, with neither the old nor the new foreground app being a
                // specific app, sends nothing and reports false.
                log.LogInformation($"[{nameof(FilterInstalledDevice)}] No updates needed.");
                return false;
            }

            // Every update resets the speed to the profile value, dropping any speed a
            // CursorSwitch toggle had set.
            CurrentCursorSpeed = args.FunctionSetting.SpeedSetting.PointerSpeed;
            return UpdateFilterFunction(args);
        }

        /// <summary>
        /// Only a Started device reaches the driver; Initialized and Stopped count as already
        /// stopped and return true.
        /// </summary>
        public bool Stop()
        {
            switch (CurrentState)
            {
                case State.Invalid:
                    log.LogWarning($"[{nameof(FilterInstalledDevice)}] This instance is not initialized.");
                    return false;
                case State.Initialized:
                case State.Stopped:
                    log.LogInformation($"[{nameof(FilterInstalledDevice)}] This instance has already stopped or initialized.");
                    return true;
            }

            var ret = Installer.StopFilterFunction(DriverInstancePath);
            if (ret)
            {
                CurrentState = State.Stopped;
                return ret;
            }

            log.LogError($"[{nameof(FilterInstalledDevice)}] Failed to stop filter function. Device:" + DeviceInstancePath);

            return ret;
        }
        
        /// <summary>
        /// Resets the filter whatever CurrentState is and does not change CurrentState.
        /// </summary>
        public bool Destroy()
        {
            return Installer.ResetFilter(DriverInstancePath);
        }

        /// <summary>
        /// Callers get -1, as a boxed int, when the device is not started, is not Bluetooth LE or the
        /// read fails, and the first byte of the battery read, as a boxed byte, on success.
        /// </summary>
        public virtual object Read(ReadProperty property, object value = null)
        {
            if (CurrentState != State.Started)
            {
                log.LogWarning($"[{nameof(FilterInstalledDevice)}] Setting has already stopped or initialized.");
                return -1;
            }

            if (property == ReadProperty.BatteryLevel)
            {
                if (ConnectionType == DeviceDetection.ConnectionType.BluetoothLE)
                {
                    // The GATT instance is disposed when this block ends, on every return path.
                    using var gatt = GattAccessProvider.CreateInstance();

                    try
                    {
                        // The calls are awaited through .Result, so this blocks the calling
                        // thread, and any failure inside surfaces as an exception handled by the
                        // catch below.
                        if (gatt.Connect(BluetoothAddress, 5000).Result
                            && !gatt.SelectService(GattServiceUuids.Battery).Result)
                        {
                            log.LogError($"[{nameof(FilterInstalledDevice)}] Failed to get battery level.");
                        }

                        // An empty read result falls through to the error log and -1.
                        var result = gatt.Read();
                        if (result.Result.Length != 0)
                        {
                            return result.Result[0];
                        }
                    }
                    catch (Exception exception)
                    {
                        log.LogError($"{exception}");
                    }
                }

                log.LogError($"[{nameof(FilterInstalledDevice)}] Cannot read battery characteristics.");
            }

            return -1;
        }

        /// <summary>
        /// Outside Started, only RestoreState does anything: it restarts with the stored args
        /// through Start.
        /// </summary>
        public virtual bool Control(ControlProperty property, object value = null)
        {
            // 失敗：フラッシュしても動かない。Stop->startも効果がない。
            // 要求：未割り当てにおいて、フラッシュで復帰
            if (CurrentState != State.Started)
            {
                var ret = false;
                if (property == ControlProperty.RestoreState)
                {
                    ret = Start(CurrentControlDevice);
                }
                else
                {
                    log.LogWarning($"[{nameof(FilterInstalledDevice)}] Setting has already stopped or initialized.");
                }
                return ret;
            }

            // A two-element (device info, value) tuple comes from a toggle's broadcast. It is
            // applied only when VendorId, ProductId and RevisionUi all match this device, so
            // devices of another model ignore it.
            if (value is ITuple { Length: 2 } tuple
                && tuple[0]is IFilterDriverDeviceInfo info
                && tuple[1] is { } modeOrSpeed)
            {
                if (info.VendorId != VendorId || info.ProductId != ProductId || info.RevisionUi != RevisionUi)
                {
                    return false;
                }
                return property switch
                {
                    ControlProperty.UpdateFunctionSettingMode
                        => modeOrSpeed is DeviceSetting.FunctionSettingMode mode && UpdateSettingMode(mode),
                    ControlProperty.UpdateFunctionSettingCursorSwitch
                        => modeOrSpeed is int speed && UpdateCursorSwitch(speed)
                };
            }

            // ReapplyFilterConfig resends handle, hardware layout and function config in that
            // order and stops at the first call that fails; UpdateInput expects a
            // ControlInputUpdateArgs.
            return property switch
            {
                ControlProperty.SaveState => Stop(),
                ControlProperty.UpdateInput => UpdateInput((ControlInputUpdateArgs)value!),
                ControlProperty.ReapplyFilterConfig => CurrentState == State.Started &&
                    Installer.UpdateFilterHandle(DriverInstancePath) &&
                    UpdateHardwareConfig() && UpdateFilterFunction(),
                _ => false
            };
        }

        /// <summary>
        /// Builds the driver's report layout for the device type; HapticRazer and any other type
        /// return false, so Initialize fails for them.
        /// </summary>
        private bool UpdateHardwareConfig()
        {
            switch (DeviceType)
            {
                case ReferenceSource.DeviceType.Mouse:
                    var mouseHardwareConfig = MappConverter.ToMouseHardwareConfig(VendorId, ProductId, Revision, HardwareConfig);
                    return Installer.UpdateHardwareConfig(DriverInstancePath, mouseHardwareConfig);
                case ReferenceSource.DeviceType.Keyboard:
                    var keyboardHardwareConfig = MappConverter.ToKeyboardHardwareConfig(VendorId, ProductId, Revision, HardwareConfig);
                    return Installer.UpdateHardwareConfig(DriverInstancePath, keyboardHardwareConfig);
                case ReferenceSource.DeviceType.Consumer:
                    var consumerHardwareConfig = MappConverter.ToConsumerHardwareConfig(VendorId, ProductId, Revision, HardwareConfig);
                    return Installer.UpdateHardwareConfig(DriverInstancePath, consumerHardwareConfig);
                case ReferenceSource.DeviceType.HapticRazer:
                default:
                    return false;
            }
        }

        /// <summary>
        /// No write property is supported; always reports false.
        /// </summary>
        public bool Write(WriteProperty property, object value = null)
        {
            return false;
        }

        /// <summary>
        /// Runs only when the pressed button has a function in the current mode and the RandomId
        /// sent back by the driver matches that function's Guid. StateUpdateCallback is passed
        /// along, so the executed function can toggle mode or speed.
        /// </summary>
        protected virtual bool UpdateInput(ControlInputUpdateArgs value)
        {
            if (value == null)
            {
                log.LogWarning($"[{nameof(FilterInstalledDevice)}] UpdateInput argument is null.");
                return false;
            }

            if (!CurrentControlDevice.FunctionSetting.GetButtonSetting(CurrentSettingMode).TryGetValue(
                    value.ButtonPos, out var function) || function == null)
            {
                return false;
            }
            if (!MappConfigDataAdapter.IsMatchAppFunctionId(value.RandomId, function.Guid))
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
                function.InputKey,
                CurrentControlDevice.CurrentForegroundAppFileName,
                Installer,
                StateUpdateCallback);
            return FunctionRun.Execute(option, Gesture, new CrossLauncher(), SwapMouseButtonsWatcher);
        }

        /// <summary>
        /// With null args the stored args are reused. A disabled device counts as success without a
        /// driver call. Otherwise the config is rebuilt from the current mode and cursor speed and
        /// the filter is restarted with it.
        /// </summary>
        private bool UpdateFilterFunction(ControlledDeviceArgs args = null)
        {
            if (args != null)
            {
                CurrentControlDevice = args;
            }
            if (!CurrentControlDevice.IsEnabled)
            {
                return true;
            }

            var config = MappConverter.ToConfig(CurrentControlDevice, HardwareConfig.ButtonList, CurrentSettingMode, CurrentCursorSpeed);
            var ret = Installer.StartFilterFunction(DriverInstancePath, config);
            if (!ret)
            {
                log.LogError($"[{nameof(FilterInstalledDevice)}] Failed to update filter function. Device:" + DeviceInstancePath);
            }
            return ret;
        }

        /// <summary>
        /// Applies a mode received through Control; any running gesture is ended first, then the
        /// config for the new mode is sent.
        /// </summary>
        private bool UpdateSettingMode(DeviceSetting.FunctionSettingMode? value)
        {
            if (!value.HasValue)
            {
                log.LogWarning($"[{nameof(FilterInstalledDevice)}] UpdateSettingMode argument is null.");
                return false;
            }

            Gesture.EndGesture(DeviceInstancePath);
            CurrentSettingMode = value.Value;
            return UpdateFilterFunction();
        }

        /// <summary>
        /// Applies a speed received through Control and resends the config, so ToConfig picks it
        /// up.
        /// </summary>
        private bool UpdateCursorSwitch(int? currentSpeed)
        {
            if (!currentSpeed.HasValue)
            {
                log.LogWarning($"[{nameof(FilterInstalledDevice)}] UpdateCursorSwitch argument is null.");
                return false;
            }

            CurrentCursorSpeed = currentSpeed.Value;
            return UpdateFilterFunction();
        }

        /// <summary>
        /// Called back from a running function: Mode toggles the setting mode, CursorSwitch
        /// toggles the pointer speed, and any other number does nothing and returns false.
        /// </summary>
        protected virtual bool StateUpdateCallback(
            ReferenceSource.SettingFunctionNumber no,
            ReferenceSource.ButtonType pos)
            => no switch
            {
                ReferenceSource.SettingFunctionNumber.Mode => ToggleSettingMode(pos),
                ReferenceSource.SettingFunctionNumber.CursorSwitch => ToggleCursorSpeed(pos),
                _ => false
            };

        /// <summary>
        /// Flips between the profile speed and the pressed button's PointerSwitch. Example: profile
        /// 10, switch 3: the speed goes 10 to 3, then back to 10. Any other current value, such as
        /// 5 set by a broadcast, goes back to 10. The button must have an entry in the current
        /// mode's settings.
        /// </summary>
        private bool ToggleCursorSpeed(ReferenceSource.ButtonType pos)
        {
            var switchedSpeed = CurrentControlDevice.FunctionSetting.GetButtonSetting(CurrentSettingMode)[pos].PointerSwitch;
            var originalSpeed =
                CurrentControlDevice.FunctionSetting.SpeedSetting.PointerSpeed;
            CurrentCursorSpeed = (CurrentCursorSpeed == originalSpeed) ? switchedSpeed : originalSpeed;
            IFilterDriverDeviceInfo filterDriverDeviceInfo =
                new FilterDriverDeviceInfo(this);

            OnDeviceStateUpdate(ControlProperty.UpdateFunctionSettingCursorSwitch, (filterDriverDeviceInfo, CurrentCursorSpeed));
            return UpdateFilterFunction();
        }

        /// <summary>
        /// Ends any running gesture, flips between normal and gesture mode, broadcasts the new
        /// mode, shows a matching toast and resends the config, so the driver uses the new mode's
        /// button set.
        /// </summary>
        private bool ToggleSettingMode(ReferenceSource.ButtonType pos)
        {
            Gesture.EndGesture(DeviceInstancePath);

            CurrentSettingMode =
                (CurrentSettingMode == DeviceSetting.FunctionSettingMode.Main)
                    ? DeviceSetting.FunctionSettingMode.Sub
                    : DeviceSetting.FunctionSettingMode.Main;
            OnDeviceStateUpdate(ControlProperty.UpdateFunctionSettingMode,
                (new FilterDriverDeviceInfo(this), CurrentSettingMode));

            switch (CurrentSettingMode)
            {
                case DeviceSetting.FunctionSettingMode.Main:
                    OnDeviceStateUpdate(DeviceStateNotificationType.DisplayToast, new ToastDisplay(ModeChange_Main,
                        HardwareConfig.DeviceName,new[]{CurrentControlDevice.FunctionSetting.ProfileName}));
                    break;
                case DeviceSetting.FunctionSettingMode.Sub:
                    OnDeviceStateUpdate(DeviceStateNotificationType.DisplayToast, new ToastDisplay(ModeChange_Sub,
                        HardwareConfig.DeviceName,new[]{CurrentControlDevice.FunctionSetting.ProfileName}));
                    break;
            }
            return UpdateFilterFunction();
        }

    }
}
