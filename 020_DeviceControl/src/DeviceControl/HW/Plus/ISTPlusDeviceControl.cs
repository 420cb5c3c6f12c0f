/*
 * Controls one device through Initialize, then Control, Read and Write, then Destroy, with State
 * gating every call. The first constructor binds through the hardware service (wired or bluetooth)
 * and gets an IDriverApi from it. The second sets up bridge-child mode: it receives an IDriverApi
 * directly and takes device details from a cached information block instead of querying the
 * device. Control, Read and Write take a (serial number, payload) tuple whose serial must match
 * DeviceInfo. Device commands go through an EahpCommandHandler; in bridge-child mode each runs
 * inside an optional read-monitoring pause scope. Listeners get progress and mode changes through
 * DeviceStateUpdate.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using PlusSeriesHardwareService;
using Sytemex.ErrorCollector;
using PlusSeriesHardwareService.Eahp.v1;
using PlusSeriesHardwareService.Models.Generic;
using static PlusSeriesHardwareService.NativeApiFunction;
using static PlusSeriesHardwareService.NativeApiUpdate;
using static PlusSeriesHardwareService.Update.BridgeEUpdater;
using static PlusSeriesHardwareService.Update.BleUpdater;
using ReferenceSource;

namespace DeviceControl.HW.Plus
{
    internal class ISTPlusDeviceControl : IHwDeviceControl
    {
        /// <summary>
        /// The two OnDeviceStateUpdate overloads decide the argument type:
        /// DeviceStateChangedEventArgs for firmware progress, DeviceStateBroadcastEventArgs for
        /// keep-alive requests and control-mode changes.
        /// </summary>
        public event EventHandler? DeviceStateUpdate;
        /// <summary>
        /// IHwDeviceControl IF
        /// </summary>
        public string DeviceInstancePath { get; }

        /// <summary>
        /// IHwDeviceControl IF
        /// </summary>
        public byte ReportId { get; }

        /// <summary>
        /// IHwDeviceControl IF
        /// </summary>
        public Version SupportedFwVer { get; }

        /// <summary>
        /// Set from the bind information in Initialize on the hardware-service path and stays at
        /// its default in bridge-child mode; Destroy passes it back to the hardware service to
        /// release the binding.
        /// </summary>
        public uint TransmissionId { get; private set; }

        /// <summary>
        /// Checked with Enum.IsDefined at the start of Initialize, so an undefined value stops the
        /// instance before any device access.
        /// </summary>
        private readonly PlusSeriesHardwareService.NativeApiFunction.ProductCode _productCode;
        /// <summary>
        /// Checked only when a firmware update is requested, and cast to ushort for the update
        /// parameters.
        /// </summary>
        private readonly PlusSeriesHardwareService.NativeApiUpdate.ProductCode _updateProductCode;
        /// <summary>
        /// Used only by the BLE firmware update; the bridge-child constructor always sets it to 0.
        /// </summary>
        private readonly ulong _bluetoothAddress;
        /// <summary>
        /// Null in bridge-child mode; the hardware-service path dereferences it with the
        /// null-forgiving operator, so that constructor must receive a non-null service.
        /// </summary>
        private readonly IUnknownPlusHardwareService? _hardwareService;
        /// <summary>
        /// Set by the bridge-child constructor or by Initialize on the hardware-service path, and
        /// null before either, so commands may only run after a successful Initialize.
        /// </summary>
        private IDriverApi? _driverApi;
        /// <summary>
        /// Fixed by the constructor; it selects the Initialize path and whether Destroy releases a
        /// binding and ExecuteWithPauseScope takes a pause scope.
        /// </summary>
        private readonly bool _isBridgeChildMode;
        /// <summary>
        /// Required in bridge-child mode; Initialize rejects it when it is missing, has a zero
        /// vendor or product id, or has an empty serial number.
        /// </summary>
        private readonly SytemexPlusDeviceInformation? _cachedDeviceInfoForBridgeE;
        private readonly byte _bridgeAddrType;
        /// <summary>
        /// Stays empty on the hardware-service path, so the mode-change notification then carries
        /// an empty address.
        /// </summary>
        private readonly byte[] _bridgeMacAddress = Array.Empty<byte>();
        /// <summary>
        /// Factory for a disposable that is held while a bridge-child command runs; null means
        /// commands run with no pause.
        /// </summary>
        private readonly Func<IDisposable>? _createReadMonitoringPauseScope;
        private readonly IErrorLogger _logger;
        /// <summary>
        /// Created only by a successful Initialize; the null-forgiving calls on it rely on the
        /// State check that every public command makes first.
        /// </summary>
        private EahpCommandHandler? _commandHandler;

        /// <summary>
        /// Initialize proceeds only from HwState.Invalid and sets Initialized; Destroy sets it back
        /// to Invalid, so the same instance can be initialized again.
        /// </summary>
        public HwState State { get; private set; }

        /// <summary>
        /// IHwDeviceControl IF
        /// </summary>
        public HwDeviceInformation DeviceInfo { get; private set; } = new HwDeviceInformation();

        void OnDeviceStateUpdate(DeviceStateNotificationType notificationType, object data)
        {
            DeviceStateUpdate?.Invoke(this, new DeviceStateChangedEventArgs(notificationType, data));
        }

        void OnDeviceStateUpdate(ControlProperty notificationType, object data)
        {
            DeviceStateUpdate?.Invoke(this, new DeviceStateBroadcastEventArgs(notificationType, data));
        }

        /// <summary>
        /// IHwDeviceControl IF
        /// </summary>
        public string UsbCompositeOrBtHidInstancePath { get; }

        /// <summary>
        /// Selects the bind, information-query and firmware-update branches; the bridge-child
        /// constructor always sets wireless.
        /// </summary>
        private ConnectType ConnectType { get; }

        /// <summary>
        /// Hardware-service path: the caller supplies the report id and connect type, and the
        /// bridge fields keep their defaults (address type 0, empty MAC address).
        /// </summary>
        public ISTPlusDeviceControl(
            string deviceInstancePath,
            byte reportId,
            IUnknownPlusHardwareService hardwareService,
            Version supportedFwVer,
            string usbCompositeOrBtHidInstancePath,
            ConnectType connectType,
            PlusSeriesHardwareService.NativeApiFunction.ProductCode productCode,
            PlusSeriesHardwareService.NativeApiUpdate.ProductCode updateProductCode,
            IErrorLogger logger,
            ulong bluetoothAddress = 0)
        {
            _hardwareService = hardwareService;
            DeviceInstancePath = deviceInstancePath;
            ReportId = reportId;
            SupportedFwVer = supportedFwVer;
            UsbCompositeOrBtHidInstancePath = usbCompositeOrBtHidInstancePath;
            ConnectType = connectType;
            _logger = logger;
            _isBridgeChildMode = false;
            _bluetoothAddress = bluetoothAddress;
            _createReadMonitoringPauseScope = null;
            _productCode = productCode;
            _updateProductCode = updateProductCode;
        }

        /// <summary>
        /// Bridge-child path: the report id is fixed at 6, the connect type at wireless, and no
        /// hardware service is held.
        /// </summary>
        public ISTPlusDeviceControl(
            string deviceInstancePath,
            IDriverApi driverApi,
            Version supportedFwVer,
            string usbCompositeOrBtHidInstancePath,
            PlusSeriesHardwareService.NativeApiFunction.ProductCode productCode,
            PlusSeriesHardwareService.NativeApiUpdate.ProductCode updateProductCode,
            IErrorLogger logger,
            SytemexPlusDeviceInformation? cachedDeviceInfoForBridgeE = null,
            byte bridgeAddrType = 0,
            byte[]? bridgeMacAddress = null,
            Func<IDisposable>? createReadMonitoringPauseScope = null)
        {
            _hardwareService = null;
            _driverApi = driverApi;
            DeviceInstancePath = deviceInstancePath;
            ReportId = 6;
            SupportedFwVer = supportedFwVer;
            UsbCompositeOrBtHidInstancePath = usbCompositeOrBtHidInstancePath;
            ConnectType = ConnectType.wireless;
            _logger = logger;
            _isBridgeChildMode = true;
            _cachedDeviceInfoForBridgeE = cachedDeviceInfoForBridgeE;
            _bridgeAddrType = bridgeAddrType;
            // Only a 6-byte address is kept, and it is cloned so later changes to the caller's
            // array have no effect; a 5-byte array or null leaves the field empty.
            _bridgeMacAddress = bridgeMacAddress is { Length: 6 } ? (byte[])bridgeMacAddress.Clone() : Array.Empty<byte>();
            _bluetoothAddress = 0;
            _createReadMonitoringPauseScope = createReadMonitoringPauseScope;
            _productCode = productCode;
            _updateProductCode = updateProductCode;
        }

        /// <summary>
        /// IHwDeviceControl IF
        /// </summary>
        public bool Initialize()
        {
            // Refusing a second Initialize keeps the current TransmissionId from being overwritten
            // by a new binding that Destroy would then be unable to tell apart.
            if (State != HwState.Invalid)
            {
                _logger.LogError($"[{nameof(ISTPlusDeviceControl)}] This instance is already initialized. Device:{DeviceInstancePath}", nameof(Initialize));
                return false;
            }

            if (!Enum.IsDefined(typeof(PlusSeriesHardwareService.NativeApiFunction.ProductCode), _productCode))
            {
                _logger.LogError($"[{nameof(ISTPlusDeviceControl)}] Invalid product code. Device:{DeviceInstancePath}, ProductCode:{_productCode}", nameof(Initialize));
                return false;
            }

            // No device I/O on this path: device details come only from the cache, and
            // TransmissionId is left untouched.
            if (_isBridgeChildMode)
            {
                if (_cachedDeviceInfoForBridgeE == null
                    || _cachedDeviceInfoForBridgeE.Value.vendorId == 0
                    || _cachedDeviceInfoForBridgeE.Value.productId == 0
                    || _cachedDeviceInfoForBridgeE.Value.serialNumber is not { Length: > 0 })
                {
                    _logger.LogError($"[{nameof(ISTPlusDeviceControl)}] Failed to get device information(cache missing). Device:{DeviceInstancePath}", nameof(Initialize));
                    return false;
                }

                DeviceInfo = new HwDeviceInformation(
                    _cachedDeviceInfoForBridgeE.Value,
                    ConnectType.wireless);
                _commandHandler = new EahpCommandHandler(_driverApi!, _logger, DeviceInstancePath);
                State = HwState.Initialized;
                return true;
            }

            ShortBindInformation info = default;
            // Only wired and bluetooth can be bound; any other connect type given to the first
            // constructor, wireless included, fails here with result false.
            bool result = ConnectType switch
            {
                ConnectType.wired or
                ConnectType.bluetooth =>
                    _hardwareService!.Initialize(DeviceInstancePath, ReportId, _productCode, out info),
                _ => false,
            };
            if (result is false)
            {
                _logger.LogError($"[{nameof(ISTPlusDeviceControl)}] Fail Initialize Func. Device:{DeviceInstancePath}", nameof(Initialize));
                return false;
            }

            TransmissionId = info.transmissionId;

            // When no driver API is available, the binding just created is destroyed before
            // returning, so it is not left open.
            if (!_hardwareService!.TryGetPlusFunctionService(TransmissionId, out _driverApi!))
            {
                _logger.LogError($"[{nameof(ISTPlusDeviceControl)}] Failed to get IDriverApi. Device:{DeviceInstancePath}", nameof(Initialize));
                _hardwareService.Destroy(TransmissionId);
                return false;
            }

            _commandHandler = new EahpCommandHandler(_driverApi!, _logger, DeviceInstancePath);

            SytemexPlusDeviceInformation deviceInfo = default;
            result = ConnectType switch
            {
                ConnectType.wired or
                ConnectType.bluetooth =>
                    _driverApi.GetDeviceInformation(DeviceInstancePath, ReportId, _productCode, out deviceInfo),
                _ => false,
            };
            // A zero vendor or product id counts as failure even when the call itself returned
            // true.
            if (result is false || deviceInfo.vendorId is 0 || deviceInfo.productId is 0)
            {
                _logger.LogError($"[{nameof(ISTPlusDeviceControl)}] Failed to get device information. Device:{DeviceInstancePath}", nameof(Initialize));
                _hardwareService.Destroy(TransmissionId);
                return false;
            }
            DeviceInfo = new HwDeviceInformation(deviceInfo, ConnectType);

            State = HwState.Initialized;
            return true;
        }

        /// <summary>
        /// IHwDeviceControl IF
        /// </summary>
        public bool Destroy()
        {
            if (State == HwState.Invalid)
            {
                _logger.LogError($"[{nameof(ISTPlusDeviceControl)}] This instance is not initialized. Device:{DeviceInstancePath}", nameof(Destroy));
                return false;
            }

            // State is reset before the release call, so the instance is Invalid even if the
            // hardware service's Destroy returns false.
            State = HwState.Invalid;
            if (_isBridgeChildMode)
            {
                return true;
            }

            return _hardwareService!.Destroy(TransmissionId);
        }

        /// <summary>
        /// IHwDeviceControl IF
        /// </summary>
        public bool Control(ControlProperty property, object? value = null)
        {
            if (State == HwState.Invalid)
            {
                _logger.LogError(
                    $"[{nameof(ISTPlusDeviceControl)}] This instance is not initialized. " +
                    $"Device:{DeviceInstancePath} Property:{property}",
                    nameof(Control));
                return false;
            }

            // The payload must be a two-element tuple whose first item is a byte[] equal to
            // DeviceInfo.SerialNumber and whose second is non-null; for example, (serial, null)
            // fails the "is not object" test. A mismatch returns false without a log entry.
            if (value is not ITuple { Length: 2 } tuple
                || tuple[0] is not byte[] serialNumber
                || tuple[1] is not object obj
                || serialNumber.SequenceEqual(DeviceInfo.SerialNumber) is false)
            {
                return false;
            }

            // Firmware update is handled before the version check below, so it runs even when the
            // device's FW version is outside the supported range.
            if (property == ControlProperty.Hw_UpdateFW)
            {
                if (!Enum.IsDefined(typeof(PlusSeriesHardwareService.NativeApiUpdate.ProductCode), _updateProductCode))
                {
                    _logger.LogError($"[{nameof(ISTPlusDeviceControl)}] Invalid product code. Device:{DeviceInstancePath}, ProductCode:{_productCode}", nameof(Control));
                    return false;
                }

                if (obj is not FwUpdateInfo updateInfo)
                {
                    _logger.LogError($"[{nameof(ISTPlusDeviceControl)}] Invalid FW update info. Device:{DeviceInstancePath}, Property:{property}", nameof(Control));
                    return false;
                }

                try
                {
                    // Only the wireless branch uses these parameters; AddrType and MacAddress carry
                    // the bridge values set by the second constructor.
                    var updateParameters = new UpdateParameters
                    {
                        DeviceId = DeviceInstancePath,
                        FirmwarePath = updateInfo.path,
                        ReportId = ReportId,
                        ProductCode = (ushort)_updateProductCode,
                        AddrType = _bridgeAddrType,
                        MacAddress = _bridgeMacAddress,
                    };

                    // Each branch blocks on GetAwaiter().GetResult() until the update task ends;
                    // an exception from any branch, including a failed interface cast, is caught
                    // and logged below.
                    return ConnectType switch
                    {
                        ConnectType.bluetooth => UpdateFirmwareBleWithKeepAlive(updateInfo),
                        ConnectType.wireless => ExecuteWithPauseScope(
                            () => ((IBridgeEChildFwUpdatable)_driverApi!)
                                .UpdateFw(updateParameters, progress =>
                                {
                                    // Progress is rounded, then clamped to 0..100 before it is
                                    // narrowed to byte: 101.2 gives 100, -3 gives 0, and 42.5
                                    // gives 42 because Math.Round rounds halves to even.
                                    byte clamped = (byte)Math.Clamp((int)Math.Round(progress), 0, 100);
                                    OnDeviceStateUpdate(DeviceStateNotificationType.FwUpdateState, (DeviceInfo, clamped));
                                }).GetAwaiter().GetResult(),
                            property),
                        ConnectType.wired => UpdateFirmwareWiredWithKeepAlive(updateInfo),
                        _ => false,
                    };
                }
                catch (Exception ex)
                {
                    _logger.LogError($"[{nameof(ISTPlusDeviceControl)}] FW update failed. Device:{DeviceInstancePath}, Property:{property}, Error:{ex.Message}", nameof(Control));
                    return false;
                }
            }

            // The device FW must be at least SupportedFwVer and have the same major number. With
            // SupportedFwVer 2.1: device 2.0 fails the comparison, 3.0 fails on the major number,
            // and 2.5 passes.
            if (SupportedFwVer.CompareTo(DeviceInfo.FwVersion) > 0
                || SupportedFwVer.Major != DeviceInfo.FwVersion.Major)
            {
                _logger.LogWarning($"[{nameof(ISTPlusDeviceControl)}] Unsupported FW version. Device:{DeviceInstancePath}, Property:{property}", nameof(Control));
                return false;
            }

            // A payload of the wrong type returns false without logging. Hw_SetMaModeCpi sends
            // only the first array element through the same temporary-value command as
            // Hw_SetMaModeCpiTempVal, and an empty array returns false.
            return property switch
            {
                ControlProperty.Hw_FactoryReset =>
                    obj is FactoryResetCategory[] categories
                    && ExecuteWithPauseScope(() => _commandHandler!.ResetSetting(categories), property),
                ControlProperty.Hw_ChangeHwControlMode =>
                    obj is bool isEnableMaMode
                    && ChangeHwControlMode(isEnableMaMode),
                ControlProperty.Hw_SetMaModeCpi =>
                    obj is ushort[] cpiValues
                    && cpiValues.Length > 0
                    && ExecuteWithPauseScope(() => _commandHandler!.SetMaModeCpiTempVal(cpiValues[0]), property),
                ControlProperty.Hw_SetMaModeCpiTempVal =>
                    obj is ushort cpiValue
                    && ExecuteWithPauseScope(() => _commandHandler!.SetMaModeCpiTempVal(cpiValue), property),
                _ => false,
            };
        }

        /// <summary>
        /// IHwDeviceControl IF
        /// </summary>
        public object Read(ReadProperty property, object? value = null)
        {
            // Failures in Read return a fresh object rather than null; the version check below
            // instead returns a boxed false.
            if (State == HwState.Invalid)
            {
                _logger.LogError(
                    $"[{nameof(ISTPlusDeviceControl)}] This instance is not initialized. " +
                    $"Device:{DeviceInstancePath} Property:{property}",
                    nameof(Read));
                return new object();
            }

            // Device information needs no serial tuple and no version check, so a caller can read
            // it first to learn the serial number the other calls require.
            if (property == ReadProperty.Hw_Information)
            {
                return DeviceInfo;
            }

            if (value is not ITuple { Length: 2 } tuple
                || tuple[0] is not byte[] serialNumber
                || tuple[1] is not object obj
                || serialNumber.SequenceEqual(DeviceInfo.SerialNumber) is false)
            {
                return new object();
            }

            if (SupportedFwVer.CompareTo(DeviceInfo.FwVersion) > 0
                || SupportedFwVer.Major != DeviceInfo.FwVersion.Major)
            {
                _logger.LogWarning($"[{nameof(ISTPlusDeviceControl)}] Unsupported FW version. Device:{DeviceInstancePath}, Property:{property}", nameof(Read));
                return false;
            }

            switch (property)
            {
                case ReadProperty.Hw_AvailableCommands:
                {
                    // Bridge-child mode answers from the cache and returns a copy, so callers
                    // cannot change the cached array; a missing or empty list gives an empty
                    // array.
                    if (_isBridgeChildMode)
                    {
                        var cachedCommands = _cachedDeviceInfoForBridgeE?.availableCommands;
                        return cachedCommands is { Length: > 0 }
                            ? (ushort[])cachedCommands.Clone()
                            : Array.Empty<ushort>();
                    }

                    // The (null, null) default applies when the pause scope cannot be acquired; it
                    // makes result null, so the code falls through to return a fresh object.
                    var (result, commands) = ExecuteWithPauseScope(
                        () => _driverApi!.GetEahpApi().GetAvailableCommands(),
                        property,
                        ((EahpCommandResult?, ushort[]?))(null, null));
                    if (result?.IsSuccess ?? false)
                    {
                        return commands ?? Array.Empty<ushort>();
                    }
                    break;
                }
                case ReadProperty.PlusSeries_UserSetting:
                {
                    ushort id = 0;
                    // act is parsed as hexadecimal without a "0x" prefix ("1A" gives 26), and the
                    // resulting id must be a defined EahpCommand before it is cast and run.
                    if (obj is not HwSetting setting
                        || !ushort.TryParse(setting.act, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out id)
                        || !Enum.IsDefined(typeof(EahpCommand), id))
                    {
                        _logger.LogError($"[{nameof(ISTPlusDeviceControl)}] Invalid user setting info. Device:{DeviceInstancePath}, Property:{property}", nameof(Read));
                        return new object();
                    }
                    // A fresh object comes back when the pause scope cannot be acquired; otherwise
                    // the handler's own read result is returned.
                    return ExecuteWithPauseScope(
                        () => _commandHandler!.ExecuteRead((EahpCommand)id, setting),
                        property,
                        new object());
                }
                default:
                    break;
            }

            return new object();
        }

        /// <summary>
        /// IHwDeviceControl IF
        /// </summary>
        public bool Write(WriteProperty property, object? value = null)
        {
            if (State == HwState.Invalid)
            {
                _logger.LogError(
                    $"[{nameof(ISTPlusDeviceControl)}] This instance is not initialized. " +
                    $"Device:{DeviceInstancePath} Property:{property}",
                    nameof(Write));
                return false;
            }

            // Unlike Control and Read, the payload must already be an HwSetting here, so any other
            // payload type fails along with the serial check, without a log entry.
            if (value is not ITuple { Length: 2 } tuple
                || tuple[0] is not byte[] serialNumber
                || tuple[1] is not object obj
                || obj is not HwSetting setting
                || serialNumber.SequenceEqual(DeviceInfo.SerialNumber) is false)
            {
                return false;
            }

            if (SupportedFwVer.CompareTo(DeviceInfo.FwVersion) > 0
                || SupportedFwVer.Major != DeviceInfo.FwVersion.Major)
            {
                _logger.LogWarning($"[{nameof(ISTPlusDeviceControl)}] Unsupported FW version. Device:{DeviceInstancePath}, Property:{property}", nameof(Write));
                return false;
            }

            switch (property)
            {
                case WriteProperty.PlusSeries_UserSetting:
                {
                    ushort id = 0;
                    // Same rule as in Read: hexadecimal act with no prefix, and the id must be a
                    // defined EahpCommand.
                    if (!ushort.TryParse(setting.act, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out id)
                        || !Enum.IsDefined(typeof(EahpCommand), id))
                    {
                        _logger.LogError($"[{nameof(ISTPlusDeviceControl)}] Invalid user setting info. Device:{DeviceInstancePath}, Property:{property}", nameof(Write));
                        return false;
                    }
                    var command = (EahpCommand)id;
                    // Returns false when the pause scope cannot be acquired, and otherwise the
                    // handler's write result.
                    return ExecuteWithPauseScope(
                        () => _commandHandler!.ExecuteWrite(command, setting),
                        property,
                        false);
                }
                default:
                    break;
            }

            return false;
        }

        /// <summary>
        /// Sends a keep-alive request carrying DeviceInfo and 30000 before the update starts, then
        /// blocks until the BLE update ends. It uses the Bluetooth address given to the first
        /// constructor, and a driver API that does not implement IBleFwUpdatable throws, which
        /// Control catches.
        /// </summary>
        private bool UpdateFirmwareBleWithKeepAlive(FwUpdateInfo updateInfo)
        {
            OnDeviceStateUpdate(ControlProperty.RequestKeepAlive, (DeviceInfo, 30000));

            return ((IBleFwUpdatable)_driverApi!).UpdateFw(
                parameters: new BleUpdateParameters
                {
                    BluetoothAddress = _bluetoothAddress,
                    DeviceDisplay = DeviceInstancePath,
                    FirmwarePath = updateInfo.path,
                    ProductCode = (ushort)_updateProductCode,
                    ServiceUuid = HardwareConstant.TelinkSppServiceUuid,
                    WriteCharacteristicUuid = HardwareConstant.TelinkSppWriteCharacteristicUuid,
                    ReadCharacteristicUuid = HardwareConstant.TelinkSppReadCharacteristicUuid,
                    NotifyCharacteristicUuid = HardwareConstant.TelinkSppNotifyCharacteristicUuid,
                },
                progressReport: progress =>
                {
                    byte clamped = (byte)Math.Clamp((int)Math.Round(progress), 0, 100);
                    OnDeviceStateUpdate(DeviceStateNotificationType.FwUpdateState, (DeviceInfo, clamped));
                }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Sends the same keep-alive request, then runs the HID update the driver API of a wired
        /// link holds, without a pause scope.
        /// </summary>
        private bool UpdateFirmwareWiredWithKeepAlive(FwUpdateInfo updateInfo)
        {
            OnDeviceStateUpdate(ControlProperty.RequestKeepAlive, (DeviceInfo, 30000));

            return ((IHidFwUpdatable)_driverApi!).UpdateFw(
                parameters: new PlusSeriesHardwareService.Update.HidUpdater.UpdateParameters
                {
                    DeviceId = DeviceInstancePath,
                    FirmwarePath = updateInfo.path,
                    ReportId = ReportId,
                    ProductCode = (ushort)_updateProductCode,
                },
                progressReport: progress =>
                {
                    byte clamped = (byte)Math.Clamp((int)Math.Round(progress), 0, 100);
                    OnDeviceStateUpdate(DeviceStateNotificationType.FwUpdateState, (DeviceInfo, clamped));
                }).GetAwaiter().GetResult();
        }
        /// <summary>
        /// Listeners are notified only after the mode change succeeds: MA mode on starts and off
        /// stops the filter driver of the software-side device on the same composite or HID path,
        /// and the payload describes the device with that path and its bridge MAC address.
        /// </summary>
        private bool ChangeHwControlMode(bool isEnableMaMode)
        {
            if (!ExecuteWithPauseScope(() => _commandHandler!.ChangeHwControlMode(isEnableMaMode), nameof(ChangeHwControlMode)))
            {
                return false;
            }

            var notificationType = isEnableMaMode
                ? ControlProperty.StartFilterDriver
                : ControlProperty.StopFilterDriver;
            OnDeviceStateUpdate(
                notificationType,
                new PlusSeriesDongleChildDeviceInfo(
                    DeviceInfo.VendorId,
                    DeviceInfo.ProductId,
                    DeviceInfo.Revision,
                    DeviceInfo.SerialNumber,
                    UsbCompositeOrBtHidInstancePath,
                    _bridgeMacAddress));
            return true;
        }

        /// <summary>
        /// Outside bridge-child mode the action runs directly. In bridge-child mode the scope from
        /// the factory is held until the action returns or throws and is then disposed by the using
        /// declaration. property is used only in the log message.
        /// </summary>
        private T ExecuteWithPauseScope<T>(Func<T> action, object property, T defaultValue = default!)
        {
            if (!_isBridgeChildMode)
            {
                return action();
            }

            using var pauseScope = _createReadMonitoringPauseScope?.Invoke();
            // A configured factory that returns null means monitoring could not be paused, so the
            // action is skipped and defaultValue is returned; without a factory the action runs
            // unpaused.
            if (_createReadMonitoringPauseScope is not null && pauseScope is null)
            {
                _logger.LogError($"[{nameof(ISTPlusDeviceControl)}] Failed to acquire read monitoring pause scope. Device:{DeviceInstancePath}, Property:{property}", nameof(ExecuteWithPauseScope));
                return defaultValue;
            }

            return action();
        }
    }
}
