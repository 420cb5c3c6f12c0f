/*
 * Controls one mouse, keyboard or consumer-control device through a filter driver that is reached
 * via ISoftwareDriver. The constructor finds the driver's interface path from the device instance
 * id. Initialize opens the filter handle and sends a hardware config. Start, Update and Stop then
 * move CurrentState along and send a config built from the stored arguments, the setting mode and
 * the cursor speed. Button events passed to Control(UpdateInput) run through
 * MouseAssistantFeature, whose callback can toggle DPI-switch mode or cursor speed; each toggle
 * resends the config and raises DeviceStateUpdate. Initialize must succeed before Start, and Read
 * and most Control properties work only in the Started state.
 */
using ConfigurationManager;
using DeviceControl.MessagePackTypes;
using DeviceControlPropertyCollector;
using DeviceDetection;
using Sytemex.ErrorCollector;
using Sytemex.ErrorCollectorItems;
using Gesture;
using Launcher;
using MappDriver;
using BluetoothLE;
using UiNotification;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using DeviceControl.FunctionExecute;
using DeviceControl.SpecificAppExtension;
using UserSettingReader;

namespace DeviceControl.FilterDriver;
/// <summary>
/// Keeps its mutable state in CurrentState, CurrentSettingMode, CurrentCursorSpeed and
/// CurrentControlDevice; subclasses can override Update, Read, Control, UpdateInput and
/// StateUpdateCallback.
/// </summary>
internal class FilterInstalledDevice : IReadOnlyControlledDevice
{
    protected readonly ISoftwareDriver Installer;
    protected readonly IGestureEntry Gesture;
    private readonly IErrorLogger log;
    protected readonly MouseAssistantFeature FunctionRun;
    protected readonly IGattAccessProvider GattAccessProvider;
    /// <summary>
    /// Interface class GUID passed to GetDeviceInterfaceListWithRetry to find the filter driver's
    /// interface under the device's child node.
    /// </summary>
    private static readonly Guid mappDeviceInterface = new("D379B79F-4DD7-4C4A-B909-FC885D487438");
    /// <summary>
    /// Chooses which button-setting table GetButtonSetting returns and is passed into
    /// MappConverter.ToConfig, so changing it changes the button mapping sent to the driver.
    /// </summary>
    protected FunctionSettingMode CurrentSettingMode { get; private set; }
    public ushort VendorId { get; protected set; }
    public ushort ProductId { get; protected set; }
    public ushort Revision { get; protected set; }
    public ushort RevisionUi { get; protected set; }
    public string DeviceInstancePath { get; }

    public ControlledDeviceArgs CurrentControlDevice { get; protected set; }

    public ReferenceSource.DeviceType DeviceType { get; }

    /// <summary>
    /// Resolved once in the constructor and empty when the devnode or interface lookup fails.
    /// </summary>
    private string DriverInstancePath { get; }

    private ConnectionType ConnectionType { get; }

    private ulong BluetoothAddress { get; }
    public HardwareConfig HardwareConfig { get; }
    /// <summary>
    /// The constructor does not assign this, so it keeps the default value of State until
    /// Initialize succeeds.
    /// </summary>
    public State CurrentState { get; private set; }
    /// <summary>
    /// Starts at the profile's PointerSpeed; ToggleCursorSpeed flips it, UpdateCursorSwitch sets it
    /// directly, and Update resets it to the new profile's PointerSpeed.
    /// </summary>
    private int CurrentCursorSpeed { get; set; }
    public string UsbCompositeOrBtHidInstancePath { get; }

    public event EventHandler? DeviceStateUpdate;
    protected void OnDeviceStateUpdate(object sender, EventArgs args)
    {
        DeviceStateUpdate?.Invoke(sender, args);
    }

    /// <summary>
    /// Carries UI notifications such as toasts, tagged with a DeviceStateNotificationType.
    /// </summary>
    private void OnDeviceStateUpdate(DeviceStateNotificationType notificationType, object data)
    {
        DeviceStateUpdate?.Invoke(this, new DeviceStateChangedEventArgs(notificationType, data));
    }

    /// <summary>
    /// Announces a changed control value, such as the new mode or cursor speed, so listeners can
    /// mirror it.
    /// </summary>
    protected void OnDeviceStateUpdate(ControlProperty controlProperty, object data)
    {
        DeviceStateUpdate?.Invoke(this, new DeviceStateBroadcastEventArgs(controlProperty, data));
    }

