/*
 * Connects device detection, user settings and UI requests to a registry of per-device
 * controllers. At construction and on each device arrival, it picks a controller class from the
 * property's DeviceClassType and registers it under the device instance path. If no controller can
 * be made, the property is removed again, so the property collection and the registry hold the
 * same devices. Setting reloads and foreground-window changes walk the property collection and
 * push fresh ControlledDeviceArgs into the registry. Serial-based hardware requests first resolve
 * a serial to an instance path and identifier, then read or write named properties on that
 * controller. Controller notifications come back through one handler, which handles port-device
 * arrivals and toasts itself and forwards the rest.
 */
using DeviceControl.HW;
using DeviceControl.HW.Plus.ISTPlus;
using DeviceControl.HW.Plus.M_ER10;
using DeviceControl.HW.Pro.G1000Series;
using DeviceControl.HW.Pro.ISTProSeries;
using DeviceControl.SW.FilterDriver;
using DeviceControlPropertyCollector;
using DeviceDetection;
using DeviceSettingReader;
using Sytemex.ErrorCollector;
using HidInput;
using JsonIO;
using ReferenceSource;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using static DeviceControl.SW.FilterDriver.MappConfigDataAdapter;

namespace DeviceControl
{
    /// <summary>
    /// Keeps two stores keyed by DeviceInstancePath: deviceCollection holds the properties and
    /// controlledDevices holds the controllers. Every add and remove path below touches both, and a
    /// change to one without the other would leave lookups by serial or path inconsistent.
    /// </summary>
    public sealed class DeviceControlConnector : IDeviceControlConnector, IDisposable
    {
        /// <summary>
        /// Registry of controllers keyed by device instance path. It is built here with the logger,
        /// and its DeviceStateChanged is routed to ControlledDevices_DeviceStateChanged until
        /// Dispose detaches it.
        /// </summary>
        private readonly ControlledDeviceOperation controlledDevices;
        /// <summary>
        /// Receives new-mouse announcements made here and the toast requests that controllers send
        /// back through the notification handler.
        /// </summary>
        private UiNotification.IToast Toast { get; }
        /// <summary>
        /// Property list for every detected device. All reads and scans go through its Action
        /// callback rather than direct enumeration.
        /// </summary>
        private readonly IDeviceControlPropertyCollection deviceCollection;
        /// <summary>
        /// Builds a FunctionSettingSelector from vendor, product and revision. Each one is wrapped
        /// in ControlledDeviceArgs and handed to a controller.
        /// </summary>
        private readonly IFunctionSettingBuilder functionSettingBuilder;
        private readonly IErrorLogger log;
        /// <summary>
        /// Set by the first Dispose call so that later calls do nothing.
        /// </summary>
        private bool disposedValue;
        /// <summary>
        /// Shared by every filter-installed controller created here; the feature controllers are
        /// built without it.
        /// </summary>
        private readonly SW.FilterDriver.DeviceControlInfrastructure infrastructure;

        /// <summary>
        /// Raised with the original sender for every controller notification that is not a
        /// port-device arrival or a toast request.
        /// </summary>
        public event DeviceStateChangeEventHandler? DeviceStateChanged;

