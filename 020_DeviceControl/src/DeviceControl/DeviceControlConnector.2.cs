/*
 * Keeps two views of connected devices in step: a property collection, and a table of live device
 * objects keyed by instance path. At construction and on each arrival, the property's class type
 * picks which device object to build. Entries that cannot be built or added are removed from the
 * collection again. State notifications raised by the device table are turned into collection
 * updates, forwarded DeviceStateChanged events or toasts. Serial-keyed hardware calls first
 * resolve the serial to an instance path and property, then read or write through the device
 * table. Foreground-window changes and setting reloads rebuild the per-device arguments held in
 * the table.
 */
using DeviceControlPropertyCollector;
using DeviceDetection;
using DeviceSettingReader;
using Sytemex.ErrorCollector;
using HidInput;
using JsonIO;
using ValreDex;
using ValreDex.StructDefinition;
using ValreDex.V1;
using ReferenceSource;
using System.Collections.ObjectModel;

namespace DeviceControl
{
    /// <summary>
    /// MappEngine_Connectorの受け側
    /// Mappが持つデバイスを制御する
    /// </summary>
    public sealed class DeviceControlConnector : IDeviceControlConnector, IDisposable
    {
        /// <summary>
        /// Table of live device objects keyed by device instance path. It is created and owned
        /// here, and emptied in Dispose.
        /// </summary>
        private readonly ControlledDeviceOperation controlledDevices;

        /// <summary>
        /// Collected device properties. They are only enumerated inside Action callbacks, and any
        /// entry whose device object could not be created or added is removed so both views list
        /// the same instance paths.
        /// </summary>
        private readonly IDeviceControlPropertyCollection deviceCollection;

        private UiNotification.IToast Toast { get; }
        /// <summary>
        /// Raised from ControlledDevices_DeviceStateChanged for dongle port removal and init,
        /// pairing timeout and firmware update state. Arrival and toast notifications are handled
        /// internally instead.
        /// </summary>
        public event DeviceStateChangeEventHandler? DeviceStateChanged;

        /// <summary>
        /// Handed only to the filter-installed device types (ISTProFilter, G1000Filter,
        /// FilterDriver). The feature-device types get their own lock instead.
        /// </summary>
        private readonly DeviceControl.FilterDriver.DeviceControlInfrastructure infrastructure;

        /// <summary>
        /// Set once cleanup has run, so repeated Dispose calls do nothing further.
        /// </summary>
        private bool disposedValue;

        private readonly IErrorLogger log;

        public DeviceControlConnector(
            IDeviceControlPropertyCollection deviceCollection,
            UiNotification.IToast toast,
            DeviceControl.FilterDriver.DeviceControlInfrastructure infrastructure,
            IErrorLogger logger)
        {
            this.deviceCollection = deviceCollection;
            // The handler is attached before any device is added in the loop below, so events
            // raised by those devices already reach it.
            this.controlledDevices = new ControlledDeviceOperation(logger);
            this.controlledDevices.DeviceStateChanged += this.ControlledDevices_DeviceStateChanged;

            this.Toast = toast;
            this.infrastructure = infrastructure;

            this.log = logger;

            // Paths to drop are collected here and removed only after Action returns, so the
            // collection is not changed while its items are being enumerated inside the callback.
            var removeList = new List<string>();

            deviceCollection.Action(list =>
            {
                foreach (var p in list)
                {
                    IReadOnlyControlledDevice? device = null;

                    // Each class type maps to one device type. Class types with no case leave
                    // device null and end up in removeList. Only the two feature-device
                    // constructors are wrapped in try/catch: their failures are logged and leave
                    // device null. Exceptions from the filter-installed constructors are not
                    // caught here and leave this constructor.
                    switch (p.DeviceClassType)
                    {
                        case DeviceClassType.ISTPro:
                            {
                                try
                                {
                                    // Each feature device gets its own new ReaderWriterLockSlim,
                                    // so no lock is shared between devices.
                                    device = new DeviceControl.ISTProSeries.ISTProFeatureDevice(p, new System.Threading.ReaderWriterLockSlim(), logger);
                                }
                                catch (Exception ex)
                                {
                                    log.LogError($"{ex} TargetClass:{"ISTProFeatureDevice"}");
                                }
                                break;
                            }
                        case DeviceClassType.ISTProFilter:
                            {
                                device = new DeviceControl.ISTProSeries.ISTProFilterInstalledDevice(p, infrastructure, logger);
                                break;
                            }
                        case DeviceClassType.G1000:
                            {
                                try
                                {
                                    device = new DeviceControl.G1000Series.G1000FeatureDevice(p, new System.Threading.ReaderWriterLockSlim(), logger);
                                }
                                catch (Exception ex)
                                {
                                    log.LogError($"{ex} TargetClass:{"G1000FeatureDevice"}");
                                }
                                break;
                            }
                        case DeviceClassType.G1000Filter:
                            {
                                device = new DeviceControl.G1000Series.G1000FilterInstalledDevice(p, infrastructure, logger);
                                break;
                            }
                        case DeviceClassType.FilterDriver:
                            {
                                device = new global::DeviceControl.FilterDriver.FilterInstalledDevice(p, infrastructure, logger);
                                break;
                            }
                    }

                    // A null device or a false return from Add both mark the path for removal. The
                    // property then disappears from the collection instead of staying without a
                    // device object.
                    if (device == null || !this.controlledDevices.Add(p.DeviceInstancePath, device))
                    {
                        log.LogError($"[DeviceControlConnector.Constructor] failed to add controlledDevices Device:{p.DeviceInstancePath}");

                        removeList.Add(p.DeviceInstancePath);
                        continue;
                    }

                    // Only filter-driver mice raise a connect toast. The toast's device name comes
                    // from the device object's HardwareConfig, and the text argument comes from
                    // the collected property's HardwareConfig.
                    if (p.DeviceClassType == DeviceClassType.FilterDriver)
                    {
                        if(device is FilterDriver.FilterInstalledDevice d)
                        {
                            if (device.DeviceType == DeviceType.Mouse)
                            {
                                this.Toast.AddToastStack(
                                    d.HardwareConfig.DeviceName,
                                    UiNotification.NotificationType.Connect,
                                [
                                    p.HardwareConfig.DeviceName
                                ]);
                                continue;

                            }
                        }

                    }
                }
            });

            // Runs after Action has finished enumerating; each failed path is removed from the
            // collection.
            foreach (var instancePath in removeList)
            {
                deviceCollection.Remove(instancePath);
            }
        }

