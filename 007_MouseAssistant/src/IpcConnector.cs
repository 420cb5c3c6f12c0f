/*
 * Connects the device-control layer to the settings UI over a named pipe, in both directions.
 * Device state events arrive through OnDeviceStateChanged and go out as status messages. UI
 * requests arrive through UiRequestReceived, which parses the request type and passes the payload
 * to a private helper that calls device control or the settings loaders. Serial numbers travel as
 * hyphenated hex text made by BitConverter.ToString and are turned back into bytes by ToByteArray
 * before device control is called. Two flags set by UI requests gate gesture results and
 * foreground-app reports, and each flag is cleared once its result has been sent. Dispose removes
 * the event subscription made in the constructor.
 */
using AppSearch;
using AppSettingReader;
using DeviceControl;
using DeviceControl.HW;
using DeviceDetection;
using DeviceSettingReader;
using Gesture;
using HidInput;
using I18n;
using InstallerSetting;
using JsonIO;
using Launcher;
using MappDriver;
using ReferenceSource;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UICommunication;
using UiNotification;
using UserSettingReader;

namespace MouseAssistant
{
    /// <summary>
    /// Owns one subscription to deviceControl.DeviceStateChanged for its whole lifetime, so an
    /// instance must be disposed to stop receiving device events.
    /// </summary>
    internal class IpcConnector : IDisposable
    {
        /// <summary>
        /// Makes Dispose idempotent, so a second call does not try to unsubscribe again.
        /// </summary>
        private bool disposedValue;
        private readonly INodePipeServer namedPipeServer;
        private readonly IDeviceControlConnector deviceControl;
        private readonly IGestureEntryBase gestureEntry;
        private readonly IAppInfoListCreation appInfoListCreation;
        private readonly LanguageSelector languageSelector;
        private readonly IDeviceSettingLoader deviceLoader;
        private readonly DongleSettingReader.IDongleSettingLoader dongleLoader;
        private readonly IAppSettingLoader appLoader;
        private readonly IInstallerSettingIo installerSettingIo;
        private readonly IToast toast;
        /// <summary>
        /// Set by a SetGestureInputForwarding request and read by RespondGestureResult, which
        /// clears it after a gesture-end (SETUP) result is sent. Each enable therefore yields at most one
        /// gesture result.
        /// </summary>
        private bool gestureInputForwarding;
        /// <summary>
        /// One-shot flag set by the UI and cleared by RespondForegroundApp after its first report.
        /// </summary>
        private bool isWatchForgroundWindow;

        /// <summary>
        /// Takes the loaders and app-wide services as two bundles and copies each member into its
        /// own field, so later code does not depend on the bundles.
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
            // Subscribes before the loaders are assigned. The matching unsubscribe is in
            // Dispose(bool).
            this.deviceControl.DeviceStateChanged += OnDeviceStateChanged;
            this.gestureEntry = gestureEntry;
            this.appInfoListCreation = appInfoListCreation;
            languageSelector = appSettingContext.LanguageSelector;
            toast = appSettingContext.Toast;
            appLoader = jsonReadServices.AppSettingLoader;
            deviceLoader = jsonReadServices.DeviceSettingLoader;
            dongleLoader = jsonReadServices.DongleSettingLoader;
            installerSettingIo = jsonReadServices.InstallerSettingIo;
            // Both flags start false, so no gesture results or foreground apps are forwarded until
            // the UI asks for them.
            gestureInputForwarding = false;
            isWatchForgroundWindow = false;
        }