        public DeviceControlConnector(IDeviceControlPropertyCollection deviceCollection, IFunctionSettingBuilder functionSettingBuilder, UiNotification.IToast toast, SW.FilterDriver.DeviceControlInfrastructure infrastructure, IErrorLogger logger)
        {
            this.deviceCollection = deviceCollection;
            this.functionSettingBuilder = functionSettingBuilder;
            // The subscription is made before any controller is added below, so notifications
            // raised by the registry during construction already reach the handler.
            controlledDevices = new(logger);
            controlledDevices.DeviceStateChanged += ControlledDevices_DeviceStateChanged;
            Toast = toast;
            this.infrastructure = infrastructure;
            log = logger;
            // Instance paths whose controller could not be created or registered. Removal waits
            // until Action has returned, so the collection is not changed while the callback
            // enumerates it.
            List<string> removeList = [];
            deviceCollection.Action(list =>
            {
                foreach (DeviceControlProperty property in list)
                {
                    IReadOnlyControlledDevice? controlledDevice = null;
                    // Args are built for every property, but only some filter-installed classes
                    // take them.
                    ControlledDeviceArgs args = new(functionSettingBuilder.Create(property.VendorId, property.ProductId, property.Revision));
                    switch (property.DeviceClassType)
                    {
                        case DeviceClassType.IstProFeature:
                            {
                                // A thrown exception is logged with the class name and leaves
                                // controlledDevice null, which the check below turns into a
                                // removal.
                                try
                                {
                                    // Each feature controller gets its own lock instance, so no
                                    // lock is shared between devices.
                                    controlledDevice = new ISTProFeatureDevice(property, new System.Threading.ReaderWriterLockSlim(), log);
                                }
                                catch (Exception e)
                                {
                                    log.LogError($"{e} TargetClass:{nameof(ISTProFeatureDevice)}");
                                }
                                break;
                            }
                        case DeviceClassType.IstProAttached:
                            controlledDevice = new ISTProFilterInstalledDevice(property, args, infrastructure, log);
                            break;
                        case DeviceClassType.G1000Feature:
                            {
                                try
                                {
                                    controlledDevice = new G1000FeatureDevice(property, new System.Threading.ReaderWriterLockSlim(), log);
                                }
                                catch (Exception e)
                                {
                                    log.LogError($"{e} TargetClass:{nameof(G1000FeatureDevice)}");
                                }
                                break;
                            }
                        case DeviceClassType.G1000DongleAttached:
                            controlledDevice = new G1000FilterInstalledDevice(property, args, infrastructure, log);
                            break;
                        case DeviceClassType.ER10Feature:
                            controlledDevice = new ER10FeatureDevice(property, new System.Threading.ReaderWriterLockSlim(), log);
                            break;
                        case DeviceClassType.ER10Attached:
                            // The M_ER10 controller is the only filter-installed one built without
                            // args; its settings arrive later through the child-specific Replace
                            // in UpdateDeviceSettings.
                            controlledDevice = new ER10FilterInstalledDevice(property, infrastructure, log);
                            break;
                        case DeviceClassType.IstPlusFeature:
                            controlledDevice = new ISTPlusFeatureDevice(property, new System.Threading.ReaderWriterLockSlim(), log);
                            break;
                        case DeviceClassType.IstPlusAttached:
                            controlledDevice = new ISTPlusFilterInstalledDevice(property, args, infrastructure, log);
                            break;
                        case DeviceClassType.SwControl:
                            controlledDevice = new FilterInstalledDevice(property, args, infrastructure, log);
                            break;
                        // An unlisted class leaves controlledDevice null and ends up in
                        // removeList.
                        default:
                            break;
                    }
                    // The null check runs first, so Add is never called with null. A false result
                    // from Add is treated like a failed creation.
                    if (controlledDevice == null || !controlledDevices.Add(property.DeviceInstancePath, controlledDevice))
                    {
                        log.LogError("[DeviceControlConnector.Constructor] failed to add controlledDevices Device:" + property.DeviceInstancePath);
                        removeList.Add(property.DeviceInstancePath);
                        // Skips the toast step, so a dropped device is never announced.
                        continue;
                    }
                    switch (property.DeviceClassType)
                    {
                        case DeviceClassType.IstProFeature:
                        case DeviceClassType.IstPlusFeature:
                        case DeviceClassType.SwControl:
                            // The toast fires only when the created controller is a
                            // FilterInstalledDevice reporting a mouse device type. The first
                            // argument comes from the controller's own hardware config and the
                            // text argument from the property's.
                            if (controlledDevice is FilterInstalledDevice filterInstalledDevice && controlledDevice.DeviceType == ReferenceSource.DeviceType.Mouse)
                                Toast.AddToastStack(filterInstalledDevice.HardwareConfig.DeviceName, UiNotification.NotificationType.DeviceAdded, property.HardwareConfig.DeviceName);
                            break;
                        default:
                            break;
                    }
                }
            });
            // Each path removed here never reached controlledDevices, so afterwards both stores
            // hold the same devices.
            foreach (string removeKey in removeList)
            {
                deviceCollection.Remove(removeKey);
            }
        }
        /// <summary>
        /// Routes controller notifications: port-device arrivals and toast requests are handled
        /// here, and every other type is re-raised.
        /// </summary>
        private void ControlledDevices_DeviceStateChanged(object? sender, DeviceStateChangedEventArgs e)
        {
            // Notifications from senders that are not controllers are dropped, including ones that
            // would otherwise be forwarded.
            if (sender is not IReadOnlyControlledDevice controlledDevice)
            {
                return;
            }
            switch (e.NotificationType)
            {
                case DeviceStateNotificationType.OnArrivalDonglePortDevice:
                    if (e.Data is IFilterDriverHwDeviceInfo info)
                    {
                        // Only the identifier half of the pair is used. It is built as a HardwareFeature
                        // device type from the port device's own vendor, product and revision.
                        IDeviceIdentifier key = deviceCollection.CreateDeviceIdentifier(info.VendorId, info.ProductId, info.Revision, ReferenceSource.DeviceType.HardwareFeature).Item2;
                        FunctionSettingSelector setting = functionSettingBuilder.Create(info.VendorId, info.ProductId, info.Revision);
                        // The port serial and the identifier-plus-args pair travel together as the
                        // value of Hw_UpdatePortDevice, sent to the controller that raised the
                        // arrival.
                        controlledDevice.Control(ControlProperty.Hw_UpdatePortDevice, (info.Serial, (IDeviceIdentifier: key, Args: new ControlledDeviceArgs(setting))));
                    }
                    break;
                // Toast requests are shown here and, like port arrivals, are not passed on to
                // DeviceStateChanged.
                case DeviceStateNotificationType.DisplayToast:
                    if (e.Data is ToastDisplay display)
                    {
                        Toast.AddToastStack(display.DeviceName, display.NotificationType, display.TextArgs);
                    }
                    break;
                default:
                    // All other notification types are forwarded unchanged. An arrival or toast
                    // whose data has the wrong type is dropped instead of forwarded.
                    DeviceStateChanged?.Invoke(sender, e);
                    break;
            }
        }
        // フォアグラウンドウィンドウの切り替え時、プロセスの実行パスを通知する
        public void ForegroundWindowUpdated(string? applicationPath)
        {
            // No target device is given, so every property and every child is refreshed, each with
            // args carrying the new application path. A null path yields the same args as a plain
            // reload.
            deviceCollection.Action(properties =>
            {
                foreach (var property in properties)
                {
                    // デバイスごとにマップ検索を行う
                    UpdateDeviceSettings(property, null, applicationPath);
                }
            });
        }

        // デバイスからインプットを受信する度に通知する
        public void UserInputUpdated(VendorInputEventArgs e)
        {
            // DecodeAppFunctionId comes from the static import of MappConfigDataAdapter. It splits
            // the vendor data into function, button position and random ID, and the raw e.Function
            // is broadcast alongside them.
            APP_FUNCTION_ID id = DecodeAppFunctionId(e.Data);
            // 受信データが制御可能なデバイスに届くようにする
            controlledDevices.BroadcastInputUpdate(new ControlInputUpdateArgs(e.Function, id.Function, id.ButtonPos, id.RandomID));
        }

        // スリープモード開始時に通知する
        public void PauseAllDevices()
        {
            // Delegates entirely to the registry; ResumeAllDevices calls the matching RestoreAll.
            controlledDevices.SaveAll();
        }

        // スリープモード解除時に通知する
        public void ResumeAllDevices()
        {
            controlledDevices.RestoreAll();
        }

