/*
 * Routes control, read and write requests either to one receiver control or to per-peripheral
 * controls, keyed by the hyphenated hex string of each peripheral serial number. Initialize
 * subscribes to the receiver's events, initializes it, then asks it to start child monitoring with
 * the receiver's own serial. Hw_UpdatePortDevice requests are the only ones accepted while
 * Initializing. Each one builds, initializes and registers a child control, then raises connection
 * notifications. Other requests carry a (serial number, payload) tuple. The receiver's serial goes
 * to the receiver, and any other serial goes to a registered child only while the receiver reports
 * it connected. Events from the receiver and its children are re-raised with this object as
 * sender, and child removal notices drop and destroy the matching entry.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using DeviceControlPropertyCollector;
using Sytemex.ErrorCollector;
using PlusSeriesHardwareService;
using PlusSeriesHardwareService.Models.Generic;
using ProductCode = DeviceSettingReader.ProductCode;

namespace DeviceControl.HW.Plus.M_ER10 {
    internal class ER10FeatureDevice : IReadOnlyControlledDevice,
                                       IReadOnlyControlledDeviceInfo { // マクロ入力プロセスはデバイスを見つけた際に登録するのでインターフェースのみ
        /// <summary>
        /// Raised for this object's own notifications and also for every event forwarded from the
        /// receiver and child controls.
        /// </summary>
        public event EventHandler? DeviceStateUpdate;
        /// <summary>
        /// Set by Initialize and Destroy; while Invalid, Control, Read and Write log and refuse,
        /// and while Initializing only Hw_UpdatePortDevice is accepted.
        /// </summary>
        public State CurrentState { get; private set; }

        public IBridgeEDeviceControl BridgeEDeviceControl { get; private set; }
        public ushort VendorId { get; }
        public ushort ProductId { get; }
        public ushort Revision { get; }
        public ushort RevisionUi { get; }
        public string UsbCompositeOrBtHidInstancePath { get; }
        public string DeviceInstancePath { get; }
        public ReferenceSource.DeviceType DeviceType { get; }
        public HardwareConfig HardwareConfig { get; }
        /// <summary>
        /// Key is BitConverter.ToString of the serial number, for example bytes 0x01,0xAB give
        /// "01-AB". A concurrent dictionary lets the event handler remove entries without an
        /// external lock while other calls look them up.
        /// </summary>
        private ConcurrentDictionary<string, IHwDeviceControl> ConnectedDeviceControls { get; set; }

        private readonly IErrorLogger log;
        /// <summary>
        /// Supplied by the caller and handed to the HardwareService created for the receiver
        /// control.
        /// </summary>
        private readonly ReaderWriterLockSlim _dongleLockSlim;

        private void OnDeviceStateUpdate(DeviceStateNotificationType notificationType, object data) {
            DeviceStateUpdate?.Invoke(this, new DeviceStateChangedEventArgs(notificationType, data));
        }

        protected void OnDeviceStateUpdate(ControlProperty controlProperty, object data) {
            DeviceStateUpdate?.Invoke(this, new DeviceStateBroadcastEventArgs(controlProperty, data));
        }

        /// <summary>
        /// Forwards every event unchanged except for the sender; only a removal notice carrying
        /// HwDeviceInformation triggers further work.
        /// </summary>
        private void OnDeviceStateUpdate(object? sender, EventArgs e) {
            DeviceStateUpdate?.Invoke(this, e);
            if (e is not DeviceStateChangedEventArgs args) {
                return;
            }

            switch (args.NotificationType) {
                case DeviceStateNotificationType.OnRemovalDonglePortDevice: {
                    if (args.Data is not HwDeviceInformation deviceInfo) {
                        log.LogError($"[{nameof(ER10FeatureDevice)}] Invalid data format for device removal notification." +
                                     $" Device:{DeviceInstancePath}, NotificationType:{args.NotificationType}",
                                     nameof(OnDeviceStateUpdate));
                        break;
                    }

                    // Must match the key format used by TryAdd in Control, or the lookup misses.
                    string key = BitConverter.ToString(deviceInfo.SerialNumber);
                    // The entry is removed before Destroy is tried. If no entry exists or Destroy
                    // returns false, execution falls through to the error log below.
                    if (ConnectedDeviceControls.TryRemove(key, out var deviceControl)) {
                        if (deviceControl.Destroy()) {
                            deviceControl.DeviceStateUpdate -= OnDeviceStateUpdate;
                            break;
                        }
                    }

                    log.LogError($"[{nameof(ER10FeatureDevice)}] Failed to remove device control from dictionary." +
                                 $" Device:{DeviceInstancePath}, NotificationType:{args.NotificationType}",
                                 nameof(OnDeviceStateUpdate));
                    break;
                }

                default:
                    break;
            }
        }

        /// <summary>
        /// Only copies identity fields and builds the receiver control around a new HardwareService
        /// sharing the lock; no hardware is touched until Initialize.
        /// </summary>
        public ER10FeatureDevice(DeviceControlPropertyCollector.DeviceControlProperty setting,
            ReaderWriterLockSlim dongleLockSlim,
            IErrorLogger logger) {
            DeviceInstancePath = setting.DeviceInstancePath;
            UsbCompositeOrBtHidInstancePath = setting.UsbCompositeOrBtHidInstancePath;
            VendorId = setting.VendorId;
            ProductId = setting.ProductId;
            Revision = setting.Revision;
            RevisionUi = setting.RevisionUi;
            DeviceType = setting.DeviceType;
            HardwareConfig = setting.HardwareConfig;
            _dongleLockSlim = dongleLockSlim;
            ConnectedDeviceControls = new();

            BridgeEDeviceControl = new ER10DeviceControl(DeviceInstancePath,
                setting,
                new PlusSeriesHardwareService.HardwareService(_dongleLockSlim, logger),
                logger);
            log = logger;
        }

        public bool Initialize() {
            CurrentState = State.Initializing;
            // Subscribing before the receiver's Initialize means notifications raised during its
            // initialization are already forwarded.
            BridgeEDeviceControl.DeviceStateUpdate += OnDeviceStateUpdate;
            if (!BridgeEDeviceControl.Initialize()) {
                BridgeEDeviceControl.DeviceStateUpdate -= OnDeviceStateUpdate;
                CurrentState = State.Invalid;
                log.LogError("[" + nameof(ER10FeatureDevice) + "] Failed to initialize BridgeEDeviceControl. Device:" + DeviceInstancePath,
                    nameof(Initialize));
                return false;
            }

            CurrentState = State.Initialized;
            // A failure to read the receiver's information or to start monitoring is only logged,
            // and Initialize still returns true in the Initialized state.
            if (((IHwDeviceControl)BridgeEDeviceControl).Read(ReadProperty.Hw_Information, new object()) is not HwDeviceInformation information ||
                !((IHwDeviceControl)BridgeEDeviceControl).Control(ControlProperty.Hw_StartChildDeviceMonitoring,
                    (information.SerialNumber, new object()))) {
                log.LogError("[" + nameof(ER10FeatureDevice) + "] Failed to start child device monitoring. Device:" + DeviceInstancePath,
                    nameof(Initialize));
            }

            return true;
        }

        /// <summary>
        /// Unsubscribes even when the receiver's Destroy fails, but the state becomes Invalid only
        /// on success.
        /// </summary>
        public bool Destroy() {
            BridgeEDeviceControl.DeviceStateUpdate -= OnDeviceStateUpdate;
            bool isDestroyed = BridgeEDeviceControl.Destroy();
            if (isDestroyed) {
                CurrentState = State.Invalid;
            }

            return isDestroyed;
        }

        public bool Control(ControlProperty property, object value) {
            if (CurrentState == State.Invalid) {
                log.LogError($"[{nameof(ER10FeatureDevice)}] This instance is not initialized." +
                             $" Device:{DeviceInstancePath}, Property:{property}",
                             nameof(Control));
                return false;
            }

            // Other properties are rejected silently during initialization, with no log entry.
            if (CurrentState == State.Initializing && property != ControlProperty.Hw_UpdatePortDevice) {
                return false;
            }

            switch (property) {
                // The result is ignored, and after the break execution still reaches the
                // serial-number routing below.
                case ControlProperty.RestoreState: // フォーマットの確認を行わずに親デバイスのControlを呼び出したい
                    ((IHwDeviceControl)BridgeEDeviceControl).Control(property, value);
                    break;

                // Expected shape is (receiver serial, (child identifier, ControlledDeviceArgs));
                // any other shape falls to the error case further down.
                case ControlProperty.Hw_UpdatePortDevice when // ER10固有の外部から用
                         value is ITuple { Length: 2 } tuple &&
                         tuple[0] is byte[] bridgeSerialNumber &&
                         tuple[1] is ITuple { Length: 2 } childData &&
                         childData[0] is IDeviceIdentifier childIdentifier &&
                         childData[1] is ControlledDeviceArgs controlledDeviceArgs: {
                    IHwDeviceControl? deviceControl = null;
                    byte[] driverInstanceIdBytes = [];

                    // Only this device class gets a control; any other class leaves deviceControl
                    // null, so the check below returns false.
                    if (childIdentifier.DeviceClassType == DeviceClassType.IstPlusFeature) {
                        // The receiver supplies the driver API, its device information, the parent
                        // port and the driver instance id bytes for this child.
                        if (!BridgeEDeviceControl.ChildDeviceAccess.TryGetBridgeBaseHardwareService(
                                childIdentifier.DeviceClassType,
                                bridgeSerialNumber,
                                out IDriverApi? driverApi,
                                out SytemexPlusDeviceInformation bridgeSytemexDeviceInfo,
                                out byte parentPortNumber,
                                out driverInstanceIdBytes) ||
                            driverApi is null) {
                            log.LogError($"[{nameof(ER10FeatureDevice)}] Failed to get hardware service." +
                                         $" Device:{DeviceInstancePath}, Property:{property}",
                                         nameof(Control));
                            return false;
                        }

                        ProductCode productCode = childIdentifier.HardwareConfig.DeviceSettingSpecific.hw_device.product_code;
                        // The receiver's CreateReadMonitoringPauseScope is passed as a delegate,
                        // so the child calls back into the receiver's child access rather than
                        // holding it.
                        deviceControl = new ISTPlusDeviceControl(
                            DeviceInstancePath,
                            driverApi,
                            new(childIdentifier.HardwareConfig.DeviceSettingSpecific.hw_device.min_supported_fw_ver),
                            UsbCompositeOrBtHidInstancePath,
                            (NativeApiFunction.ProductCode)productCode.hid,
                            (NativeApiUpdate.ProductCode)productCode.bridgeE_update,
                            log,
                            bridgeSytemexDeviceInfo,
                            parentPortNumber,
                            driverInstanceIdBytes,
                            BridgeEDeviceControl.ChildDeviceAccess.CreateReadMonitoringPauseScope
                        );
                    }

                    // The key comes from the receiver serial in the request. If that key is
                    // already present, TryAdd fails and the request returns false.
                    if (deviceControl is null ||
                        !deviceControl.Initialize() ||
                        !ConnectedDeviceControls.TryAdd(BitConverter.ToString(bridgeSerialNumber), deviceControl)) {
                        log.LogError($"[{nameof(ER10FeatureDevice)}] Failed to add device control." +
                                     $" Device:{DeviceInstancePath}, Property:{property}",
                                     nameof(Control));
                        return false;
                    }

                    if (deviceControl.Read(ReadProperty.Hw_Information) is not HwDeviceInformation deviceInformation) {
                        log.LogError($"[{nameof(ER10FeatureDevice)}] Failed to read device information." +
                                     $" Device:{DeviceInstancePath}, Property:{property}",
                                     nameof(Control));
                        return false;
                    }

                    // Subscribes only after registration, so a later removal notice from this
                    // child finds its dictionary entry.
                    deviceControl.DeviceStateUpdate += OnDeviceStateUpdate;
                    var childDeviceInfo = new PlusSeriesDongleChildDeviceInfo(deviceInformation.VendorId,
                                                                              deviceInformation.ProductId,
                                                                              deviceInformation.Revision,
                                                                              deviceInformation.SerialNumber,
                                                                              UsbCompositeOrBtHidInstancePath,
                                                                              driverInstanceIdBytes);
                    // Three notifications in order: a broadcast with the child info and the
                    // caller's args, an init notice with the device information, and a connection
                    // change with an empty placeholder.
                    OnDeviceStateUpdate(ControlProperty.ConnectedChildDevice, (childDeviceInfo, controlledDeviceArgs));
                    OnDeviceStateUpdate(DeviceStateNotificationType.OnInitDonglePortDevice, deviceInformation);
                    OnDeviceStateUpdate(DeviceStateNotificationType.OnDonglePortDeviceConnectionChanged,
                                        new object());
                    break;
                }

                // Reached only when the guarded case above does not match, meaning the value has
                // the wrong shape.
                case ControlProperty.Hw_UpdatePortDevice:
                    log.LogError($"[{nameof(ER10FeatureDevice)}] Invalid data format for property." +
                                 $" Device:{DeviceInstancePath}, Property:{property}",
                                 nameof(Control));
                    return false;
            }

            // Successful Hw_UpdatePortDevice and RestoreState requests also end up here, so their
            // return value comes from this routing. For example, a serial equal to the receiver's
            // goes to the receiver. A registered and connected child serial goes to that child.
            // Anything else returns false.
            if (value is ITuple { Length: 2 } tc &&
                tc[0] is byte[] sn &&
                tc[1] is not null) {
                HwDeviceInformation? hw_info = BridgeEDeviceControl.Read(ReadProperty.Hw_Information) as HwDeviceInformation;
                if (hw_info is not null &&
                    sn.SequenceEqual(hw_info.SerialNumber)) {
                    return BridgeEDeviceControl.Control(property, value);
                }

                if (ConnectedDeviceControls.TryGetValue(BitConverter.ToString(sn), out IHwDeviceControl? deviceControl)) {
                    if (BridgeEDeviceControl.ChildDeviceAccess.IsChildDeviceConnected(sn)) {
                        bool ret = deviceControl.Control(property, value);
                        // After a successful firmware write, the receiver reloads its cached
                        // information for that child.
                        if (ret && property == ControlProperty.Hw_UpdateFW) {
                            BridgeEDeviceControl.ChildDeviceAccess.ReloadDeviceInfo(sn);
                        }

                        return ret;
                    }
                }
            }

            return false;
        }

        public object Read(ReadProperty property, object? value = null) {
            if (CurrentState == State.Invalid) {
                log.LogError($"[{nameof(ER10FeatureDevice)}] This instance is not initialized. " +
                             $"Device:{DeviceInstancePath}, Property:{property}",
                             nameof(Read));
                return new object(); // Return an empty object if this instance is invalid. Do not return null.
            }

            switch (value) {
                // Serial-addressed reads take the same receiver-or-child routing as Control,
                // except for the port map.
                case ITuple { Length: 2 } tuple when tuple[0] is byte[] serialNumber && tuple[1] is not null: {
                    if (property == ReadProperty.Hw_PortDeviceInfoMap) {
                        Dictionary<byte, HwDeviceInformation> hwDeviceInfoMap = new();
                        // Port numbers are assigned 1, 2, 3 in dictionary enumeration order,
                        // skipping children whose information read fails. With three children
                        // where the second fails, the map has keys 1 and 2. This path returns the
                        // mutable dictionary, while the path without a serial returns a read-only
                        // wrapper.
                        byte portNumber = 1;
                        foreach (IHwDeviceControl childControl in ConnectedDeviceControls.Values) {
                            if (childControl.Read(ReadProperty.Hw_Information) is
                                HwDeviceInformation hwDeviceInformation) {
                                hwDeviceInfoMap.Add(portNumber, hwDeviceInformation);
                                portNumber++;
                            }
                        }

                        return hwDeviceInfoMap;
                    }

                    HwDeviceInformation? hw_info = BridgeEDeviceControl.Read(ReadProperty.Hw_Information) as HwDeviceInformation;
                    if (hw_info is not null &&
                        serialNumber.SequenceEqual(hw_info.SerialNumber)) {
                        return BridgeEDeviceControl.Read(property, value);
                    }

                    if (ConnectedDeviceControls.TryGetValue(BitConverter.ToString(serialNumber), out IHwDeviceControl? deviceControl) &&
                        BridgeEDeviceControl.ChildDeviceAccess.IsChildDeviceConnected(serialNumber)) {
                        return deviceControl.Read(property, value);
                    }

                    // An unregistered or disconnected serial ends at the empty object below.
                    break;
                }

                default: {
                    // Without a serial tuple, only the receiver's information and the port map are
                    // answered.
                    switch (property) {
                        case ReadProperty.Hw_Information:
                            return BridgeEDeviceControl.Read(ReadProperty.Hw_Information);
                        case ReadProperty.Hw_PortDeviceInfoMap: {
                            Dictionary<byte, HwDeviceInformation> hwDeviceInfoMap = new();
                            byte portNumber = 1;
                            foreach (IHwDeviceControl deviceControl in ConnectedDeviceControls.Values) {
                                if (deviceControl.Read(ReadProperty.Hw_Information) is
                                    HwDeviceInformation hwDeviceInformation) {
                                    hwDeviceInfoMap.Add(portNumber, hwDeviceInformation);
                                    portNumber++;
                                }
                            }

                            return hwDeviceInfoMap.AsReadOnly();
                        }

                        default:
                            return new object(); // Return an empty object for the profile application process. Do not return null.
                    }
                }
            }
            return new object(); // Return an empty object for the profile application process. Do not return null.
        }

        public bool Write(WriteProperty property, object value) {
            if (CurrentState == State.Invalid) {
                log.LogError($"[{nameof(ER10FeatureDevice)}] This instance is not initialized. " +
                             $"Device:{DeviceInstancePath}, Property:{property}",
                             nameof(Write));
                return false;
            }

            // Writes always require the (serial number, payload) tuple; there is no default
            // target.
            if (value is not ITuple { Length: 2 } t ||
                t[0] is not byte[] sn ||
                t[1] is null) {
                return false;
            }

            HwDeviceInformation? hw_info = BridgeEDeviceControl.Read(ReadProperty.Hw_Information) as HwDeviceInformation;
            if (hw_info is not null &&
                sn.SequenceEqual(hw_info.SerialNumber)) {
                return BridgeEDeviceControl.Write(property, value);
            }

            // Short-circuiting means the child's Write runs only when the serial is registered and
            // the receiver reports it connected.
            return ConnectedDeviceControls.TryGetValue(BitConverter.ToString(sn), out IHwDeviceControl? deviceControl) &&
                   BridgeEDeviceControl.ChildDeviceAccess.IsChildDeviceConnected(sn) &&
                   deviceControl.Write(property, value);
        }
    }
}