        /// <summary>
        /// Translates notifications from the device table. Arrival and removal of a dongle port
        /// device refresh that device's function settings; the remaining types are forwarded or
        /// shown as toasts.
        /// </summary>
        private void ControlledDevices_DeviceStateChanged(object? sender, DeviceStateChangedEventArgs e)
        {
            // Events whose sender is not a device object are dropped, because the cases below read
            // from or control the sender.
            if (sender is not IReadOnlyControlledDevice device)
            {
                return;
            }

            switch (e.NotificationType)
            {
                // On port arrival, the port device's entry in the collection is updated first, and
                // each reported instance path gets new arguments built from its setting selector.
                // Then the dongle's hardware config and control type are looked up by
                // vid/pid/revision and sent to the sender, together with the port device's serial,
                // via Hw_UpdatePortDevice.
                case DeviceStateNotificationType.OnArrivalDonglePortDevice:
                    {
                        if (e.Data is FilterDriverHwDongleInfo info)
                        {
                            this.deviceCollection.UpdateForPortDevice(
                                info.UsbCompositeOrBtHidInstancePath,
                                info.MultiInterfaceNumber,
                                info.VendorId,
                                info.ProductId,
                                info.Revision,
                                (instancePath, selector) =>
                                {
                                    this.controlledDevices.Replace(instancePath, new ControlledDeviceArgs(selector));
                                }
                                );

                            var hw = this.deviceCollection.GetHardwareConfig(info.VendorId, info.ProductId, info.Revision, DeviceType.Dongle);

                            var controlType = this.deviceCollection.GetDeviceControlType(DeviceType.Dongle, hw);

                            device.Control(ControlProperty.Hw_UpdatePortDevice, (info.Serial, (controlType, hw)));
                        }
                        break;
                    }
                // On port removal, the sender's Hw_Information for the removed serial is read and
                // forwarded first. The collection's settings for that port device are refreshed
                // only after that.
                case DeviceStateNotificationType.OnRemovalDonglePortDevice:
                    {
                        if (e.Data is FilterDriverHwDongleInfo info)
                        {
                            DeviceStateChanged?.Invoke(sender, new DeviceStateChangedEventArgs(e.NotificationType, device.Read(ReadProperty.Hw_Information, (info.Serial, new object()))));
                            this.deviceCollection.UpdateForPortDevice(
                                                info.UsbCompositeOrBtHidInstancePath,
                                                info.MultiInterfaceNumber,
                                                info.VendorId,
                                                info.ProductId,
                                                info.Revision,
                                                (instancePath, selector) =>
                                                {
                                                    this.controlledDevices.Replace(instancePath, new ControlledDeviceArgs(selector));
                                                }
                                                );
                        }
                        break;
                    }
                // Forwarded only when the payload is a SytemexDeviceInformation; other payloads
                // are dropped silently.
                case DeviceStateNotificationType.OnInitDonglePortDevice:
                    {
                        var data = e.Data;
                        if (data is SytemexDeviceInformation information)
                        {
                            DeviceStateChanged?.Invoke(sender, new DeviceStateChangedEventArgs(e.NotificationType, information));
                        }
                        break;
                    }
                // Subscribers get a plain new object as data, since no payload is passed on for a
                // pairing timeout.
                case DeviceStateNotificationType.OnPairingTimeout:
                    {
                        DeviceStateChanged?.Invoke(sender, new DeviceStateChangedEventArgs(e.NotificationType, new object()));
                        break;
                    }
                // Toast payloads carry their own name, notification type and text arguments. Any
                // other payload type is ignored.
                case DeviceStateNotificationType.DisplayToast:
                    {
                        if (e.Data is ToastDisplay data)
                        {
                            this.Toast.AddToastStack(data.DeviceName, data.NotificationType, data.TextArgs);
                        }

                        break;
                    }
                // Firmware update payloads are forwarded as they are, whatever their type.
                case DeviceStateNotificationType.FwUpdateState:
                    {
                        this.DeviceStateChanged?.Invoke(sender, new DeviceStateChangedEventArgs(e.NotificationType, e.Data));
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
        }

        /// <summary>
        /// Every collected device gets new arguments that combine its current setting selector with
        /// the application path. The device table can then switch behaviour per foreground
        /// application.
        /// </summary>
        public void ForegroundWindowUpdated(string applicationPath)
        {
            this.deviceCollection.Action(property =>
            {
                foreach (var p in property)
                {
                    var args = new ControlledDeviceArgs(p.FunctionSettingSelector, applicationPath);
                    this.controlledDevices.Replace(p.DeviceInstancePath, args);
                }
            });
        }

        public void UserInputUpdated(VendorInputEventArgs e)
        {
            // The vendor input payload is decoded into a function, a button position and a random
            // id. These are combined with the event's own function into one update that
            // BroadcastInputUpdate passes on to the device table.
            var id = FilterDriver.MappConfigDataAdapter.DecodeAppFunctionId(e.Data);

            var args = new ControlInputUpdateArgs(e.Function, id.Function, id.ButtonPos, id.RandomID);

            this.controlledDevices.BroadcastInputUpdate(args);
        }

        /// <summary>
        /// Pairs with ResumeAllDevices: pausing calls SaveAll and resuming calls RestoreAll on the
        /// device table.
        /// </summary>
        public void PauseAllDevices()
        {
            this.controlledDevices.SaveAll();
        }

        public void ResumeAllDevices()
        {
            this.controlledDevices.RestoreAll();
        }

        /// <summary>
        /// 機器が増えた時に呼ばれる
        /// </summary>
        /// <param name="added"></param>
        /// <returns></returns>
        public (bool isAdd, DeviceControlProperty property) DeviceArrived(DeviceInformation added)
        {
            // The collection decides first. If it does not add the device, no device object is
            // built, and its result is returned unchanged.
            var (isAdd, property) = this.deviceCollection.Add(added);
            if (!isAdd)
            {
                return (isAdd, property);
            }

            IReadOnlyControlledDevice? device = null;

            // Same class-type mapping as in the constructor. Unlisted class types and caught
            // feature-device constructor failures leave device null.
            switch (property.DeviceClassType)
            {
                case DeviceClassType.ISTPro:
                    {
                        try
                        {
                            device = new DeviceControl.ISTProSeries.ISTProFeatureDevice(property, new System.Threading.ReaderWriterLockSlim(), this.log);
                        }
                        catch (Exception ex)
                        {
                            log.LogError($"{ex} TargetClass:{"ISTProFeatureDevice"}");
                        }
                        break;
                    }
                case DeviceClassType.ISTProFilter:
                    {
                        device = new DeviceControl.ISTProSeries.ISTProFilterInstalledDevice(property, this.infrastructure, this.log);
                        break;
                    }
                case DeviceClassType.G1000:
                    {
                        try
                        {
                            device = new DeviceControl.G1000Series.G1000FeatureDevice(property, new System.Threading.ReaderWriterLockSlim(), this.log);
                        }
                        catch (Exception ex)
                        {
                            log.LogError($"{ex} TargetClass:{"G1000FeatureDevice"}");
                        }
                        break;
                    }
                case DeviceClassType.G1000Filter:
                    {
                        device = new DeviceControl.G1000Series.G1000FilterInstalledDevice(property, this.infrastructure, this.log);
                        break;
                    }
                case DeviceClassType.FilterDriver:
                    {
                        device = new DeviceControl.FilterDriver.FilterInstalledDevice(property, this.infrastructure, this.log);
                        break;
                    }
            }

            // On failure the new property is taken back out of the collection, but the method
            // still returns isAdd as true, because that value only reflects the collection's Add.
            if (device == null || !this.controlledDevices.Add(property.DeviceInstancePath, device))
            {
                log.LogError($"[DeviceControlConnector] failed to add controlledDevices Device:{property.DeviceInstancePath}");
                this.deviceCollection.Remove(property.DeviceInstancePath);
            }
            else if (property.DeviceClassType == DeviceClassType.FilterDriver)
            {
                if (device is FilterDriver.FilterInstalledDevice d)
                {
                    if (device.DeviceType == DeviceType.Mouse)
                    {
                        this.Toast.AddToastStack(
                            d.HardwareConfig.DeviceName,
                            UiNotification.NotificationType.Connect,
                            [
                                property.HardwareConfig.DeviceName
                            ]);
                    }
                }
            }

            return (isAdd, property);
        }

        /// <summary>
        /// 機器が減った時に呼ばれる
        /// </summary>
        /// <param name="removed"></param>
        public void DeviceRemoved(DeviceInformation removed)
        {
            // The two removals are attempted separately. A miss in one only logs a warning and
            // does not stop the other.
            if (!this.deviceCollection.Remove(removed))
            {
                log.LogWarning($"[DeviceControlConnector] failed to remove deviceCollection Device:{removed.InstancePath}");
            }

            if (!this.controlledDevices.Remove(removed.InstancePath))
            {
                log.LogWarning($"[DeviceControlConnector] failed to remove controlledDevices Device:{removed.InstancePath}");
            }
        }

        /// <summary>
        /// Reports battery level only for Bluetooth mice. Values are converted with
        /// Convert.ToInt32, so a null reading becomes 0 and is reported as 0, while -1 or lower is
        /// left out.
        /// </summary>
        public IReadOnlyList<Battery> GetBatteryStatusAll()
        {
            var result = new List<Battery>();

            this.deviceCollection.Action(collection =>
            {
                foreach (var p in collection)
                {
                    if (p.ConnectionType is not ConnectionType.Bt || p.DeviceType is not DeviceType.Mouse)
                    {
                        continue;
                    }

                    // The null argument means no extra parameters are passed with the BatteryLevel
                    // read.
                    var val = this.controlledDevices.GetProperty(p.DeviceInstancePath, ReadProperty.BatteryLevel, null);

                    try
                    {
                        int soc = System.Convert.ToInt32(val);
                        if (soc > -1)
                        {
                            result.Add(new Battery()
                            {
                                information = new UserSettingReader.Information() { vid = p.VendorId, pid = p.ProductId, rev = p.RevisionUi },
                                value = soc
                            });
                        }
                    }
                    catch (InvalidCastException ex)
                    {
                        // Only cast failures are caught and logged; the loop then moves on to the
                        // next device.
                        log.LogError($"{ex}");
                    }
                }
            });

            return result;
        }

        /// <summary>
        /// ユーザ設定の再読み込み
        /// </summary>
        public void ReloadUserSetting(int vid, int pid, int rev)
        {
            // The collection updates function settings for the given model. For each instance path
            // it reports back through the callback, that device's arguments are rebuilt from the
            // new selector.
            this.deviceCollection.UpdateFunctionSetting(vid, pid, rev, (instancePath, selector) =>
            {
                this.controlledDevices.Replace(instancePath, new ControlledDeviceArgs(selector));
            });
        }

        /// <summary>
        /// ユーザ設定の再読み込み
        /// </summary>
        public void ReloadUserSettingAll()
        {
            // Same as ReloadUserSetting, without the vid/pid/rev filter.
            this.deviceCollection.UpdateFunctionSetting((instancePath, selector) =>
            {
                this.controlledDevices.Replace(instancePath, new ControlledDeviceArgs(selector));
            });
        }


        /// <summary>
        /// 同じ機種が接続されている台数を返す
        /// </summary>
        /// <returns></returns>
        public int GetSameModelCount(ushort vid, ushort pid, ushort revUi, DeviceType deviceType)
        {
            // Copies the collection into a list and counts matches on device type, vid, pid and
            // RevisionUi. RevisionUi is compared here, not Revision.
            return this.deviceCollection.Action(collection =>
                                        new List<DeviceControlProperty>(collection).FindAll(property =>
                                            property.DeviceType == deviceType && property.VendorId == vid && property.ProductId == pid && property.RevisionUi == revUi).Count);
        }

        public DeviceControlProperty GetSelectDeviceProperty(string deviceInstancePath)
        {
            // Returns the first property with the path, or a new empty DeviceControlProperty when
            // none matches, so callers never get null.
            return this.deviceCollection.Action(collection => new List<DeviceControlProperty>(collection).Find(p => p.DeviceInstancePath == deviceInstancePath) ?? new DeviceControlProperty());
        }

        public SytemexDeviceInformation GetHwDeviceInfo(string deviceInstancePath)
        {
            if (this.controlledDevices.GetProperty(deviceInstancePath, ReadProperty.Hw_Information, null) is SytemexDeviceInformation deviceInfo)
            {
                return deviceInfo;
            }

            // SytemexDeviceInformation is returned as default when the device is unknown or does
            // not report information.
            return default;
        }

        public byte GetSelectionConnectId(byte[] serial)
        {
            // An unknown serial resolves to string.Empty, so the read below runs against that
            // path. Any result that is not a byte yields 0.
            var deviceInstancePath = GetSelectDeviceProperty(serial).Item1;

            if (this.controlledDevices.GetProperty(deviceInstancePath, ReadProperty.Hw_ConnectId, (serial, new object())) is byte porNum)
            {
                return porNum;
            }

            return 0;
        }

        public IReadOnlyList<HwSetting> GetHwUserSetting(byte[] serial)
        {
            var hwUserSettingList = new List<HwSetting>();

            // Item1 is the instance path used for every read below; Item2 supplies the hardware
            // config.
            var property = GetSelectDeviceProperty(serial);

            // 設定内容によっては、コレクションに含まない
            var optionFuncList = ToEnumArray<OptionFuncType>(property.Item2.HardwareConfig.DeviceSettingSpecific.hw_device.option_func);

            // control_type must parse to HwControlType, and only reciever maps to Dongle. Every
            // other value, and a parse failure, returns an empty list.
            if (!Enum.TryParse(property.Item2.HardwareConfig.DeviceSettingSpecific.hw_device.control_type, out HwControlType controlType))
            {
                return hwUserSettingList;
            }

            var type = controlType switch
            {
                HwControlType.none => TargetDeviceType.None,
                HwControlType.reciever => TargetDeviceType.Dongle,
                _ => TargetDeviceType.None
            };

            if (type == TargetDeviceType.None)
            {
                return hwUserSettingList;
            }

            // The report rate is read once, and the same value is listed as both the current and
            // the maximum rate.
            if (optionFuncList.Contains(OptionFuncType.report_rate))
            {
                if (this.controlledDevices.GetProperty(property.Item1, ReadProperty.Hw_ReportRate, (serial, new object())) is ushort hz)
                {
                    hwUserSettingList.Add(new HwSetting(type, HwDeviceAction.CurrentReportRate, hz));
                    hwUserSettingList.Add(new HwSetting(type, HwDeviceAction.MaxReportRate, hz));
                }
            }

            if (optionFuncList.Contains(OptionFuncType.connect))
            {
                if (this.controlledDevices.GetProperty(property.Item1, ReadProperty.Hw_Connection, (serial, new object())) is HwConnectionType[] connections)
                {
                    hwUserSettingList.Add(new HwSetting(type, HwDeviceAction.ConnectionType, ToStringArray(connections)));
                }
            }

            // For each profile id this adds: the profile name, one entry per button function and
            // one per custom command (its bytes widened to ints). It also adds cpi and
            // temporary-cpi values when the option list allows them.
            if (this.controlledDevices.GetProperty(property.Item1, ReadProperty.Hw_Profile, (serial, new object())) is ReadOnlyDictionary<ushort, HwProfileSetting> dict)
            {
                foreach (var ptId in dict.Keys)
                {
                    hwUserSettingList.Add(new HwSetting(ptId, type, HwDeviceAction.ProfileName, dict[ptId].Name));

                    foreach (var buttonType in dict[ptId].BtnFuncDictionary.Keys)
                    {
                        hwUserSettingList.Add(new HwSetting(ptId, buttonType, type, HwDeviceAction.ButtonFunction, dict[ptId].BtnFuncDictionary[buttonType]));
                    }

                    foreach (var buttonType in dict[ptId].CustomCommandDictionary.Keys)
                    {
                        hwUserSettingList.Add(new HwSetting(ptId, buttonType, type, HwDeviceAction.CustomCommand, ToIntArray(dict[ptId].CustomCommandDictionary[buttonType])));
                    }

                    if (optionFuncList.Contains(OptionFuncType.cpi))
                    {
                        hwUserSettingList.Add(new HwSetting(ptId, type, HwDeviceAction.CpiClickInterval, dict[ptId].Cpi));
                    }


                    if (optionFuncList.Contains(OptionFuncType.cpi_temp))
                    {
                        hwUserSettingList.Add(new HwSetting(ptId, type, HwDeviceAction.CpiTempType, dict[ptId].CpiTempType.ToString()));
                        hwUserSettingList.Add(new HwSetting(ptId, type, HwDeviceAction.CpiTempValue, dict[ptId].CpiTempValue));
                    }
                }
            }

            // Preset macros are listed without a profile id and tagged Hidapi rather than the
            // dongle target type used above.
            if (this.controlledDevices.GetProperty(property.Item1, ReadProperty.Hw_PresetMacro, (serial, new object())) is MacroFunction[] presetMacroFunctions)
            {
                hwUserSettingList.Add(new HwSetting(TargetDeviceType.Hidapi, presetMacroFunctions.ToArray()));
            }

            return hwUserSettingList;
        }

        /// <summary>
        /// result starts true and is AND-ed with each write. Settings whose act does not parse are
        /// skipped without changing it. An unparsed act that falls into the default case sets it
        /// false. Most value parse failures just skip the setting; for example MaxReportRate "abc"
        /// leaves result true, while CpiTempValue "abc" sets it false.
        /// </summary>
        public bool EditHwUserSetting(byte[] serial, HwSetting[] settings)
        {
            var result = true;

            var property = GetSelectDeviceProperty(serial);
            var deviceInstancePath = property.Item1;

            foreach (var setting in settings)
            {
                if (Enum.TryParse(setting.act, out HwDeviceAction action))
                {
                    switch (action)
                    {
                        case HwDeviceAction.ProfileName:
                            // The "Profile" fallback applies only when ToString returns null; an
                            // empty name is passed through.
                            setting.val = setting.val.ToString() ?? "Profile";
                            result &= this.controlledDevices.SetProperty(deviceInstancePath, WriteProperty.Hw_EditProfileName, (serial, setting));
                            break;
                        // "true" selects MouseMode.Ma and "false" MouseMode.Hw. This goes through
                        // ChangeControlMode by serial, not through the instance path.
                        case HwDeviceAction.MouseMode:
                            {
                                if (!bool.TryParse(setting.val.ToString(), out bool isMaMode))
                                {
                                    break;
                                }

                                var mode = isMaMode ? MouseMode.Ma : MouseMode.Hw;

                                result &= this.controlledDevices.ChangeControlMode(serial, mode);

                                break;
                            }
                        // Max and current report rate both write Hw_EditReportRate, with val
                        // replaced by the parsed ushort, e.g. "1000" becomes 1000.
                        case HwDeviceAction.MaxReportRate:
                            {
                                if (!ushort.TryParse(setting.val.ToString(), out var val))
                                {
                                    break;
                                }

                                setting.val = val;
                                result &= this.controlledDevices.SetProperty(deviceInstancePath, WriteProperty.Hw_EditReportRate, (serial, setting));
                                break;
                            }
                        case HwDeviceAction.CurrentReportRate:
                            {
                                if (!ushort.TryParse(setting.val.ToString(), out var val))
                                {
                                    break;
                                }

                                setting.val = val;
                                result &= this.controlledDevices.SetProperty(deviceInstancePath, WriteProperty.Hw_EditReportRate, (serial, setting));
                                break;
                            }
                        // val holds JSON text such as an array of connection types. If
                        // deserialization yields null, an empty array is written instead of
                        // skipping the setting.
                        case HwDeviceAction.ConnectionType:
                            {
                                setting.val = (JsonParse.DeserializeJson<HwConnectionType[]>(setting.val.ToString() ?? "")) ?? Array.Empty<HwConnectionType>();
                                result &= this.controlledDevices.SetProperty(deviceInstancePath, WriteProperty.Hw_EditConnection, (serial, setting));
                            }
                            break;
                        case HwDeviceAction.CpiClickInterval:
                            {
                                // Same JSON handling as ConnectionType, giving a ushort array, or
                                // an empty one when the parse yields null.
                                setting.val = (JsonParse.DeserializeJson<ushort[]>(setting.val.ToString() ?? "")) ?? Array.Empty<ushort>();
                                result &= this.controlledDevices.SetProperty(deviceInstancePath, WriteProperty.Hw_EditCpi, (serial, setting));
                                break;
                            }
                        case HwDeviceAction.CpiTempType:
                            {
                                // The value is written as received, with no parsing.
                                result &= this.controlledDevices.SetProperty(deviceInstancePath, WriteProperty.Hw_EditCpiTempAction, (serial, setting));
                                break;
                            }
                        case HwDeviceAction.CpiTempValue:
                            {
                                if (!ushort.TryParse(setting.val.ToString(), out ushort val))
                                {
                                    result = false;
                                    break;
                                }

                                setting.val = val;
                                result &= this.controlledDevices.SetProperty(deviceInstancePath, WriteProperty.Hw_EditCpiTempVal, (serial, setting));
                                break;
                            }
                        case HwDeviceAction.ButtonFunction:
                            // val must be the name or number of a MacroFunction; otherwise the
                            // setting is skipped.
                            if (!Enum.TryParse(setting.val.ToString(), out MacroFunction result1))
                            {
                                break;
                            }

                            setting.val = result1;
                            result &= this.controlledDevices.SetProperty(deviceInstancePath, WriteProperty.Hw_EditButtonFunc, (serial, setting));
                            break;
                        case HwDeviceAction.CustomCommand:
                            // JSON text such as "[1,2,3]" becomes a byte array; null parses become
                            // an empty array.
                            setting.val = (JsonParse.DeserializeJson<byte[]>(setting.val.ToString() ?? "")) ?? Array.Empty<byte>();
                            result &= this.controlledDevices.SetProperty(deviceInstancePath, WriteProperty.Hw_EditMacroCmd, (serial, setting));
                            break;
                        case HwDeviceAction.MacroAction:
                            // Like CpiTempType, the value is passed through unparsed.
                            result &= this.controlledDevices.SetProperty(deviceInstancePath, WriteProperty.Hw_EditMacroAction, (serial, setting));
                            break;
                        case HwDeviceAction.RemoveMacro:
                            {
                                // The value is parsed as a byte and written with Hw_RemoveProfile.
                                if (!byte.TryParse(setting.val.ToString(), out byte val))
                                {
                                    break;
                                }

                                setting.val = val;
                                result &= this.controlledDevices.SetProperty(deviceInstancePath, WriteProperty.Hw_RemoveProfile, (serial, setting));
                                break;
                            }
                        default:
                            result = false;
                            break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds a dongle status from three reads. If any read returns the wrong type, an empty
        /// DongleStatus is returned.
        /// </summary>
        public DongleStatus GetDongleStatus(byte[] serial)
        {
            var property = GetSelectDeviceProperty(serial);
            var deviceInstancePath = property.Item1;

            if (this.controlledDevices.GetProperty(deviceInstancePath, ReadProperty.Hw_Information, null) is not SytemexDeviceInformation deviceInfo)
            {
                return new DongleStatus();
            }

            // The port state read uses the serial reported by the device itself rather than the
            // serial passed in.
            if (this.controlledDevices.GetProperty(deviceInstancePath, ReadProperty.Hw_PortPairedState, (deviceInfo.serialNumber, new object())) is not PortConnectState[] portState)
            {
                return new DongleStatus();
            }

            if (this.controlledDevices.GetProperty(deviceInstancePath, ReadProperty.Hw_PortDeviceInfoMap, null) is not ReadOnlyDictionary<byte, SytemexDeviceInformation> portInfoDict)
            {
                return new DongleStatus();
            }

            // The dongle id is the serial in BitConverter text form, e.g. {0x1A, 0x2B} becomes
            // "1A-2B".
            var dongle = new ReferenceSource.HwDevice(BitConverter.ToString(serial), property.Item2.VendorId, property.Item2.ProductId, property.Item2.RevisionUi);

            var portStateList = new List<DonglePortState>();

            // The array index doubles as the port id used to look up the port device map.
            for (byte portId = 0; portId < portState.Length; portId++)
            {
                var name = string.Empty;
                // Only mouse and keyboard ports get a name, and only when the map has that port.
                // All other ports get an empty name.
                if (portState[portId].type is DonglePortStateType.Mouse or DonglePortStateType.Keyboard)
                {
                    if (portInfoDict.TryGetValue(portId, out var info))
                    {
                        name = info.name;
                    }
                }

                portStateList.Add(new DonglePortState(name, portState[portId].type));
            }

            return new DongleStatus(dongle, portStateList.ToArray());
        }

        public ReadOnlyDictionary<byte, SytemexDeviceInformation> GetPortDeviceInfoMap(string deviceInstancePath)
        {
            if (this.controlledDevices.GetProperty(deviceInstancePath, ReadProperty.Hw_PortDeviceInfoMap, null) is ReadOnlyDictionary<byte, SytemexDeviceInformation> info)
            {
                return info;
            }

            // Falls back to an empty read-only map, so callers never get null.
            return new Dictionary<byte, SytemexDeviceInformation>().AsReadOnly();
        }

        /// <summary>
        /// The serial-keyed operations below hand the serial straight to the device table, which
        /// does its own lookup.
        /// </summary>
        public bool RunFactoryReset(byte[] serial, FactoryResetCategory[] categories)
        {
            return this.controlledDevices.RunFactoryReset(serial, categories);
        }

        public bool StartPairing(byte[] serial, byte portNum)
        {
            return this.controlledDevices.StartPairing(serial, portNum);
        }

        public bool StopPairing(byte[] serial)
        {
            return this.controlledDevices.StopPairing(serial);
        }

        public bool RemovePortSetting(byte[] serial, byte portNum)
        {
            return this.controlledDevices.RemovePortSetting(serial, portNum);
        }

        public bool UpdateFirmware(byte[] serial, FwUpdateInfo fwUpdateInfo)
        {
            return this.controlledDevices.UpdateFirmware(serial, fwUpdateInfo);
        }

        public bool RebootDevice(byte[] serial)
        {
            return this.controlledDevices.RebootDevice(serial);
        }

        /// <summary>
        /// Maps a serial to an instance path and property, checking only G1000 and ISTPro devices.
        /// With no match it returns (string.Empty, new DeviceControlProperty()).
        /// </summary>
        private (string InstancePath, DeviceControlProperty property) GetSelectDeviceProperty(byte[] serial)
        {
            return this.deviceCollection.Action(collection =>
            {
                var temp = (string.Empty, new DeviceControlProperty());

                foreach (var p in collection)
                {
                    switch (p.DeviceClassType)
                    {
                        case DeviceClassType.G1000:
                            {
                                // A G1000 whose own serial matches is returned at once.
                                if (this.controlledDevices.GetProperty(p.DeviceInstancePath, ReadProperty.Hw_Information, null) is SytemexDeviceInformation infoDevice)
                                {
                                    if (serial.SequenceEqual(infoDevice.serialNumber))
                                    {
                                        return (p.DeviceInstancePath, p);
                                    }
                                }

                                // Otherwise the G1000's port devices are searched. When one
                                // matches, the dongle's path is paired with the collected property
                                // whose vid, pid and Revision equal the port device's, and
                                // scanning goes on. A later match therefore replaces an earlier
                                // one.
                                if (this.controlledDevices.GetProperty(p.DeviceInstancePath, ReadProperty.Hw_PortDeviceInfoMap, null) is ReadOnlyDictionary<byte, SytemexDeviceInformation> dict)
                                {
                                    foreach (var info in dict.Values)
                                    {
                                        if (serial.SequenceEqual(info.serialNumber))
                                        {
                                            foreach (var prop in collection)
                                            {
                                                if (prop.VendorId == info.vendorId && prop.ProductId == info.productId && prop.Revision == info.revision)
                                                {
                                                    temp = (p.DeviceInstancePath, prop);
                                                }
                                            }
                                        }
                                    }
                                }

                                break;
                            }
                        case DeviceClassType.ISTPro:
                            {
                                if (this.controlledDevices.GetProperty(p.DeviceInstancePath, ReadProperty.Hw_Information, null) is SytemexDeviceInformation deviceInfo)
                                {
                                    if (deviceInfo.serialNumber.SequenceEqual(serial))
                                    {
                                        // A USB match returns at once. A match over any other
                                        // connection is only remembered, so a USB entry for the
                                        // same serial found later in the loop wins.
                                        if (p.ConnectionType is ConnectionType.Usb)
                                        {
                                            return (p.DeviceInstancePath, p);
                                        }

                                        temp = (p.DeviceInstancePath, p);
                                    }
                                }

                                break;
                            }
                    }
                }

                return temp;
            });
        }

        /// <summary>
        /// Widens each byte to an int, e.g. {0x10, 0xFF} becomes {16, 255}.
        /// </summary>
        private static int[] ToIntArray(byte[] byteArray)
        {
            int[] intArray = new int[byteArray.Length];
            for (int i = 0; i < byteArray.Length; i++)
            {
                intArray[i] = byteArray[i];
            }
            return intArray;
        }

        /// <summary>
        /// Turns each enum value into its name, keeping the order.
        /// </summary>
        private static string[] ToStringArray<T>(T[] enumArray) where T : Enum
        {
            string[] stringArray = new string[enumArray.Length];
            for (int i = 0; i < enumArray.Length; i++)
            {
                stringArray[i] = enumArray[i].ToString();
            }
            return stringArray;
        }

        /// <summary>
        /// Names that fail to parse are left as default(T), the enum's zero value. A Contains check
        /// against the result can therefore match the zero-valued member for such names.
        /// </summary>
        private static T[] ToEnumArray<T>(string[] stringArray) where T : struct, Enum
        {
            T[] enumArray = new T[stringArray.Length];
            for (int i = 0; i < stringArray.Length; i++)
            {
                if (Enum.TryParse(stringArray[i], out T enumValue))
                {
                    enumArray[i] = enumValue;
                }
            }
            return enumArray;
        }

        #region IDisposable メンバー
        /// <summary>
        /// Only the disposing path unsubscribes from the device table and clears it; otherwise the
        /// flag is still set.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    // Detaching the handler before Clear stops further notifications from reaching
                    // this instance.
                    this.controlledDevices.DeviceStateChanged -= this.ControlledDevices_DeviceStateChanged;
                    this.controlledDevices.Clear();
                }

                this.disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Runs managed cleanup and skips finalization for this object.
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