        // HIDデバイス接続時に通知する
        public (bool, DeviceControlProperty) DeviceArrived(DeviceInformation added)
        {
            (bool, DeviceControlProperty) result = deviceCollection.Add(added);
            // The property collection decides first. When it rejects the device, its result is
            // returned as is and no controller is made.
            if (!result.Item1)
            {
                return result;
            }
            IReadOnlyControlledDevice? controlledDevice = null;
            ControlledDeviceArgs args = new(functionSettingBuilder.Create(result.Item2.VendorId, result.Item2.ProductId, result.Item2.Revision));
            // Uses the same class-to-controller mapping as the constructor; when a device class is
            // added, both switches need the new case.
            switch (result.Item2.DeviceClassType)
            {
                case DeviceClassType.IstProFeature:
                    {
                        try
                        {
                            controlledDevice = new ISTProFeatureDevice(result.Item2, new System.Threading.ReaderWriterLockSlim(), log);
                        }
                        catch (Exception e)
                        {
                            log.LogError($"{e} TargetClass:{nameof(ISTProFeatureDevice)}");
                        }
                        break;
                    }
                case DeviceClassType.IstProAttached:
                    controlledDevice = new ISTProFilterInstalledDevice(result.Item2, args, infrastructure, log);
                    break;
                case DeviceClassType.G1000Feature:
                    {
                        try
                        {
                            controlledDevice = new G1000FeatureDevice(result.Item2, new System.Threading.ReaderWriterLockSlim(), log);
                        }
                        catch (Exception e)
                        {
                            log.LogError($"{e} TargetClass:{nameof(G1000FeatureDevice)}");
                        }
                        break;
                    }
                case DeviceClassType.G1000DongleAttached:
                    controlledDevice = new G1000FilterInstalledDevice(result.Item2, args, infrastructure, log);
                    break;
                case DeviceClassType.ER10Feature:
                    controlledDevice = new ER10FeatureDevice(result.Item2, new System.Threading.ReaderWriterLockSlim(), log);
                    break;
                case DeviceClassType.ER10Attached:
                    controlledDevice = new ER10FilterInstalledDevice(result.Item2, infrastructure, log);
                    break;
                case DeviceClassType.IstPlusFeature:
                    controlledDevice = new ISTPlusFeatureDevice(result.Item2, new System.Threading.ReaderWriterLockSlim(), log);
                    break;
                case DeviceClassType.IstPlusAttached:
                    controlledDevice = new ISTPlusFilterInstalledDevice(result.Item2, args, infrastructure, log);
                    break;
                case DeviceClassType.SwControl:
                    controlledDevice = new FilterInstalledDevice(result.Item2, args, infrastructure, log);
                    break;
                default:
                    break;
            }
            // On failure the property just added is taken out again, so a device without a
            // controller never stays in the collection, and the caller gets false together with
            // the property.
            if (controlledDevice == null || !controlledDevices.Add(result.Item2.DeviceInstancePath, controlledDevice))
            {
                log.LogError("[DeviceControlConnector] failed to add controlledDevices Device:" + result.Item2.DeviceInstancePath);
                deviceCollection.Remove(result.Item2.DeviceInstancePath);
                return (false, result.Item2);
            }

            // Unlike construction, an arrival toasts only for the SwControl class, and again only
            // when the controller is a FilterInstalledDevice reporting a mouse.
            if (result.Item2.DeviceClassType == DeviceClassType.SwControl
                && controlledDevice is FilterInstalledDevice filterInstalledDevice
                && controlledDevice.DeviceType == ReferenceSource.DeviceType.Mouse)
            {
                Toast.AddToastStack(filterInstalledDevice.HardwareConfig.DeviceName, UiNotification.NotificationType.DeviceAdded, result.Item2.HardwareConfig.DeviceName);
            }

            return (result.Item1, result.Item2);
        }

        // HIDデバイス切断時に通知する
        public void DeviceRemoved(DeviceInformation removed)
        {
            // Both removals are attempted independently; a failure in either one only logs a
            // warning.
            if (!deviceCollection.Remove(removed))
            {
                log.LogWarning("[DeviceControlConnector] failed to remove deviceCollection Device:" + removed.InstancePath);
            }
            if (!controlledDevices.Remove(removed.InstancePath))
            {
                log.LogWarning("[DeviceControlConnector] failed to remove controlledDevices Device:" + removed.InstancePath);
            }
        }

        /// <summary>
        /// Only Bluetooth LE mice are asked for BatteryLevel: their controller reads it over GATT
        /// from the Bluetooth address, which detection gives those alone. The value comes back as
        /// an object and is converted with Convert.ToInt32.
        /// </summary>
        public IReadOnlyList<Battery> GetBatteryStatusAll()
        {
            List<Battery> result = [];
            deviceCollection.Action(collection =>
            {
                foreach (var property in collection)
                {
                    if (property.ConnectionType == DeviceDetection.ConnectionType.BluetoothLE
                    && property.DeviceType == ReferenceSource.DeviceType.Mouse)
                    {
                        object? value = controlledDevices.GetProperty(property.DeviceInstancePath, ReadProperty.BatteryLevel);
                        // An InvalidCastException from the conversion is logged and the device is
                        // skipped; the loop continues with the next property.
                        try
                        {
                            int level = Convert.ToInt32(value);
                            // A level of -1 leaves the device out of the list. For example, a
                            // value of 75 yields a Battery with value 75 and rev set to the UI
                            // revision rather than the raw revision.
                            if (level > -1)
                            {
                                result.Add(new Battery() { information = new() { vid = property.VendorId, pid = property.ProductId, rev = property.RevisionUi }, value = level });
                            }
                        }
                        catch (InvalidCastException e)
                        {
                            log.LogError($"{e}");
                        }
                    }
                }
            });
            return result;
        }
        // ユーザ設定の再読み込み開始時に通知する
        public void ReloadUserSetting(int vid, int pid, int revUi)
        {
            // Every property is visited, but UpdateDeviceSettings only rebuilds args for a device
            // or child whose vendor, product and UI revision all equal the given triple.
            deviceCollection.Action(properties =>
            {
                foreach (var property in properties)
                {
                    // デバイスごとにマップ検索を行う
                    UpdateDeviceSettings(property, (vid, pid, revUi));
                }
            });
        }
        // 全てのユーザ設定の再読み込み開始時に通知する
        public void ReloadUserSettingAll()
        {
            // A null target rebuilds args for every device and every child, with no application
            // path.
            deviceCollection.Action(properties =>
            {
                foreach (var property in properties)
                {
                    // デバイスごとにマップ検索を行う
                    UpdateDeviceSettings(property, null);
                }
            });
        }
        //  カーネルドライバ経由で登録した機能の再適用要求を通知する
        public void ReapplyFilterConfigAll()
        {
            // Handled entirely by the registry, with no property lookup.
            controlledDevices.ReapplyFilterConfigAll();
        }

