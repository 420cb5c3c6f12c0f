/*
 * Connects a settings UI, reached through a named-pipe server, to the device-control layer for
 * mice and USB receivers. UiRequestReceived parses each incoming request by name and passes it to
 * a handler. Handlers reload settings, open Windows pages, query devices or write to hardware, and
 * each returns a bool. Outbound messages go through the pipe server: UpdateStatus for unsolicited
 * status, Respond for replies to the UI, and Request for window commands. Two flags set by UI
 * requests allow gesture results and the foreground app to be forwarded. The constructor
 * subscribes to deviceControl.DeviceStateChanged and Dispose removes that subscription.
 */
using AppSearch;
using AppSettingReader;
using DeviceControl;
using DeviceControl.FilterDriver;
using DeviceDetection;
using DeviceSettingReader;
using DongleSettingReader;
using Gesture;
using HidInput;
using InstallerSetting;
using I18n;
using JsonIO;
using Launcher;
using MappDriver.FullFunctionDefinition;
using ValreDex.StructDefinition;
using ReferenceSource;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UICommunication;
using UiNotification;
using UserSettingReader;

namespace MouseAssistant
{
    /// <summary>
    /// Besides the two request flags and the disposed marker, all state lives in the injected
    /// services; this class only translates between them and pipe messages.
    /// </summary>
    internal class IpcConnector : IDisposable
    {
        #region private members

        /// <summary>
        /// Makes Dispose(bool) idempotent, so the event handler is detached at most once.
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// Carries all traffic to the UI.
        /// </summary>
        private readonly INodePipeServer namedPipeServer;

        /// <summary>
        /// Source of hardware information and target of hardware writes, and the publisher of the
        /// DeviceStateChanged events handled by OnDeviceStateChanged.
        /// </summary>
        private readonly IDeviceControlConnector deviceControl;

        /// <summary>
        /// Gets its theme set in ReloadMappSetting, starts gestures directly, and is cast to
        /// IGestureEntry to end them in RespondGestureResult.
        /// </summary>
        private readonly IGestureEntryBase gestureEntry;

        private readonly IAppInfoListCreation appInfoListCreation;

        private readonly LanguageSelector languageSelector;

        private readonly IDeviceSettingLoader deviceLoader;

        private readonly IDongleSettingLoader dongleLoader;

        private readonly IAppSettingLoader appLoader;

        private readonly IInstallerSettingIo installerSettingIo;

        private readonly IToast toast;

        /// <summary>
        /// Set from e.response by a ChangeGestureInputForwardState request. RespondGestureResult
        /// returns false while it is false, and clears it after a GestureEnable event ends a
        /// gesture.
        /// </summary>
        private bool gestureInputForwarding;
        
        /// <summary>
        /// Set by a ChangeForgroundAppWatchState request and cleared by RespondForegroundApp, so
        /// each arming lets through one foreground-app message.
        /// </summary>
        private bool isWatchForgroundWindow;

        #endregion

        #region public members

        /// <summary>
        /// Subscribes to deviceControl's event, so the instance must be disposed to detach that
        /// handler. The two parameter objects are unpacked into fields and are not kept.
        /// </summary>
        public IpcConnector(
            INodePipeServer namedPipeServer,
            IDeviceControlConnector deviceControl,
            IGestureEntryBase gestureEntry,
            IAppInfoListCreation appInfoListCreation,
            JsonReadServices jsonReadServices,
            AppSettingContext appSettingContext)
        {
            this.namedPipeServer = namedPipeServer;
            this.deviceControl = deviceControl;
            deviceControl.DeviceStateChanged += OnDeviceStateChanged;
            this.gestureEntry = gestureEntry;
            this.appInfoListCreation = appInfoListCreation;

            languageSelector = appSettingContext.LanguageSelector;
            toast = appSettingContext.Toast;

            appLoader = jsonReadServices.AppSettingLoader;
            deviceLoader = jsonReadServices.DeviceSettingLoader;
            dongleLoader = jsonReadServices.DongleSettingLoader;
            installerSettingIo = jsonReadServices.InstallerSettingIo;

            // Both flags start off, so no gesture or foreground result is forwarded until the UI
            // asks for it.
            gestureInputForwarding = false;
            isWatchForgroundWindow = false;
        }