    /// <summary>
    /// Copies identity and settings, resolves the driver path through Configuration Manager calls,
    /// and starts in Normal mode at the profile's pointer speed.
    /// </summary>
    public FilterInstalledDevice(
        DeviceControlProperty setting,
        DeviceControlInfrastructure infrastructure,
        IErrorLogger logger)
    {
        DeviceInstancePath = setting.DeviceInstancePath;
        DriverInstancePath = GetFilterDriverInstancePath(setting.DeviceInstanceId, setting.DeviceType);
        Installer = infrastructure.SoftwareDriver;
        Gesture = infrastructure.GestureEntry;
        GattAccessProvider = infrastructure.GattAccessProvider;
        log = logger;

        VendorId = setting.VendorId;
        ProductId = setting.ProductId;
        Revision = setting.Revision;
        RevisionUi = setting.RevisionUi;
        DeviceType = setting.DeviceType;
        HardwareConfig = setting.HardwareConfig;
        ConnectionType = setting.ConnectionType;
        BluetoothAddress = setting.BluetoothAddress;
        CurrentControlDevice = new ControlledDeviceArgs(setting.FunctionSettingSelector);
        UsbCompositeOrBtHidInstancePath = setting.UsbCompositeOrBtHidInstancePath;

        FunctionRun = new MouseAssistantFeature();
        CurrentSettingMode = FunctionSettingMode.Normal;
        CurrentCursorSpeed = CurrentControlDevice.FunctionSetting.SpeedSetting.PointerSpeed;
    }

    /// <summary>
    /// Returns false and leaves CurrentState unchanged if the handle cannot be opened, the device
    /// type is not one of the three handled, or the driver rejects the config; only success allows
    /// Start.
    /// </summary>
    public bool Initialize()
    {
        //ドライバにインスタンスパスを渡して接続
        var result = false;
        if (!Installer.UpdateFilterHandle(DriverInstancePath))
        {
            log.LogError("[FilterInstalledDevice] Failed to update filter handle. Device:" + DeviceInstancePath);
            return result;
        }

        // Each device type converts the same hardware data into its own config shape before it is
        // sent to the driver.
        switch (DeviceType)
        {
            case ReferenceSource.DeviceType.Mouse:
                var mouseHardwareConfig = MappConverter.ToMouseHardwareConfig(VendorId, ProductId, Revision, HardwareConfig);
                result = Installer.UpdateHardwareConfig(DriverInstancePath, mouseHardwareConfig);
                break;
            case ReferenceSource.DeviceType.Keyboard:
                var keyboardHardwareConfig = MappConverter.ToKeyboardHardwareConfig(VendorId, ProductId, Revision, HardwareConfig);
                result = Installer.UpdateHardwareConfig(DriverInstancePath, keyboardHardwareConfig);
                break;
            case ReferenceSource.DeviceType.Consumer:
                var consumerHardwareConfig = MappConverter.ToConsumerHardwareConfig(VendorId, ProductId, Revision, HardwareConfig);
                result = Installer.UpdateHardwareConfig(DriverInstancePath, consumerHardwareConfig);
                break;
            default:
                return result;
        }

        if (result)
            CurrentState = State.Initialized;

        return result;
    }

    /// <summary>
    /// Accepts only Initialized or Stopped; an already started instance returns true without
    /// resending anything.
    /// </summary>
    public bool Start(ControlledDeviceArgs args)
    {
        //使用可能状態でなければスキップ
        switch (CurrentState)
        {
            case State.Initialized:
            case State.Stopped:
                break;
            case State.Started:
                log.LogInformation("[FilterInstalledDevice] This instance has already started.");
                return true;
            default:
                log.LogWarning("[FilterInstalledDevice] This instance is not initialized.");
                return false;
        }

        var result = UpdateFilterFunction(args);
        // Disabled args are stored and return true (UpdateFilterFunction skips the driver), but
        // the state stays Initialized or Stopped.
        if (result && args.IsEnabled)
            CurrentState = State.Started;
        return result;
    }