        // 接続デバイスの個数を取得(カーソル管理対応）
        public int GetSameModelCount(ushort vid, ushort pid, ushort revUi, ReferenceSource.DeviceType deviceType)
        {
            // Counts properties matching all four values; with two identical mice of the same UI
            // revision connected, the result is 2.
            return deviceCollection.Action(collection =>
            {
                var list = collection.ToList();
                return list.FindAll(property => property.DeviceType == deviceType &&
                                                property.VendorId == vid &&
                                                property.ProductId == pid &&
                                                property.RevisionUi == revUi).Count;
            });
        }

        // 指定したデバイスパスに一致するデバイス情報を取得
        public DeviceControlProperty GetSelectDeviceProperty(string deviceInstancePath)
        {
            // Never returns null: an unknown path yields a new empty DeviceControlProperty.
            return deviceCollection.Action(collection =>
            {
                var list = collection.ToList();
                return list.Find(p => p.DeviceInstancePath == deviceInstancePath) ?? new DeviceControlProperty();
            });
        }
        public HwDeviceInformation GetHwDeviceInfo(string deviceInstancePath)
        {
            // Any result that is not HwDeviceInformation, including null, yields a new empty
            // HwDeviceInformation.
            if (controlledDevices.GetProperty(deviceInstancePath, ReadProperty.Hw_Information) is not HwDeviceInformation info)
            {
                return new();
            }
            return info;
        }
        // 指定したシリアルのデバイスの接続IDを取得
        public byte GetSelectionConnectId(byte[] serial)
        {
            (var instanceKey, _) = GetSelectDeviceProperty(serial);
            // An unknown serial resolves to an empty instance path; that case and any non-byte
            // result both give connect ID 0.
            if (controlledDevices.GetProperty(instanceKey, ReadProperty.Hw_ConnectId, (serial, new object())) is not byte connectId)
            {
                return 0;
            }
            return connectId;
        }
        // ドングルポートでのデバイス接続探索開始要求を受け付ける
        public bool StartPairing(byte[] serial, byte portNum)
        {
            // Pairing, port-setting removal, firmware update, reboot and connection requests are
            // all keyed by serial and passed straight to the registry, whose bool result is
            // returned unchanged.
            return controlledDevices.StartPairing(serial, portNum);
        }
        // ドングルでのデバイス接続探索開始要求を受け付ける
        public bool StartPairing(byte[] serial)
        {
            return controlledDevices.StartPairing(serial);
        }
        // ドングルでのデバイス接続探索中止要求を受け付ける
        public bool StopPairing(byte[] serial)
        {
            return controlledDevices.StopPairing(serial);
        }
        // ドングルポートでのペアリング設定削除要求を受け付ける
        public bool RemovePortSetting(byte[] serial, byte portNum)
        {
            return controlledDevices.RemovePortSetting(serial, portNum);
        }
        // ドングルポートでのペアリング設定削除要求を受け付ける
        public bool RemovePortSetting(byte[] serial, string macAddress)
        {
            return controlledDevices.RemovePortSetting(serial, macAddress);
        }
        // ファームウェア更新要求を受け付ける
        public bool UpdateFirmware(byte[] serial, FwUpdateInfo fwUpdateInfo)
        {
            return controlledDevices.UpdateFirmware(serial, fwUpdateInfo);
        }
        // 再起動要求を受け付ける
        public bool RebootDevice(byte[] serial)
        {
            return controlledDevices.RebootDevice(serial);
        }
        // DevicePicker経由で接続（ペアリング）要求を受け付ける
        public bool ConnectScannedDevice(byte[] serial, string targetMacAddress, string deviceType)
        {
            return controlledDevices.ConnectScannedDevice(serial, targetMacAddress, deviceType);
        }

        public IReadOnlyList<HwSetting> GetHwUserSetting(byte[] serial)
        {
            List<HwSetting> hwSettings = [];
            (var instanceKey, var identifier) = GetSelectDeviceProperty(serial);
            // control_type from the device's settings is parsed case-insensitively; an unparsable
            // value yields an empty list.
            if (!Enum.TryParse(identifier.HardwareConfig.DeviceSettingSpecific.hw_device.control_type, true, out HwControlType targetDevice))
            {
                return hwSettings;
            }
            // Only ist_pro maps to an editable target; every other control type returns the empty
            // list below.
            TargetDeviceType targetDeviceType = targetDevice switch
            {
                HwControlType.ist_pro => TargetDeviceType.ISTPro_edit,
                _ => TargetDeviceType.None,
            };
            if (targetDeviceType == TargetDeviceType.None)
            {
                return hwSettings;
            }
            if (targetDeviceType == TargetDeviceType.ISTPro_edit)
            {
                // The identifier's hardware config decides which optional settings are read back.
                return CreateProSeriesHwSettings(serial, instanceKey, targetDeviceType, identifier.HardwareConfig);
            }
            return hwSettings;
        }
        public IReadOnlyList<HwSetting> GetHwUserSetting(byte[] serial, HwSetting[] settings)
        {
            List<HwSetting> hwSettings = [];
            (var instanceKey, var identifier) = GetSelectDeviceProperty(serial);
            // Each requested setting triggers one PlusSeries_UserSetting read. Results that are
            // not HwSetting arrays are skipped, so the output can be shorter or longer than the
            // input.
            foreach (var setting in settings)
            {
                object? value = controlledDevices.GetProperty(instanceKey, ReadProperty.PlusSeries_UserSetting, (serial, setting));
                if (value is HwSetting[] settingList)
                {
                    hwSettings.AddRange(settingList);
                }
            }
            return hwSettings;
        }

