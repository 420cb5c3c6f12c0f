/*
 * Drives a filter-driver bridge behind a wireless receiver and keeps a separate button and
 * function filter for each paired child mouse, keyed by the child's MAC address. Callers first
 * call Initialize, which refreshes the filter handle and then sends the hardware config. Children
 * are then registered through Control(ConnectedChildDevice), and each child's filter is started or
 * stopped; the bridge itself starts on demand and stops once every child is Stopped. Input reports
 * return through Control(UpdateInput), which finds the function for the pressed button in the
 * child's current Main or Sub mode and hands it to MouseAssistantFeature. Mode switches, CPI
 * resets and user notices leave this class only as DeviceStateUpdate events, and the child
 * dictionary shared by all paths is guarded by one lock object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sytemex.ErrorCollector;
using DeviceControl.SW.FilterDriver;
using DeviceControl.SW.FunctionExecute;
using Gesture;
using Launcher;
using MappDriver;
using RegistryWatcher;
using DeviceControlPropertyCollector;
using DeviceDetection;
using DeviceSettingReader;
using ReferenceSource;

namespace DeviceControl.HW.Plus.M_ER10;

/// <summary>
/// Holds one instance-wide State for the bridge plus a separate State per child; most Control and
/// Read paths refuse to act unless the instance-wide State is Started.
/// </summary>
internal class ER10FilterInstalledDevice : IDongleSwControlledDevice, IReadOnlyControlledDevice, IReadOnlyControlledDeviceInfo
{
    /// <summary>
    /// Runs the function assigned to a pressed button; one instance serves every child.
    /// </summary>
    protected readonly MouseAssistantFeature FunctionRun;
    /// <summary>
    /// Bridge to the filter driver; every call passes DriverInstancePath, and per-child calls also
    /// carry the child's MAC address.
    /// </summary>
    protected readonly IBridgeSoftwareDriver SoftwareDriver;
    /// <summary>
    /// Gesture entry whose EndGesture is called before a child's new assignment or mode is applied.
    /// </summary>
    protected readonly IGestureEntry Gesture;
    private readonly IErrorLogger log;

    /// <inheritdoc />
    public ushort VendorId { get; }

    /// <inheritdoc />
    public ushort ProductId { get; }

    /// <inheritdoc />
    public ushort Revision { get; }

    /// <inheritdoc />
    public ushort RevisionUi { get; }

    /// <inheritdoc />
    public string UsbCompositeOrBtHidInstancePath { get; }

    /// <inheritdoc />
    public string DeviceInstancePath { get; }

    /// <inheritdoc />
    public DeviceType DeviceType { get; }

    /// <inheritdoc />
    public event EventHandler? DeviceStateUpdate;

    /// <inheritdoc />
    public State CurrentState { get; set; }
    
    /// <inheritdoc />
    public ISwapMouseButtonsWatcher SwapMouseButtonsWatcher { get; }

    /// <summary>
    /// The control devices.
    /// </summary>
    public Dictionary<string, ER10ChildDeviceState> CurrentControlDeviceList { get; set; }

    /// <summary>
    /// Guards CurrentControlDeviceList; most paths either hold it for a whole loop or take a
    /// ToArray snapshot under it and then work without it.
    /// </summary>
    private readonly object _currentControlDeviceListLock = new();

    /// <summary>
    /// The driver instance path.
    /// </summary>
    protected string DriverInstancePath { get; }

    /// <summary>
    /// Gets the hardware configuration.
    /// </summary>
    protected HardwareConfig HardwareConfig { get; }

    /// <summary>
    /// Performs the specified action on the event when the 'Device State Update' event occurs.
    /// </summary>
    /// <param name="sender">The object that triggered the event.</param>
    /// <param name="args">The <see cref="System.EventArgs"/> for the event.</param>
    protected void OnDeviceStateUpdate(object? sender, EventArgs args)
    {
        // Forwards an event raised elsewhere with its own sender and arguments unchanged.
        DeviceStateUpdate?.Invoke(sender, args);
    }

    /// <summary>
    /// Performs the specified action on the event when the 'Device State Update' event occurs.
    /// </summary>
    /// <param name="notificationType">The <see cref="DeviceStateNotificationType"/> for the event.</param>
    /// <param name="data">The data associated with the notification.</param>
    private void OnDeviceStateUpdate(DeviceStateNotificationType notificationType, object data)
    {
        // Used for user-facing notices such as DisplayToast, with this instance as sender.
        DeviceStateUpdate?.Invoke(
            this,
            new DeviceStateChangedEventArgs(notificationType, data));
    }

    /// <param name="controlProperty">Control Property.</param>
    /// <param name="data">The data associated with the notification.</param>
    protected void OnDeviceStateUpdate(ControlProperty controlProperty, object data)
    {
        // Used to ask listeners to apply a property, for example Hw_SetMaModeCpi with a (serial,
        // cpi) tuple from ResetCpiTemp.
        DeviceStateUpdate?.Invoke(
            this,
            new DeviceStateBroadcastEventArgs(controlProperty, data));
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ER10FilterInstalledDevice"/> class.
    /// </summary>
    /// <param name="setting">The device control setting information.</param>
    /// <param name="infrastructure">The device control infrastructure.</param>
    public ER10FilterInstalledDevice(DeviceControlProperty setting, DeviceControlInfrastructure infrastructure, IErrorLogger? logger)
    {
        DeviceInstancePath = setting.DeviceInstancePath;
        // The filter driver path is derived from the device instance id, not from
        // DeviceInstancePath; every driver call below uses it.
        DriverInstancePath = FilterDriver.GetFilterDriverInstancePath(setting.DeviceInstanceId);

        SoftwareDriver = infrastructure.SoftwareDriver;
        Gesture = infrastructure.GestureEntry;
        SwapMouseButtonsWatcher = infrastructure.SwapMouseButtonsWatcher;
        log = logger;

        VendorId = setting.VendorId;
        ProductId = setting.ProductId;
        Revision = setting.Revision;
        RevisionUi = setting.RevisionUi;
        DeviceType = setting.DeviceType;
        HardwareConfig = setting.HardwareConfig;
        UsbCompositeOrBtHidInstancePath = setting.UsbCompositeOrBtHidInstancePath;

        FunctionRun = new MouseAssistantFeature();
        // The dictionary starts empty, and children appear only through
        // Control(ConnectedChildDevice).
        CurrentControlDeviceList = new Dictionary<string, ER10ChildDeviceState>();
    }

    /// <inheritdoc />
    public bool Initialize()
    {
        var result = false;
        // The filter handle is refreshed first; if that fails, no hardware config is sent and
        // CurrentState is left unchanged.
        if (!SoftwareDriver.UpdateFilterHandle(DriverInstancePath))
        {
            log.LogError(
                $"[{nameof(ER10FilterInstalledDevice)}] Failed to update filter handle. " +
                $"Device:{DeviceInstancePath}");
            return result;
        }

        // Returns false for device types other than Mouse, Keyboard or Consumer, so such a device
        // never reaches Initialized.
        result = UpdateHardwareConfig();

        if (result)
        {
            // Update internal state
            CurrentState = State.Initialized;
        }

        return result;
    }

    /// <inheritdoc />
    public bool Destroy()
    {
        // Resets the driver-side filter only; CurrentState and the child dictionary are left as
        // they are.
        return SoftwareDriver.ResetFilter(DriverInstancePath);
    }

    /// <inheritdoc />
    public bool Control(ControlProperty property, object? value = null)
    {
        // These four child lifecycle cases run in any instance state; every property after this
        // switch needs the instance to be Started.
        switch (property)
        {
            case ControlProperty.ConnectedChildDevice:
            {
                // Connect expects a (child info, args) tuple; a null child info or any other value
                // shape returns false.
                if (value is not (PlusSeriesDongleChildDeviceInfo { } deviceInfo, ControlledDeviceArgs args))
                {
                    return false;
                }

                // The new child state wraps the paired device info and holds the caller's args as
                // its current control device.
                var controlDevice = new ER10ChildDeviceState(deviceInfo)
                {
                    CurrentControlDevice = args,
                };
                // Children are keyed by their MAC address as hyphenated hex; for example, bytes
                // 0x01, 0xAB give "01-AB".
                var key = BitConverter.ToString(deviceInfo.MacAddress);
                var result = false;
                lock (_currentControlDeviceListLock)
                {
                    if (CurrentControlDeviceList.ContainsKey(key))
                    {
                        // A child that is already registered keeps its existing state and args,
                        // the new args are dropped, and the call still reports success.
                        return true;
                    }

                    result = CurrentControlDeviceList.TryAdd(key, controlDevice);
                }

                return result;
            }

            case ControlProperty.DisconnectedChildDevice:
            {
                if (value is not PlusSeriesDongleChildDeviceInfo info)
                {
                    return false;
                }

                var key = BitConverter.ToString(info.MacAddress);
                lock (_currentControlDeviceListLock)
                {
                    // Unpaired device which have not connected
                    if (!CurrentControlDeviceList.TryGetValue(key, out var state))
                    {
                        // Disconnecting a child that was never registered counts as success.
                        return true;
                    }

                    // A child that was never started has no filter to remove and is simply dropped
                    // from the dictionary.
                    if (state.CurrentState == State.Started)
                    {
                        if (RemoveFilterFunction(state))
                        {
                            state.CurrentState = State.Stopped;
                        }

                        // Stop the instance if no child device is controlled.
                        if (CurrentControlDeviceList.Values.ToArray().All(s => s.CurrentState == State.Stopped))
                        {
                            // The check still counts this child, so if its filter removal failed
                            // it stays Started and the bridge keeps running.
                            Stop();
                        }
                    }

                    // The entry is removed even when filter removal failed.
                    return CurrentControlDeviceList.Remove(key);
                }
            }

            case ControlProperty.StartFilterDriver:
            {
                var result = false;
                if (value is not PlusSeriesDongleChildDeviceInfo info)
                {
                    return result;
                }

                // The bridge is started before the child is looked up, so an unknown child still
                // leaves the bridge running.
                if (CurrentState != State.Started && !Start())
                {
                    return result;
                }

                var key = BitConverter.ToString(info.MacAddress);
                lock (_currentControlDeviceListLock)
                {
                    // Unpaired device which have not connected
                    if (!CurrentControlDeviceList.TryGetValue(key, out var state))
                    {
                        // An unknown child returns false here, unlike the disconnect case.
                        return result;
                    }

                    // Sends the child's filter config to the driver; on success the temporary CPI
                    // is reset before the child is marked Started.
                    result = UpdateFilterFunction(state);

                    if (result)
                    {
                        ResetCpiTemp(state);
                        state.CurrentState = State.Started;
                    }
                }

                return result;
            }

            case ControlProperty.StopFilterDriver:
            {
                if (value is not PlusSeriesDongleChildDeviceInfo info)
                {
                    return false;
                }

                var key = BitConverter.ToString(info.MacAddress);
                var result = false;
                lock (_currentControlDeviceListLock)
                {
                    // Unpaired device which have not connected
                    if (!CurrentControlDeviceList.TryGetValue(key, out var state))
                    {
                        return result;
                    }

                    if (state.CurrentState != State.Started)
                    {
                        // A child that is Initialized or Stopped has no applied filter and reports
                        // success without any driver call.
                        return true;
                    }

                    result = RemoveFilterFunction(state);

                    if (result)
                    {
                        state.CurrentState = State.Stopped;
                    }

                    // Stop the instance if no child device is controlled.
                    if (CurrentControlDeviceList.Values.ToArray().All(s => s.CurrentState == State.Stopped))
                    {
                        // Runs only when every registered child is Stopped, including this one, so
                        // a failed removal keeps the bridge running.
                        Stop();
                    }
                }

                return result;
            }
        }

        // Past this point only a Started instance accepts input, save and restore, filter reapply
        // and mode changes.
        if (CurrentState != State.Started)
        {
            log.LogWarning($"[{nameof(ER10FilterInstalledDevice)}] " +
                           "Setting has already stopped or initialized.");

            return false;
        }

        switch (property)
        {
            case ControlProperty.UpdateInput:
                // A value that is not ControlInputUpdateArgs arrives as null and is refused inside
                // UpdateInput.
                return UpdateInput(value as ControlInputUpdateArgs);

            case ControlProperty.RestoreState:
            {
                var result = true;
                lock (_currentControlDeviceListLock)
                {
                    foreach (var state in CurrentControlDeviceList.Values)
                    {
                        // Reactivates every registered child whatever its own State; &= does not
                        // short-circuit, so one failure still lets the remaining children run but
                        // makes the result false.
                        result &= SoftwareDriver.SetActiveFilterBridge(DriverInstancePath, new MappDriver.NativeMethods.MAPP_CONFIG_BRIDGE_ACTIVE { MacAddress = state.MacAddress, IsActive = 1 });
                    }
                }

                return result;
            }

            case ControlProperty.SaveState:
            {
                var result = true;
                lock (_currentControlDeviceListLock)
                {
                    foreach (var state in CurrentControlDeviceList.Values)
                    {
                        // Deactivates each child's bridge entry with IsActive 0, the reverse of
                        // RestoreState.
                        result &= SoftwareDriver.SetActiveFilterBridge(DriverInstancePath, new MappDriver.NativeMethods.MAPP_CONFIG_BRIDGE_ACTIVE { MacAddress = state.MacAddress, IsActive = 0 });
                    }
                }

                return result;
            }

            case ControlProperty.ReapplyFilterConfig:
            {
                if (CurrentState != State.Started)
                {
                    log.LogWarning($"[{nameof(ER10FilterInstalledDevice)}] " +
                        "Setting has already stopped or initialized.");

                    return false;
                }

                // && skips the hardware config when the handle refresh fails, and in that case no
                // child filter is re-sent.
                var result = SoftwareDriver.UpdateFilterHandle(DriverInstancePath) && UpdateHardwareConfig();

                if (!result)
                {
                    return result;
                }

                lock (_currentControlDeviceListLock)
                {
                    foreach (var state in CurrentControlDeviceList.Values)
                    {
                        // Only children whose filter is currently applied get it re-sent; the
                        // others are left as they are.
                        if (state.CurrentState == State.Started)
                        {
                            result &= UpdateFilterFunction(state);
                        }
                    }
                }

                return result;
            }

            default:
            {
                // Expects a (device info, non-null value) tuple; the second element is cast to
                // FunctionSettingMode?, so a value of another type throws rather than returning
                // false.
                if (value is not (IFilterDriverDeviceInfo infoReceiver, { } settingMode))
                {
                    return false;
                }

                // UpdateFunctionSettingMode is the only property handled here; any other one
                // returns false.
                return property switch
                {
                    ControlProperty.UpdateFunctionSettingMode =>
                        UpdateSettingMode(infoReceiver, (FunctionSettingMode?)settingMode),
                    _ => false,
                };
            }
        }
    }

    /// <inheritdoc />
    public object Read(ReadProperty property, object? value = null)
    {
        switch (property)
        {
            case ReadProperty.Sw_ControlledChildDeviceList:
                lock (_currentControlDeviceListLock)
                {
                    // Returns a copy of the child states, so callers can iterate it without
                    // holding the lock.
                    return CurrentControlDeviceList.Values.ToArray();
                }

            default:
                if (CurrentState != State.Started)
                {
                    log.LogWarning($"[{nameof(ER10FilterInstalledDevice)}] " +
                                   "Setting has already stopped or initialized.");

                    // Any other property returns -1 when the instance is not Started and a new
                    // empty object otherwise.
                    return -1;
                }

                return new object();
        }
    }

    /// <inheritdoc />
    public bool Write(WriteProperty property, object? value = null)
    {
        // Every write returns false without touching the driver.
        return false;
    }

    /// <inheritdoc />
    public bool Start()
    {
        // Started returns true without a driver call, and Invalid is refused; Initialized, Stopped
        // or any other state starts the bridge.
        switch (CurrentState)
        {
            case State.Started:
                log.LogInformation($"[{nameof(ER10FilterInstalledDevice)}] " +
                                   "This instance has already started.");

                return true;

            case State.Invalid:
                log.LogWarning($"[{nameof(ER10FilterInstalledDevice)}] " +
                               "This instance is not initialized.");

                return false;

            default:
                var result = SoftwareDriver.StartFilterFunctionBridge(DriverInstancePath);

                if (result)
                {
                    // The state moves to Started only when the driver accepted the start.
                    CurrentState = State.Started;
                }

                return result;
        }
    }

    /// <summary>
    /// Updates the child device.
    /// </summary>
    /// <param name="targetDeviceInfo">The target device information.</param>
    /// <param name="args">The <see cref="ControlledDeviceArgs"/> to update.</param>
    /// <returns>
    /// Returns <see langword="true"/> if the device was updated successfully, otherwise returns <see langword="false"/>.
    /// </returns>
    public bool UpdateChildDevice(IFilterDriverDeviceInfo targetDeviceInfo, ControlledDeviceArgs args)
    { 
        var result = true;
        // Matching children come from a snapshot, so the lock is not held while the driver is
        // called, and every match is updated even after a failure.
        foreach (var targetDeviceState in GetChildDeviceState(targetDeviceInfo))
        {
            result &= UpdateChildDeviceFunction(targetDeviceState, args);
        }

        return result;
    }

    /// <inheritdoc />
    public bool Stop()
    {
        // Stopping an Initialized or Stopped instance does nothing and reports success.
        switch (CurrentState)
        {
            case State.Initialized:
            case State.Stopped:
                log.LogInformation($"[{nameof(ER10FilterInstalledDevice)}] " +
                                   "This instance has already stopped or initialized.");

                return true;

            case State.Invalid:
                log.LogWarning($"[{nameof(ER10FilterInstalledDevice)}] " +
                               "This instance is not initialized.");

                return false;

            default:
                var result = SoftwareDriver.StopFilterFunctionBridge(DriverInstancePath);

                if (result)
                {
                    // On a failed stop the state stays as it was and the error is logged.
                    CurrentState = State.Stopped;
                    return result;
                }

                log.LogError(
                    $"[{nameof(ER10FilterInstalledDevice)}] Failed to stop filter function. " +
                    $"Device:{DeviceInstancePath}");

                return result;
        }
    }

    private bool UpdateHardwareConfig()
    {
        // Builds the hardware config with the converter that fits the device type; only the mouse
        // converter gets an extra true argument.
        switch (DeviceType)
        {
            case DeviceType.Mouse:
            {
                var hwConfig = SW.FilterDriver.MappConverter.ToMouseHardwareConfig(VendorId, ProductId, Revision, HardwareConfig, true);
                return SoftwareDriver.UpdateHardwareConfig(DriverInstancePath, hwConfig);
            }

            case DeviceType.Keyboard:
            {
                var hwConfig = SW.FilterDriver.MappConverter.ToKeyboardHardwareConfig(VendorId, ProductId, Revision, HardwareConfig);
                return SoftwareDriver.UpdateHardwareConfig(DriverInstancePath, hwConfig);
            }

            case DeviceType.Consumer:
            {
                var hwConfig = SW.FilterDriver.MappConverter.ToConsumerHardwareConfig(VendorId, ProductId, Revision, HardwareConfig);
                return SoftwareDriver.UpdateHardwareConfig(DriverInstancePath, hwConfig);
            }
            default:
                return false;
        }
    }

    private ER10ChildDeviceState[] GetChildDeviceState(IFilterDriverDeviceInfo targetDeviceInfo)
    {
        lock (_currentControlDeviceListLock)
        {
            // IsMatch decides which children belong to the target; several children can match, and
            // an empty array means none did.
            return CurrentControlDeviceList.Values.ToArray().Where(state => state.IsMatch(targetDeviceInfo)).ToArray();
        }
    }
    
    private bool UpdateChildDeviceFunction(ER10ChildDeviceState state, ControlledDeviceArgs args)
    {
        // While the bridge is not Started the new args are only stored, and they are sent when the
        // child is next started.
        if (CurrentState != State.Started)
        {
            state.CurrentControlDevice = args;
            return true;
        }

        // A new assignment content id means new settings: the args are stored, the temporary CPI
        // is reset, and a child in Sub mode falls back to Main.
        if (state.CurrentControlDevice.AssignmentContentId != args.AssignmentContentId)
        {
            // Set temporary hw cpi  if has been changed hw-cpi on software.
            var temporizeState = state;
            // The new args are set before ResetCpiTemp, so the cpi it broadcasts comes from the
            // new settings.
            temporizeState.CurrentControlDevice = args;
            ResetCpiTemp(temporizeState);

            // if any updates exist
            var notificationType = UiNotification.NotificationType.None;
            if (state.CurrentSettingMode == FunctionSettingMode.Sub)
            {
                notificationType = UiNotification.NotificationType.ModeChange_Main;
                state.CurrentSettingMode = FunctionSettingMode.Main;
            }

            // Ends any gesture keyed by the receiver's instance path before the new functions are
            // applied.
            Gesture.EndGesture(DeviceInstancePath);

            // For an enabled mouse with a named foreground app, the ProfileChange notice
            // replaces ModeChange_Main, so the user sees one toast, not two.
            if (args.CurrentForegroundAppFileName != string.Empty &&
                args.IsEnabled 
                && DeviceType == DeviceType.Mouse)
            {
                notificationType = UiNotification.NotificationType.ProfileChange;
            }

            // NotificationType.None means no toast; a toast carries the new profile name.
            if (notificationType is UiNotification.NotificationType.ModeChange_Main or UiNotification.NotificationType.ProfileChange)
            {
                // Notify update to the user
                OnDeviceStateUpdate(
                    DeviceStateNotificationType.DisplayToast,
                    new ToastDisplay(notificationType, HardwareConfig.DeviceName, [args.FunctionSetting.ProfileName]));
            }
        }
        else if (!SW.SpecificAppExtension.FunctionsHandler.IsSpecificApp(state.CurrentControlDevice.CurrentForegroundAppFileName) &&
                 !SW.SpecificAppExtension.FunctionsHandler.IsSpecificApp(args.CurrentForegroundAppFileName))
        {
            // With the same content id and neither the old nor the new foreground app counted as
            // specific, nothing is re-sent, false is returned and the new args are not stored; for
            // example, moving between two ordinary apps under one assignment leaves the driver
            // untouched.
            log.LogInformation($"[{nameof(ER10FilterInstalledDevice)}] No updates needed.");
            return false;
        }

        if (state.CurrentState != State.Started)
        {
            state.CurrentControlDevice = args;
            return true;
        }

        // Stores the args again and re-sends the filter; this is reached for a new assignment or
        // when a specific app is entered or left.
        return UpdateFilterFunction(state, args);
    }

    private void ResetCpiTemp(ER10ChildDeviceState deviceState)
    {
        // Asks listeners to set the child's hardware CPI to the cpi in its current settings,
        // tagged with the child's serial.
        OnDeviceStateUpdate(
            ControlProperty.Hw_SetMaModeCpi,
            (
                deviceState.Serial,
                deviceState.CurrentControlDevice.FunctionSetting.HwDeviceOnly.cpi
            ));
        // Clears the flag so the next input report runs with the temporary CPI marked as not
        // applied.
        deviceState.IsApplyHwCpiTemp = false;
    }

    /// <summary>
    /// Updates the device input status.
    /// </summary>
    /// <param name="value">A <see cref="ControlInputUpdateArgs"/> value.</param>
    /// <returns>
    /// If some function is executed successfully, then return <see langword="true"/>.
    /// In other cases return <see langword="false"/>.
    /// </returns>
    protected virtual bool UpdateInput(ControlInputUpdateArgs? value)
    {
        // A null or mistyped argument is refused.
        if (value == null)
        {
            log.LogWarning($"[{nameof(ER10FilterInstalledDevice)}] UpdateInput argument is null.");
            return false;
        }

        ER10ChildDeviceState[] states;
        
        lock (_currentControlDeviceListLock)
        {
            // The snapshot is taken under the lock, and the functions below run without holding
            // it.
            states = CurrentControlDeviceList!.Values.ToArray();
        }
        
        foreach (var childDeviceState in states)
        {
            // A child matches when its current mode's button table has a function at the pressed
            // position whose Guid matches the driver's RandomId; children without args are
            // skipped.
            if (childDeviceState.CurrentControlDevice != null &&
                childDeviceState.CurrentControlDevice.FunctionSetting
                    .GetButtonSetting(childDeviceState.CurrentSettingMode).TryGetValue(value.ButtonPos,
                        out var function) &&
                function != null &&
                SW.FilterDriver.MappConfigDataAdapter.IsMatchAppFunctionId(value.RandomId, function.Guid))
            {
                // Packs the input with the child's gesture settings, foreground app, CPI-temp flag
                // and cpi_temp value, plus a callback that handles mode switching for this child.
                var inputReportParam =
                    new FunctionRunOption(value.AppButtonState, value.PressedFunction, value.ButtonPos,
                        childDeviceState.CurrentControlDevice.FunctionSetting.Gesture.GestureCollection,
                        childDeviceState.CurrentControlDevice.FunctionSetting.Gesture.ShowStroke,
                        DeviceInstancePath, function.InputKey,
                        childDeviceState.CurrentControlDevice.CurrentForegroundAppFileName, SoftwareDriver,
                        (no, pos) =>
                        {
                            return StateUpdateCallback(childDeviceState, no, pos);
                        }, childDeviceState.IsApplyHwCpiTemp,
                        childDeviceState.CurrentControlDevice.FunctionSetting.HwDeviceOnly.cpi_temp);

                // The first matching child runs its function and its result is returned; later
                // children are not checked.
                return FunctionRun.Execute(inputReportParam, Gesture, new CrossLauncher(),
                    SwapMouseButtonsWatcher,
                    (property, data) =>
                    {
                        // Tracks whether the temporary CPI is on: a nonzero ushort means applied,
                        // and zero means not applied.
                        if (property == ControlProperty.Hw_SetMaModeCpiTempVal
                            && data is ushort isApplied)
                        {
                            childDeviceState.IsApplyHwCpiTemp = isApplied != 0;
                        }

                        // Every property reported by the function run is rebroadcast with the
                        // child's serial paired to its data.
                        OnDeviceStateUpdate(this,
                            new DeviceStateBroadcastEventArgs(property, (childDeviceState.Serial, data)));
                    });
            }
        }

        // No child owned the pressed function.
        return false;
    }

    private bool UpdateFilterFunction(ER10ChildDeviceState targetDeviceState, ControlledDeviceArgs? args = null)
    {
        // Passing args replaces the stored ones before the config is built.
        if (args != null)
        {
            targetDeviceState.CurrentControlDevice = args;
        }

        // A disabled assignment is not sent to the driver and counts as success.
        if (!targetDeviceState.CurrentControlDevice.IsEnabled)
        {
            return true;
        }

        // The config combines the child's args, the receiver's button list, the current Main or
        // Sub mode and the pointer speed.
        var config = SW.FilterDriver.MappConverter.ToConfig(
            targetDeviceState.CurrentControlDevice,
            HardwareConfig.ButtonList,
            targetDeviceState.CurrentSettingMode,
            targetDeviceState.CurrentControlDevice.FunctionSetting.SpeedSetting.PointerSpeed);
        var macConfigBridge = new MappDriver.NativeMethods.MAPP_CONFIG_BRIDGE
        {
            MacAddress = targetDeviceState.MacAddress,
            Config = config,
        };
        // Added per child on the receiver's filter bridge, keyed by MAC address.
        var result = SoftwareDriver.AddFilterFunctionBridge(DriverInstancePath, macConfigBridge);
        if (!result)
        {
            log.LogError($"[{nameof(ER10FilterInstalledDevice)}] Failed to update filter function. " +
                         $"Device:{DeviceInstancePath}");
        }

        return result;
    }

    private bool RemoveFilterFunction(ER10ChildDeviceState targetDeviceState)
    {
        // Null args or a disabled assignment mean no filter was sent, so there is nothing to
        // remove.
        if (targetDeviceState.CurrentControlDevice?.IsEnabled != true)
        {
            // No need to remove filter function since it is not applied
            return true;
        }
        
        // Built as in UpdateFilterFunction, but with 0 for the pointer speed.
        var config = SW.FilterDriver.MappConverter.ToConfig(targetDeviceState.CurrentControlDevice, HardwareConfig.ButtonList, targetDeviceState.CurrentSettingMode, 0);
        var macConfigBridge = new MappDriver.NativeMethods.MAPP_CONFIG_BRIDGE
        {
            MacAddress = targetDeviceState.MacAddress,
            Config = config,
        };
        // Removal is keyed by the same MAC address that was used to add the filter.
        var result = SoftwareDriver.RemoveFilterFunctionBridge(DriverInstancePath, macConfigBridge);
        if (!result)
        {
            log.LogError($"[{nameof(ER10FilterInstalledDevice)}] Failed to remove filter function. " +
                         $"Device:{DeviceInstancePath}");
        }

        return result;
    }

    private bool UpdateSettingMode(IFilterDriverDeviceInfo target, FunctionSettingMode? value)
    {
        if (value == null)
        {
            log.LogWarning($"[{nameof(ER10FilterInstalledDevice)}] UpdateSettingMode argument is null.");
            return false;
        }

        // The target may match several children, and each of them gets the new mode.
        var targets = GetChildDeviceState(target);
        if (targets.Length == 0)
        {
            log.LogWarning($"[{nameof(ER10FilterInstalledDevice)}] Target child device not found.");
            return false;
        }

        var result = true;
        foreach (var state in targets)
        {
            // Each child is switched even when an earlier one failed; the result is false if any
            // re-send failed.
            state.CurrentSettingMode = value.Value;
            // Gestures here are keyed by the child's serial string.
            Gesture.EndGesture(state.Serial.ToString() ?? string.Empty);
            ResetCpiTemp(state);

            if (state.CurrentState == State.Started && !UpdateFilterFunction(state))
            { 
                result = false; 
            }
        }

        return result;
    }
    
    protected bool StateUpdateCallback(ER10ChildDeviceState targetDeviceState, SettingFunctionNumber no, ButtonType pos)
    {
        // Only Mode is handled, and the temporary CPI is reset before the mode
        // flips; any other number returns false.
        if (no == SettingFunctionNumber.Mode)
        {
            ResetCpiTemp(targetDeviceState);
            return ToggleSettingMode(targetDeviceState);
        }

        return false;
    }

    private bool ToggleSettingMode(ER10ChildDeviceState targetDeviceState)
    {
        this.Gesture.EndGesture(targetDeviceState.Serial.ToString() ?? string.Empty);
        // Main flips to Sub; Sub, or any other mode, becomes Main.
        targetDeviceState.CurrentSettingMode = targetDeviceState.CurrentSettingMode == FunctionSettingMode.Main
            ? FunctionSettingMode.Sub
            : FunctionSettingMode.Main;

        // Listeners receive the child state together with its new mode.
        OnDeviceStateUpdate(
            ControlProperty.UpdateFunctionSettingMode,
            (targetDeviceState, targetDeviceState.CurrentSettingMode));

        // Notify switching to user
        var profileName = targetDeviceState.CurrentControlDevice.FunctionSetting.ProfileName;
        switch (targetDeviceState.CurrentSettingMode)
        {
            case FunctionSettingMode.Main:
                OnDeviceStateUpdate(
                    DeviceStateNotificationType.DisplayToast,
                    new ToastDisplay(UiNotification.NotificationType.ModeChange_Main, HardwareConfig.DeviceName,
                    [profileName]));
                break;
            case FunctionSettingMode.Sub:
                OnDeviceStateUpdate(
                    DeviceStateNotificationType.DisplayToast,
                    new ToastDisplay(UiNotification.NotificationType.ModeChange_Sub, HardwareConfig.DeviceName,
                    [profileName]));
                break;
        }

        // Children of the same model (vendor, product and RevisionUi) but with a different serial
        // are moved to the same mode; GetChildDeviceState gives them as a snapshot taken under the
        // lock, while UpdateSettingMode takes the lock for its own lookup.
        foreach (var deviceState in GetChildDeviceState(targetDeviceState))
        {
            if (!deviceState.Serial.Equals(targetDeviceState.Serial))
            {
                // The state is passed as the device info, and IsMatch then picks the children it
                // matches.
                UpdateSettingMode(deviceState, targetDeviceState.CurrentSettingMode);
            }
        }

        // Only the toggled child's re-send decides the return value; the results for the other
        // children are dropped.
        return UpdateFilterFunction(targetDeviceState);
    }
}