    public virtual bool Update(ControlledDeviceArgs args)
    {
        // A change of the enable flag is handled before any other check, so it also works when the
        // instance is not started.
        if (CurrentControlDevice.IsEnabled != args.IsEnabled)
        {
            if (args.IsEnabled)
                return Start(args);
            
            // Storing the disabled args first keeps IsEnabled false, so a later Update with
            // enabled args counts as a change and goes through Start.
            CurrentControlDevice = args;
            return Stop();
        }

        // Without an enable-flag change, only a started instance accepts new settings.
        if (CurrentState != State.Started)
        {
            log.LogWarning("[FilterInstalledDevice] Setting has already stopped or initialized.");
            return false;
        }

        var isChangedProfile = CurrentControlDevice.FunctionSetting.FunctionSettingId != args.FunctionSetting.FunctionSettingId;

        // On a profile change, a DPI-switch mode is reset to Normal and a DpiSwitchingDown toast
        // is planned, and any running gesture is ended; for a mouse with a foreground app name,
        // ProfileActivated replaces it, e.g. DPI mode plus an app gives only the ProfileActivated
        // toast, yet the mode is still reset.
        if (isChangedProfile)
        {
            var notificationType = NotificationType.None;
            if (CurrentSettingMode == FunctionSettingMode.DPISwitch)
            {
                notificationType = NotificationType.DpiSwitchingDown;
                CurrentSettingMode = FunctionSettingMode.Normal;
            }
            Gesture.EndGesture(DeviceInstancePath);
            
            if (args.CurrentForegroundAppFileName != string.Empty && args.IsEnabled && DeviceType == ReferenceSource.DeviceType.Mouse)
            {
                notificationType = NotificationType.ProfileActivated;
            }

            if (notificationType is NotificationType.DpiSwitchingDown or NotificationType.ProfileActivated)
            {
                var displayData = new ToastDisplay(notificationType, HardwareConfig.DeviceName, [args.FunctionSetting.ProfileName]);
                OnDeviceStateUpdate(DeviceStateNotificationType.DisplayToast, displayData);
            }
        }
        else if (!FunctionsHandler.IsSpecificApp(CurrentControlDevice.CurrentForegroundAppFileName) && !FunctionsHandler.IsSpecificApp(args.CurrentForegroundAppFileName))
        {
            log.LogInformation("[FilterInstalledDevice] No updates needed.");
            return false;
        }
        
        // Drops any toggled speed and goes back to the new profile's base pointer speed.
        CurrentCursorSpeed = args.FunctionSetting.SpeedSetting.PointerSpeed;
        return UpdateFilterFunction(args);
    }

    /// <summary>
    /// Initialized and Stopped return true without a driver call, Invalid returns false, and every
    /// other state, Started included, asks the driver to stop.
    /// </summary>
    public bool Stop()
    {
        //使用可能状態でなければスキップ
        switch (CurrentState)
        {
            case State.Initialized:
            case State.Stopped:
                log.LogInformation("[FilterInstalledDevice] This instance has already stopped or initialized.");
                return true;

            case State.Invalid:
                log.LogWarning("[FilterInstalledDevice] This instance is not initialized.");
                return false;
        }

        var result = Installer.StopFilterFunction(DriverInstancePath);
        if (result)
        {
            CurrentState = State.Stopped;
        }
        else
        {
            log.LogError("[FilterInstalledDevice] Failed to stop filter function. Device:" + DeviceInstancePath);
        }

        return result;
    }

    /// <summary>
    /// Resets the filter whatever the state and leaves CurrentState as it is.
    /// </summary>
    public bool Destroy()
    {
        return Installer.ResetFilter(DriverInstancePath);
    }

    /// <summary>
    /// Returns -1 on every failure; only BatteryLevel over Bluetooth LE gives a value, read by
    /// blocking on the async GATT calls.
    /// </summary>
    public virtual object Read(ReadProperty property, object? value = null)
    {
        if (CurrentState != State.Started)
        {
            log.LogWarning("[FilterInstalledDevice] Setting has already stopped or initialized.");
            return -1;
        }

        switch (property)
        {
            case ReadProperty.BatteryLevel:
                if (ConnectionType == ConnectionType.BluetoothLE)
                {
                    // The using block disposes the GATT access on every path out, including the
                    // early returns.
                    using (var gattAccess = GattAccessProvider.CreateInstance())
                    {
                        try
                        {
                            if (!gattAccess.Connect(BluetoothAddress).Result
                                || !gattAccess.SelectService(GattServiceUuids.Battery).Result)
                            {
                                log.LogError("[FilterInstalledDevice] Failed to get battery level.");
                                return -1;
                            }

                            var readTask = gattAccess.Read();
                            // The first byte of the Battery service value is returned; an empty
                            // read falls through to the error log and -1, and exceptions from the
                            // blocking waits are logged and also end in -1.
                            if (readTask.Result.Length != 0)
                                return readTask.Result[0];
                        }
                        catch (Exception ex)
                        {
                            log.LogError($"{ex}");
                        }
                    }
                }

                log.LogError("[FilterInstalledDevice] Cannot read battery characteristics.");
                break;
        }

        return -1;
    }