        public bool EditHwUserSetting(byte[] serial, HwSetting[] settings)
        {
            // Starts true, so an empty settings array or a device class not listed below returns
            // true. The &= operator still evaluates every call, so all settings are attempted, and
            // one failure makes the whole result false.
            bool result = true;
            (var instanceKey, var identifier) = GetSelectDeviceProperty(serial);
            switch (identifier.DeviceClassType)
            {
                case DeviceClassType.IstProFeature:
                case DeviceClassType.G1000Feature:
                    foreach (var setting in settings)
                    {
                        result &= EditProSeriesHwSetting(instanceKey, serial, setting);
                    }
                    break;
                case DeviceClassType.ER10Feature:
                case DeviceClassType.IstPlusFeature:
                    foreach (var setting in settings)
                    {
                        // The act code 0x2001 formatted as four uppercase hex digits gives "2001".
                        // Only that code with a boolean value switches control mode; any other
                        // act, or "2001" with a non-bool value, is written as a user setting.
                        if (setting.act == 0x2001.ToString("X4")
                            && setting.val is bool val)
                        {
                            result &= controlledDevices.ChangeControlMode(serial, val);
                        }
                        else
                        {
                            result &= controlledDevices.SetProperty(instanceKey, WriteProperty.PlusSeries_UserSetting, (serial, setting));
                        }
                    }
                    break;
            }
            return result;
        }

        public (DeviceClassType, DongleStatus) GetDongleStatus(byte[] serial)
        {
            // This empty status is returned whenever a step fails, always paired with the resolved
            // device class.
            DongleStatus status = new();
            (var instanceKey, var identifier) = GetSelectDeviceProperty(serial);
            if (controlledDevices.GetProperty(instanceKey, ReadProperty.Hw_Information) is not HwDeviceInformation info)
            {
                return (identifier.DeviceClassType, status);
            }
            // BitConverter renders the serial as hyphen-separated hex; for example, bytes 0A 1B
            // become "0A-1B".
            HwDevice dev = new(BitConverter.ToString(serial), identifier.VendorId, identifier.ProductId, identifier.RevisionUi);
            switch (identifier.DeviceClassType)
            {
                case DeviceClassType.G1000Feature:
                    {
                        // The paired-state query uses the serial reported by the controller rather
                        // than the one passed in, which can match a port device on this receiver.
                        if (controlledDevices.GetProperty(instanceKey, ReadProperty.GR10_PortPairedState, (info.SerialNumber, new object())) is not GR10_PortConnectState[] states)
                        {
                            return (identifier.DeviceClassType, status);
                        }
                        if (GetPortDeviceInfoMap(instanceKey) is not ReadOnlyDictionary<byte, HwDeviceInformation> map)
                        {
                            return (identifier.DeviceClassType, status);
                        }
                        List<DonglePortState> portStates = [];
                        // Port numbers are array indexes, so states[0] describes port 0 and is
                        // looked up in the map under key 0.
                        for (byte port = 0; port < states.Length; port++)
                        {
                            string name = string.Empty;
                            HW.PeripheralType peripheralType = HW.PeripheralType.unknown;
                            string serialString = string.Empty;
                            // Name, peripheral type and serial are filled only for unknown or
                            // paired states that have an entry in the port map. Every other port
                            // keeps empty strings and the unknown type.
                            if (states[port].type is DonglePortStateType.unknown or DonglePortStateType.paired)
                            {
                                if (map.TryGetValue(port, out HwDeviceInformation? information))
                                {
                                    name = information.Name;
                                    peripheralType = information.PeripheralType;
                                    serialString = BitConverter.ToString(information.SerialNumber);
                                }
                            }
                            portStates.Add(new(name, states[port].type, peripheralType, serialString));
                        }
                        return (identifier.DeviceClassType, new(dev, [.. portStates]));
                    }
                case DeviceClassType.ER10Feature:
                    {
                        if (controlledDevices.GetProperty(instanceKey, ReadProperty.ER10_PortPairedState, (info.SerialNumber, new object())) is not ER10_PortConnectState[] states)
                        {
                            return (identifier.DeviceClassType, status);
                        }
                        // ER10 states are copied into a new array and passed on without per-port
                        // device details.
                        return (identifier.DeviceClassType, new(dev, states.ToArray()));
                    }
                default:
                    return (identifier.DeviceClassType, status);
            }
        }
        public ReadOnlyDictionary<byte, HwDeviceInformation> GetPortDeviceInfoMap(string deviceInstancePath)
        {
            // A missing or differently typed map becomes an empty read-only dictionary, never
            // null.
            if (controlledDevices.GetProperty(deviceInstancePath, ReadProperty.Hw_PortDeviceInfoMap) is ReadOnlyDictionary<byte, HwDeviceInformation> map)
            {
                return map;
            }
            return new Dictionary<byte, HwDeviceInformation>().AsReadOnly();
        }

