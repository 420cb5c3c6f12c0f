/*
 * Handles startup and shutdown. At startup the command-line arguments are checked for an uninstall
 * request, and the code checks whether another copy is already running. In either case a command
 * string is sent over the named pipe that InternalPipeServer listens on, and this process shuts
 * down. Only when neither applies is the DI container built and a ModuleRegister started from it,
 * and on exit the module is stopped before the container is disposed. DiContainerFactory registers
 * services in groups, often registering a concrete singleton and forwarding its interface to that
 * same instance.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Windows;

namespace MouseAssistant
{
    public partial class App : Application
    {
        /// <summary>
        /// Assigned from the shared ErrorLogger instance at the top of the Startup handler; the
        /// null-conditional calls in CheckUninstall keep it from throwing if it runs before that.
        /// </summary>
        private Sytemex.ErrorCollector.ErrorLogger? errorLogger;
        /// <summary>
        /// Returns true only when the last "/uninstall" argument's pipe send succeeded; any other
        /// argument is logged as invalid and otherwise ignored. Example: args {"/uninstall", "x"}
        /// with a successful send give true plus one log entry for "x"; empty args give false.
        /// </summary>
        private bool CheckUninstall(IEnumerable<string> args)
        {
            bool result = false;
            foreach (var arg in args)
            {
                // ToLower makes the match case-insensitive, so "/UNINSTALL" is accepted too.
                if (arg.ToLower() == "/uninstall")
                {
                    // Do Unistall Process
                    var ret =
                        UICommunication.NamedPipeClient.Send("de33602f231d4702a200cc51ae1ec03d",
                                                        "{31868E39-205A-4A25-8133-60746D2C2597}");
                    // Shutdown.
                    Dispatcher.Invoke(Shutdown);
                    // Shutdown has already been requested at this point, so the process exits
                    // whether or not the command was delivered; only the return value and the log
                    // depend on the send.
                    if (ret == false)
                    {
                        result = false;
                        errorLogger?.LogError("[App] Failed to send uninstall command.", "CheckUninstall");
                    }
                    else
                    {
                        result = true;
                    }
                }
                else
                {
                    errorLogger?.LogError("[App] Invalid argument ：" + arg, "CheckUninstall");
                }
            }
            return result;
        }
        public App()
        {
            // Captured by both handlers so that Exit can reach what Startup created; both stay
            // null when startup ends early.
            ServiceProvider? provider = null;
            ModuleRegister? mainModule = null;
            Startup += (p, e) =>
            {
                errorLogger = Sytemex.ErrorCollector.ErrorLogger.Instance;
                // Uninstall is checked before the double-launch test, so a second copy started
                // with "/uninstall" sends the uninstall command and then also the launch command.
                var isUninstallRequest = CheckUninstall(e.Args);
                var isDoubleLaunced = DoubleLaunch.IsTrue();
                if (isDoubleLaunced)
                {
                    var result =
                            UICommunication.NamedPipeClient.Send("de33602f231d4702a200cc51ae1ec03d",
                                                        "{26F003D2-CE00-4064-BE41-6C5EE18B54E7}");
                    if (!result)
                    {
                        errorLogger.LogError("[App] Failed to send app command.", ".ctor");
                    }
                    Dispatcher.Invoke(Shutdown);
                }
                // Example: a first copy with no arguments gives false and false, so modules start;
                // any "/uninstall" with a successful send, or any second copy, skips this.
                if (isUninstallRequest == false && isDoubleLaunced == false)
                {
                    // The logger instance passed here is registered in the container, so every
                    // service that asks for IErrorLogger gets this same object.
                    provider = DiContainerFactory.Create(errorLogger);
                    mainModule = new ModuleRegister(provider);
                    mainModule.Start();
                }
            };
            Exit += (_, _) =>
            {
                // Disposing the provider disposes the disposable singletons it created, so the
                // module is stopped first while those services are still usable.
                mainModule?.Stop();
                provider?.Dispose();
            };
        }
    }
    // DI container setting factory service.
    internal static class DiContainerFactory
    {
        /// <summary>
        /// Registers each area's services in turn and builds the provider; singletons, including
        /// those behind factory lambdas, are created on first resolution, not here.
        /// </summary>
        internal static ServiceProvider Create(Sytemex.ErrorCollector.IErrorLogger log)
        {
            ServiceCollection container = new();
            // The generic type is inferred from the parameter as IErrorLogger, which is the type
            // the FunctionInstaller factory below requests.
            container.AddSingleton(log);
            container.AddDeviceCoreServices();
            container.AddIpcCoreServices();
            container.AddNotifyIconServices();
            container.AddRegistryWatcherServices();
            container.AddWindowsEventServices();
            container.AddSettingLoadServices();
            container.AddConfigurationServices();
            container.AddDeviceControlServices();
            container.AddIpcServices();
            var result = container.BuildServiceProvider();
            return result;
        }

        private static void AddDeviceCoreServices(this IServiceCollection services)
        {
            services.AddSingleton<BluetoothLE.IGattAccessProvider, BluetoothLE.GattAccessProvider>();
            services.AddSingleton<MappDriver.ISoftwareDriver>(p =>
            {
                return new MappDriver.FunctionInstaller(p.GetRequiredService<Sytemex.ErrorCollector.IErrorLogger>());
            });
            services.AddSingleton<DeviceDetection.DeviceEnumeration>();
        }
        private static void AddIpcCoreServices(this IServiceCollection services)
        {
            services.AddSingleton<UICommunication.NodePipeServer>();
            // Forwarding the interface to the concrete registration makes both resolve to one
            // instance; mapping the interface straight to the implementation type would create a
            // second object. The same pattern is used for the watcher and the device-control
            // connector.
            services.AddSingleton<UICommunication.INodePipeServer>(p =>
            {
                return p.GetRequiredService<UICommunication.NodePipeServer>();
            });
            services.AddSingleton<AppSearch.IAppInfoListCreation, AppSearch.AppInfoListCreation>();
        }
        private static void AddNotifyIconServices(this IServiceCollection services)
        {
            services.AddSingleton<INotifyIconWrapper, NotifyIconWrapper>();
        }
        private static void AddRegistryWatcherServices(this IServiceCollection services)
        {
            services.AddSingleton<RegistryWatcher.SwapMouseButtonsWatcher>();
            services.AddSingleton<RegistryWatcher.ISwapMouseButtonsWatcher>(p =>
            {
                return p.GetRequiredService<RegistryWatcher.SwapMouseButtonsWatcher>();
            });
        }
        private static void AddWindowsEventServices(this IServiceCollection collection)
        {
            // Transient, so every resolution builds a new message-only window rather than sharing
            // one.
            collection.AddTransient<WindowHandle.IMessageOnlyWindow, WindowHandle.MessageOnlyWindow>();
            collection.AddSingleton<HidTransaction.HidConnectionEvent>();
            collection.AddSingleton<SessionNotification.SessionPowerEvent>();
            collection.AddSingleton<HidInput.VendorInputEvent>();
        }
        private static void AddSettingLoadServices(this IServiceCollection collection)
        {
            collection.AddSingleton<JsonIO.IJsonReader, JsonIO.JsonReader>();
            collection.AddSingleton<UserSettingReader.IUserSettingLoader, UserSettingReader.UserSettingLoader>();
            collection.AddSingleton<ShortcutDefinitionReader.IInputKeyLoader, ShortcutDefinitionReader.InputKeyLoader>();
            collection.AddSingleton<DeviceSettingReader.IDeviceSettingLoader, DeviceSettingReader.DeviceSettingLoader>();
            collection.AddSingleton<DongleSettingReader.IDongleSettingLoader, DongleSettingReader.DongleSettingLoader>();
            collection.AddSingleton<InstallerSetting.IInstallerSettingIo, InstallerSetting.InstallerSettingIo>();
            collection.AddSingleton<AppSettingReader.IAppSettingLoader, AppSettingReader.AppSettingLoader>();
        }
        private static void AddConfigurationServices(this IServiceCollection collection)
        {
            // Each of these factories calls GetAppSetting when first resolved, so theme, language
            // and notification state reflect the settings at that moment.
            collection.AddSingleton<Gesture.IGestureEntryBase>(p =>
            {
                var appSetting = p.GetRequiredService<AppSettingReader.IAppSettingLoader>().GetAppSetting();
                return new Gesture.GestureEntryBase
                {
                    CurrentTheme = appSetting.Theme
                };
            });
            collection.AddSingleton<Gesture.IGestureEntry>(p =>
            {
                // IGestureEntry resolves to the same GestureEntryBase object as IGestureEntryBase.
                return p.GetRequiredService<Gesture.IGestureEntryBase>();
            });
            collection.AddSingleton<I18n.LanguageSelector>(p =>
            {
                var appSetting = p.GetRequiredService<AppSettingReader.IAppSettingLoader>().GetAppSetting();
                return new I18n.LanguageSelector(appSetting.Language);
            });
            collection.AddSingleton<UiNotification.IToast>(p =>
            {
                var appSetting = p.GetRequiredService<AppSettingReader.IAppSettingLoader>().GetAppSetting();
                // ActivatorUtilities fills Toast's constructor from the container even though
                // Toast itself is not registered; the notification flag is applied before the
                // instance is handed out.
                var toast = ActivatorUtilities.CreateInstance<UiNotification.Toast>(p);
                toast.UpdateNotificationEnable(appSetting.Notification);
                return toast;
            });
            collection.AddSingleton<DeviceControlPropertyCollector.IHardwareConfigCreation,
                                    DeviceControlPropertyCollector.HardwareConfigCreation>();
            collection.AddSingleton<DeviceControlPropertyCollector.IFunctionSettingBuilder,
                                    DeviceControlPropertyCollector.FunctionSettingBuilder>();
            collection.AddSingleton<DeviceControlPropertyCollector.IDeviceControlPropertyCollection,
                                    DeviceControlPropertyCollector.DeviceControlPropertyCollection>();
        }
        private static void AddDeviceControlServices(this IServiceCollection collection)
        {
            collection.AddSingleton<DeviceControl.FilterDriver.DeviceControlInfrastructure>();
            collection.AddSingleton<DeviceControl.DeviceControlConnector>();
            collection.AddSingleton<DeviceControl.IDeviceControlConnector>(p =>
            {
                return p.GetRequiredService<DeviceControl.DeviceControlConnector>();
            });
        }
        private static void AddIpcServices(this IServiceCollection collection)
        {
            collection.AddSingleton<IpcConnector.AppSettingContext>();
            collection.AddSingleton<IpcConnector.JsonReadServices>();
            // Registered by concrete type only, so it is resolved as IpcConnector, not through an
            // interface.
            collection.AddSingleton<IpcConnector>();
        }
    }
}