        /// <summary>
        /// Only senders that implement IReadOnlyControlledDevice are handled. Each case also needs
        /// the sender's Hw_Information to be HwDeviceInformation, except the firmware-progress
        /// case, which uses only the tuple payload. Events that match no case, or that fail a
        /// pattern, are dropped without sending anything.
        /// </summary>
        private void OnDeviceStateChanged(object sender, DeviceStateChangedEventArgs e)
        {
            if (sender is not IReadOnlyControlledDevice device)
            {
                return;
            }

            switch (e.NotificationType)
            {
                // The when guard checks the sender's instance, but the reported device comes from
                // e.Data, so both must be HwDeviceInformation. A non-matching sender falls through
                // to default.
                case DeviceStateNotificationType.OnInitDonglePortDevice when device.Read(ReadProperty.Hw_Information) is HwDeviceInformation:
                    if (e.Data is not HwDeviceInformation added)
                    {
                        return;
                    }
                    SendDeviceArrived(added);
                    break;

                case DeviceStateNotificationType.OnRemovalDonglePortDevice when device.Read(ReadProperty.Hw_Information) is HwDeviceInformation:
                    if (e.Data is not HwDeviceInformation removed)
                    {
                        return;
                    }
                    SendDeviceRemoved(removed);
                    break;

                // A pairing start timeout is reported under the same message type as a pairing
                // removal status, with result fixed to false and a fixed reason.
                case DeviceStateNotificationType.OnPairingTimeout:
                    if (device.Read(ReadProperty.Hw_Information) is not HwDeviceInformation instancePath)
                    {
                        return;
                    }
                    namedPipeServer.UpdateStatus(
                        SendMessageType.FailParing,
                        new
                        {
                            device = new HwDevice(BitConverter.ToString(instancePath.SerialNumber), instancePath.VendorId, instancePath.ProductId, device.Revision),
                            result = false,
                            reason = PairingFailureReason.StartPairTimeOut.ToString()
                        });
                    break;

                // The payload must be a two-element tuple of (device info, byte progress). ITuple
                // matches both Tuple and ValueTuple, and any other shape or element type is
                // ignored. This reports only in-progress percentages; the final 100 percent
                // message comes from UpdateDeviceFw.
                case DeviceStateNotificationType.FwUpdateState when e.Data is ITuple fwStatus:
                    if (fwStatus.Length is not 2)
                    {
                        return;
                    }
                    if (fwStatus[0] is not HwDeviceInformation hwDeviceInformation)
                    {
                        return;
                    }
                    if (fwStatus[1] is not byte progress)
                    {
                        return;
                    }
                    namedPipeServer.UpdateStatus(
                        SendMessageType.FwUpdateStatus,
                        new
                        {
                            serial = BitConverter.ToString(hwDeviceInformation.SerialNumber),
                            percent = progress,
                            status = FwUpdateStatus.processing.ToString()
                        });
                    break;

                // Forwards the MAC address, device type and PIN code from the pairing start
                // result, keyed by the sender's own identity.
                case DeviceStateNotificationType.PinCodeReceived when e.Data is PairingStartResult pairingStartResult:
                    if (device.Read(ReadProperty.Hw_Information) is not HwDeviceInformation instance)
                    {
                        break;
                    }
                    namedPipeServer.UpdateStatus(
                        SendMessageType.StartPairing,
                        new
                        {
                            device = new HwDevice(BitConverter.ToString(instance.SerialNumber), instance.VendorId, instance.ProductId, instance.Revision),
                            macAddress = pairingStartResult.macAddress,
                            deviceType = pairingStartResult.deviceType,
                            pinCode = pairingStartResult.pinCode
                        });
                    break;

                // The integer payload is sent to the UI under the name count.
                case DeviceStateNotificationType.PinPressProgress when e.Data is int port:
                    if (device.Read(ReadProperty.Hw_Information) is not HwDeviceInformation portNotifier)
                    {
                        break;
                    }
                    namedPipeServer.UpdateStatus(
                        SendMessageType.NotifyPort,
                        new
                        {
                            device = new HwDevice(BitConverter.ToString(portNotifier.SerialNumber), portNotifier.VendorId, portNotifier.ProductId, portNotifier.Revision),
                            count = port
                        });
                    break;

                // The payload is (success flag, optional failure reason). When no reason is given,
                // detail?.ToString() yields null, so the reason field is null. Success and failure
                // both use the FailParing message type and are told apart by the result field.
                case DeviceStateNotificationType.PairingCompleted when e.Data is ValueTuple<bool, PairingFailureReason?> removeStatus:
                    if (device.Read(ReadProperty.Hw_Information) is not HwDeviceInformation instancePath2)
                    {
                        return;
                    }
                    bool isSucceeded = removeStatus.Item1;
                    PairingFailureReason? detail = removeStatus.Item2;
                    namedPipeServer.UpdateStatus(
                        SendMessageType.FailParing,
                        new
                        {
                            device = new HwDevice(BitConverter.ToString(instancePath2.SerialNumber), instancePath2.VendorId, instancePath2.ProductId, instancePath2.Revision),
                            result = isSucceeded,
                            reason = detail?.ToString()
                        });
                    break;

                // The scanned devices are forwarded unchanged, keyed by the sender's serial in
                // hyphenated hex.
                case DeviceStateNotificationType.ScanDevicesDetected when e.Data is ScanDeviceInfo[] scannedDevices:
                    if (device.Read(ReadProperty.Hw_Information) is not HwDeviceInformation instancePath3)
                    {
                        return;
                    }
                    namedPipeServer.UpdateStatus(
                        SendMessageType.ScanModeResult,
                        new
                        {
                            serial = BitConverter.ToString(instancePath3.SerialNumber),
                            devices = scannedDevices
                        });
                    break;

                // Sends nothing from the event itself. It re-reads the full dongle status through
                // SendDongleRead, which turns the serial into text and back into bytes.
                case DeviceStateNotificationType.OnDonglePortDeviceConnectionChanged:
                    if (device.Read(ReadProperty.Hw_Information) is not HwDeviceInformation dongleInstance)
                    {
                        return;
                    }
                    SendDongleRead(BitConverter.ToString(dongleInstance.SerialNumber));
                    break;

                default:
                    return;
            }
        }