        public bool RunFactoryReset(byte[] serial, FactoryResetCategory[] categories)
        {
            // Passed to the registry with the serial; the categories are not checked here.
            return controlledDevices.RunFactoryReset(serial, categories);
        }

        public (DeviceClassType, ushort[]) GetAvailableCommands(byte[] serial)
        {
            (var instanceKey, var identifier) = GetSelectDeviceProperty(serial);
            // The fallback pairs the device class with an empty command list.
            if (controlledDevices.GetProperty(instanceKey, ReadProperty.Hw_AvailableCommands, (serial, new object())) is not ushort[] availableCommands)
            {
                return (identifier.DeviceClassType, Array.Empty<ushort>());
            }
            return (identifier.DeviceClassType, availableCommands);
        }
        /// <summary>
        /// targetDevice filters by vendor, product and UI revision, and null means every device.
        /// applicationPath, when given, is carried into each new ControlledDeviceArgs.
        /// </summary>
        private void UpdateDeviceSettings(DeviceControlProperty property, (int vid, int pid, int revUi)? targetDevice, string? applicationPath = null)
        {
            // プロパティのデバイスパスをキーに更新対象の子デバイス情報を取得
            if (controlledDevices.GetProperty(property.DeviceInstancePath, ReadProperty.Sw_ControlledChildDeviceList) is not IFilterDriverDeviceInfo[] controlledDevicesArgs)
            {
                // 子デバイス情報がない場合は、デバイス自身の設定を再適用する
                if (targetDevice == null || IsMatchingDevice(property, targetDevice.Value))
                {
                    // The builder gets the raw Revision here, while the match above compares
                    // RevisionUi.
                    FunctionSettingSelector setting = functionSettingBuilder.Create(property.VendorId, property.ProductId, property.Revision);
                    ControlledDeviceArgs args = applicationPath == null ? new(setting) : new(setting, applicationPath);
                    controlledDevices.Replace(property.DeviceInstancePath, args);
                }
                return;
            }

            // 子デバイス情報から必要デバイスの設定情報を取得
            foreach (var child in controlledDevicesArgs)
            {
                // 引数が存在する場合は、フィルタリング条件が存在する
                if (targetDevice == null || IsMatchingChildDevice(child, targetDevice.Value))
                {
                    // A child gets its raw Revision too, as a port device's arrival passes it; only
                    // a child without one falls back to RevisionUi.
                    FunctionSettingSelector setting = functionSettingBuilder.Create(child.VendorId, child.ProductId, (child as IFilterDriverHwDeviceInfo)?.Revision ?? child.RevisionUi);
                    ControlledDeviceArgs args = applicationPath == null ? new(setting) : new(setting, applicationPath);
                    // For G1000DongleAttached, each matching child replaces the root's args, so
                    // with several matching children the last one applied remains. For
                    // ER10Attached, args are replaced for that child alone. Other classes with
                    // children receive nothing.
                    switch (property.DeviceClassType)
                    {
                        case DeviceClassType.G1000DongleAttached:
                            // Root機能（新型レシーバー）
                            controlledDevices.Replace(property.DeviceInstancePath, args);
                            break;
                        case DeviceClassType.ER10Attached:
                            // 子機能（旧型レシーバー）
                            controlledDevices.Replace(property.DeviceInstancePath, child, args);
                            break;
                        default:
                            break;
                    }
                }
            }
        }


        /// <summary>
        /// プロパティが指定したターゲットと一致するかをチェックする
        /// VID, PID, RevisionUi がすべて一致する場合 true を、そうでない場合は false を返す。
        /// </summary>
        /// <param name="property">対象のプロパティ</param>
        /// <param name="target">チェックする (vid, pid, revUi) の値</param>
        /// <returns>一致する場合は true、しない場合は false</returns>
        private static bool IsMatchingDevice(DeviceControlProperty property, (int vid, int pid, int revUi) target)
        {
            return (property.VendorId == target.vid && property.ProductId == target.pid && property.RevisionUi == target.revUi);
        }

        /// <summary>
        /// IFilterDriverDeviceInfo型のオブジェクトと指定したターゲットが一致するかをチェックする
        /// VID、PID、RevisionUi がすべて一致する場合 true を、そうでない場合は false を返す。
        /// </summary>
        /// <param name="childDevice">フィルタドライバ経由で制御しているデバイス情報</param>
        /// <param name="target">チェックする (vid, pid, revUi) の値</param>
        /// <returns>一致する場合は true、しない場合は false</returns>
        private static bool IsMatchingChildDevice(IFilterDriverDeviceInfo childDevice, (int vid, int pid, int revUi) target)
        {
            return (childDevice.VendorId == target.vid && childDevice.ProductId == target.pid && childDevice.RevisionUi == target.revUi);
        }