        /// <summary>
        /// Groups the four JSON-backed loaders into one constructor argument. The init-only
        /// properties are set once by its own constructor.
        /// </summary>
        internal class JsonReadServices
        {
            public IAppSettingLoader AppSettingLoader { get; init; }
            public IDeviceSettingLoader DeviceSettingLoader { get; init; }
            public IDongleSettingLoader DongleSettingLoader { get; init; }
            public IInstallerSettingIo InstallerSettingIo { get; init; }

            public JsonReadServices(
                IAppSettingLoader app,
                IDeviceSettingLoader device,
                IDongleSettingLoader dongle,
                IInstallerSettingIo installer)
            {
                AppSettingLoader = app;
                DeviceSettingLoader = device;
                DongleSettingLoader = dongle;
                InstallerSettingIo = installer;
            }
        }

        /// <summary>
        /// Groups the language selector and toast notifier, which ReloadMappSetting updates along
        /// with the gesture theme.
        /// </summary>
        public class AppSettingContext
        {
            public LanguageSelector LanguageSelector { get; init; }
            public IToast Toast { get; init; }

            public AppSettingContext(
                LanguageSelector lang,
                IToast toast)
            {
                LanguageSelector = lang;
                Toast = toast;
            }
        }

        /// <summary>
        /// Maps e.type by name to ReceiveRequestType; this TryParse overload is case-sensitive. A
        /// numeric string such as "3" also parses, and a value with no case reaches default and
        /// returns false. e.data holds the JSON payload for each type, and e.response is the on/off
        /// value for the two state toggles.
        /// </summary>
        public bool UiRequestReceived(RequestDataFormat<string> e)
        {
            var result = false;

            if (!Enum.TryParse(typeof(ReceiveRequestType), e.type, out var type))
            {
                return false;
            }

            if (type == null)
            {
                return false;
            }

            switch ((ReceiveRequestType)type)
            {
                case ReceiveRequestType.ChangeUserSetting:
                    // A payload that deserialises to null is ignored by ReloadUserSetting, but the
                    // request still reports true.
                    ReloadUserSetting(JsonParse.DeserializeJson<Information>(e.data));
                    result = true;
                    break;
                case ReceiveRequestType.OpenWindowsBluetoothSetting:
                    // Opens a Windows Settings page through its ms-settings URI.
                    result = CrossLauncherBase.Launch("ms-settings:bluetooth");
                    break;
                case ReceiveRequestType.OpenWindowsTouchpadSetting:
                    result = CrossLauncherBase.Launch("ms-settings:mousetouchpad");
                    break;
                case ReceiveRequestType.OpenOnScreenKeyboard:
                    // Resolves %SystemRoot% first, so on a typical install the result is
                    // C:\Windows\System32\osk.exe.
                    result = CrossLauncherBase.Launch(Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\osk.exe"));
                    break;
                case ReceiveRequestType.ChangeAppSetting:
                    ReloadMappSetting();
                    result = true;
                    break;
                case ReceiveRequestType.ChangeGestureInputForwardState:
                    // The bool carried in e.response switches forwarding on or off.
                    gestureInputForwarding = e.response;
                    result = true;
                    break;
                case ReceiveRequestType.ChangeForgroundAppWatchState:
                    isWatchForgroundWindow = e.response;
                    break;
                case ReceiveRequestType.GetBatteryState:
                    result = RespondBatteryLevel();
                    break;
                case ReceiveRequestType.GetAppIcon:
                    result = RespondAppIcon(JsonParse.DeserializeJson<List<string>>(e.data));
                    break;
                case ReceiveRequestType.GetAppList:
                    result = RespondAppList();
                    break;
                case ReceiveRequestType.GetDeviceDefaultSetting:
                    // A null payload becomes an empty array, so the UI still gets a DeviceSetting
                    // reply, just an empty one.
                    result = RespondDeviceSettingList(JsonParse.DeserializeJson<Information[]>(e.data) ?? Array.Empty<Information>());
                    break;
                case ReceiveRequestType.SendHwSetting:
                    result = HwWrite(JsonParse.DeserializeJson<HwIoRequestFormat>(e.data));
                    break;
                case ReceiveRequestType.SendFactoryReset:
                    result = RunFactoryReset(JsonParse.DeserializeJson<FactoryResetInfo>(e.data));
                    break;
                case ReceiveRequestType.UpdateFirmware:
                    result = UpdateDeviceFw(JsonParse.DeserializeJson<DeviceUpdateInfo>(e.data));
                    break;
                case ReceiveRequestType.GetDongle:
                    // Trim('"') strips leading and trailing double quotes from e.data before
                    // parsing. A missing device or serial becomes an empty string, which
                    // SendDongleRead rejects because it does not yield 8 bytes.
                    result = SendDongleRead(JsonParse.DeserializeJson<HwDevice>(e.data.Trim('"'))?.serial ?? string.Empty);
                    break;
                case ReceiveRequestType.StartDonglePairing:
                    result = StartDongleParing(JsonParse.DeserializeJson<DonglePortInfo>(e.data.Trim('"')));
                    break;
                case ReceiveRequestType.StopDonglePairing:
                    result = StopDongleParing(JsonParse.DeserializeJson<HwDevice>(e.data.Trim('"')));
                    break;
                case ReceiveRequestType.RemovePortSetting:
                    result = RemovePortSetting(JsonParse.DeserializeJson<DonglePortInfo>(e.data.Trim('"')));
                    break;
                default:
                    break;
            }

            return result;
        }

        /// <summary>
        /// HID-level arrival. Non-mouse usages are dropped, then the stored setting for the
        /// VID/PID/revision is looked up and sent as is. An unknown device sends nothing and
        /// returns false.
        /// </summary>
        public bool SendDeviceArrived(DeviceInformation added)
        {
            if (DeviceUsage.GetType(added.Usage, added.UsagePage) != DeviceType.Mouse)
            {
                return false;
            }

            var (result, setting) = deviceLoader.GetSelectedDeviceSetting((int)added.VendorId, (int)added.ProductId, (int)added.Revision, DeviceType.Mouse);
            if (!result)
            {
                return false;
            }

            return namedPipeServer.UpdateStatus(SendMessageType.DeviceArrived, setting);
        }

        /// <summary>
        /// Hardware-level arrival. The status includes the serial, battery level, connection type,
        /// firmware version and setting. Only wired devices are then read through SendHwRead.
        /// </summary>
        public bool SendDeviceArrived(SytemexDeviceInformation hwDeviceInformation)
        {
            var (result, setting) = deviceLoader.GetSelectedDeviceSetting(hwDeviceInformation.vendorId, hwDeviceInformation.productId, hwDeviceInformation.revision, DeviceType.Mouse);
            if (!result)
            {
                return false;
            }

            // Only ConnectionMethod.Drect maps to Wired (see ToConnectType), so wireless and
            // Bluetooth devices get hwControl = false.
            var useHwIo = ToConnectType(hwDeviceInformation.connection.method) == ConnectType.Wired;

            var response = new
            {
                device = new HwDevice(
                    BitConverter.ToString(hwDeviceInformation.serialNumber),
                    setting.vid,
                    setting.pid,
                    setting.rev),

                battery = hwDeviceInformation.powerState.batteryLevel,

                connect = ToConnectType(hwDeviceInformation.connection.method).ToString(),

                firmware = new Version(
                    hwDeviceInformation.firmware.firmVersion.major,
                    hwDeviceInformation.firmware.firmVersion.minor,
                    hwDeviceInformation.firmware.firmVersion.patch),

                setting,

                hwControl = useHwIo
            };

            // Short-circuit order matters. If the status send fails, or the device is not wired,
            // SendHwRead is skipped. A wireless device therefore returns false even after its
            // status was sent.
            return namedPipeServer.UpdateStatus(SendMessageType.StatusUpdated, response) && useHwIo && SendHwRead(hwDeviceInformation);
        }

        public bool SendDongleArrived(SytemexDeviceInformation hwDongleInformation)
        {
            var (result, setting) = dongleLoader.GetSelectedDongleSetting(
                hwDongleInformation.vendorId,
                hwDongleInformation.productId,
                hwDongleInformation.revision,
                DeviceType.Mouse);

            if (!result)
            {
                return false;
            }

            // The receiver message uses fw and property, unlike the firmware and setting names in
            // the device message.
            var response = new
            {
                device = new HwDevice(
                    BitConverter.ToString(hwDongleInformation.serialNumber),
                    setting.vid,
                    setting.pid,
                    setting.rev),

                fw = new Version(
                    hwDongleInformation.firmware.firmVersion.major,
                    hwDongleInformation.firmware.firmVersion.minor,
                    hwDongleInformation.firmware.firmVersion.patch),

                property = setting
            };

            return namedPipeServer.UpdateStatus(SendMessageType.DonglePortStateUpdated, response);
        }

        public bool SendDeviceRemoved(DeviceInformation removed)
        {
            if (DeviceUsage.GetType(removed.Usage, removed.UsagePage) != DeviceType.Mouse)
            {
                return false;
            }

            var (result, setting) = deviceLoader.GetSelectedDeviceSetting((int)removed.VendorId, (int)removed.ProductId, (int)removed.Revision, DeviceType.Mouse);
            if (!result)
            {
                return false;
            }

            // The HID removal message carries only the three identifiers from the stored setting,
            // not the whole setting.
            var information = new Information
            {
                vid = setting.vid,
                pid = setting.pid,
                rev = setting.rev
            };

            return namedPipeServer.UpdateStatus(SendMessageType.DeviceRemoved, information);
        }

        /// <summary>
        /// Hardware-level removal is reported as HwIoStopped with serial and connection type, not
        /// as DeviceRemoved.
        /// </summary>
        public bool SendDeviceRemoved(SytemexDeviceInformation hwDeviceInformation)
        {
            var (result, setting) = deviceLoader.GetSelectedDeviceSetting(
                hwDeviceInformation.vendorId,
                hwDeviceInformation.productId,
                hwDeviceInformation.revision,
                DeviceType.Mouse);

            if (!result)
            {
                return false;
            }

            var response = new
            {
                device = new HwDevice(
                    BitConverter.ToString(hwDeviceInformation.serialNumber),
                    setting.vid,
                    setting.pid,
                    setting.rev),

                connect = ToConnectType(hwDeviceInformation.connection.method).ToString()
            };

            return namedPipeServer.UpdateStatus(SendMessageType.HwIoStopped, response);
        }

        public bool SendDongleRemoved(SytemexDeviceInformation hwDongleInformation)
        {
            var (result, setting) = dongleLoader.GetSelectedDongleSetting(
                hwDongleInformation.vendorId,
                hwDongleInformation.productId,
                hwDongleInformation.revision,
                DeviceType.Mouse);

            if (!result)
            {
                return false;
            }

            var device = new HwDevice(
                BitConverter.ToString(hwDongleInformation.serialNumber),
                setting.vid,
                setting.pid,
                setting.rev);

            return namedPipeServer.UpdateStatus(SendMessageType.DonglePortStateRemoved, device);
        }

        /// <summary>
        /// Stored receiver settings are pushed only if the show-window request succeeded.
        /// </summary>
        public bool SendShowSettingApp() => namedPipeServer.Request(SendRequestType.ShowUiWindow) && SendDongleSetting();

        public bool SendCloseSettingApp() => namedPipeServer.Request(SendRequestType.CloseUiWindow);

        /// <summary>
        /// Replays the current state to a freshly started UI in a fixed order: installed language
        /// (once), version, stored receiver settings, then every present device.
        /// </summary>
        public bool RespondUiStarted(IEnumerable<DeviceInformation> devices)
        {
            if (installerSettingIo.IsExist())
            {
                var language = installerSettingIo.GetInstallerSetting().Language;
                // The installer setting file is deleted only after the language was sent
                // successfully, so a failed send leaves it for the next UI start.
                if (namedPipeServer.Respond(SendMessageType.InstalledLanguage, language.ToString()))
                {
                    installerSettingIo.DeleteInstallerSetting();
                }
            }

            // If the version or receiver settings fail to send, no devices are replayed.
            // SendDongleSetting also returns false when no receiver settings are stored.
            if (!namedPipeServer.Respond(SendMessageType.Version, VersionDefinition.GetJsonObject()) || !SendDongleSetting())
            {
                return false;
            }

            // Results of the per-device sends are ignored. Once the preamble succeeds the method
            // returns true, even if every device lookup fails.
            foreach (var device in devices)
            {
                var prop = deviceControl.GetSelectDeviceProperty(device.InstancePath);
                switch (prop.DeviceClassType)
                {
                    case DeviceControlPropertyCollector.DeviceClassType.Device:
                        var hdInfo = deviceControl.GetHwDeviceInfo(device.InstancePath);
                        SendDeviceArrived(hdInfo);
                        break;
                    // A receiver is announced first, then each device in its port map, so the UI
                    // knows the receiver before its paired devices.
                    case DeviceControlPropertyCollector.DeviceClassType.UsbReceiver:
                        SendDongleArrived(deviceControl.GetHwDeviceInfo(device.InstancePath));
                        foreach (var portDevice in deviceControl.GetPortDeviceInfoMap(device.InstancePath).Values)
                        {
                            SendDeviceArrived(portDevice);
                        }
                        break;
                    // Bluetooth filter devices have no hardware information here and go through
                    // the HID overload.
                    case DeviceControlPropertyCollector.DeviceClassType.BTFilter:
                        SendDeviceArrived(device);
                        break;
                    default:
                        break;
                }
            }

            return true;
        }

        /// <summary>
        /// Forwards an event only if forwarding is armed and the event's data decodes to the
        /// GestureInputForwardingFlag function. Anything else returns false.
        /// </summary>
        public bool RespondGestureResult(VendorInputEventArgs e)
        {
            if (!gestureInputForwarding)
            {
                return false;
            }

            var appFunction = MappConfigDataAdapter.DecodeAppFunctionId(e.Data);
            if (appFunction.Function != (uint)BasicFunction.GestureInputForwardingFlag)
            {
                return false;
            }

            // e.Function goes through short before the MappFunc cast. GestureStart begins capture
            // and leaves forwarding armed. GestureEnable ends capture, disarms forwarding and
            // returns the collected entries to the UI.
            switch ((MappFunc)(short)e.Function)
            {
                case MappFunc.GestureEnable:
                    var entries = ((IGestureEntry)gestureEntry).EndGesture(e.InstancePath);
                    gestureInputForwarding = false;
                    return namedPipeServer.Respond(SendMessageType.GestureEntry, entries);
                case MappFunc.GestureStart:
                    return gestureEntry.StartGesture(e.InstancePath);
                default:
                    return false;
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Sends one DonglePortStateUpdated per stored receiver setting, with an empty serial
        /// because no physical receiver is involved. With none stored it returns false. &amp;=
        /// keeps sending after a failure, and the result is false if any send failed.
        /// </summary>
        private bool SendDongleSetting()
        {
            var result = true;
            var settings = dongleLoader.GetDongleSettingAll();
            if (settings.Length < 1)
            {
                return false;
            }

            foreach (var setting in settings)
            {
                var notify = new
                {
                    device = new HwDevice(
                        string.Empty,
                        setting.vid,
                        setting.pid,
                        setting.rev),

                    property = setting
                };

                result &= namedPipeServer.UpdateStatus(SendMessageType.DonglePortStateUpdated, notify);
            }
            return result;
        }

        /// <summary>
        /// Asks device control to reload the user setting for one model, identified by vid, pid and
        /// rev; null input is ignored.
        /// </summary>
        private void ReloadUserSetting(Information mouse)
        {
            if (mouse == null)
            {
                return;
            }

            deviceControl.ReloadUserSetting(mouse.vid, mouse.pid, mouse.rev);
        }

        /// <summary>
        /// Re-reads the app setting file and applies language, gesture theme and notification state
        /// right away.
        /// </summary>
        private void ReloadMappSetting()
        {
            var setting = appLoader.GetAppSetting();

            languageSelector.CurrentLanguage = setting.Language;
            gestureEntry.CurrentTheme = setting.Theme;
            toast.UpdateNotificationEnable(setting.Notification);
        }

        /// <summary>
        /// Sends one Battery reply per entry from device control. Send results are ignored, so this
        /// is true even with no devices or failed sends.
        /// </summary>
        private bool RespondBatteryLevel()
        {
            foreach (var level in deviceControl.GetBatteryStatusAll())
            {
                namedPipeServer.Respond(SendMessageType.Battery, level);
            }

            return true;
        }

        /// <summary>
        /// Builds app info, including icons, for the given paths; a null list sends nothing.
        /// </summary>
        private bool RespondAppIcon(IReadOnlyList<string> appPath)
        {
            if (appPath == null)
            {
                return false;
            }

            var info = appInfoListCreation.Create(appPath);
            return namedPipeServer.Respond(SendMessageType.AppIcon, info);
        }

        /// <summary>
        /// With no argument, Create builds the full app list.
        /// </summary>
        private bool RespondAppList()
        {
            var info = appInfoListCreation.Create();
            return namedPipeServer.Respond(SendMessageType.AppList, info);
        }

        /// <summary>
        /// One-shot: the flag is cleared before sending, so a failed send still needs a new watch
        /// request.
        /// </summary>
        public bool RespondForegroundApp(string appPath)
        {
            if (!isWatchForgroundWindow)
            {
                return false;
            }

            // The collection expression wraps the single path in a list for Create.
            var info = appInfoListCreation.Create([appPath]);
            isWatchForgroundWindow = false;

            return namedPipeServer.Respond(SendMessageType.ForegroundApp, info);
        }

        /// <summary>
        /// Models without a stored setting are skipped. A reply is always sent, possibly empty, for
        /// example three requested models of which one is known gives a one-element list.
        /// </summary>
        private bool RespondDeviceSettingList(Information[] informations)
        {
            var settings = new List<DeviceSetting>();

            foreach (var information in informations)
            {
                var (result, setting) = deviceLoader.GetSelectedDeviceSetting(
                    information.vid,
                    information.pid,
                    information.rev,
                    DeviceType.Mouse);

                if (result)
                {
                    settings.Add(setting);
                }
            }

            return namedPipeServer.Respond(SendMessageType.DeviceSetting, settings);
        }

        /// <summary>
        /// Sends the device's connector id and its current hardware user setting as UseHwIo. Called
        /// only for wired devices, after their status message.
        /// </summary>
        private bool SendHwRead(SytemexDeviceInformation hwDeviceInformation)
        {
            var (result, setting) = deviceLoader.GetSelectedDeviceSetting(
                hwDeviceInformation.vendorId,
                hwDeviceInformation.productId,
                hwDeviceInformation.revision,
                DeviceType.Mouse);

            if (!result)
            {
                return false;
            }

            var response = new HwIoRequestFormat
            {
                device = new HwDevice(
                    BitConverter.ToString(hwDeviceInformation.serialNumber),
                    setting.vid,
                    setting.pid,
                    setting.rev),

                connecter_id = deviceControl.GetSelectionConnectId(hwDeviceInformation.serialNumber),

                setting = deviceControl.GetHwUserSetting(hwDeviceInformation.serialNumber).ToArray()
            };

            return namedPipeServer.UpdateStatus(SendMessageType.UseHwIo, response);
        }

        /// <summary>
        /// The serial must decode to exactly 8 bytes, such as "01-23-45-67-89-AB-CD-EF", before any
        /// write reaches the device. Empty or malformed serials return false.
        /// </summary>
        private bool HwWrite(HwIoRequestFormat request)
        {
            if (request == null)
            {
                return false;
            }

            var serialNumber = ToByteArray(request.device.serial);
            if (serialNumber.Length != 8)
            {
                return false;
            }

            return deviceControl.EditHwUserSetting(serialNumber, request.setting);
        }

        /// <summary>
        /// Same 8-byte serial check, then the listed categories are reset on that device.
        /// </summary>
        private bool RunFactoryReset(FactoryResetInfo resetInfo)
        {
            if (resetInfo == null)
            {
                return false;
            }

            var serialNumber = ToByteArray(resetInfo.serial);
            if (serialNumber.Length != 8)
            {
                return false;
            }

            return deviceControl.RunFactoryReset(serialNumber, resetInfo.categories);
        }

        /// <summary>
        /// Reads the receiver's port status by serial and sends it as DonglePortInformation. Called
        /// from UI requests and from device plug and removal events.
        /// </summary>
        private bool SendDongleRead(string serial)
        {
            var serialNumber = ToByteArray(serial);
            if (serialNumber.Length != 8)
            {
                return false;
            }

            var dongle = deviceControl.GetDongleStatus(serialNumber);

            return namedPipeServer.UpdateStatus(
                SendMessageType.DonglePortInformation,
                dongle);
        }

        private bool RemovePortSetting(DonglePortInfo portInfo)
        {
            if (portInfo == null)
            {
                return false;
            }

            var serialNumber = ToByteArray(portInfo.serial);
            if (serialNumber.Length != 8)
            {
                return false;
            }

            // After a successful removal the receiver is re-read, so the UI sees the updated
            // ports. A failed removal skips the re-read.
            return deviceControl.RemovePortSetting(serialNumber, portInfo.port) && SendDongleRead(portInfo.serial);
        }

        /// <summary>
        /// Starts pairing on one receiver port after the 8-byte serial check.
        /// </summary>
        private bool StartDongleParing(DonglePortInfo portInfo)
        {
            if (portInfo == null)
            {
                return false;
            }

            var serialNumber = ToByteArray(portInfo.serial);
            if (serialNumber.Length != 8)
            {
                return false;
            }

            return deviceControl.StartPairing(serialNumber, portInfo.port);
        }

        /// <summary>
        /// Stops pairing on the whole receiver; no port is needed.
        /// </summary>
        private bool StopDongleParing(HwDevice device)
        {
            if (device == null)
            {
                return false;
            }

            var serialNumber = ToByteArray(device.serial);
            if (serialNumber.Length != 8)
            {
                return false;
            }

            return deviceControl.StopPairing(serialNumber);
        }

        /// <summary>
        /// Runs the update synchronously. Progress arrives separately through
        /// OnDeviceStateChanged's UpdateStatus case. A final 100% message is sent on both success
        /// and failure.
        /// </summary>
        private bool UpdateDeviceFw(DeviceUpdateInfo deviceUpdateInfo)
        {
            var result = false;
            if (deviceUpdateInfo == null)
            {
                return result;
            }

            var serialNumber = ToByteArray(deviceUpdateInfo.device.serial);
            if (serialNumber.Length != 8)
            {
                return result;
            }

            result = deviceControl.UpdateFirmware(serialNumber, deviceUpdateInfo);

            namedPipeServer.UpdateStatus(
                SendMessageType.FwUpdated,
                new
                {
                    serial = deviceUpdateInfo.device.serial,
                    percent = 100,
                    status = result ? FwUpdateStatus.Succeed.ToString() : FwUpdateStatus.Failed.ToString()
                });

            // The device is rebooted only after a successful update. A failed reboot makes the
            // method return false, although the UI was already sent Succeed.
            if (result)
            {
                result &= deviceControl.RebootDevice(serialNumber);
            }

            return result;
        }

        /// <summary>
        /// Maps each ConnectionType value to the ConnectType of the same name; unlisted values
        /// become Unknown.
        /// </summary>
        private static ConnectType ToConnectType(ConnectionType connectionType) => connectionType switch
        {
            ConnectionType.Unknown => ConnectType.Unknown,
            ConnectionType.Wired => ConnectType.Wired,
            ConnectionType.Wireless => ConnectType.Wireless,
            ConnectionType.Bluetooth => ConnectType.Bluetooth,
            _ => ConnectType.Unknown
        };

        /// <summary>
        /// Drect maps to Wired. Only that value makes SendDeviceArrived use hardware I/O.
        /// </summary>
        private static ConnectType ToConnectType(ConnectionMethod connectionMethod) => connectionMethod switch
        {
            ConnectionMethod.Drect => ConnectType.Wired,
            ConnectionMethod.Wireless => ConnectType.Wireless,
            ConnectionMethod.Bluetooth => ConnectType.Bluetooth,
            _ => ConnectType.Unknown
        };

        /// <summary>
        /// Turns a hyphenated hex serial back into bytes: "0A-FF" gives 0x0A, 0xFF. Any token not
        /// exactly two hex characters, such as "A-FF", or a null or blank input gives an empty
        /// array. Callers reject that through their length check.
        /// </summary>
        private byte[] ToByteArray(string serial)
        {
            if (string.IsNullOrWhiteSpace(serial))
            {
                return Array.Empty<byte>();
            }

            string[] hexByte = serial.Split('-');
            byte[] byteArray = new byte[hexByte.Length];

            for (int i = 0; i < hexByte.Length; i++)
            {
                if (hexByte[i].Length != 2 || !byte.TryParse(hexByte[i], NumberStyles.HexNumber, null, out byte value))
                {
                    return Array.Empty<byte>();
                }

                byteArray[i] = value;
            }

            return byteArray;
        }

        /// <summary>
        /// Only the managed subscription is released; there is nothing unmanaged to free.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    deviceControl.DeviceStateChanged -= OnDeviceStateChanged;
                }

                disposedValue = true;
            }
        }