        /// <summary>
        /// Returns true only when the request type parses and its handler reports success. An
        /// unparsable type returns false at once. Enum.TryParse also accepts numeric text, even for
        /// a value the enum does not define; such a value matches no case and returns false.
        /// </summary>
        public bool UiRequestReceived(RequestDataFormat<string> e)
        {
            bool isAccepted = false;

            if (!Enum.TryParse(typeof(ReceiveRequestType), e.type, out var requestType))
            {
                return false;
            }
            if (requestType == null)
            {
                return false;
            }

            switch ((ReceiveRequestType)requestType)
            {
                case ReceiveRequestType.LoadUserSetting:
                    // A payload that does not deserialize gives null. ReloadUserSetting ignores
                    // null, yet the request still counts as accepted.
                    var mouse = JsonParse.DeserializeJson<Information>(e.data);
                    ReloadUserSetting(mouse);
                    isAccepted = true;
                    break;

                case ReceiveRequestType.OpenWinBluetoothSetting:
                    // Opens the Windows Bluetooth settings page; the result is whatever the
                    // launcher returns.
                    isAccepted = CrossLauncherBase.Launch("ms-settings:bluetooth");
                    break;

                case ReceiveRequestType.OpenWinTouchpadSetting:
                    isAccepted = CrossLauncherBase.Launch("ms-settings:mousetouchpad");
                    break;

                case ReceiveRequestType.OpenVirtualKeyboard:
                    // Expands %SystemRoot% so the on-screen keyboard is launched by its full path
                    // rather than through a search.
                    isAccepted = CrossLauncherBase.Launch(Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\osk.exe"));
                    break;

                case ReceiveRequestType.ReloadMappSetting:
                    ReloadMappSetting();
                    isAccepted = true;
                    break;

                case ReceiveRequestType.SetGestureInputForwarding:
                    // e.response carries the on/off value. RespondGestureResult reads this flag.
                    gestureInputForwarding = e.response;
                    isAccepted = true;
                    break;

                case ReceiveRequestType.SetFgWindowWatchinStatus:
                    // RespondForegroundApp consumes this flag on its next call.
                    isWatchForgroundWindow = e.response;
                    isAccepted = true;
                    break;

                case ReceiveRequestType.RequestBatteryLevel:
                    isAccepted = RespondBatteryLevel();
                    break;

                case ReceiveRequestType.UiCreated:
                    // The payload is a list of application paths, and the UI receives app info
                    // built for exactly those paths.
                    isAccepted = RespondAppIcon(JsonParse.DeserializeJson<List<string>>(e.data)!);
                    break;

                case ReceiveRequestType.RequestAppList:
                    isAccepted = RespondAppList();
                    break;

                case ReceiveRequestType.RequestCurose:
                    // A null deserialization becomes an empty array, so the UI still gets a
                    // response, with an empty list.
                    isAccepted = RespondDeviceSettingList(JsonParse.DeserializeJson<Information[]>(e.data) ?? Array.Empty<Information>());
                    break;

                case ReceiveRequestType.RequestHwSetting:
                    isAccepted = SendHwRead(JsonParse.DeserializeJson<HwIoRequestFormat>(e.data)!);
                    break;

                case ReceiveRequestType.EditHwSetting:
                    isAccepted = HwWrite(JsonParse.DeserializeJson<HwIoRequestFormat>(e.data)!);
                    break;

                case ReceiveRequestType.ResetHwSetting:
                    isAccepted = RunFactoryReset(JsonParse.DeserializeJson<FactoryResetInfo>(e.data)!);
                    break;

                case ReceiveRequestType.UpdateDeviceFw:
                    isAccepted = UpdateDeviceFw(JsonParse.DeserializeJson<DeviceUpdateInfo>(e.data)!);
                    break;

                case ReceiveRequestType.RequestDongleStatus:
                case ReceiveRequestType.RequestScanResult:
                    // The payload may arrive wrapped in quote characters, which Trim('"') strips
                    // before parsing. A missing device or serial becomes an empty string, which
                    // ToByteArray turns into an empty byte array.
                    isAccepted = SendDongleRead(JsonParse.DeserializeJson<HwDevice>(e.data.Trim('"'))?.serial ?? string.Empty);
                    break;

                case ReceiveRequestType.StartPairing:
                    isAccepted = StartDongleParing(JsonParse.DeserializeJson<DonglePortInfo>(e.data.Trim('"')));
                    break;
                // These three request types share one handler: each stops pairing on the dongle
                // named by the payload's serial.
                case ReceiveRequestType.StopPairing:
                case ReceiveRequestType.PairingCompleted:
                case ReceiveRequestType.RemoveForgetPasingDevice:
                    isAccepted = StopDongleParing(JsonParse.DeserializeJson<HwDevice>(e.data.Trim('"')));
                    break;

                case ReceiveRequestType.RemovePortSetting:
                    isAccepted = RemovePortSetting(JsonParse.DeserializeJson<DonglePortInfo>(e.data.Trim('"')));
                    break;
                case ReceiveRequestType.RestartScanMode:
                    // Uses the serial-only StartPairing overload, so no port is passed.
                    isAccepted = StartDongleParing(JsonParse.DeserializeJson<HwDevice>(e.data.Trim('"'))?.serial ?? string.Empty);
                    break;
                case ReceiveRequestType.ConnectScannedDevice:
                    isAccepted = ConnectScannedDevice(JsonParse.DeserializeJson<ScannedDevicePairingInfo>(e.data)!);
                    break;

                case ReceiveRequestType.RemovePairing:
                    // Same helper name as RemovePortSetting above, but this overload identifies
                    // the paired device by MAC address instead of port.
                    isAccepted = RemovePortSetting(JsonParse.DeserializeJson<DongleAddressInfo>(e.data.Trim('"')));
                    break;
            }
            return isAccepted;
        }

        /// <summary>
        /// Used for devices that device control does not treat as hardware-controlled (the SwControl
        /// class in RespondUiStarted). Only HID usages pass, and only models found in the device
        /// settings. The UI receives the stored setting object itself.
        /// </summary>
        public bool SendDeviceArrived(DeviceDetection.DeviceInformation added)
        {
            if (DeviceUsage.GetType(added.Usage, added.UsagePage) == DeviceType.Other)
            {
                return false;
            }

            var (isKnownDevice, device) = deviceLoader.GetSelectedDeviceSetting(
                added.VendorId,
                added.ProductId,
                added.Revision,
                DeviceType.Hid);
            if (!isKnownDevice)
            {
                return false;
            }

            return namedPipeServer.UpdateStatus(SendMessageType.DeviceArrived, device);
        }

        /// <summary>
        /// Looks up the model's settings, then adjusts them by device class. For IstProFeature, eahp is
        /// cleared and multi-connect is allowed only over USB. For IstPlusFeature, eahp gets the
        /// available command list. Other classes keep the loaded settings with reading true.
        /// Returns false for unknown models without sending anything.
        /// </summary>
        public bool SendDeviceArrived(HwDeviceInformation hwDeviceInformation)
        {
            var (isKnownDevice, device) = deviceLoader.GetSelectedDeviceSetting(
                hwDeviceInformation.VendorId,
                hwDeviceInformation.ProductId,
                hwDeviceInformation.Revision,
                DeviceType.Hid);
            if (!isKnownDevice)
            {
                return false;
            }
            var (type, commandList) = deviceControl.GetAvailableCommands(hwDeviceInformation.SerialNumber);
            bool allowMultiConnect = true;
            switch (type)
            {
                case DeviceControlPropertyCollector.DeviceClassType.IstProFeature:
                    device.hw_device.func.eahp = null;
                    // Example: an IstProFeature device connected other than by USB gets reading = false, and
                    // the follow-up HwRead below is skipped.
                    allowMultiConnect = hwDeviceInformation.ConnectType == ConnectType.wired;
                    break;
                case DeviceControlPropertyCollector.DeviceClassType.IstPlusFeature:
                    device.hw_device.func.eahp = new()
                    {
                        command_list = commandList
                    };
                    break;
            }

            // The serial goes out as BitConverter text, for example bytes {0x0A, 0xFF} become
            // "0A-FF". vid, pid and rev come from the matched setting, not from the hardware
            // report.
            var data = new
            {
                device = new HwDevice(BitConverter.ToString(hwDeviceInformation.SerialNumber), device.vid, device.pid, device.rev),
                battery_value = hwDeviceInformation.BatteryLevel,
                connect = hwDeviceInformation.ConnectType.ToString(),
                fw_version = hwDeviceInformation.FwVersion,
                setting = device,
                reading = allowMultiConnect
            };

            bool isResponded = namedPipeServer.UpdateStatus(SendMessageType.HwDeviceArrived, data);

            // Only a USB-connected IstProFeature device gets its current hardware settings pushed right after
            // arrival. The &= makes the result true only if both sends succeed.
            if (isKnownDevice && type == DeviceControlPropertyCollector.DeviceClassType.IstProFeature && allowMultiConnect)
            {
                isResponded &= SendHwRead(hwDeviceInformation);
            }
            return isResponded;
        }

        /// <summary>
        /// Uses the dongle settings rather than the device settings and reports the dongle under
        /// the DonglePairing message type. Unknown dongle models are not announced.
        /// </summary>
        public bool SendDongleArrived(HwDeviceInformation hwDongleInformation)
        {
            var (isKnownDevice, dongle) = dongleLoader.GetSelectedDongleSetting(
                hwDongleInformation.VendorId,
                hwDongleInformation.ProductId,
                hwDongleInformation.Revision,
                DeviceType.Hid);
            if (!isKnownDevice)
            {
                return false;
            }

            var data = new
            {
                device = new HwDevice(BitConverter.ToString(hwDongleInformation.SerialNumber), dongle.vid, dongle.pid, dongle.rev),
                fw_version = hwDongleInformation.FwVersion,
                setting = dongle
            };

            return namedPipeServer.UpdateStatus(SendMessageType.DonglePairing, data);
        }

        /// <summary>
        /// Applies the same HID and known-model filter as arrival, but sends only vid, pid and rev,
        /// so the UI can match the removal by model.
        /// </summary>
        public bool SendDeviceRemoved(DeviceDetection.DeviceInformation removed)
        {
            if (DeviceUsage.GetType(removed.Usage, removed.UsagePage) == DeviceType.Other)
            {
                return false;
            }

            var (isKnownDevice, device) = deviceLoader.GetSelectedDeviceSetting(
                removed.VendorId,
                removed.ProductId,
                removed.Revision,
                DeviceType.Hid);
            if (!isKnownDevice)
            {
                return false;
            }

            var device1 = new Information()
            {
                vid = device.vid,
                pid = device.pid,
                rev = device.rev,
            };

            return namedPipeServer.UpdateStatus(SendMessageType.DeviceRemoved, device1);
        }

        /// <summary>
        /// Unlike the model-only overload, identifies the device by serial and includes the
        /// connection type, so the UI can tell which of several same-model devices left.
        /// </summary>
        public bool SendDeviceRemoved(HwDeviceInformation hwDeviceInformation)
        {
            var (isKnownDevice, device) = deviceLoader.GetSelectedDeviceSetting(
               hwDeviceInformation.VendorId,
               hwDeviceInformation.ProductId,
               hwDeviceInformation.Revision,
               DeviceType.Hid);
            if (!isKnownDevice)
            {
                return false;
            }
            var data = new
            {
                device = new HwDevice(BitConverter.ToString(hwDeviceInformation.SerialNumber), device.vid, device.pid, device.rev),
                connection = hwDeviceInformation.ConnectType.ToString()
            };
            return namedPipeServer.UpdateStatus(SendMessageType.HwDeviceRemoved, data);
        }

        /// <summary>
        /// Looks the model up in the dongle settings and sends only the dongle's identity.
        /// </summary>
        public bool SendDongleRemoved(HwDeviceInformation hwDongleInformation)
        {
            var (isKnownDevice, device) = dongleLoader.GetSelectedDongleSetting(
               hwDongleInformation.VendorId,
               hwDongleInformation.ProductId,
               hwDongleInformation.Revision,
               DeviceType.Hid);
            if (!isKnownDevice)
            {
                return false;
            }
            var dongle = new HwDevice(BitConverter.ToString(hwDongleInformation.SerialNumber), device.vid, device.pid, device.rev);
            return namedPipeServer.UpdateStatus(SendMessageType.DongleRemoved, dongle);
        }


        /// <summary>
        /// Sent as a request to the UI, not as a status or response message.
        /// </summary>
        public bool SendShowSettingApp()
        {
            return namedPipeServer.Request(SendRequestType.ShowSettingApp);
        }

        public bool SendCloseSettingApp()
        {
            return namedPipeServer.Request(SendRequestType.CloseSettingApp);
        }

        /// <summary>
        /// Order matters here. A pending installer language is sent first and its settings file is
        /// deleted only after a successful send, so a failed send is retried on the next start. The
        /// version response comes next; if it fails, no devices are replayed. Every current device
        /// is then replayed by class. Individual device sends are not checked, so after the version
        /// step the result is always true.
        /// </summary>
        public bool RespondUiStarted(IEnumerable<DeviceDetection.DeviceInformation> devices)
        {
            if (installerSettingIo.IsExist())
            {
                var installerLanguage = installerSettingIo.GetInstallerSetting().Language;
                if (namedPipeServer.Respond(SendMessageType.LanguageLaunchedUp, installerLanguage.ToString()))
                {
                    installerSettingIo.DeleteInstallerSetting();
                }
            }

            if (!namedPipeServer.Respond(SendMessageType.UiLaunchedUp, VersionDefinition.GetJsonObject()))
            {
                return false;
            }

            foreach (var device in devices)
            {
                var deviceType = deviceControl.GetSelectDeviceProperty(device.InstancePath).DeviceClassType;
                switch (deviceType)
                {
                    case DeviceControlPropertyCollector.DeviceClassType.IstProFeature:
                    case DeviceControlPropertyCollector.DeviceClassType.IstPlusFeature:
                        var hwdevice = deviceControl.GetHwDeviceInfo(device.InstancePath);
                        SendDeviceArrived(hwdevice);
                        break;

                    case DeviceControlPropertyCollector.DeviceClassType.G1000Feature:
                    // The dongle is announced before the devices on its ports, so the UI knows the
                    // dongle before any of its paired devices appear.
                    case DeviceControlPropertyCollector.DeviceClassType.ER10Feature:

                        var dongle = deviceControl.GetHwDeviceInfo(device.InstancePath);
                        _ = SendDongleArrived(dongle);
                        var pairedDevices = deviceControl.GetPortDeviceInfoMap(device.InstancePath);
                        foreach (var paieredDevice in pairedDevices.Values)
                        {
                            SendDeviceArrived(paieredDevice);
                        }
                        break;

                    case DeviceControlPropertyCollector.DeviceClassType.SwControl:
                        // Goes through the overload that filters by HID usage and known model.
                        SendDeviceArrived(device);
                        break;
                }
            }

            return true;
        }

        /// <summary>
        /// Does nothing unless the UI enabled forwarding, and only for events whose decoded app
        /// function is gesture input. Start is passed to the gesture entry without telling the UI.
        /// End collects the result, clears the flag and sends the result, so later gestures are not
        /// forwarded until the UI enables forwarding again.
        /// </summary>
        public bool RespondGestureResult(VendorInputEventArgs e)
        {
            if (!gestureInputForwarding)
            {
                return false;
            }

            var appFunction = DeviceControl.SW.FilterDriver.MappConfigDataAdapter.DecodeAppFunctionId(e.Data).Function;
            const ushort AppFuncGestureInput = 0x0201;
            if (appFunction != AppFuncGestureInput)
            {
                return false;
            }

            switch (e.Function)
            {
                case (ushort)FullFunctionDefinition.MappFunc.SETUP:
                    var result = gestureEntry.EndGesture(e.InstancePath);
                    gestureInputForwarding = false;
                    return namedPipeServer.Respond(SendMessageType.GestureResult, result);

                case (ushort)FullFunctionDefinition.MappFunc.APP_GESTURE:
                    return gestureEntry.StartGesture(e.InstancePath);
            }
            return false;
        }

        /// <summary>
        /// Ignores a null payload. The reload result from device control is discarded.
        /// </summary>
        private void ReloadUserSetting(Information? mouse)
        {
            if (mouse == null)
            {
                return;
            }
            deviceControl.ReloadUserSetting(mouse.vid, mouse.pid, mouse.rev);
        }

        /// <summary>
        /// Re-reads the app settings file and pushes the language, gesture theme and notification
        /// switch into the running services, so these changes apply without a restart.
        /// </summary>
        private void ReloadMappSetting()
        {
            var settings = appLoader.GetAppSetting();
            languageSelector.CurrentLanguage = settings.Language;
            gestureEntry.CurrentTheme = settings.Theme;
            toast.UpdateNotificationEnable(settings.Notification);
        }

        /// <summary>
        /// Sends one BatteryStatus message per device and ignores send failures. It returns true
        /// even when there are no devices.
        /// </summary>
        private bool RespondBatteryLevel()
        {
            var batteryLevels = deviceControl.GetBatteryStatusAll();
            foreach (var level in batteryLevels)
            {
                _ = namedPipeServer.Respond(SendMessageType.BatteryStatus, level);
            }

            return true;
        }

        /// <summary>
        /// Guards against a payload that deserialized to null, since UiRequestReceived passes the
        /// result through unchecked.
        /// </summary>
        private bool RespondAppIcon(IReadOnlyList<string> appPath)
        {
            if (appPath == null)
            {
                return false;
            }
            var appInfoList = appInfoListCreation.Create(appPath);
            return namedPipeServer.Respond(SendMessageType.AppIconCreated, appInfoList);
        }

        private bool RespondAppList()
        {
            var appInfoList = appInfoListCreation.Create();
            return namedPipeServer.Respond(SendMessageType.AppListCreated, appInfoList);
        }

        /// <summary>
        /// Reports at most one foreground app per UI request. The flag is cleared before sending,
        /// so a failed send is not retried.
        /// </summary>
        public bool RespondForegroundApp(string appPath)
        {
            if (!isWatchForgroundWindow)
            {
                return false;
            }

            var appInfoList = appInfoListCreation.Create(new List<string> { appPath });
            isWatchForgroundWindow = false;
            return namedPipeServer.Respond(SendMessageType.ForegroundAppCreated, appInfoList);
        }

        /// <summary>
        /// Models missing from the device settings are skipped without error, so the list sent to
        /// the UI can be shorter than the request, or empty.
        /// </summary>
        private bool RespondDeviceSettingList(Information[] informations)
        {
            var deviceSettingList = new List<DeviceSetting>();

            foreach (var info in informations)
            {
                var (isSuccessful, s) = deviceLoader.GetSelectedDeviceSetting(info.vid, info.pid, info.rev, DeviceType.Hid);
                if (isSuccessful)
                {
                    deviceSettingList.Add(s);
                }
            }

            return namedPipeServer.Respond(SendMessageType.DeviceSettingListCreated, deviceSettingList);
        }

        /// <summary>
        /// Builds a full read for a device the service already knows: the selected connect id plus
        /// all user settings read back by serial.
        /// </summary>
        private bool SendHwRead(HwDeviceInformation hwDeviceInformation)
        {
            var (isKnownDevice, device) = deviceLoader.GetSelectedDeviceSetting(
                hwDeviceInformation.VendorId,
                hwDeviceInformation.ProductId,
                hwDeviceInformation.Revision,
                DeviceType.Hid);
            if (!isKnownDevice)
            {
                return false;
            }
            var hwDeviceRequest = new HwIoRequestFormat
            {
                device = new HwDevice(BitConverter.ToString(hwDeviceInformation.SerialNumber), device.vid, device.pid, device.rev),
                connecter_id = deviceControl.GetSelectionConnectId(hwDeviceInformation.SerialNumber),
                setting = deviceControl.GetHwUserSetting(hwDeviceInformation.SerialNumber).ToArray()
            };
            return namedPipeServer.UpdateStatus(SendMessageType.HwRead, hwDeviceRequest);
        }

        /// <summary>
        /// Answers a UI read. It returns only the settings named in request.setting and echoes
        /// request.device as given. connecter_id is not filled here.
        /// </summary>
        private bool SendHwRead(HwIoRequestFormat request)
        {
            if (request == null)
            {
                return false;
            }
            // If the serial text is malformed, ToByteArray yields an empty array, which is what
            // device control receives.
            var serial = ToByteArray(request.device.serial);

            var hwDeviceRequest = new HwIoRequestFormat
            {
                device = request.device,
                setting = deviceControl.GetHwUserSetting(serial, request.setting).ToArray()
            };
            return namedPipeServer.UpdateStatus(SendMessageType.HwRead, hwDeviceRequest);
        }

        /// <summary>
        /// The UI's requested settings go to device control unchanged, and the write result is
        /// returned.
        /// </summary>
        private bool HwWrite(HwIoRequestFormat request)
        {
            if (request == null)
            {
                return false;
            }
            var serial = ToByteArray(request.device.serial);
            return deviceControl.EditHwUserSetting(serial, request.setting);
        }

        /// <summary>
        /// Resets only the setting categories listed in the request for the device with that
        /// serial.
        /// </summary>
        private bool RunFactoryReset(FactoryResetInfo resetInfo)
        {
            if (resetInfo == null)
            {
                return false;
            }
            var serial = ToByteArray(resetInfo.serial);
            return deviceControl.RunFactoryReset(serial, resetInfo.categories);
        }

        /// <summary>
        /// The dongle's class decides the message type. Any other class, including a serial that
        /// device control does not recognise, sends nothing and returns false.
        /// </summary>
        private bool SendDongleRead(string serial)
        {
            var bytes = ToByteArray(serial);
            var (type, status) = deviceControl.GetDongleStatus(bytes);
            return type switch
            {
                DeviceControlPropertyCollector.DeviceClassType.G1000Feature => namedPipeServer.UpdateStatus(SendMessageType.DongleStatus, status),
                DeviceControlPropertyCollector.DeviceClassType.ER10Feature => namedPipeServer.UpdateStatus(SendMessageType.PlusDongleStatus, status),
                _ => false,
            };
        }

        /// <summary>
        /// Removes the pairing stored on the given dongle port.
        /// </summary>
        private bool RemovePortSetting(DonglePortInfo portInfo)
        {
            if (portInfo == null)
            {
                return false;
            }
            var serial = ToByteArray(portInfo.serial);
            return deviceControl.RemovePortSetting(serial, portInfo.port);
        }

        /// <summary>
        /// Overload that identifies the pairing by MAC address instead of port number.
        /// </summary>
        private bool RemovePortSetting(DongleAddressInfo addressInfo)
        {
            if (addressInfo == null)
            {
                return false;
            }
            var serial = ToByteArray(addressInfo.serial);
            return deviceControl.RemovePortSetting(serial, addressInfo.macAddress);
        }

        /// <summary>
        /// Starts pairing on the given dongle port.
        /// </summary>
        private bool StartDongleParing(DonglePortInfo portInfo)
        {
            if (portInfo == null)
            {
                return false;
            }
            var serial = ToByteArray(portInfo.serial);
            return deviceControl.StartPairing(serial, portInfo.port);
        }

        /// <summary>
        /// Starts pairing with no port given.
        /// </summary>
        private bool StartDongleParing(string serial)
        {
            var serial0 = ToByteArray(serial);
            return deviceControl.StartPairing(serial0);
        }

        /// <summary>
        /// Only the serial is used. The vid, pid and rev in the payload are ignored.
        /// </summary>
        private bool StopDongleParing(HwDevice device)
        {
            if (device == null)
            {
                return false;
            }
            var serial = ToByteArray(device.serial);
            return deviceControl.StopPairing(serial);
        }

        /// <summary>
        /// Sends a final status of 100 percent whether the update succeeded or failed; the status
        /// field carries success or failure. A reboot is attempted only after a successful update,
        /// and the result is true only if both succeed.
        /// </summary>
        private bool UpdateDeviceFw(DeviceUpdateInfo deviceUpdateInfo)
        {
            bool isSucceeded = false;
            if (deviceUpdateInfo == null)
            {
                return isSucceeded;
            }

            var serial = ToByteArray(deviceUpdateInfo.device.serial);
            isSucceeded = deviceControl.UpdateFirmware(serial, deviceUpdateInfo);

            namedPipeServer.UpdateStatus(SendMessageType.FwUpdateStatus,
                new
                {
                    serial = deviceUpdateInfo.device.serial,
                    percent = 100,
                    status = isSucceeded ? FwUpdateStatus.success.ToString() : FwUpdateStatus.failure.ToString()
                });

            if (isSucceeded)
            {
                isSucceeded &= deviceControl.RebootDevice(serial);
            }

            return isSucceeded;
        }

        private bool ConnectScannedDevice(ScannedDevicePairingInfo pairingInfo)
        {
            if (pairingInfo == null)
            {
                return false;
            }
            var serial = ToByteArray(pairingInfo.serial);
            return deviceControl.ConnectScannedDevice(serial, pairingInfo.macAddress, pairingInfo.deviceType);
        }

        /// <summary>
        /// Inverse of BitConverter.ToString. Example: "0A-FF" splits into "0A" and "FF" and gives
        /// {0x0A, 0xFF}. Any part that is not exactly two hex characters, as in "A-FF", makes the
        /// whole result an empty array rather than a partial one. Null, empty or whitespace input
        /// also gives an empty array.
        /// </summary>
        private byte[] ToByteArray(string serial)
        {
            if (string.IsNullOrWhiteSpace(serial))
            {
                return Array.Empty<byte>();
            }
            string[] serialBytes = serial.Split('-');
            var bytes = new byte[serialBytes.Length];

            for (int i = 0; i < serialBytes.Length; i++)
            {
                if (serialBytes[i].Length != 2)
                {
                    return Array.Empty<byte>();
                }

                if (!byte.TryParse(serialBytes[i], NumberStyles.HexNumber, null, out bytes[i]))
                {
                    return Array.Empty<byte>();
                }
            }
            return bytes;
        }

        /// <summary>
        /// Checks the device settings first and the dongle settings second, so a model listed in
        /// both gets the device entry's rev. The rev returned is the one stored in the settings,
        /// cast to ushort.
        /// </summary>
        private (bool isCaptured, ushort rev_ui) GetRevUi(ushort vid, ushort pid, ushort rev, DeviceType deviceType)
        {
            var (isCapturedDevice, device) = deviceLoader.GetSelectedDeviceSetting(vid, pid, rev, deviceType);
            if (isCapturedDevice)
            {
                return (true, (ushort)device.rev);
            }
            var (isCaptureDongle, dongle) = dongleLoader.GetSelectedDongleSetting(vid, pid, rev, deviceType);
            if (isCaptureDongle)
            {
                return (true, (ushort)dongle.rev);
            }
            return (false, 0);
        }

        /// <summary>
        /// Only managed cleanup is done, and only when disposing is true; it removes the
        /// constructor's event subscription.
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
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Bundles the four settings readers so the constructor takes one argument for them. The
        /// primary-constructor values can be overridden through the init properties.
        /// </summary>
        internal class JsonReadServices(
            IAppSettingLoader app,
            IDeviceSettingLoader device,
            DongleSettingReader.IDongleSettingLoader dongle,
            IInstallerSettingIo installer
        )
        {
            public IAppSettingLoader AppSettingLoader { get; init; } = app;
            public IDeviceSettingLoader DeviceSettingLoader { get; init; } = device;
            public DongleSettingReader.IDongleSettingLoader DongleSettingLoader { get; init; } = dongle;
            public IInstallerSettingIo InstallerSettingIo { get; init; } = installer;
        }

        /// <summary>
        /// Bundles the language selector and toast service that ReloadMappSetting updates.
        /// </summary>
        public class AppSettingContext(LanguageSelector lang, IToast toast)
        {
            public LanguageSelector LanguageSelector { get; init; } = lang;
            public IToast Toast { get; init; } = toast;
        }
    }
}