        /// <summary>
        /// Resolves a serial to the instance path of the controller that owns it and an identifier
        /// describing the device. When nothing matches, the result is an empty path with a new
        /// empty DeviceControlProperty.
        /// </summary>
        private (string instancePath, IDeviceIdentifier identifier) GetSelectDeviceProperty(byte[] serial)
        {
            return deviceCollection.Action(collection =>
            {
                (string instanceKey, IDeviceIdentifier identifier) result = (string.Empty, new DeviceControlProperty());
                foreach (var property in collection)
                {
                    switch (property.DeviceClassType)
                    {
                        case DeviceClassType.IstProFeature:
                        case DeviceClassType.IstPlusFeature:
                            // 選択情報が取得できないほうが原因の可能性が高いのでExceptionは出さない
                            if (controlledDevices.GetProperty(property.DeviceInstancePath, ReadProperty.Hw_Information) is HwDeviceInformation info && info.SerialNumber.SequenceEqual(serial))
                            {
                                // A wired match ends the search at once. A wireless match is only
                                // remembered, so a later match can replace it, and a wired
                                // connection wins whenever the same device shows up both ways.
                                if (property.ConnectionType == DeviceDetection.ConnectionType.USB)
                                {
                                    return (property.DeviceInstancePath, property);
                                }
                                else
                                {
                                    result = (property.DeviceInstancePath, property);
                                }
                            }
                            break;
                        case DeviceClassType.G1000Feature:
                        case DeviceClassType.ER10Feature:
                            {
                                // A receiver can match through its own serial or through one of
                                // its port devices. A port match keeps the receiver's path but
                                // uses an identifier built for the port device.
                                if (controlledDevices.GetProperty(property.DeviceInstancePath, ReadProperty.Hw_Information) is HwDeviceInformation rootInfo && serial.SequenceEqual(rootInfo.SerialNumber))
                                {
                                    result = (property.DeviceInstancePath, property);
                                }
                                if (controlledDevices.GetProperty(property.DeviceInstancePath, ReadProperty.Hw_PortDeviceInfoMap) is ReadOnlyDictionary<byte, HwDeviceInformation> map)
                                {
                                    foreach (var device in map.Values)
                                    {
                                        if (serial.SequenceEqual(device.SerialNumber))
                                        {
                                            var (hasKey, key) = deviceCollection.CreateDeviceIdentifier(device.VendorId, device.ProductId, device.Revision, ReferenceSource.DeviceType.HardwareFeature);
                                            // A missing key leaves the inner loop; result keeps
                                            // any earlier match, and the scan moves on to the next
                                            // property.
                                            if (!hasKey)
                                            {
                                                break;
                                            }
                                            result = (property.DeviceInstancePath, key);
                                        }
                                    }
                                }
                                break;
                            }
                        default:
                            break;
                    }
                }
                // Apart from the wired early exit, the last matching property in the collection
                // decides the result.
                return result;
            });
        }
        private IReadOnlyList<HwSetting> CreateProSeriesHwSettings(byte[] serial, string parentInstancePath, TargetDeviceType targetDeviceType, HardwareConfig hardwareConfig)
        {
            List<HwSetting> hwSettings = [];
            // Option names are parsed case-insensitively; unparsable names are left at the enum's
            // default value.
            OptionFuncType[] options = ToEnumArray<OptionFuncType>(hardwareConfig.DeviceSettingSpecific.hw_device.option_func);
            // ポーリングレート設定
            if (options.Contains(OptionFuncType.report_rate))
            {
                // One report-rate read feeds both the wired and the wireless entry; for example, a
                // rate of 1000 yields two settings of 1000.
                if (controlledDevices.GetProperty(parentInstancePath, ReadProperty.Hw_ReportRate, (serial, new object())) is ushort reportRate)
                {
                    hwSettings.Add(HwSettingFactory.CreateHwSetting(targetDeviceType, HwDeviceAction.e_h_reptrate_wired, reportRate));
                    hwSettings.Add(HwSettingFactory.CreateHwSetting(targetDeviceType, HwDeviceAction.e_h_reptrate_wireless, reportRate));
                }
            }
            // 機器接続設定
            if (options.Contains(OptionFuncType.connection_type))
            {
                if (controlledDevices.GetProperty(parentInstancePath, ReadProperty.Hw_Connection, (serial, new object())) is HwConnectionType[] modes)
                {
                    // Connection modes are passed on as their enum names.
                    hwSettings.Add(HwSettingFactory.CreateHwSetting(targetDeviceType, HwDeviceAction.s_h_connection, ToStringArray(modes)));
                }
            }
            // プロファイル設定
            if (controlledDevices.GetProperty(parentInstancePath, ReadProperty.Hw_Profile, (serial, new object())) is ReadOnlyDictionary<ushort, HwProfileSetting> profiles)
            {
                foreach (ushort profileNum in profiles.Keys)
                {
                    hwSettings.Add(HwSettingFactory.CreateHwSetting(profileNum, targetDeviceType, HwDeviceAction.e_p_name, profiles[profileNum].Name));
                    foreach (ButtonType button in profiles[profileNum].BtnFuncDictionary.Keys)
                    {
                        hwSettings.Add(HwSettingFactory.CreateHwSetting(profileNum, button, targetDeviceType, HwDeviceAction.e_func_num, profiles[profileNum].BtnFuncDictionary[button]));
                    }
                    foreach (ButtonType button in profiles[profileNum].CustomCommandDictionary.Keys)
                    {
                        // Custom command bytes are widened to ints before being stored in the
                        // setting.
                        hwSettings.Add(HwSettingFactory.CreateHwSetting(profileNum, button, targetDeviceType, HwDeviceAction.e_func_cmd, ToIntArray(profiles[profileNum].CustomCommandDictionary[button])));
                    }
                    if (options.Contains(OptionFuncType.cpi))
                    {
                        hwSettings.Add(HwSettingFactory.CreateHwSetting(profileNum, targetDeviceType, HwDeviceAction.s_p_cpi, profiles[profileNum].Cpi));
                    }
                    if (options.Contains(OptionFuncType.cpi_temp))
                    {
                        hwSettings.Add(HwSettingFactory.CreateHwSetting(profileNum, targetDeviceType, HwDeviceAction.s_p_cpi_temp_type, profiles[profileNum].CpiTempType.ToString()));
                        hwSettings.Add(HwSettingFactory.CreateHwSetting(profileNum, targetDeviceType, HwDeviceAction.s_p_cpi_temp_val, profiles[profileNum].CpiTempValue));
                    }
                }
            }
            // 内蔵マクロ設定一覧
            if (controlledDevices.GetProperty(parentInstancePath, ReadProperty.Hw_PresetMacro, (serial, new object())) is V1.MacroFunction[] macros)
            {
                // Preset macros are read regardless of options and added once, under the
                // set_function target rather than the one passed in.
                hwSettings.Add(HwSettingFactory.CreateHwSetting(TargetDeviceType.set_function, macros.ToArray()));
            }
            return hwSettings;
        }
        private bool EditProSeriesHwSetting(string deviceInstancePath, byte[] serial, HwSetting setting)
        {
            bool result = false;
            // act is parsed case-insensitively into HwDeviceAction; an unknown act returns
            // false without any write.
            if (!Enum.TryParse(setting.act, true, out HwDeviceAction action))
            {
                return result;
            }
            // Each case first converts val into the type its write expects. When parsing fails, no
            // write is made and false is returned; unlisted actions also return false.
            switch (action)
            {
                case HwDeviceAction.e_p_name:
                    // A null string from ToString falls back to "Profile".
                    setting.val = setting.val.ToString() ?? "Profile";
                    result = controlledDevices.SetProperty(deviceInstancePath, WriteProperty.Hw_EditProfileName, (serial, setting));
                    break;
                case HwDeviceAction.e_m_ma_enable:
                    // Accepts "true" or "false" in any casing. This action switches control mode
                    // instead of writing a property.
                    if (bool.TryParse(setting.val.ToString(), out var val))
                    {
                        result = controlledDevices.ChangeControlMode(serial, val);
                    }
                    break;
                case HwDeviceAction.e_h_reptrate_wired:
                case HwDeviceAction.e_h_reptrate_wireless:
                    // For example, "500" becomes ushort 500, while "70000" or "-1" fail the parse
                    // and nothing is written.
                    if (ushort.TryParse(setting.val.ToString(), out var rate))
                    {
                        setting.val = rate;
                        result = controlledDevices.SetProperty(deviceInstancePath, WriteProperty.Hw_EditReportRate, (serial, setting));
                    }
                    break;
                case HwDeviceAction.s_h_connection:
                    // JSON that deserializes to null becomes an empty array, which is still
                    // written.
                    setting.val = JsonParse.DeserializeJson<HwConnectionType[]>((setting.val.ToString() ?? "")) ?? Array.Empty<HwConnectionType>();
                    result = controlledDevices.SetProperty(deviceInstancePath, WriteProperty.Hw_EditConnection, (serial, setting));
                    break;
                case HwDeviceAction.s_p_cpi:
                    setting.val = JsonParse.DeserializeJson<ushort[]>((setting.val.ToString() ?? "")) ?? Array.Empty<ushort>();
                    result = controlledDevices.SetProperty(deviceInstancePath, WriteProperty.Hw_EditCpi, (serial, setting));
                    break;
                case HwDeviceAction.s_p_cpi_temp_type:
                    result = controlledDevices.SetProperty(deviceInstancePath, WriteProperty.Hw_EditCpiTempAction, (serial, setting));
                    break;
                case HwDeviceAction.s_p_cpi_temp_val:
                    if (ushort.TryParse(setting.val.ToString(), out var tempVal))
                    {
                        setting.val = tempVal;
                        result = controlledDevices.SetProperty(deviceInstancePath, WriteProperty.Hw_EditCpiTempVal, (serial, setting));
                    }
                    break;
                case HwDeviceAction.e_func_num:
                    if (Enum.TryParse<V1.MacroFunction>(setting.val.ToString(), true, out var buttonFunc))
                    {
                        setting.val = buttonFunc;
                        result = controlledDevices.SetProperty(deviceInstancePath, WriteProperty.Hw_EditButtonFunc, (serial, setting));
                    }
                    break;
                case HwDeviceAction.e_func_cmd:
                    setting.val = JsonParse.DeserializeJson<byte[]>((setting.val.ToString() ?? "")) ?? Array.Empty<byte>();
                    result = controlledDevices.SetProperty(deviceInstancePath, WriteProperty.Hw_EditMacroCmd, (serial, setting));
                    break;
                case HwDeviceAction.e_func_type:
                    result = controlledDevices.SetProperty(deviceInstancePath, WriteProperty.Hw_EditMacroAction, (serial, setting));
                    break;
                // プロファイル削除
                case HwDeviceAction.rm_profile_item:
                    // Profile numbers must fit in a byte: "3" gives 3, while "256" fails and
                    // nothing is removed.
                    if (byte.TryParse(setting.val.ToString(), out var profileNum))
                    {
                        setting.val = profileNum;
                        result = controlledDevices.SetProperty(deviceInstancePath, WriteProperty.Hw_RemoveProfile, (serial, setting));
                    }
                    break;
            }
            return result;
        }
        private static int[] ToIntArray(byte[] byteArray)
        {
            // Each byte widens to an int of the same value; for example, {0x10, 0xFF} becomes {16,
            // 255}.
            int[] intArray = new int[byteArray.Length];
            for (int i = 0; i < byteArray.Length; i++)
            {
                intArray[i] = byteArray[i];
            }
            return intArray;
        }
        private static string[] ToStringArray<T>(T[] enumArray) where T : Enum
        {
            string[] stringArray = new string[enumArray.Length];
            for (int i = 0; i < enumArray.Length; i++)
            {
                // Enum.ToString gives the member name, or the number for a value with no named
                // member.
                stringArray[i] = enumArray[i].ToString();
            }
            return stringArray;
        }
        private static T[] ToEnumArray<T>(string[] stringArray) where T : struct, Enum
        {
            T[] enumArray = new T[stringArray.Length];
            for (int i = 0; i < stringArray.Length; i++)
            {
                // The output keeps the input length; an entry that fails to parse stays at
                // default(T), the zero value.
                if (Enum.TryParse(stringArray[i], true, out T enumValue))
                {
                    enumArray[i] = enumValue;
                }
            }
            return enumArray;
        }
        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Detaching before Clear keeps any notifications raised while controllers are
                // cleared from reaching this connector.
                if (disposing)
                {
                    controlledDevices.DeviceStateChanged -= ControlledDevices_DeviceStateChanged;
                    controlledDevices.Clear();
                }
                // Set even when disposing is false, so a second call does nothing.
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