    public virtual bool Control(ControlProperty property, object? value = null)
    {
        // When not started, only RestoreState does anything: it restarts with the stored args,
        // which still returns true without starting if those args are disabled.
        if (CurrentState != State.Started)
        {
            var isOk = false;

            if (property == ControlProperty.RestoreState)
            {
                isOk = Start(CurrentControlDevice);
            }
            else
            {
                log.LogWarning("[FilterInstalledDevice] Setting has already stopped or initialized.");
            }

            return isOk;
        }

        switch (property)
        {
            case ControlProperty.SaveState:
                return Stop();
            case ControlProperty.UpdateInput:
                // A null value reaches UpdateInput's null check; a value of another type makes the
                // cast throw.
                return UpdateInput((ControlInputUpdateArgs)value!);
            case ControlProperty.UpdateFunctionSettingMode:
                return UpdateSettingMode((FunctionSettingMode?)value);
            case ControlProperty.UpdateFunctionSettingCursorSwitch:
                return UpdateCursorSwitch((int?)value);
            default:
                return false;
        }
    }

    /// <summary>
    /// No write property is supported; this always returns false.
    /// </summary>
    public bool Write(WriteProperty property, object? value = null)
    {
        return false;
    }

    protected virtual bool UpdateInput(ControlInputUpdateArgs value)
    {
        if (value == null)
        {
            log.LogWarning("[FilterInstalledDevice] UpdateInput argument is null.");
            return false;
        }

        // Fails when the current mode's table has no entry or a null entry for the pressed button.
        if (!CurrentControlDevice.FunctionSetting.GetButtonSetting(CurrentSettingMode)
                .TryGetValue(value.ButtonPos, out var setting)
            || setting is null)
            return false;

        // Ignores events whose RandomId does not match the function id of the configured setting.
        if (!MappConfigDataAdapter.IsMatchAppFunctionId(value.RandomId, setting.Guid))
            return false;

        var option = new FunctionRunOption(
            value.AppButtonState,
            value.PressedFunction,
            value.ButtonPos,
            CurrentControlDevice.FunctionSetting.Gesture.GestureCollection,
            CurrentControlDevice.FunctionSetting.Gesture.ShowStroke,
            DeviceInstancePath,
            setting.InputKey,
            CurrentControlDevice.CurrentForegroundAppFileName,
            (ISoftwareDriverSendMacro)Installer,
            StateUpdateCallback);

        return FunctionRun.Execute(option, Gesture, new CrossLauncher(), null);
    }

    /// <summary>
    /// Serves both first start and refresh: with args it replaces the stored ones first, and
    /// without args it resends the current state after a mode or speed change.
    /// </summary>
    private bool UpdateFilterFunction(ControlledDeviceArgs? args = null)
    {
        if (args != null)
            CurrentControlDevice = args;

        // A disabled setting counts as success without touching the driver.
        if (!CurrentControlDevice.IsEnabled)
            return true;

        var config = MappConverter.ToConfig(CurrentControlDevice, HardwareConfig.ButtonList, CurrentSettingMode,
            CurrentCursorSpeed);
        var result = Installer.StartFilterFunction(DriverInstancePath, config);
        if (!result)
        {
            log.LogError("[FilterInstalledDevice] Failed to update filter function. Device:" + DeviceInstancePath);
        }

        return result;
    }

    private bool UpdateSettingMode(FunctionSettingMode? value)
    {
        if (value == null)
        {
            log.LogWarning("[FilterInstalledDevice] UpdateSettingMode argument is null.");
            return false;
        }

        // Ends any running gesture before the button table changes under it.
        Gesture.EndGesture(DeviceInstancePath);
        CurrentSettingMode = (FunctionSettingMode)value;
        return UpdateFilterFunction();
    }

    /// <summary>
    /// Unlike ToggleCursorSpeed, raises no DeviceStateUpdate and sets the given speed directly.
    /// </summary>
    private bool UpdateCursorSwitch(int? currentSpeed)
    {
        if (currentSpeed == null)
        {
            log.LogWarning("[FilterInstalledDevice] UpdateCursorSwitch argument is null.");
            return false;
        }

        CurrentCursorSpeed = (int)currentSpeed;
        return UpdateFilterFunction();
    }

