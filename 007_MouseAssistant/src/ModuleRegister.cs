/*
 * Wires the tray service together: the constructor pulls every collaborator from the service
 * provider and passes the current device list to the property collection. Start subscribes
 * handlers to device, session, pipe, registry, foreground and toast events, then enables each
 * source; Stop undoes both in the same groups. Device arrivals pass through
 * VirtualHidReadinessTracker, so devices that failed to register are retried once the required
 * virtual buses have all arrived and the driver interface is reset. Handlers turn events into
 * calls on the device control connector (pause, resume, reload, foreground change) and into IPC
 * messages to the settings app, which is launched at the end of Start. IsSessionLocked is shared
 * between the lock and wake handlers, and IsEnableEnumeration holds the last dynamic-enumeration
 * state the driver accepted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Sytemex.ErrorCollector;
using DeviceControl;
using DeviceControl.HW;
using DeviceDetection;
using I18n;
using Launcher;
using Gesture;
using DongleSettingReader;
using AppSettingReader;
using HidInput;
using HidTransaction;
using ReferenceSource;
using SessionNotification;
using UICommunication;
using WindowHandle;
using WindowNotification;
using Microsoft.Toolkit.Uwp.Notifications;
using DeviceControlPropertyCollector;
using RegistryWatcher;
using ConfigurationManager;

namespace MouseAssistant
{
    class ModuleRegister
    {
        // tasks
        private readonly SessionPowerEvent lockEvent;
        private readonly HidConnectionEvent connectionEvent;
        private readonly VendorInputEvent vendorInputEvent;

        // for setting application
        private readonly UICommunication.NodePipeServer settingAppCommunication;
        private readonly InternalPipeServer appOnlyServer;

        // structures
        private readonly DeviceControlConnector deviceControlConnector;
        private readonly IpcConnector ipcConnector;
        private readonly INotifyIconWrapper notifyIcon;
        private readonly LanguageSelector languageSelector;
        private readonly DeviceEnumeration deviceEnumeration;

        private readonly IAppSettingLoader appSettingLoader;
        private readonly IGestureEntryBase gestureEntry;
        private readonly ISwapMouseButtonsWatcher swapMouseButtonsWatcher;
        private readonly IReverseMouseScrollWatcher reverseMouseScrollWatcher;
        private readonly ILeaveOnWithMouseWatcher leaveOnWithMouseWatcher;
        private readonly MappDriver.IDriverInterfaceController driverInterface;
        private readonly IErrorLogger log;
        /// <summary>
        /// Guards Start and Stop so each runs only from the opposite state; it is set last in both,
        /// so a throw partway through leaves it unchanged.
        /// </summary>
        public bool Started { get; private set; } = false;

        /// <summary>
        /// Written only by the lock and unlock handlers; OnWakeUp reads it so that waking while the
        /// session is still locked keeps devices paused until unlock resumes them.
        /// </summary>
        private bool IsSessionLocked { get; set; } = false;
        /// <summary>
        /// Starts false and changes only when SetDynamicEnumerationEnabled returns true, so it
        /// always reflects a state the driver accepted.
        /// </summary>
        private bool IsEnableEnumeration { get; set; } = false;

        /// <summary>
        /// Shared by the arrival, removal and enumeration handlers; it decides when failed arrivals
        /// are retried.
        /// </summary>
        private readonly VirtualHidReadinessTracker virtualHidReadiness = new VirtualHidReadinessTracker();

        public ModuleRegister(IServiceProvider provider)
        {
            // tasks
            {
                connectionEvent = provider.GetRequiredService<HidConnectionEvent>();
                lockEvent = provider.GetRequiredService<SessionPowerEvent>();
                vendorInputEvent = provider.GetRequiredService<VendorInputEvent>();

                // for Setting application
                settingAppCommunication = provider.GetRequiredService<NodePipeServer>();
                notifyIcon = provider.GetRequiredService<INotifyIconWrapper>();
                gestureEntry = provider.GetRequiredService<IGestureEntryBase>();
                log = provider.GetRequiredService<IErrorLogger>();
                appSettingLoader = provider.GetRequiredService<IAppSettingLoader>();
                swapMouseButtonsWatcher = provider.GetRequiredService<ISwapMouseButtonsWatcher>();
                reverseMouseScrollWatcher = provider.GetRequiredService<IReverseMouseScrollWatcher>();
                leaveOnWithMouseWatcher = provider.GetRequiredService<ILeaveOnWithMouseWatcher>();
                var collection = provider.GetRequiredService<IDeviceControlPropertyCollection>();
                driverInterface = provider.GetRequiredService<MappDriver.IDriverInterfaceController>();

                // Device Enumeration
                deviceEnumeration = provider.GetRequiredService<DeviceEnumeration>();
                // Passes the devices known at construction to the property collection through the
                // enumeration's callback action.
                deviceEnumeration.Action(new DeviceEnumeration.CurrentDeviceListAction((devices) => collection.AddDevices(devices)));

                // language selector
                languageSelector = provider.GetRequiredService<LanguageSelector>();

                // device control
                deviceControlConnector = provider.GetRequiredService<DeviceControlConnector>();
                ipcConnector = provider.GetRequiredService<IpcConnector>();

                // UI/internal pipe changed server
                appOnlyServer = new InternalPipeServer(() =>
                    {
                        SetForegroundUi();
                        ipcConnector.SendShowSettingApp();
                    },
                    () => ipcConnector.SendCloseSettingApp());
            }
        }

        /// <summary>
        /// Rebuilds the tray menu from scratch in the current language. The thread culture is set
        /// first so the I18nResources lookups below return localized strings, and the icon is
        /// hidden while items are cleared and re-added. It runs once from Start and again on every
        /// locale change, so ClearAction is what keeps menu items from being duplicated.
        /// </summary>
        private void UpdateNotifyIcon()
        {
            languageSelector.SetCurrentThreadLang();
            notifyIcon.Visible = false;
            notifyIcon.ClearAction();
            notifyIcon.Text = I18n.I18nResources.notifyicon_tooltip;


            notifyIcon.AddAction(I18n.I18nResources.notifyicon_open_setting, LaunchSettingApp);
            notifyIcon.AddAction(I18n.I18nResources.notifyicon_help, (_, _) =>
            {
                // The help page is chosen from the language saved in the app settings at click
                // time, not when the menu is built; any language without its own arm gets the
                // default page.
                string url = appSettingLoader.GetAppSetting().Language switch
                {
                    AppLanguage.ja => "https://help.example/r/ma6-h-jp",
                    AppLanguage.en => "https://help.example/r/ma6-h-enus",
                    AppLanguage.zh_Hant => "https://help.example/r/ma6-h-zht",
                    AppLanguage.zh_Hans => "https://help.example/r/ma6-h-zhs",
                    AppLanguage.ko => "https://help.example/r/ma6-h-ko",
                    _ => "https://help.example/r/ma6-h-gl",
                };

                CrossLauncherBase.Launch(url);
            });

            // Asks the settings app to close before shutting down the WPF application; a failed
            // send is logged but the shutdown still happens.
            notifyIcon.AddAction(I18n.I18nResources.notifyicon_close, (_, _) =>
            {
                var isOk = ipcConnector.SendCloseSettingApp();
                if (!isOk)
                {
                    log.LogError("[ModuleRegister] failed to send UI launch");
                }
                System.Windows.Application.Current.Shutdown();
            });

            notifyIcon.Visible = true;
        }

        /// <summary>
        /// Returns at once if already started. Every handler is subscribed before the sources that
        /// raise events are enabled, so early events reach a handler. The tray menu and enumeration
        /// state are set up before device watching starts, so the tracker's enabled state is
        /// settled before the first arrival.
        /// </summary>
        public void Start()
        {
            if (Started)
            {
                return;
            }

            languageSelector.LocaleUpdated += OnLocaleUpdated;
            notifyIcon.DoubleClick += LaunchSettingApp;

            settingAppCommunication.PipeContent.RequestReceived += OnUiRequestReceived;
            settingAppCommunication.PipeContent.UiStarted += OnUiStarted;
            settingAppCommunication.PipeContent.UiDisconnected += OnUiDisconnected;

            connectionEvent.Arrival += OnDeviceArrived;
            connectionEvent.Removal += OnDeviceRemoved;

            lockEvent.Lock += OnSessionLocked;
            lockEvent.UnLock += OnSessionUnlocked;
            lockEvent.Logoff += OnLogoff;
            lockEvent.Logon += OnLogon;
            lockEvent.Sleep += OnSleep;
            lockEvent.WakeUp += OnWakeUp;

            vendorInputEvent.VendorInputUpdate += OnUserInputUpdate;

            //registry
            swapMouseButtonsWatcher.OnChanged += OnChangeSwapMouseButtons;
            reverseMouseScrollWatcher.OnChanged += OnChangeReverseMouseScroll;
            leaveOnWithMouseWatcher.OnChanged += OnChangeLeaveOnWithMouse;

            ForegroundEvent.UpdateForeground += OnForegroundWindowUpdated;

            ToastNotificationManagerCompat.OnActivated += OnToastActivated;

            UpdateNotifyIcon();
            // isInitial forces the driver call even when the setting equals IsEnableEnumeration's
            // initial false, so the driver always receives the current value at startup.
            UpdateDynamicEnumerationState(true);

            // HidD_GetHidGuid fills in the HID device interface class GUID, and device-change
            // watching is limited to that class.
            Guid HidClass = default;
            ConfigurationManager.NativeMethods.HidD_GetHidGuid(ref HidClass);
            connectionEvent.EnableDeviceChangeWatch(HidClass);

            // event watch
            lockEvent.EnableSessionChangeWatch();
            vendorInputEvent.EnableInputEvent();

            // UI Communication
            settingAppCommunication.EnableIPC();
            appOnlyServer.EnableIPC();

            // User
            ForegroundEvent.EnableEvent();
            swapMouseButtonsWatcher.Start();
            reverseMouseScrollWatcher.Start();
            leaveOnWithMouseWatcher.Start();

            // UI App starting
            CrossLauncherBase.Launch(@".\MouseAssistantUi.exe", CrossLauncherBase.IsAdministrator());

            Started = true;
        }

        /// <summary>
        /// Unsubscribes every handler first, then asks the settings app to close, then disables the
        /// event sources and IPC servers, disposes the tray icon and stops the registry watchers.
        /// </summary>
        public void Stop()
        {
            if (!Started)
            {
                return;
            }

            languageSelector.LocaleUpdated -= OnLocaleUpdated;

            notifyIcon.DoubleClick -= LaunchSettingApp;

            ToastNotificationManagerCompat.OnActivated -= OnToastActivated;

            settingAppCommunication.PipeContent.RequestReceived -= OnUiRequestReceived;
            settingAppCommunication.PipeContent.UiStarted -= OnUiStarted;
            settingAppCommunication.PipeContent.UiDisconnected -= OnUiDisconnected;

            connectionEvent.Arrival -= OnDeviceArrived;
            connectionEvent.Removal -= OnDeviceRemoved;

            lockEvent.Lock -= OnSessionLocked;
            lockEvent.UnLock -= OnSessionUnlocked;
            lockEvent.Logoff -= OnLogoff;
            lockEvent.Logon -= OnLogon;
            lockEvent.Sleep -= OnSleep;
            lockEvent.WakeUp -= OnWakeUp;

            vendorInputEvent.VendorInputUpdate -= OnUserInputUpdate;

            ForegroundEvent.UpdateForeground -= OnForegroundWindowUpdated;
            swapMouseButtonsWatcher.OnChanged -= OnChangeSwapMouseButtons;
            reverseMouseScrollWatcher.OnChanged -= OnChangeReverseMouseScroll;
            leaveOnWithMouseWatcher.OnChanged -= OnChangeLeaveOnWithMouse;

            // Sent before the IPC servers are disabled below.
            ipcConnector.SendCloseSettingApp();

            // event watch
            connectionEvent.DisableDeviceChangeWatch();
            lockEvent.DisableSessionChangeWatch();
            vendorInputEvent.DisableInputEvent();

            // UI Communication
            settingAppCommunication.DisableIPC();
            appOnlyServer.DisableIPC();

            // User
            ForegroundEvent.DisableEvent();

            // Other
            notifyIcon.Dispose();

            swapMouseButtonsWatcher.Stop();
            reverseMouseScrollWatcher.Stop();
            leaveOnWithMouseWatcher.Stop();

            Started = false;
        }

        #region Event Handling
        /// <summary>
        /// called by editor start event
        /// </summary>
        private void OnUiStarted(object? sender, EventArgs e)
        {
            // Answers a newly started settings app with the full current device list from the
            // enumeration's callback; a failed reply is only logged.
            deviceEnumeration.Action(new DeviceEnumeration.CurrentDeviceListAction((collection) =>
            {
                var ret = ipcConnector.RespondUiStarted(collection);
                if (!ret)
                {
                    log.LogError("[ModuleRegister] Failed to respond IPC request.");
                }
            }));
        }

        private void OnUiRequestReceived(RequestDataFormat<string> e)
        {
            // The IPC connector handles and answers the request; a false result is only logged.
            var ret = ipcConnector.UiRequestReceived(e);
            if (!ret)
            {
                log.LogError("[ModuleRegister] Failed to respond IPC request.");
                return;
            }
        }

        /// <summary>
        /// reload user settings to devices
        /// </summary>
        private void OnChangeSwapMouseButtons(object? sender, EventArgs e)
        {
            // Changes to either the button-swap or the scroll-direction system setting reload user
            // settings on every device.
            deviceControlConnector.ReloadUserSettingAll();
        }

        private void OnChangeReverseMouseScroll(object? sender, EventArgs e)
        {
            deviceControlConnector.ReloadUserSettingAll();
        }

        private void OnChangeLeaveOnWithMouse(object? sender, EventArgs e)
        {
            // The leave-on setting drives the driver's dynamic enumeration;
            // UpdateDynamicEnumerationState skips the driver call when the value matches the last
            // accepted state.
            UpdateDynamicEnumerationState();
        }

        private void OnUiDisconnected(object? sender, EventArgs e)
        {
            log.LogInformation("[ModuleRegister] OnUiDisconnected");
        }

        private void OnLocaleUpdated()
        {
            log.LogInformation("[ModuleRegister] Started");
            UpdateNotifyIcon();
        }

        /// <summary>
        /// Used by both the tray double-click and the open-settings menu item. It brings an
        /// existing UI window forward, then asks the app over IPC to show settings; if no UI
        /// process is running, only the IPC send happens.
        /// </summary>
        private void LaunchSettingApp(object? sender, EventArgs e)
        {
            SetForegroundUi();

            var isOk = ipcConnector.SendShowSettingApp();
            if (!isOk)
            {
                log.LogError("[ModuleRegister] failed to send UI launch");
            }
        }

        private void OnToastActivated(ToastNotificationActivatedEventArgsCompat e)
        {
            log.LogWarning("[ModuleRegister] Unsupported");
        }

        private void OnForegroundWindowUpdated(string appPath, string className)
        {
            log.LogInformation($"[ModuleRegister] App : {Path.GetFileName(appPath)} ClassName： {className}\n");

            // The UI is raised only when the new foreground window is not the desktop
            // (DesktopAppPath matched and the class name found in DeskTopClassName) and
            // RespondForegroundApp returns true; && ensures RespondForegroundApp is never called
            // for the desktop.
            if(!(ForegroundEvent.DesktopAppPath == appPath && ForegroundEvent.DeskTopClassName.Contains(className)) &&
                ipcConnector.RespondForegroundApp(appPath))
            {
                SetForegroundUi();
            }

            // Device control is told about every foreground change, including the desktop.
            deviceControlConnector.ForegroundWindowUpdated(appPath);
        }

        /// <summary>
        /// send key input to UI app
        /// </summary>
        private void OnUserInputUpdate(VendorInputEventArgs e)
        {
            // When RespondGestureResult returns true, the input went to the UI and is not
            // forwarded to device control.
            if (ipcConnector.RespondGestureResult(e))
            {
                log.LogError("[ModuleRegister] This input has hooked from Ui request.");
                return;
            }

            deviceControlConnector.UserInputUpdated(e);
        }

        /// <summary>
        /// Lock, sleep and logoff all pause every device; unlock, wake and logon resume them.
        /// </summary>
        private void OnSessionLocked()
        {
            log.LogInformation("[ModuleRegister] OnSessionLocked");
            IsSessionLocked = true;
            deviceControlConnector.PauseAllDevices();
        }
        private void OnSessionUnlocked()
        {
            log.LogInformation("[ModuleRegister] OnSessionUnLocked");
            IsSessionLocked = false;
            deviceControlConnector.ResumeAllDevices();
        }

        private void OnSleep()
        {
            log.LogInformation("[ModuleRegister] OnSleep");
            deviceControlConnector.PauseAllDevices();
        }

        private void OnWakeUp()
        {
            // Waking while the session is locked leaves devices paused; OnSessionUnlocked resumes
            // them later.
            if (IsSessionLocked)
            {
                return;
            }
            log.LogInformation("[ModuleRegister] OnWakeUp");
            deviceControlConnector.ResumeAllDevices();
        }

        private void OnLogoff()
        {
            log.LogInformation("[ModuleRegister] OnLogoff");
            deviceControlConnector.PauseAllDevices();
        }
        private void OnLogon()
        {
            log.LogInformation("[ModuleRegister] OnLogon");
            deviceControlConnector.ResumeAllDevices();
        }

        /// <summary>
        /// Every arrival is registered. When this arrival completes the required set of virtual
        /// buses, the driver interface is reloaded if needed, the filter config is reapplied to all
        /// devices, and earlier failed registrations are retried first. Example: with dynamic
        /// enumeration enabled and three distinct buses already seen, a fourth distinct bus path
        /// triggers this, while a repeat of a path already seen does not.
        /// </summary>
        private void OnDeviceArrived(HidConnectionEventArgs e)
        {
            log.LogInformation($"[ModuleRegister] {e.InstancePath}, GUID : {e.ClassGuid}");

            if (virtualHidReadiness.NotifyArrival(e.InstancePath))
            {
                // ResetInterface is tried only when the interface is not loaded; a failure is
                // logged, and the reapply and retries still run.
                if (!driverInterface.IsDriverInterfaceLoaded() && !driverInterface.ResetInterface())
                {
                    log.LogError("[ModuleRegister] Failed to reset driver interface.");
                }

                deviceControlConnector.ReapplyFilterConfigAll();
                RetryPendingArrivals();
            }

            RegisterArrivedDevice(e.InstancePath);
        }

        /// <summary>
        /// Adds the path to the enumeration, then lets device control build its property. On
        /// failure the path is queued for retry (only while the tracker is enabled) and nothing is
        /// sent to the UI. On success the path leaves the pending set and the UI gets an arrival
        /// message chosen by device class.
        /// </summary>
        private void RegisterArrivedDevice(string instancePath)
        {
            var info = deviceEnumeration.AddDevice(instancePath);
            var (ret, property) = deviceControlConnector.DeviceArrived(info);
            if (!ret)
            {
                virtualHidReadiness.MarkPendingRetry(instancePath);
                return;
            }

            virtualHidReadiness.Complete(instancePath);

            // Pro and Plus devices are reported as devices with hardware info, G1000 and ER10
            // receivers as receivers, and SW-controlled devices with the enumeration info; other classes
            // are not reported.
            switch (property.DeviceClassType)
            {
                case DeviceClassType.IstProFeature:
                case DeviceClassType.IstPlusFeature:
                    var info_arrived = deviceControlConnector.GetHwDeviceInfo(info.InstancePath);
                    ipcConnector.SendDeviceArrived(info_arrived);
                    break;
                case DeviceClassType.G1000Feature:
                case DeviceClassType.ER10Feature:
                    ipcConnector.SendDongleArrived(deviceControlConnector.GetHwDeviceInfo(info.InstancePath));
                    break;
                case DeviceClassType.SwControl:
                    ipcConnector.SendDeviceArrived(info);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Iterates a copy, so RegisterArrivedDevice can remove or re-add paths in the pending set
        /// during the loop; a path that fails again stays pending.
        /// </summary>
        private void RetryPendingArrivals()
        {
            foreach (var instancePath in virtualHidReadiness.TakePendingSnapshot())
            {
                RegisterArrivedDevice(instancePath);
            }
        }

        /// <summary>
        /// Clears the path from the tracker and ends any gesture on it first. The device property
        /// and port map are read before DeviceRemoved runs at the end, while device control still
        /// holds the device.
        /// </summary>
        private void OnDeviceRemoved(HidConnectionEventArgs e)
        {
            virtualHidReadiness.NotifyRemoval(e.InstancePath);
            ((IGestureEntry)gestureEntry).EndGesture(e.InstancePath);

            log.LogInformation($"[ModuleRegister] {e.InstancePath}, GUID : {e.ClassGuid}");
            
            var prop = deviceControlConnector.GetSelectDeviceProperty(e.InstancePath);
            var info = deviceEnumeration.RemoveDevice(e.InstancePath);

            switch (prop.DeviceClassType)
            {
                case DeviceClassType.IstProFeature:
                case DeviceClassType.IstPlusFeature:
                    ipcConnector.SendDeviceRemoved(deviceControlConnector.GetHwDeviceInfo(e.InstancePath));
                    break;
                // Removing a receiver first reports every device on its ports as removed, then the
                // receiver itself.
                case DeviceClassType.G1000Feature:
                case DeviceClassType.ER10Feature:
                    var dongle_info = deviceControlConnector.GetHwDeviceInfo(e.InstancePath);
                    foreach (var devinfo in deviceControlConnector.GetPortDeviceInfoMap(e.InstancePath).Values)
                    {
                        ipcConnector.SendDeviceRemoved(devinfo);
                    }
                    ipcConnector.SendDongleRemoved(dongle_info);

                    break;
                case DeviceClassType.SwControl:
                    if (prop.DeviceType == DeviceType.Mouse)
                    {
                        // A SW-controlled mouse is reported removed only when it is the last of
                        // its model (same vendor, product, UI revision and type). The count still
                        // includes this unit because DeviceRemoved runs later: with two identical
                        // units attached, removing one sends nothing, and removing the second
                        // sends the message.
                        if (deviceControlConnector.GetSameModelCount(prop.VendorId, prop.ProductId, prop.RevisionUi, prop.DeviceType) == 1) // last count devices
                        {
                            ipcConnector.SendDeviceRemoved(info);
                        }
                    }
                    break;
                default:
                    break;
            }

            deviceControlConnector.DeviceRemoved(info);
        }

        /// <summary>
        /// Brings the first settings UI process found by name to the front; does nothing when none
        /// is running.
        /// </summary>
        private void SetForegroundUi()
        {
            var ps = Process.GetProcessesByName("MouseAssistantUi");
            if (ps.Length == 0)
            {
                return;
            }
            CrossLauncherBase.SetForegroundWindow(ps[0]);
        }

        #endregion

        #region Enumeration

        /// <summary>
        /// Reads the watcher's touchpad-off-with-mouse flag and pushes it to the driver only on a
        /// change or at startup. The local state and the tracker change only if the driver accepts,
        /// so a rejected call keeps the old state and the next change event tries again. Disabling
        /// also clears the tracker's arrived and pending sets.
        /// </summary>
        private void UpdateDynamicEnumerationState(bool isInitial = false)
        {
            var isChanged = leaveOnWithMouseWatcher.TurnOffTouchpadOnMouse;
            if (!isInitial && IsEnableEnumeration == isChanged)
            {
                return;
            }

            if (driverInterface.SetDynamicEnumerationEnabled(isChanged))
            {
                IsEnableEnumeration = isChanged;
                virtualHidReadiness.SetEnabled(isChanged);
            }
        }

        #endregion
    }

}
