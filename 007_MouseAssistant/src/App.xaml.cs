/*
 * Manages the tray program's startup and exit and builds its services. At startup it scans the
 * arguments for an uninstall request and sends any request to the running copy over a named pipe.
 * If another copy is already running, this copy sends it the show-window command and shuts down.
 * Services are built and the main module started only when neither case applies. On exit the
 * module stops before the container is disposed.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using Sytemex.ErrorCollector;
using Microsoft.Extensions.DependencyInjection;
using UICommunication;

namespace MouseAssistant;

/// <summary>
/// App.xaml の相互作用ロジック
/// </summary>
public partial class App
{
    /// <summary>
    /// Assigned at the start of the Startup handler and nullable because the constructor runs
    /// before that.
    /// </summary>
    private ErrorLogger? errorLogger;

    /// <summary>
    /// Returns true only if the last "/uninstall" argument was delivered to the running copy; a
    /// failed send resets the result to false, and any other argument is only logged. Matching goes
    /// through ToLower, so "/UNINSTALL" also counts. With no arguments the result is false.
    /// </summary>
    private bool CheckUninstall(IEnumerable<string> args)
    {
        bool retVal = false;
        foreach (string i in args)
        {
            if (i.ToLower() == "/uninstall")
            {
                // The pipe name and command string are the ones InternalPipeServer matches to
                // close the UI and shut down.
                bool res = NamedPipeClient.Send("de33602f231d4702a200cc51ae1ec03d", "{31868E39-205A-4A25-8133-60746D2C2597}");
                // Shutdown is requested whether the send worked or not, and the Startup handler
                // keeps running after this call.
                Dispatcher.Invoke(Shutdown);
                if (!res)
                {
                    retVal = false;
                    errorLogger?.LogError("[App] Failed to send uninstall command.", nameof(CheckUninstall));
                    continue;
                }
                retVal = true;
                continue;
            }
            errorLogger?.LogError("[App] Invalid argument ：" + i, nameof(CheckUninstall));
        }
        return retVal;
    }
    public App()
    {
        // Both handlers capture these so Exit can clean up what Startup created; they stay null
        // when this copy never started its services.
        ServiceProvider? provider = null;
        ModuleRegister? mainModule = null;
        Startup += (_, e) =>
        {
            errorLogger = ErrorLogger.Instance;

            bool isUninstall = CheckUninstall(e.Args);
            // This check runs whatever the uninstall result is; when another copy is running, that
            // copy also receives the show-window command.
            bool isLaunched =
                DoubleLaunch.IsTrue();

            if (isLaunched)
            {
                // InternalPipeServer maps this command string to uiLaunch, so the running copy
                // opens its window.
                if (!NamedPipeClient.Send("de33602f231d4702a200cc51ae1ec03d", "{26F003D2-CE00-4064-BE41-6C5EE18B54E7}"))
                {
                    errorLogger.LogError("[App] Failed to send app command.", ".ctor");
                }
                Dispatcher.Invoke(Shutdown);
            }

            // For example, a first plain launch gives isUninstall false and isLaunched false, so
            // it is the only case that reaches this block and builds services.
            if (!isUninstall && !isLaunched)
            {
                provider =
                    DiContainerFactory.Create(errorLogger);

                mainModule = new ModuleRegister(provider);
                mainModule.Start();
            }
        };
        // The module was created from the provider, so it is stopped while its services still
        // exist; both calls are null-safe for copies that never started.
        Exit += (_, _) =>
        {
            mainModule?.Stop();
            provider?.Dispose();
        };
    }
}

/// <summary>
/// Registers each group in turn and returns the built provider; singleton instances are created on
/// first resolution.
/// </summary>
internal static class DiContainerFactory
{
    internal static ServiceProvider Create(IErrorLogger log)
    {
        ServiceCollection collection = [];
        // The generic type is inferred as IErrorLogger, so every service asking for that interface
        // shares this one logger.
        collection.AddSingleton(log);

        collection.AddDeviceCoreServices();
        collection.AddIpcCoreServices();
        collection.AddNotifyIconServices();
        collection.AddRegistryWatcherServices();
        collection.AddWindowsEventServices();
        collection.AddSettingLoadServices();
        collection.AddConfigurationServices();
        collection.AddDeviceControlServices();
        collection.AddIpcServices();

        return collection.BuildServiceProvider();
    }
    internal static void AddDeviceCoreServices(this IServiceCollection services)
    {
        services.AddSingleton<BluetoothLE.IGattAccessProvider, BluetoothLE.GattAccessProvider>();
        services.AddSingleton<MappDriver.FunctionInstaller>();
        // Both driver interfaces resolve the one FunctionInstaller singleton, the same pattern
        // used for NodePipeServer and DeviceControlConnector.
        services.AddSingleton<MappDriver.ISoftwareDriver>(p =>
            p.GetRequiredService<MappDriver.FunctionInstaller>());
        services.AddSingleton<MappDriver.IDriverInterfaceController>(p =>
            p.GetRequiredService<MappDriver.FunctionInstaller>());
        services.AddSingleton<DeviceDetection.DeviceEnumeration>();
    }
    internal static void AddIpcCoreServices(this IServiceCollection services)
    {
        services.AddSingleton<NodePipeServer>();
        services.AddSingleton<INodePipeServer>(p => p.GetRequiredService<NodePipeServer>());
        services.AddSingleton<AppSearch.IAppInfoListCreation, AppSearch.AppInfoListCreation>();
    }
    internal static void AddNotifyIconServices(this IServiceCollection services)
    {
        services.AddSingleton<INotifyIconWrapper, NotifyIconWrapper>();
    }
    internal static void AddRegistryWatcherServices(this IServiceCollection services)
    {
        services.AddSingleton<RegistryWatcher.ISwapMouseButtonsWatcher, RegistryWatcher.SwapMouseButtonsWatcher>();
        services.AddSingleton<RegistryWatcher.IReverseMouseScrollWatcher, RegistryWatcher.ReverseMouseScrollWatcher>();
        services.AddSingleton<RegistryWatcher.ILeaveOnWithMouseWatcher, RegistryWatcher.LeaveOnWithMouseWatcher>();
    }
    internal static void AddWindowsEventServices(this IServiceCollection collection)
    {
        // Transient, so every resolution gets a new instance.
        collection.AddTransient<WindowHandle.IMessageOnlyWindow, WindowHandle.MessageOnlyWindow>();
        collection.AddSingleton<HidTransaction.HidConnectionEvent>();
        collection.AddSingleton<SessionNotification.SessionPowerEvent>();
        collection.AddSingleton<HidInput.VendorInputEvent>();
    }
    internal static void AddSettingLoadServices(this IServiceCollection collection)
    {
        collection.AddSingleton<JsonIO.IJsonReader, JsonIO.JsonReader>();
        collection.AddSingleton<UserSettingReader.IUserSettingLoader, UserSettingReader.UserSettingLoader>();
        collection.AddSingleton<ShortcutDefinitionReader.IInputKeyLoader, ShortcutDefinitionReader.InputKeyLoader>();
        collection.AddSingleton<DeviceSettingReader.IDeviceSettingLoader, DeviceSettingReader.DeviceSettingLoader>();
        collection.AddSingleton<DongleSettingReader.IDongleSettingLoader, DongleSettingReader.DongleSettingLoader>();
        collection.AddSingleton<InstallerSetting.IInstallerSettingIo, InstallerSetting.InstallerSettingIo>();
        collection.AddSingleton<AppSettingReader.IAppSettingLoader, AppSettingReader.AppSettingLoader>();
    }
    internal static void AddConfigurationServices(this IServiceCollection collection)
    {
        // Theme, language and the notification flag are read from the app setting when each
        // service is first resolved, not at registration.
        collection.AddSingleton<Gesture.IGestureEntryBase>(p =>
        {
            var setting = p.GetRequiredService<AppSettingReader.IAppSettingLoader>().GetAppSetting();
            return new Gesture.GestureEntryBase(){CurrentTheme = setting.Theme};
        });
        // IGestureEntry resolves to the same object as IGestureEntryBase.
        collection.AddSingleton<Gesture.IGestureEntry>(p =>
            p.GetRequiredService<Gesture.IGestureEntryBase>());
        
        collection.AddSingleton<I18n.LanguageSelector>(p =>
        {
            var setting = p.GetRequiredService<AppSettingReader.IAppSettingLoader>().GetAppSetting();
            return new I18n.LanguageSelector(setting.Language);
        });
        
        collection.AddSingleton<UiNotification.IToast>(p =>
        {
            var setting = p.GetRequiredService<AppSettingReader.IAppSettingLoader>().GetAppSetting();
            // ActivatorUtilities fills Toast's constructor parameters from the container, so the
            // notification flag is applied before the instance is handed out.
            var toast = ActivatorUtilities.CreateInstance<UiNotification.Toast>(p);
            toast.UpdateNotificationEnable(setting.Notification);
            return toast;
        });
        
        collection.AddSingleton<DeviceControlPropertyCollector.IHardwareConfigCreation, DeviceControlPropertyCollector.HardwareConfigCreation>();
        collection.AddSingleton<DeviceControlPropertyCollector.IFunctionSettingBuilder, DeviceControlPropertyCollector.FunctionSettingBuilder>();
        collection.AddSingleton<DeviceControlPropertyCollector.IDeviceControlPropertyCollection, DeviceControlPropertyCollector.DeviceControlPropertyCollection>();
    }
    internal static void AddDeviceControlServices(this IServiceCollection collection)
    {
        collection.AddSingleton<DeviceControl.SW.FilterDriver.DeviceControlInfrastructure>();
        collection.AddSingleton<DeviceControl.DeviceControlConnector>();
        collection.AddSingleton<DeviceControl.IDeviceControlConnector>(p =>
            p.GetRequiredService<DeviceControl.DeviceControlConnector>());
    }
    internal static void AddIpcServices(this IServiceCollection collection)
    {
        collection.AddSingleton<IpcConnector.AppSettingContext>();
        collection.AddSingleton<IpcConnector.JsonReadServices>();
        collection.AddSingleton<IpcConnector>();
    }
}