    /// <summary>
    /// Only DpiSwitchingDown and CursorSwitching are handled; other function numbers return false.
    /// </summary>
    protected virtual bool StateUpdateCallback(ReferenceSource.SettingFunctionNumber no,
        ReferenceSource.ButtonType pos)
    {
        switch (no)
        {
            case ReferenceSource.SettingFunctionNumber.DpiSwitchingDown:
                return ToggleSettingMode(pos);
            case ReferenceSource.SettingFunctionNumber.CursorSwitching:
                return ToggleCursorSpeed(pos);
            default:
                return false;
        }
    }

    private bool ToggleCursorSpeed(ReferenceSource.ButtonType pos)
    {
        var switchSpeed = CurrentControlDevice.FunctionSetting.GetButtonSetting(CurrentSettingMode)[pos].PointerSwitch;
        var speed = CurrentControlDevice.FunctionSetting.SpeedSetting.PointerSpeed;
        // With PointerSpeed 10 and PointerSwitch 4: 10 becomes 4 and 4 becomes 10; any other
        // value, e.g. 7 set by UpdateCursorSwitch, goes back to 10.
        CurrentCursorSpeed = CurrentCursorSpeed == speed ? switchSpeed : speed;
        OnDeviceStateUpdate(ControlProperty.UpdateFunctionSettingCursorSwitch, CurrentCursorSpeed);

        return UpdateFilterFunction();
    }

    private bool ToggleSettingMode(ReferenceSource.ButtonType pos)
    {
        Gesture.EndGesture(DeviceInstancePath);
        CurrentSettingMode = CurrentSettingMode == FunctionSettingMode.Normal
            ? FunctionSettingMode.DPISwitch
            : FunctionSettingMode.Normal;
        OnDeviceStateUpdate(ControlProperty.UpdateFunctionSettingMode, CurrentSettingMode);

        // Entering DPISwitch shows a DpiSwitchingUp toast, and returning to Normal shows
        // DpiSwitchingDown.
        switch (CurrentSettingMode)
        {
            case FunctionSettingMode.Normal:
            {
                var displayData = new ToastDisplay(NotificationType.DpiSwitchingDown, HardwareConfig.DeviceName,
                    [CurrentControlDevice.FunctionSetting.ProfileName]);
                OnDeviceStateUpdate(DeviceStateNotificationType.DisplayToast, displayData);
                break;
            }
            case FunctionSettingMode.DPISwitch:
            {
                var displayData = new ToastDisplay(NotificationType.DpiSwitchingUp, HardwareConfig.DeviceName,
                    [CurrentControlDevice.FunctionSetting.ProfileName]);
                OnDeviceStateUpdate(DeviceStateNotificationType.DisplayToast, displayData);
                break;
            }
        }

        return UpdateFilterFunction();
    }

    /// <summary>
    /// Locates the device node, takes its first child, and lists interfaces of mappDeviceInterface
    /// filtered by that child's instance id, retrying with a 400 ms timeout; the result is the
    /// first path found, or empty on any failed step or another device type.
    /// </summary>
    private static string GetFilterDriverInstancePath(string instanceId, ReferenceSource.DeviceType type)
    {
        string GetFirst(string[] list)
        {
            // Guards against an empty interface list so First does not throw.
            return list.Length == 0 ? string.Empty : list.First();
        }

        var result = string.Empty;

        var locateDevNodeResult = CmWrapper.LocateDevNode(instanceId);
        if (!locateDevNodeResult.success)
            return result;

        var childDevNodeResult = CmWrapper.GetChildDevNode(locateDevNodeResult.RetValue);
        var success = childDevNodeResult.success;
        var retValue = childDevNodeResult.RetValue;
        if (!success)
            return result;

        var id = CmWrapper.GetDeviceInstanceId(retValue);
        switch (type)
        {
            case ReferenceSource.DeviceType.Mouse:
            case ReferenceSource.DeviceType.Keyboard:
            case ReferenceSource.DeviceType.Consumer:
                result = GetFirst(CmWrapper.GetDeviceInterfaceListWithRetry(mappDeviceInterface, data: id,
                    timeoutMs: 400));
                break;
        }

        return result;
    }
}