        #region EventHandlers

        /// <summary>
        /// Events whose sender is not an IReadOnlyControlledDevice are ignored.
        /// </summary>
        private void OnDeviceStateChanged(object sender, DeviceStateChangedEventArgs e)
        {
            if (sender is not IReadOnlyControlledDevice device)
            {
                return;
            }

            switch (e.NotificationType)
            {
                case DeviceStateNotificationType.Plugged:
                {
                    // The sender's serial is used to refresh the receiver's port information
                    // first. The device in e.Data is then announced through the hardware-level
                    // arrival path.
                    if (device.Read(ReadProperty.DeviceAttribute, null) is not SytemexDeviceInformation sender_info)
                    {
                        return;
                    }

                    if (e.Data is not SytemexDeviceInformation arrived_info)
                    {
                        return;
                    }

                    SendDongleRead(BitConverter.ToString(sender_info.serialNumber));

                    SendDeviceArrived(arrived_info);
                }
                break;

                case DeviceStateNotificationType.Removed:
                {
                    // Port information is refreshed using the serial from e.Data, then the device
                    // is reported as HwIoStopped.
                    if (e.Data is not SytemexDeviceInformation info)
                    {
                        return;
                    }

                    SendDongleRead(BitConverter.ToString(info.serialNumber));

                    SendDeviceRemoved(info);
                }
                break;

                case DeviceStateNotificationType.DetectedBT:
                {
                    // IDs come from the sender's attribute data and the revision from the device
                    // itself. hwControl is always false for Bluetooth.
                    if (device.Read(ReadProperty.DeviceAttribute, null) is not SytemexDeviceInformation info)
                    {
                        return;
                    }

                    namedPipeServer.UpdateStatus(
                        SendMessageType.BluetoothRead,
                        new
                        {
                            device = new HwDevice(
                                    BitConverter.ToString(info.serialNumber),
                                    (int)info.vendorId,
                                    (int)info.productId,
                                    (int)device.Revision),

                            hwControl = false
                        });
                }
                break;

                case DeviceStateNotificationType.UpdateStatus:
                {
                    // e.Data must be a tuple of device information and a byte progress value,
                    // which is forwarded as the percent. UpdateDeviceFw sends the final 100%
                    // message.
                    if (e.Data is not (SytemexDeviceInformation info, byte progress))
                    {
                        return;
                    }

                    namedPipeServer.UpdateStatus(
                        SendMessageType.FwUpdated,
                        new
                        {
                            serial = BitConverter.ToString(info.serialNumber),
                            percent = progress,
                            status = FwUpdateStatus.OnProgress.ToString()
                        });
                }
                break;
                default:
                    break;
            }
        }

        #endregion

        /// <summary>
        /// SuppressFinalize follows the standard dispose pattern; Dispose(true) only unhooks the
        /// event.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
