/*
 * Controls one USB receiver and its paired keyboards and mice. Initialize reads the receiver's
 * information and firmware version, binds to the hardware service, obtains the driver API and
 * subscribes to its events; Destroy releases that binding and unsubscribes. Control and Read take
 * requests tagged with the receiver's serial number, check the firmware version, and send pairing,
 * unpairing, monitoring and firmware-update work to the driver API. A cache of paired children,
 * keyed by MAC string, is the shared state: refresh methods rebuild it from the receiver and
 * compare old and new connection flags to raise connect or disconnect notifications. Driver
 * callbacks become DeviceStateUpdate events, and a pairing flag suppresses connection callbacks
 * while pairing runs.
 */
using DeviceControl.HW.Plus.M_ER10.Helper;
using DeviceControlPropertyCollector;
using Sytemex.ErrorCollector;
using PlusSeriesHardwareService;
using PlusSeriesHardwareService.Models.Generic;
using PlusSeriesHardwareService.Models.M_ER10;
using PlusSeriesHardwareService.Models.M_ER10.Pairing;
using static PlusSeriesHardwareService.NativeApiFunction;
using ReferenceSource;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using static PlusSeriesHardwareService.Update.HidUpdater;

namespace DeviceControl.HW.Plus.M_ER10
{
    /// <summary>
    /// M-ER10 デバイス制御クラス
    /// </summary>
    internal class ER10DeviceControl(string deviceInstancePath, DeviceControlProperty deviceControlProperty,
        IUnknownPlusHardwareService hardwareService,
        IErrorLogger logger) : IBridgeEDeviceControl, IHwDeviceControl, IBridgeEChildDeviceAccess
    {
        /// <summary>
        /// 初期化完了待機タイムアウト（ミリ秒）
        /// </summary>
        private const int INITIALIZE_WAIT_TIMEOUT_MS = 5000;

        /// <summary>
        /// ハードウェアサービス
        /// </summary>
        private readonly IUnknownPlusHardwareService _hardwareService = hardwareService;

        /// <summary>
        /// ドライバーAPI
        /// </summary>
        private IBridgeEDriverApi _bridgeEDriverApi;

        /// <summary>
        /// M-ER10カンセラブル操作実行クラス
        /// </summary>
        private readonly CancelableOperationExecutor _operationExecutor = new(logger, () => $"Device:{deviceInstancePath}", nameof(ER10DeviceControl));

        /// <summary>
        /// 製品コード
        /// </summary>
        private readonly ProductCode productCode = Enum.TryParse(deviceControlProperty.HardwareConfig.DongleSettingSpecific.product_code.hid.ToString(), out ProductCode parsedProductCode) ? parsedProductCode : default;

        /// <summary>
        /// Holds 0 or 1 and is only accessed through Volatile reads and writes, so driver callback
        /// threads see changes made on the calling thread. Control sets it from the result of
        /// starting pairing. Stop, completion, timeout and Destroy clear it.
        /// </summary>
        private int _isPairingInProgress;
        /// <summary>
        /// Holds 0 or 1. Initialize claims it with CompareExchange, so only one caller runs
        /// initialization at a time and any concurrent caller waits on _initializeCompleted
        /// instead.
        /// </summary>
        private int _isInitializing;
        /// <summary>
        /// Starts signaled, so a waiter that arrives before any initialization has begun passes
        /// straight through. Initialize resets it on entry and sets it again in its finally block.
        /// </summary>
        private readonly ManualResetEventSlim _initializeCompleted = new(true);
        /// <summary>
        /// Holds the managed id of the thread running Initialize, or -1 when none is running. This
        /// lets WaitForInitializeCompletion return at once for a re-entrant call from that thread;
        /// otherwise the thread would block on its own event until the timeout.
        /// </summary>
        private int _initializingThreadId = -1;

        /// <summary>
        /// Keyed by the MAC bytes as formatted by BitConverter.ToString, which gives uppercase hex
        /// pairs joined by hyphens. Each entry holds the pairing record, a connection flag and
        /// child information, which may be null.
        /// </summary>
        private readonly PairedDeviceCacheStore _pairedDeviceCacheStore = new();

        /// <summary>
        /// Stays null until Hw_StartChildDeviceMonitoring creates it. Every use goes through ?., so
        /// every pause scope is null before monitoring starts, and using accepts a null resource.
        /// </summary>
        private ReadMonitoringCoordinator _readMonitoringCoordinator;

        /// <summary>
        /// トランスミッションID
        /// </summary>
        private uint _transmissionId;

        /// <summary>
        /// 最大ポート数
        /// </summary>
        private readonly int _maxPortCount = deviceControlProperty.HardwareConfig.DongleSettingSpecific.port_num;

        /// <summary>
        /// ロガー
        /// </summary>
        private readonly IErrorLogger _log = logger;

        /// <summary>
        /// デバイス状態通知イベント
        /// </summary>
        public event EventHandler DeviceStateUpdate;

        /// <summary>
        /// HWデバイス情報
        /// </summary>
        public HwDeviceInformation DeviceInfo { get; } = new(deviceControlProperty, ConnectType.wired);

        /// <summary>
        /// 状態
        /// </summary>
        public HwState State { get; private set; } = HwState.Invalid;

        /// <summary>
        /// デバイスインスタンスパス
        /// </summary>
        private string DeviceInstancePath { get; } = deviceInstancePath;

        /// <summary>
        /// レポートID
        /// </summary>
        private byte ReportId { get; } = deviceControlProperty.HardwareConfig.Feature.ReportID;

        /// <summary>
        /// サポートソフトバージョン
        /// </summary>
        private Version SupportedFwVer { get; } = new(deviceControlProperty.HardwareConfig.DongleSettingSpecific.min_supported_fw_ver);

        /// <summary>
        /// USB複合デバイスまたはBluetooth HIDデバイスのインスタンスパス
        /// </summary>
        private string UsbCompositeOrBtHidInstancePath { get; } = deviceControlProperty.UsbCompositeOrBtHidInstancePath;

        /// <summary>
        /// 子デバイスアクセスインターフェース
        /// </summary>
        public IBridgeEChildDeviceAccess ChildDeviceAccess => this;

        /// <summary>
        /// デバイス状態変化通知イベントを発火します。
        /// </summary>
        /// <param name="notificationType">デバイス状態通知タイプ</param>
        /// <param name="data">通知データ</param>
        private void OnDeviceStateUpdate(DeviceStateNotificationType notificationType, object data)
        {
            // The event is raised synchronously, so handlers run on whatever thread made the call.
            // That may be a driver callback thread or a Control caller.
            DeviceStateUpdate?.Invoke(this, new DeviceStateChangedEventArgs(notificationType, data));
        }

        /// <summary>
        /// デバイス状態変化通知イベントを発火します。
        /// </summary>
        /// <param name="notificationType">通知タイプ</param>
        /// <param name="data">通知データ</param>
        private void OnDeviceStateUpdate(ControlProperty notificationType, object data)
        {
            // This overload differs only in its first argument type. It sends
            // ControlProperty-keyed broadcast arguments, which are used for keep-alive requests
            // and for child removal.
            DeviceStateUpdate?.Invoke(this, new DeviceStateBroadcastEventArgs(notificationType, data));
        }


        /// <summary>
        /// 初期化
        /// </summary>
        /// <returns>成功/失敗</returns>
        public bool Initialize()
        {
            // CompareExchange writes 1 only when the value was 0. A concurrent second caller
            // therefore sees 1, waits up to INITIALIZE_WAIT_TIMEOUT_MS, and reports success only
            // if the first caller left State valid.
            _initializeCompleted.Reset();
            if (Interlocked.CompareExchange(ref _isInitializing, 1, 0) == 1)
            {
                return WaitForInitializeCompletion(nameof(Initialize)) && State != HwState.Invalid;
            }

            // The thread id is published before any initialization work runs. A Read made from
            // inside this thread during initialization therefore recognises itself and does not block.
            Volatile.Write(ref _initializingThreadId, Environment.CurrentManagedThreadId);

            try
            {
                // A second initialization on an already valid instance succeeds without doing any
                // work. The finally block still releases the flag and the event.
                if (State != HwState.Invalid)
                {
                    _log.LogInformation($"[ER10DeviceControl] This instance is already initialized. Device:{DeviceInstancePath}", nameof(Initialize));
                    return true;
                }

                // productCode falls back to default when the configured hid value does not parse.
                // IsDefined rejects any value that is not a named member, including that zero
                // fallback unless zero is itself named.
                if (!Enum.IsDefined(typeof(ProductCode), productCode))
                {
                    // 無効なプロダクトコードの場合
                    _log.LogError($"[ER10DeviceControl] Invalid product code. Device:{DeviceInstancePath}", nameof(Initialize));
                    return false;
                }

                // Destroy cancels the executor. Renewing it here on each fresh initialization
                // comes before any operation it runs.
                _operationExecutor.Renew();

                // デバイス情報取得
                if (!_hardwareService.GetDeviceInformation(DeviceInstancePath, ReportId, productCode, out SytemexPlusDeviceInformation deviceInformation))
                {
                    _log.LogError(
                        $"[ER10DeviceControl] Failed to get device information. Device:{DeviceInstancePath}",
                        nameof(Initialize));
                    return false;
                }

                // Only major, minor and build are set, so Revision is undefined. This version is
                // what Control and Read compare against SupportedFwVer.
                DeviceInfo.FwVersion = new Version(deviceInformation.firmware.major, deviceInformation.firmware.minor, deviceInformation.firmware.patch);

                // 初期化
                if (!_hardwareService.Initialize(DeviceInstancePath, ReportId, productCode, out ShortBindInformation bindInformation))
                {
                    _log.LogError(
                        $"[ER10DeviceControl] Failed to initialize hardware service. Device:{DeviceInstancePath}",
                        nameof(Initialize));
                    return false;
                }

                // The transmission id is kept because Destroy passes it back to the hardware
                // service to release this binding.
                _transmissionId = bindInformation.transmissionId;
                // When this lookup fails, State stays Invalid, so Control, Read and Write reject
                // later calls.
                if (!_hardwareService.TryGetPlusFunctionService<IBridgeEDriverApi>(bindInformation.transmissionId, out var driverApi))
                {
                    _log.LogError(
                        $"[ER10DeviceControl] Failed to get PlusFunctionService. Device:{DeviceInstancePath}",
                        nameof(Initialize));
                    _hardwareService.Destroy(bindInformation.transmissionId);
                    return false;
                }
                _bridgeEDriverApi = driverApi;
                // Each subscription has a matching unsubscription in Destroy. LogMessage and
                // StatusChanged share the information handler.
                _bridgeEDriverApi.PairingUpdate += BridgeEDriverApi_PairingUpdate;
                _bridgeEDriverApi.DevicesDetected += BridgeEDriverApi_DevicesDetected;
                _bridgeEDriverApi.LogMessage += LogMessageInfoHandler;
                _bridgeEDriverApi.StatusChanged += LogMessageInfoHandler;
                _bridgeEDriverApi.ErrorOccurred += LogMessageErrorHandler;
                _bridgeEDriverApi.DeviceConnected += BridgeEDriverApi_DeviceConnected;
                _bridgeEDriverApi.DeviceDisconnected += BridgeEDriverApi_DeviceDisconnected;

                // State changes only after every step has succeeded. Every early return leaves it
                // Invalid.
                State = HwState.Initialized;

                return true;
            }
            finally
            {
                // The thread id and the flag are cleared before Set. Waiters released by the event
                // therefore see initialization as finished and do not wait again.
                Volatile.Write(ref _initializingThreadId, -1);
                Volatile.Write(ref _isInitializing, 0);
                _initializeCompleted.Set();
            }
        }

        /// <summary>
        /// 破棄
        /// </summary>
        /// <returns>成功/失敗</returns>
        public bool Destroy()
        {
            // Destroying an instance that was never initialized, or was already destroyed, is
            // rejected. The driver API field may be null in that case.
            if (State == HwState.Invalid)
            {
                _log.LogError($"[ER10DeviceControl] This instance is not initialized. Device:{DeviceInstancePath}", nameof(Destroy));
                return false;
            }

            // The pairing flag is cleared and the executor cancelled before the binding is
            // released, so no pairing state survives into a later Initialize.
            SetPairingInProgress(false);
            _operationExecutor.Cancel();

            // The hardware service result only becomes the return value. Handlers are removed and
            // State becomes Invalid whatever that result is.
            var result = _hardwareService.Destroy(_transmissionId);
            _bridgeEDriverApi.PairingUpdate -= BridgeEDriverApi_PairingUpdate;
            _bridgeEDriverApi.DevicesDetected -= BridgeEDriverApi_DevicesDetected;
            _bridgeEDriverApi.LogMessage -= LogMessageInfoHandler;
            _bridgeEDriverApi.StatusChanged -= LogMessageInfoHandler;
            _bridgeEDriverApi.ErrorOccurred -= LogMessageErrorHandler;
            _bridgeEDriverApi.DeviceConnected -= BridgeEDriverApi_DeviceConnected;
            _bridgeEDriverApi.DeviceDisconnected -= BridgeEDriverApi_DeviceDisconnected;

            State = HwState.Invalid;

            return result;
        }

        /// <summary>
        /// プロパティの状態変更
        /// </summary>
        /// <param name="property">プロパティ</param>
        /// <param name="value">設定値</param>
        /// <returns>成功/失敗</returns>
        public bool Control(ControlProperty property, object value = null)
        {
            // Every property, including RestoreState, needs a completed initialization.
            if (State == HwState.Invalid)
            {
                _log.LogError(
                    $"[ER10DeviceControl] This instance is not initialized. " +
                    $"Device:{DeviceInstancePath} Property:{property}", nameof(Control));
                return false;
            }

            // RestoreState needs no serial tuple. It re-reads the connection status of every
            // cached entry and raises the matching events.
            if (property == ControlProperty.RestoreState)
            {
                //更新前のキャッシュ情報を取得
                var beforeUpdatedPairedDeviceInfoList = _pairedDeviceCacheStore
                    .GetEntries()
                    .ToDictionary(
                        entry => entry.Key,
                        entry => entry.Value.IsConnected);

                //ペアリング済みデバイス情報を更新する
                var pairedDeviceConnectionStatuses = CreatePairedDeviceConnectionStatus(nameof(ControlProperty.RestoreState), true);

                // 接続状態が変更されたポートに対してイベントを発火
                foreach (var pairedDeviceInfo in pairedDeviceConnectionStatuses)
                {
                    var macAddressStr = BitConverter.ToString(pairedDeviceInfo.PairedDeviceInfo.mac_address);
                    var wasConnected = beforeUpdatedPairedDeviceInfoList.TryGetValue(macAddressStr, out bool isBeforeConnected) && isBeforeConnected;

                    // Example: before {A:false, B:true, C:true} and after {A:true, B:true,
                    // C:false}. A gets a connect, B gets a disconnect followed by a connect, and C
                    // gets a disconnect. An entry that is unconnected both times raises nothing.
                    if (pairedDeviceInfo.IsConnected && !wasConnected)
                    {
                        //更新前に未接続だったポートが接続状態へ変化した場合、接続確定イベントを発火
                        OnConnectedDevice(macAddressStr);
                    }
                    else if (pairedDeviceInfo.IsConnected && wasConnected)
                    {
                        //更新前に接続済みだったポートが切断され、さらに再接続された場合の通知処理
                        OnDisconnectedDevice(macAddressStr);
                        // OnDisconnectedDevice has just marked the entry as disconnected. That
                        // lets the already-connected guard in OnConnectedDevice pass, so arrival
                        // is announced again using the cached child information.
                        OnConnectedDevice(macAddressStr);
                    }
                    else if (!pairedDeviceInfo.IsConnected && wasConnected)
                    {
                        //更新前に接続済みだったポートが未接続状態へ変化した場合、切断確定イベントを発火
                        OnDisconnectedDevice(macAddressStr);
                    }
                }

                return true;
            }

            // The value must be a two-element tuple: this receiver's serial bytes, then a non-null
            // payload. Internal callers pass (DeviceInfo.SerialNumber, new object()) when they
            // only need to get past this check.
            if (value is not ITuple t || t.Length != 2 || t[0] is not byte[] serialNumber || t[1] is null || !serialNumber.SequenceEqual(DeviceInfo.SerialNumber))
            {
                _log.LogError(
                    $"[ER10DeviceControl] Invalid serial number. Device:{DeviceInstancePath} Property:{property}", nameof(Control));
                return false;
            }
            var requestValue = t[1];

            // Monitoring reads are paused for the rest of the call. The exception is a
            // scanned-device connect made while pairing runs, where the scope is null. It is also
            // null whenever no coordinator exists.
            using var pauseScope = IsPairingInProgress() && property == ControlProperty.Hw_ConnectScannedDevice
                ? null
                : _readMonitoringCoordinator?.CreatePauseScope();

            // The first switch handles the firmware update completely. Every other property must
            // pass the firmware version check and then goes on to the second switch.
            switch (property)
            {
                case ControlProperty.Hw_UpdateFW:
                    // The firmware update skips the version check, so a receiver below the
                    // supported version can still be updated.
                    if (requestValue is not FwUpdateInfo updateInfo)
                    {
                        return false;
                    }
                    var updateParameters = new UpdateParameters
                    {
                        DeviceId = DeviceInstancePath,
                        FirmwarePath = updateInfo.path,
                        ReportId = ReportId,
                        ProductCode = (ushort)productCode,
                    };

                    // A keep-alive broadcast carrying the instance path and 30000 is sent before
                    // the update begins.
                    OnDeviceStateUpdate(ControlProperty.RequestKeepAlive, (DeviceInstancePath, 30000));
                    // The call waits through Result until the update task finishes. Each progress
                    // callback casts the percentage to byte and reports it together with
                    // DeviceInfo.
                    return _bridgeEDriverApi.UpdateFw(updateParameters, percentage =>
                        {
                            OnDeviceStateUpdate(
                                DeviceStateNotificationType.FwUpdateState,
                                (DeviceInfo, (byte)percentage));

                        }).Result;

                default:
                    // サポートバージョンを満たしているか確認
                    if (SupportedFwVer.CompareTo(DeviceInfo.FwVersion) > 0 || SupportedFwVer.Major != DeviceInfo.FwVersion.Major)
                    {
                        _log.LogError(
                            $"[ER10DeviceControl] Unsupported FW version. Device:{DeviceInstancePath}, Property:{property}",
                            nameof(Control));
                        return false;
                    }
                    break;
            }

            switch (property)
            {
                case ControlProperty.Hw_StartDonglePairing:
                    // The flag follows the start result. A failed start therefore leaves device
                    // connect and disconnect callbacks unsuppressed.
                    _operationExecutor.Renew();
                    var pairingStarted = _operationExecutor.Execute(
                        () => _bridgeEDriverApi.StartPairingAsync(DeviceInstancePath, productCode),
                        nameof(ControlProperty.Hw_StartDonglePairing));
                    SetPairingInProgress(pairingStarted);
                    return pairingStarted;

                case ControlProperty.Hw_ConnectScannedDevice:
                    // The payload must be (MAC string, device type string). The type is parsed
                    // ignoring case, so "keyboard" and "Keyboard" both give
                    // PairingDeviceType.Keyboard.
                    if (requestValue is not ITuple { Length: 2 } scanCompleteToken || scanCompleteToken[0] is not string macAddress
                                                                                   || scanCompleteToken[1] is not string pairingDeviceTypeStr
                                                                                   || !Enum.TryParse(pairingDeviceTypeStr, true, out PairingDeviceType pairingDeviceType))
                    {
                        return false;
                    }

                    _operationExecutor.Renew();
                    // Connection statuses are refreshed against the receiver before the pair
                    // request, so that cached flags are current.
                    RefreshPairedDeviceConnectionStatus(nameof(ControlProperty.Hw_StartChildDeviceMonitoring));
                    // Control returns true at once. Only a failed pair request is reported here,
                    // as PairingCompleted with pin_generate. Success arrives later through the
                    // PairingUpdate Completed event.
                    _operationExecutor.ExecuteFireAndForget(
                        async () =>
                        {
                            var connectSuccess = await _bridgeEDriverApi.PairWithDeviceAsync(macAddress, productCode, pairingDeviceType);
                            if (!connectSuccess)
                            {
                                OnDeviceStateUpdate(
                                    DeviceStateNotificationType.PairingCompleted,
                                    (connectSuccess, (PairingFailureReason?)PairingFailureReason.pin_generate));
                            }
                        },
                        nameof(ControlProperty.Hw_ConnectScannedDevice));
                    return true;

                // The stop request runs without being awaited, and the flag is cleared
                // immediately. Connection callbacks are therefore no longer suppressed, even
                // before the receiver has finished stopping.
                case ControlProperty.Hw_StopDonglePairing:
                    _operationExecutor.Renew();
                    _operationExecutor.ExecuteFireAndForget(
                        () => _bridgeEDriverApi.StopPairingAsync(productCode),
                        nameof(ControlProperty.Hw_StopDonglePairing));
                    SetPairingInProgress(false);
                    return true;

                case ControlProperty.Hw_RemovePortSetting:
                    // The payload is a MAC string in the cache key format.
                    if (requestValue is not string targetMacAddress)
                    {
                        return false;
                    }

                    // Only the cache is searched, so the device must already be there from an
                    // earlier pairing refresh.
                    if (!TryFindPairedDeviceByMacAddress(targetMacAddress, out var pairedDeviceInfo))
                    {
                        return false;
                    }

                    if (!_bridgeEDriverApi.UnpairChildDevice(DeviceInstancePath, pairedDeviceInfo.addr_type, pairedDeviceInfo.mac_address))
                    {
                        return false;
                    }

                    // Re-reading the pairing list drops the removed MAC from the cache. If it was
                    // connected, a disconnect is raised first.
                    RefreshPairedDevicePairingStatus(nameof(ControlProperty.Hw_RemovePortSetting));
                    return true;

                case ControlProperty.Hw_StartChildDeviceMonitoring:
                    // The coordinator gets getters rather than values, so it reads the current
                    // driver API, State and path each time. Its callback refreshes connection
                    // statuses.
                    _readMonitoringCoordinator = new ReadMonitoringCoordinator(() => _bridgeEDriverApi, () => State, () => DeviceInstancePath, _log, () => RefreshPairedDeviceConnectionStatus(nameof(ControlProperty.Hw_StartChildDeviceMonitoring)));

                    // The paired list is loaded into the cache before monitoring starts, so the
                    // first monitoring refresh has entries to query.
                    RefreshPairedDevicePairingStatus(nameof(ControlProperty.Hw_RemovePortSetting));
                    return _readMonitoringCoordinator?.StartMonitoring() ?? false;

                default:
                    return false;
            }
        }

        /// <summary>
        /// プロパティ値の取得
        /// </summary>
        /// <param name="property">プロパティ</param>
        /// <param name="value">取得パラメータ</param>
        /// <returns>成功/プロパティ値</returns>
        public object Read(ReadProperty property, object value = null)
        {
            // Read waits for an initialization running on another thread. On timeout it returns a
            // bare object, not an exception; callers tell results apart by their type.
            if (!WaitForInitializeCompletion(nameof(Read)))
            {
                return new object();
            }

            if (State == HwState.Invalid)
            {
                _log.LogError(
                    $"[ER10DeviceControl] This instance is not initialized. " +
                    $"Device:{DeviceInstancePath} Property:{property}", nameof(Read));
                return new object();
            }

            // Hw_Information needs no serial tuple and is served even when the firmware is
            // unsupported.
            if (property == ReadProperty.Hw_Information)
            {
                return DeviceInfo;
            }

            // Same tuple rule as Control: this receiver's serial bytes plus a non-null second
            // element.
            if (value is not ITuple t || t.Length != 2 || t[0] is not byte[] serialNumber || t[1] is null || !serialNumber.SequenceEqual(DeviceInfo.SerialNumber))
            {
                return new object();
            }
            // サポートバージョンを満たしているか確認
            if (SupportedFwVer.CompareTo(DeviceInfo.FwVersion) > 0 || SupportedFwVer.Major != DeviceInfo.FwVersion.Major)
            {
                _log.LogError(
                    $"[ER10DeviceControl] Unsupported FW version. Device:{DeviceInstancePath}, Property:{property}",
                    nameof(Read));
                return false;
            }

            switch (property)
            {
                case ReadProperty.ER10_PortPairedState:
                    // Built from the cache alone, with no receiver query, so it reflects the most
                    // recent refresh or event.
                    return _pairedDeviceCacheStore.GetPortPairedStateList();

                default:
                    return new object();
            }
        }

        /// <summary>
        /// プロパティの設定
        /// </summary>
        /// <param name="property">プロパティタイプ</param>
        /// <param name="value">パラメータ</param>
        /// <returns>成功/失敗</returns>
        public bool Write(WriteProperty property, object value = null)
        {
            // No write property is supported, so every call returns false. This guard only adds a
            // log entry for an uninitialized instance.
            if (State == HwState.Invalid)
            {
                _log.LogError(
                    $"[ER10DeviceControl] This instance is not initialized. " +
                    $"Device:{DeviceInstancePath} Property:{property}", nameof(Write));
                return false;
            }

            return false;
        }

        /// <summary>
        /// Returns null while pairing runs or before monitoring has started. Callers can still wrap
        /// the result in using, since a null resource is allowed there.
        /// </summary>
        public IDisposable CreateReadMonitoringPauseScope()
        {
            if (IsPairingInProgress())
            {
                return null;
            }

            return _readMonitoringCoordinator?.CreatePauseScope();
        }

        /// <summary>
        /// 子デバイスのBaseハードウェア情報を取得
        /// </summary>
        /// <param name="deviceClassType">デバイスタイプ</param>
        /// <param name="serialNumber">シリアルナンバー</param>
        /// <param name="driverApi">ドライバgetter/setter</param>
        /// <param name="cachedDeviceInformation">キャッシュ済みのデバイス情報</param>
        /// <param name="addrType">アドレスタイプ</param>
        /// <param name="macAddress">MACアドレス</param>
        /// <returns>取得成功/失敗</returns>
        public bool TryGetBridgeBaseHardwareService(DeviceClassType deviceClassType, byte[] serialNumber,
            out IDriverApi driverApi, out SytemexPlusDeviceInformation cachedDeviceInformation, out byte addrType, out byte[] macAddress)
        {
            // Every out parameter is set first, so each false return leaves them defined, with
            // macAddress as an empty array.
            driverApi = null;
            cachedDeviceInformation = default;
            addrType = default;
            macAddress = [];

            // Only a connected entry with child information, matched by serial number, can be
            // used.
            if (!TryGetConnectedChildDeviceCacheItem(serialNumber, out var cacheItem) || !cacheItem.IsConnected || cacheItem.ChildDeviceInfo is not SytemexPlusDeviceInformation deviceInfo)
            {
                return false;
            }

            var pairedDeviceInfo = cacheItem.PairedDeviceInfo;
            // Only the IstPlusFeature class yields a driver API. Any other class returns false, even for
            // a matching connected child.
            if (deviceClassType == DeviceClassType.IstPlusFeature)
            {
                driverApi = _bridgeEDriverApi.GetDriverApi(pairedDeviceInfo.addr_type, pairedDeviceInfo.mac_address);
                cachedDeviceInformation = deviceInfo;
                addrType = pairedDeviceInfo.addr_type;
                // The MAC is cloned so the caller cannot change the bytes held in the cache.
                macAddress = (byte[])pairedDeviceInfo.mac_address.Clone();
                return true;
            }

            return false;
        }

        private bool TryGetConnectedChildDeviceCacheItem(byte[] serialNumber, out PairedDeviceCacheItem cacheItem)
        {
            // The first pass checks connected entries that already hold child information, without
            // any device I/O.
            foreach (var entry in _pairedDeviceCacheStore.GetConnectedItemsWithChildDeviceInfo())
            {
                if (entry.ChildDeviceInfo is not SytemexPlusDeviceInformation cachedDeviceInfo ||
                    !serialNumber.SequenceEqual(cachedDeviceInfo.serialNumber))
                {
                    continue;
                }

                cacheItem = entry;
                return true;
            }

            // The second pass covers the remaining connected entries. It queries child information
            // for those without it and stores the result, so the next lookup can use the first
            // pass.
            foreach (var entry in _pairedDeviceCacheStore.GetConnectedItems())
            {
                if (entry.ChildDeviceInfo is SytemexPlusDeviceInformation cachedDeviceInfo)
                {
                    if (!serialNumber.SequenceEqual(cachedDeviceInfo.serialNumber))
                    {
                        continue;
                    }

                    cacheItem = entry;
                    return true;
                }

                // The driver receives a clone, not the cached MAC array.
                var macAddress = (byte[])entry.PairedDeviceInfo.mac_address.Clone();
                if (!_bridgeEDriverApi.GetChildDeviceInformation(macAddress, entry.PairedDeviceInfo.addr_type, out var deviceInfo))
                {
                    continue;
                }

                var macAddressStr = BitConverter.ToString(entry.PairedDeviceInfo.mac_address);
                // The cache is updated before the serial comparison. A mismatching child is
                // therefore not queried again on later lookups.
                _pairedDeviceCacheStore.UpdateChildDeviceInfo(macAddressStr, deviceInfo);
                if (!serialNumber.SequenceEqual(deviceInfo.serialNumber))
                {
                    continue;
                }

                // The returned item is built from the freshly fetched information, not re-read
                // from the cache.
                cacheItem = new PairedDeviceCacheItem(entry.PairedDeviceInfo, isConnected: true, childDeviceInfo: deviceInfo);
                return true;
            }

            cacheItem = default;
            return false;
        }

        /// <summary>
        /// ペアリング中にデバイス検出時のコールバック処理
        /// </summary>
        /// <param name="devices">検出デバイス</param>
        private void BridgeEDriverApi_DevicesDetected(List<DetectedDevice> devices)
        {
            // Scan results are reduced to MAC, name and type before being sent to listeners.
            var scanDeviceInfoList = new List<ScanDeviceInfo>();
            foreach (var device in devices)
            {
                // Only the first appearance record is used. Devices without one, or whose data is
                // shorter than two bytes, are left out of the list.
                var appearanceData = device.AdvertisementData.FirstOrDefault(ad => ad.AdType == BleAdType.Appearance);

                // Appearance情報がないデバイスは対象外
                if (appearanceData == null || appearanceData.Data.Length < 2)
                {
                    continue;
                }

                // デバイスタイプ
                var appearanceValue = BitConverter.ToUInt16(appearanceData.Data, 0);
                // The value is read with BitConverter in the machine's byte order. The two listed
                // values map to "keyboard" and "mouse", and any other value maps to "unknown".
                var deviceType = appearanceValue switch
                {
                    0x03C1 => "Keyboard".ToLowerInvariant(),
                    0x03C2 => "Mouse".ToLowerInvariant(),
                    _ => "unknown"
                };

                //デバイス名称取得
                var deviceName = device.LocalName ?? "";

                // スキャンデバイス情報を作成
                var scanDeviceInfo = new ScanDeviceInfo(device.MacAddress,
                    deviceName,
                    deviceType);

                scanDeviceInfoList.Add(scanDeviceInfo);
            }
            // The whole batch goes out as one array, which is empty when no device qualified.
            OnDeviceStateUpdate(DeviceStateNotificationType.ScanDevicesDetected, scanDeviceInfoList.ToArray());
        }

        /// <summary>
        /// 子デバイス接続完了時の処理
        /// </summary>
        /// <param name="mac">MACアドレス</param>
        private void BridgeEDriverApi_DeviceConnected(byte[] mac)
        {
            // ペアリング中は再接続イベントを後続描画に持ち越さず吸収する
            if (IsPairingInProgress())
            {
                return;
            }

            // The MAC bytes are formatted the same way as the cache keys, so OnConnectedDevice can
            // find the entry.
            OnConnectedDevice(BitConverter.ToString(mac));
        }

        /// <summary>
        /// 子デバイス切断時の処理
        /// </summary>
        /// <param name="mac">macアドレス</param>
        private void BridgeEDriverApi_DeviceDisconnected(byte[] mac)
        {
            if (IsPairingInProgress())
            {
                // ペアリング中は切断(電源OFF等)イベントを後続描画に持ち越さず吸収する
                // ペアリング処理側でStop時にCleanUpが実行されるが、入力描画の完全スロットルのため
                // 切断については無視し、再接続時のペアリング結果等で描画を行う
                return;
            }
            // Formatting as in the connect handler. An unknown MAC only produces a warning.
            OnDisconnectedDevice(BitConverter.ToString(mac));
        }

        /// <summary>
        /// ペアリング処理時のコールバックイベント
        /// </summary>
        /// <param name="type">ペアリング状況タイプ</param>
        /// <param name="arg">引数</param>
        private void BridgeEDriverApi_PairingUpdate(PairingEventType type, object arg)
        {
            // Any event type not listed here is ignored.
            switch (type)
            {
                case PairingEventType.PinCodeReceived:
                    // PIN受信時
                    if (arg is PinCodeEventData pinEvent)
                    {
                        // The device type string is lowercased, matching the type names used in
                        // scan results.
                        var pinResult = new PairingStartResult(pinEvent.MacAddress,
                            pinEvent.DeviceType.ToString().ToLowerInvariant(),
                            // A keyboard's PIN is its six digits, a mouse's the 12-bit code: the one field
                            // BridgeEPairingState fills for that device type.
                            pinEvent.DeviceType == PairingDeviceType.Keyboard ? pinEvent.PinCode6Digit : pinEvent.PinCode);
                        OnDeviceStateUpdate(DeviceStateNotificationType.PinCodeReceived, pinResult);
                    }
                    break;

                // Both progress types send the same notification with the current index. Arguments
                // that are not int are dropped.
                case PairingEventType.KeypressProgress:
                case PairingEventType.KeyboardDigitProgress:
                    // 入力検知イベント
                    if (arg is int currentIndex)
                    {
                        OnDeviceStateUpdate(DeviceStateNotificationType.PinPressProgress, currentIndex);
                    }
                    break;

                case PairingEventType.Completed:
                    // ペアリング完了
                    if (arg is bool success)
                    {
                        // ペアリング処理中フラグOFFと中断制御を先に行い、CleanUpでtimeout通知が発火する際は再処理を行わないようにする
                        if (IsPairingInProgress())
                        {
                            // Control is re-entered with this receiver's serial and a dummy
                            // payload so it passes the tuple check. That renews the executor,
                            // sends the stop request without waiting and clears the flag. Control
                            // also applies the firmware check and the pause scope.
                            Control(ControlProperty.Hw_StopDonglePairing, (DeviceInfo.SerialNumber, new object()));
                            SetPairingInProgress(false);
                        }
                        // 失敗理由
                        var fail = success
                            ? (PairingFailureReason?)null
                            : PairingFailureReason.unknown;

                        // The notification carries (success, reason). The reason is null on
                        // success and unknown on failure.
                        OnDeviceStateUpdate(DeviceStateNotificationType.PairingCompleted, (success, fail));
                        if (success)
                        {
                            //ペアリング済みデバイス情報を更新
                            using var pauseScope = _readMonitoringCoordinator?.CreatePauseScope();
                            // Reads are paused while the pairing list is re-read. A newly paired
                            // MAC enters the cache as disconnected, with no child information,
                            // until a connect event or refresh marks it connected.
                            RefreshPairedDevicePairingStatus(nameof(PairingEventType.Completed));
                        }
                    }
                    break;
                // The stop sequence matches Completed. The timeout notification is always sent,
                // even when no pairing was in progress.
                case PairingEventType.Timeout:
                    if (IsPairingInProgress())
                    {
                        Control(ControlProperty.Hw_StopDonglePairing, (DeviceInfo.SerialNumber, new object()));
                        SetPairingInProgress(false);
                    }
                    // タイムアウト発生時はスキャンタスクをキャンセルし再度スキャンが行えるようにする
                    OnDeviceStateUpdate(DeviceStateNotificationType.OnPairingTimeout, new object());
                    break;
            }
        }

        /// <summary>
        /// ログ情報イベント用ハンドラ
        /// </summary>
        /// <param name="message">ログメッセージ</param>
        private void LogMessageInfoHandler(string message)
        {
            // Driver messages are tagged with this receiver's instance path, so logs from several
            // receivers can be told apart.
            _log.LogInformation(
                $"[PlusServiceHardwareService] {message} Device:{DeviceInstancePath}",
                nameof(LogMessageInfoHandler));
        }

        /// <summary>
        /// ログエラーイベント用ハンドラ
        /// </summary>
        /// <param name="message">ログメッセージ</param>
        private void LogMessageErrorHandler(string message)
        {
            _log.LogError(
                $"[PlusServiceHardwareService] {message} Device:{DeviceInstancePath}",
                nameof(LogMessageErrorHandler));
        }

        /// <summary>
        /// ペアリング済みデバイス接続確定(connected)時のコールバック
        /// </summary>
        /// <param name="macAddressStr">macアドレス</param>
        private void OnConnectedDevice(string macAddressStr)
        {
            // Unknown MACs and entries already marked connected are ignored. This makes repeated
            // connect callbacks harmless.
            if (!_pairedDeviceCacheStore.TryGet(macAddressStr, out var pairedDeviceInfo))
            {
                _log.LogWarning(
                    $"[ER10DeviceControl] Connected device not found in cache. " +
                    $"Device:{DeviceInstancePath} MAC:{macAddressStr}",
                    nameof(OnConnectedDevice));
                return;
            }

            if (pairedDeviceInfo.IsConnected)
            {
                _log.LogWarning(
                    $"[ER10DeviceControl] Connected device already marked as connected. Skipping connection processing. " +
                    $"Device:{DeviceInstancePath} MAC:{macAddressStr}",
                    nameof(OnConnectedDevice));
                return;
            }

            // Child information comes from the cache when present. Otherwise it is queried with
            // monitoring reads paused.
            var isChildDeviceInformationResolved = false;
            SytemexPlusDeviceInformation deviceInfo;
            if (pairedDeviceInfo.ChildDeviceInfo is SytemexPlusDeviceInformation cachedDeviceInfo)
            {
                isChildDeviceInformationResolved = true;
                deviceInfo = cachedDeviceInfo;
            }
            else
            {
                using var pauseScope = _readMonitoringCoordinator?.CreatePauseScope();
                isChildDeviceInformationResolved = _bridgeEDriverApi.GetChildDeviceInformation(pairedDeviceInfo.PairedDeviceInfo.mac_address, pairedDeviceInfo.PairedDeviceInfo.addr_type, out deviceInfo);
            }

            // The connected flag is set even when the query fails. In that case no arrival is
            // sent, but the connection-changed event still fires, and the child information stays
            // null.
            _pairedDeviceCacheStore.UpdateConnectionState(macAddressStr, isConnected: true);

            if (isChildDeviceInformationResolved)
            {
                _pairedDeviceCacheStore.UpdateChildDeviceInfo(macAddressStr, deviceInfo);
                NotifyChildDeviceArrival(deviceInfo, pairedDeviceInfo.PairedDeviceInfo.mac_address);
            }

            OnDeviceStateUpdate(DeviceStateNotificationType.OnDonglePortDeviceConnectionChanged, new object());
        }

        /// <summary>
        /// ペアリング済みデバイス接続確定(disconnected)時のコールバック
        /// </summary>
        /// <param name="macAddressStr">macアドレス</param>
        private void OnDisconnectedDevice(string macAddressStr)
        {
            // Unknown MACs and entries already marked disconnected are ignored, mirroring
            // OnConnectedDevice.
            if (!_pairedDeviceCacheStore.TryGet(macAddressStr, out var pairedDeviceInfo))
            {
                _log.LogWarning(
                    $"[ER10DeviceControl] Disconnected device not found in cache. " +
                    $"Device:{DeviceInstancePath} MAC:{macAddressStr}",
                    nameof(OnDisconnectedDevice));
                return;
            }

            if (!pairedDeviceInfo.IsConnected)
            {
                _log.LogWarning(
                    $"[ER10DeviceControl] Disconnected device already marked as disconnected. Skipping disconnection processing. " +
                    $"Device:{DeviceInstancePath} MAC:{macAddressStr}",
                    nameof(OnDisconnectedDevice));
                return;
            }

            try
            {
                // The flag is cleared before notifying. The finally block sends the
                // connection-changed event even if a handler throws.
                _pairedDeviceCacheStore.UpdateConnectionState(macAddressStr, isConnected: false);

                if (pairedDeviceInfo.ChildDeviceInfo is SytemexPlusDeviceInformation deviceInfo)
                {
                    // Removal is reported twice: a broadcast carrying the child's identity and
                    // MAC, and a removal notification carrying its device information.
                    OnDeviceStateUpdate(ControlProperty.DisconnectedChildDevice, new PlusSeriesDongleChildDeviceInfo(deviceInfo.vendorId, deviceInfo.productId, deviceInfo.revision, deviceInfo.serialNumber, UsbCompositeOrBtHidInstancePath, pairedDeviceInfo.PairedDeviceInfo.mac_address));
                    OnDeviceStateUpdate(DeviceStateNotificationType.OnRemovalDonglePortDevice, new HwDeviceInformation(deviceInfo, ConnectType.wireless));
                }
                else
                {
                    _log.LogWarning(
                        $"[ER10DeviceControl] Disconnected device has no child device info. Skipping disconnection processing. " +
                        $"Device:{DeviceInstancePath} MAC:{macAddressStr}",
                        nameof(OnDisconnectedDevice));
                }
            }
            finally
            {
                OnDeviceStateUpdate(DeviceStateNotificationType.OnDonglePortDeviceConnectionChanged, new object());
            }
        }

        /// <summary>
        /// Connected cache entries missing from the new pairing list are disconnected first, and
        /// only then is the cache replaced. OnDisconnectedDevice has to find the old entry, which
        /// ReplaceAll would remove.
        /// </summary>
        private void RefreshPairedDevicePairingStatus(string operationName)
        {
            var pairedDeviceInfoList = CreatePairedDevicePairingStatus(operationName, logWarning: true);
            // 解除済みのデバイスを未接続へ戻す
            foreach (var pairedDeviceCacheEntry in _pairedDeviceCacheStore.GetEntries())
            {
                var macAddress = pairedDeviceCacheEntry.Key;
                // Matching is done on formatted MAC strings, the same format as the cache keys.
                var exists = pairedDeviceInfoList.Any(pd => BitConverter.ToString(pd.PairedDeviceInfo.mac_address) == macAddress);
                if (!exists)
                {
                    // ペアリング解除されたデバイスが接続済み状態の場合、切断処理を行う
                    if (pairedDeviceCacheEntry.Value.IsConnected)
                    {
                        OnDisconnectedDevice(macAddress);
                    }
                }
            }

            _pairedDeviceCacheStore.ReplaceAll(pairedDeviceInfoList);
            OnDeviceStateUpdate(DeviceStateNotificationType.OnDonglePortDeviceConnectionChanged, new object());
        }

        /// <summary>
        /// Like RestoreState, but an entry that stays connected raises nothing. Only changes
        /// between the snapshot and the new statuses produce events.
        /// </summary>
        private void RefreshPairedDeviceConnectionStatus(string operationName)
        {
            // 更新前の接続済みMACアドレスを保持しておく
            var beforeUpdatedPairedDeviceInfoList = _pairedDeviceCacheStore.GetEntries()
                .ToDictionary(entry => entry.Key, entry => entry.Value.IsConnected);
            // This reads the status of each cached entry. Entries paired since the last pairing
            // refresh are not in the cache and are not checked.
            var pairedDeviceConnectionStatuses = CreatePairedDeviceConnectionStatus(operationName, logWarning: true);

            // ペアリング済みMACアドレスキャッシュを更新して、最新の接続状態を反映する 
            foreach (var pairedDeviceInfo in pairedDeviceConnectionStatuses)
            {
                var macAddressStr = BitConverter.ToString(pairedDeviceInfo.PairedDeviceInfo.mac_address);
                var wasConnected = beforeUpdatedPairedDeviceInfoList.TryGetValue(macAddressStr, out bool isConnected) && isConnected;
                // 更新前との差分のみイベントを発火
                if (pairedDeviceInfo.IsConnected && !wasConnected)
                {
                    // 更新前は未接続だったポートが更新後に接続状態となったものを、接続と判断
                    OnConnectedDevice(macAddressStr);
                }
                else if (!pairedDeviceInfo.IsConnected && wasConnected)
                {
                    // 更新前は接続済みだったポートが更新後に未接続状態となったものを、切断と判断
                    OnDisconnectedDevice(macAddressStr);
                }
            }
        }

        /// <summary>
        /// Reads the paired count from the receiver, then each record by index. A failed count, or
        /// a count above _maxPortCount, gives an empty list; for example, 3 paired with 2 ports
        /// gives none.
        /// </summary>
        private List<PairedDeviceCacheItem> CreatePairedDevicePairingStatus(string operationName, bool logWarning)
        {
            var pairedDeviceInfoList = new List<PairedDeviceCacheItem>();

            if (!_bridgeEDriverApi.GetPairedDeviceCount(DeviceInstancePath, out byte pairedDeviceCount))
            {
                if (logWarning)
                {
                    _log.LogWarning(
                        $"[ER10DeviceControl] Failed to get paired device count. Device:{DeviceInstancePath} Operation:{operationName}",
                        nameof(CreatePairedDevicePairingStatus));
                }
                return pairedDeviceInfoList;
            }

            if (pairedDeviceCount > _maxPortCount)
            {
                if (logWarning)
                {
                    _log.LogWarning(
                        $"[ER10DeviceControl] Paired device count exceeded port count. Device:{DeviceInstancePath} Operation:{operationName}",
                        nameof(CreatePairedDevicePairingStatus));
                }
                return pairedDeviceInfoList;
            }

            // A record that fails to read is skipped, so the list can be shorter than the count.
            for (byte i = 0; i < pairedDeviceCount; i++)
            {
                if (!_bridgeEDriverApi.GetPairedDeviceInfo(DeviceInstancePath, i, out var pairedDeviceInfo))
                {
                    continue;
                }

                var macAddressStr = BitConverter.ToString(pairedDeviceInfo.mac_address);
                // A cached entry is reused as it is, which keeps its connection flag and child
                // information. A MAC not yet cached enters as disconnected with no information.
                if (_pairedDeviceCacheStore.TryGet(macAddressStr, out var cachedDeviceInfo))
                {
                    pairedDeviceInfoList.Add(cachedDeviceInfo);
                }
                else
                {
                    pairedDeviceInfoList.Add(new PairedDeviceCacheItem(pairedDeviceInfo, isConnected: false, childDeviceInfo: null));
                }
            }
            return pairedDeviceInfoList;
        }

        /// <summary>
        /// An entry counts as connected only when the status query succeeds and reports Connected.
        /// A failed query counts as disconnected.
        /// </summary>
        private List<PairedDeviceCacheItem> CreatePairedDeviceConnectionStatus(string operationName, bool logWarning)
        {
            var pairedDeviceInfoList = new List<PairedDeviceCacheItem>();

            // ペアリング済みデバイスの接続状態の決定
            foreach (var pairedDeviceCacheEntry in _pairedDeviceCacheStore.GetEntries())
            {
                // Each iteration opens and disposes its own pause scope, so reads resume between
                // status queries.
                using var pauseScope = _readMonitoringCoordinator?.CreatePauseScope();

                var isConnected = _bridgeEDriverApi.GetDeviceStatus(DeviceInstancePath, pairedDeviceCacheEntry.Value.PairedDeviceInfo.addr_type, pairedDeviceCacheEntry.Value.PairedDeviceInfo.mac_address, out var connectionState) && connectionState == PowerSourceConnectionState.Connected;
                pairedDeviceInfoList.Add(new PairedDeviceCacheItem(pairedDeviceCacheEntry.Value.PairedDeviceInfo, isConnected, pairedDeviceCacheEntry.Value.ChildDeviceInfo));
            }

            return pairedDeviceInfoList;
        }

        /// <summary>
        /// 子デバイスが接続されているか確認する。
        /// </summary>
        /// <param name="serialNumber">シリアルナンバー</param>
        /// <returns>接続中かどうか</returns>
        public bool IsChildDeviceConnected(byte[] serialNumber)
        {
            // Only the cache is checked. A connected entry whose child information has not yet
            // been fetched never matches.
            foreach (var pairedDeviceInfo in _pairedDeviceCacheStore.GetConnectedItems())
            {
                if (pairedDeviceInfo.ChildDeviceInfo is SytemexPlusDeviceInformation deviceInfo && serialNumber.SequenceEqual(deviceInfo.serialNumber))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// An empty serial returns at once. Only the first cached entry whose child serial matches
        /// is handled.
        /// </summary>
        public void ReloadDeviceInfo(byte[] targetSerial)
        {
            if (targetSerial.Length == 0) return;

            foreach (var pairedDeviceInfo in _pairedDeviceCacheStore.GetEntries())
            {
                if (pairedDeviceInfo.Value.ChildDeviceInfo is SytemexPlusDeviceInformation cachedDeviceInfo &&
                    targetSerial.SequenceEqual(cachedDeviceInfo.serialNumber))
                {
                    // キャッシュ情報をクリアし、再度情報取得を実行させる
                    _pairedDeviceCacheStore.UpdateChildDeviceInfo(BitConverter.ToString(pairedDeviceInfo.Value.PairedDeviceInfo.mac_address), null);
                    // A disconnected entry is left with its information cleared, so the next
                    // connect event queries it again.
                    if (!pairedDeviceInfo.Value.IsConnected)
                    {
                        return;
                    }

                    using var pauseScope = _readMonitoringCoordinator?.CreatePauseScope();
                    // If the re-query fails, the information stays null and no event is raised.
                    if (_bridgeEDriverApi.GetChildDeviceInformation(pairedDeviceInfo.Value.PairedDeviceInfo.mac_address, pairedDeviceInfo.Value.PairedDeviceInfo.addr_type, out var deviceInfo))
                    {
                        _pairedDeviceCacheStore.UpdateChildDeviceInfo(BitConverter.ToString(pairedDeviceInfo.Value.PairedDeviceInfo.mac_address), deviceInfo);
                        OnDeviceStateUpdate(DeviceStateNotificationType.OnDonglePortDeviceConnectionChanged, new object());
                    }

                    return;
                }
            }
        }

        /// <summary>
        /// 子デバイス到着通知
        /// </summary>
        /// <param name="childDeviceInfo">子デバイス情報</param>
        /// <param name="macAddress">MACアドレス</param>
        private void NotifyChildDeviceArrival(SytemexPlusDeviceInformation childDeviceInfo, byte[] macAddress)
        {
            // The arrival carries the child's identity, this receiver's composite or HID instance
            // path, and the child's MAC.
            var arrival = new PlusSeriesDongleChildDeviceInfo(
                childDeviceInfo.vendorId,
                childDeviceInfo.productId,
                childDeviceInfo.revision,
                childDeviceInfo.serialNumber,
                UsbCompositeOrBtHidInstancePath,
                macAddress);

            OnDeviceStateUpdate(DeviceStateNotificationType.OnArrivalDonglePortDevice, arrival);
        }

        /// <summary>
        /// ペアリング処理状態を更新する
        /// </summary>
        /// <param name="isInProgress">ペアリング処理中かどうか</param>
        private void SetPairingInProgress(bool isInProgress)
        {
            // A volatile write makes the new value visible to callback threads without a lock.
            Volatile.Write(ref _isPairingInProgress, isInProgress ? 1 : 0);
        }

        /// <summary>
        /// ペアリング処理状態を取得する
        /// </summary>
        /// <returns>ペアリング処理中かどうか</returns>
        private bool IsPairingInProgress()
        {
            // Pairs with the volatile write in SetPairingInProgress.
            return Volatile.Read(ref _isPairingInProgress) == 1;
        }

        /// <summary>
        /// 初期化完了まで待機する
        /// </summary>
        /// <param name="operationName">操作名</param>
        /// <returns>待機成功/失敗</returns>
        private bool WaitForInitializeCompletion(string operationName)
        {
            // Returns true when no initialization is running, or when the caller is the
            // initializing thread itself. Otherwise it waits up to INITIALIZE_WAIT_TIMEOUT_MS.
            if (Volatile.Read(ref _isInitializing) == 0)
            {
                return true;
            }

            if (Volatile.Read(ref _initializingThreadId) == Environment.CurrentManagedThreadId)
            {
                return true;
            }

            // Wait returns false once the 5000 ms timeout has passed without the event being set.
            if (_initializeCompleted.Wait(INITIALIZE_WAIT_TIMEOUT_MS))
            {
                return true;
            }

            _log.LogWarning(
                $"[ER10DeviceControl] Timed out waiting for initialization. Device:{DeviceInstancePath} Operation:{operationName}",
                nameof(WaitForInitializeCompletion));
            return false;
        }

        /// <summary>
        /// ペアリング済み機器から指定したMACアドレスに一致する機器を1件検索
        /// </summary>
        /// <param name="targetMacAddress">対象のMACアドレス</param>
        /// <param name="result">MACアドレスが一致する機器</param>
        /// <returns>検索成功/失敗</returns>
        private bool TryFindPairedDeviceByMacAddress(string targetMacAddress, out TelinkPairedDeviceInfo result)
        {
            // An exact key match is needed, so the target must use the BitConverter.ToString
            // format: uppercase hex pairs joined by hyphens.
            if (_pairedDeviceCacheStore.TryGet(targetMacAddress, out var cacheItem))
            {
                result = cacheItem.PairedDeviceInfo;
                return true;
            }

            result = default;
            return false;
        }
    }
}
