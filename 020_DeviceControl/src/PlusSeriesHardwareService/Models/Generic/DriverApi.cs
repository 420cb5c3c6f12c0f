/*
 * Routes each call to whichever service the chosen constructor filled in. Each of the three
 * constructors sets only its own service and updater fields and builds one EahpApi from the
 * context's transmission ID and shared I/O lock. Every public method checks which field is
 * non-null: it forwards the call if the field is set, and otherwise returns false with a default
 * out value. Bridge-E child calls first point the EahpApi at the child's MAC address. The child
 * device-information read runs in a fixed order: session, command list, identifier, then optional
 * power and name. Each firmware update goes to the stored updater for its parameter type, and the
 * task completes with false when that updater is absent.
 */
using System;
using System.Threading.Tasks;
using Sytemex.ErrorCollector;
using PlusSeriesHardwareService.Models.M_ER10;
using static PlusSeriesHardwareService.Update.BleUpdater;
using HidUpdateParameters = PlusSeriesHardwareService.Update.HidUpdater.UpdateParameters;
using BridgeEUpdateParameters = PlusSeriesHardwareService.Update.BridgeEUpdater.UpdateParameters;
using PlusSeriesHardwareService.Eahp.v1;

namespace PlusSeriesHardwareService.Models.Generic
{
    /// <summary>
    /// Hardware API Serviceへ処理を依頼する層。
    /// </summary>
    public sealed class DriverApi : IDriverApi, IHidFwUpdatable, IBleFwUpdatable, IBridgeEChildFwUpdatable
    {
        #region private

        /// <summary>
        /// HID の Hardware API interface
        /// </summary>
        private readonly IHidPlusHardwareService _hidService;

        /// <summary>
        /// BLE の BLE Hardware API interface
        /// </summary>
        private readonly IBlePlusHardwareService _bleService;

        /// <summary>
        /// 子端末として接続する Bridge-E の Hardware API interface
        /// </summary>
        private readonly IPlusHardwareServiceBase _bridgeService;

        /// <summary>
        /// HIDのFW更新を可能にするためのインターフェース
        /// </summary>
        private readonly IHidFwUpdatable _hidFwUpdatable;

        /// <summary>
        /// BLEのFW更新を可能にするためのインターフェース
        /// </summary>
        private readonly IBleFwUpdatable _bleFwUpdatable;

        /// <summary>
        /// Bridge-E子機のFW更新を可能にするためのインターフェース
        /// </summary>
        private readonly IBridgeEChildFwUpdatable _bridgeEChildFwUpdatable;

        /// <summary>
        /// EAHP Layer直接通信用インスタンス
        /// </summary>
        private readonly EahpApi _eahpApi;

        /// <summary>
        /// デバイスコンテキスト情報
        /// </summary>
        private readonly PlusDeviceContext _context;

        #endregion

        #region construct/destruct

        /// <summary>
        /// コンストラクタ(USBディバイス用)。
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="hidService">HID API Serviceのインスタンス</param>
        public DriverApi(IErrorLogger logger, IHidPlusHardwareService hidService, PlusDeviceContext context)
        {
            // Throws on a null logger before it is handed to EahpApi; the reassignment keeps the
            // same value.
            logger = logger ?? throw new ArgumentNullException(nameof(logger));

            _hidService = hidService ?? throw new ArgumentNullException(nameof(hidService));
            // The `as` casts give null when the HID service does not implement an updater
            // interface, and UpdateFw then completes with false. This constructor never sets
            // _bridgeEChildFwUpdatable.
            _hidFwUpdatable = hidService as IHidFwUpdatable;
            _bleFwUpdatable = hidService as IBleFwUpdatable;
            _context = context;
            // HidOrHogp mode with the HID instance path; the lock from the context is shared with
            // every other user of that context, so EAHP traffic is serialised with them.
            _eahpApi = new EahpApi(context.HidDeviceInstancePath, context.TransmissionId, context.IoLock.IoLockSlim, logger, EahpConnectionMode.HidOrHogp);
        }

        /// <summary>
        /// コンストラクタ(BLEディバイス用)。
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="bleService">BLE API Serviceのインスタンス</param>
        public DriverApi(IErrorLogger logger, IBlePlusHardwareService bleService, PlusDeviceContext context)
        {
            logger = logger ?? throw new ArgumentNullException(nameof(logger));

            _bleService = bleService ?? throw new ArgumentNullException(nameof(bleService));
            // Same pattern as the HID constructor: a BLE service that lacks an updater interface
            // leaves that updater null.
            _hidFwUpdatable = bleService as IHidFwUpdatable;
            _bleFwUpdatable = bleService as IBleFwUpdatable;
            _context = context;
            // This overload takes the BLE address and no connection mode.
            _eahpApi = new EahpApi(context.BleAddress, context.TransmissionId, context.IoLock.IoLockSlim, logger);
        }

        /// <summary>
        /// コンストラクタ(Bridge-E 子機用)。
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="bridgeService">BridgeE子機用 API Serviceのインスタンス</param>
        public DriverApi(IErrorLogger logger, IBridgeEDriverApi bridgeService, PlusDeviceContext context)
        {
            logger = logger ?? throw new ArgumentNullException(nameof(logger));

            _bridgeService = bridgeService ?? throw new ArgumentNullException(nameof(bridgeService));
            // The bridge service is also stored as the HID service, which the assignment proves is
            // legal. The HID-path Initialize, GetDeviceInformation and Destroy therefore also
            // reach the bridge service when this constructor is used.
            _hidService = bridgeService;
            _bridgeEChildFwUpdatable = bridgeService;
            _context = context;
            _eahpApi = new EahpApi(context.HidDeviceInstancePath, context.TransmissionId, context.IoLock.IoLockSlim, logger, EahpConnectionMode.BridgeE);
            // Points the EAHP layer at the child from the context right away, so EAHP calls made
            // before any Initialize already address that child.
            _eahpApi.SwitchBridgeETarget(context.BridgeEChildMacAddress, context.BridgeEChildAddressType);
        }

        #endregion

        /// <summary>
        /// EAHP APIを取得する
        /// </summary>
        /// <returns></returns>
        public EahpApi GetEahpApi()
        {
            // Returns the shared instance rather than a copy, so a caller's session or target
            // changes also affect this class's later calls.
            return _eahpApi;
        }

        /// <summary>
        /// USB-HIDを使用する初期化メソッド。
        /// </summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="reportId">レポートID</param>
        /// <param name="productCode">製品コード</param>
        /// <param name="bindInfo">Bind情報</param>
        /// <returns></returns>
        public bool Initialize(string deviceInstancePath, byte reportId, NativeApiFunction.ProductCode productCode, out ShortBindInformation bindInfo)
            => _hidService == null ? SetNoBindInformationAndReturnFalse(out bindInfo) : _hidService.Initialize(deviceInstancePath, reportId, productCode, out bindInfo);

        /// <summary>
        /// Bridge-E 子機を使用する初期化メソッド。
        /// </summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="addressType">BDアドレスタイプ</param>
        /// <param name="macAddress">MACアドレス</param>
        /// <param name="bindInfo">Bind情報</param>
        /// <returns></returns>
        public bool Initialize(string deviceInstancePath, byte addressType, byte[] macAddress, out ShortBindInformation bindInfo)
        {
            // _bridgeService が IHidPlusHardwareService を実装している (_hidService と同じ参照を共有) 前提
            if (!(_bridgeService is IHidPlusHardwareService bridgeHidService) || macAddress == null || macAddress.Length != 6)
            {
                // Reached when this instance was not built with a bridge service that also
                // implements the HID interface, or when the MAC is null or not exactly 6 bytes.
                // For example, a 5-byte address fails here without touching the EAHP target.
                bindInfo = default;
                return false;
            }

            // Bridge-E 側 EAHP ターゲットを切り替える
            _eahpApi.SwitchBridgeETarget(macAddress, addressType);

            // The save index and product code come from the context, not from the caller.
            // addressType and macAddress are used only for the target switch above.
            return bridgeHidService.Initialize(deviceInstancePath, _context.SaveIndex, _context.ProductCode, out bindInfo);
        }

        /// <summary>
        /// USB-HIDを使用するディバイス情報を取得するメソッド。
        /// </summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="reportId">レポートID</param>
        /// <param name="productCode">製品コード</param>
        /// <param name="result">デバイス情報(out)</param>
        /// <returns></returns>
        public bool GetDeviceInformation(string deviceInstancePath, byte reportId, NativeApiFunction.ProductCode productCode, out SytemexPlusDeviceInformation result)
            => _hidService == null ? SetNoDeviceInformationAndReturnFalse(out result) : _hidService.GetDeviceInformation(deviceInstancePath, reportId, productCode, out result);

        /// <summary>
        /// Bridge-E 子機のディバイス情報を取得するメソッド。
        /// </summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="addressType">BDアドレスタイプ</param>
        /// <param name="macAddress">MACアドレス</param>
        /// <param name="result">デバイス情報(out)</param>
        /// <returns></returns>
        public bool GetDeviceInformation(string deviceInstancePath, byte addressType, byte[] macAddress, out SytemexPlusDeviceInformation result)
        {
            // Same guard as the bridge Initialize: instances from the HID or BLE constructors have
            // no bridge service and always get false here.
            if (_bridgeService == null || macAddress == null || macAddress.Length != 6)
            {
                result = default;
                return false;
            }

            // The addressType and macAddress from the caller override the child chosen at
            // construction for this and all later EAHP calls.
            return GetBridgeEChildDeviceInformation(macAddress, addressType, out result);
        }

        /// <summary>
        /// Bridge-E経由で子機情報を取得
        /// </summary>
        private bool GetBridgeEChildDeviceInformation(byte[] macAddress, byte addressType, out SytemexPlusDeviceInformation deviceInfo)
        {
            // The name buffer is 30 bytes up front so the copy below has a fixed target; at two
            // bytes per UTF-16 character that holds at most 15 characters.
            deviceInfo = new SytemexPlusDeviceInformation { name = new byte[30] };

            // Any exception becomes false. deviceInfo may then be partly filled, so callers should
            // use it only when true is returned.
            try
            {
                // Bridge-Eターゲット切り替え
                _eahpApi.SwitchBridgeETarget(macAddress, addressType);

                // セッション確立
                uint sessionId = (uint)new Random().Next(1, int.MaxValue);
                // Random.Next(1, int.MaxValue) yields 1 to int.MaxValue − 1, so the ID is never 0
                // and fits in uint. A failed SetSession stops the read before any device query.
                if (_eahpApi.SetSession(sessionId).IsSuccess == false) return false;
                var (acquireResult, platformSessionId) = _eahpApi.AcquireSession();
                // The device-side ID must be present, and the session ID held by EahpApi must
                // still be the one just set, so the queries below run under this call's session.
                if (!acquireResult.IsSuccess || !platformSessionId.HasValue || _eahpApi.SessionId != sessionId) return false;

                // コマンドリスト取得
                var (commandsResult, availableCommands) = _eahpApi.GetAvailableCommands(0);
                // The command list is required; it is stored in the result and also given to
                // SetFilter, which is called before the queries that follow.
                if (commandsResult.IsSuccess && availableCommands != null)
                {
                    deviceInfo.availableCommands = availableCommands;
                    _eahpApi.SetFilter(availableCommands);
                }
                else return false;

                // PortIDはEAHP Specの推奨に基づき0固定で指定
                // Unitの場合、USBは0、BLEは0x10で識別可能だが
                // どちらとの通信化は不明なため、0固定で指定する
                var (identifierResult, identifierInfo) = _eahpApi.GetDeviceIdentifier(0);
                // The identifier is required: without it the method returns false even though the
                // session and commands succeeded.
                if (identifierResult.IsSuccess && identifierInfo.HasValue)
                {
                    deviceInfo.vendorId = identifierInfo.Value.VendorId;
                    deviceInfo.productId = identifierInfo.Value.ProductId;
                    deviceInfo.revision = identifierInfo.Value.Revision;
                    deviceInfo.firmware.major = identifierInfo.Value.FwVersionMajor;
                    deviceInfo.firmware.minor = identifierInfo.Value.FwVersionMinor;
                    deviceInfo.firmware.patch = identifierInfo.Value.FwVersionPatch;
                    deviceInfo.serialNumber = new byte[6]; // MACは6バイト
                    // Copies at most 6 bytes. A shorter MAC leaves the trailing bytes of
                    // serialNumber at zero; for example, a 4-byte value fills bytes 0–3 only.
                    Array.Copy(identifierInfo.Value.MacAddress, deviceInfo.serialNumber, Math.Min(6, identifierInfo.Value.MacAddress.Length));
                    // The raw ConnectionNo is cast straight to EahpConnectionType with no range
                    // check.
                    deviceInfo.currentConnectionNo = (EahpConnectionType)identifierInfo.Value.ConnectionNo;
                }
                else return false;

                // PortIDはEAHP Specの推奨に基づき0固定で指定(GetDeviceIdentifierによると本来はUSBのPortID)
                // Unitの場合、USBは0、BLEは0x10で識別可能だが
                // どちらとの通信化は不明なため、0固定で指定する
                var (powerResult, powerStatus) = _eahpApi.GetPowerStatus(0);
                // Power status is optional. On failure powerState keeps its default and the read
                // goes on.
                if (powerResult.IsSuccess && powerStatus.HasValue)
                {
                    deviceInfo.powerState = PowerStateHelper.FromConnectionState(
                        powerStatus.Value.ConnectionState,
                        powerStatus.Value.BatteryLevel
                    );
                }

                // PortIDはEAHP Specの推奨に基づき0固定で指定(GetDeviceIdentifierによると本来はUSBのPortID)
                // Unitの場合、USBは0、BLEは0x10で識別可能だが
                // どちらとの通信化は不明なため、0固定で指定する
                var (nameResult, deviceName) = _eahpApi.GetDeviceName(0);
                // The name is optional too: a failed or empty reply leaves the 30 zero bytes in
                // place, and the method still returns true.
                if (nameResult.IsSuccess && !string.IsNullOrEmpty(deviceName))
                {
                    // Encoding.Unicode is UTF-16 little-endian, two bytes per character in the
                    // basic plane.
                    byte[] nameBytes = System.Text.Encoding.Unicode.GetBytes(deviceName);
                    // Truncates to the buffer. A 20-character name gives 40 bytes, of which 30 (15
                    // characters) are copied. A 3-character name gives 6 bytes, and the other 24
                    // stay zero.
                    int copyLength = Math.Min(nameBytes.Length, deviceInfo.name.Length);
                    Array.Copy(nameBytes, deviceInfo.name, copyLength);
                }

                // True means the session, command list and identifier all succeeded; power and
                // name may still be missing.
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// USB-BLEを使用する初期化メソッド。
        /// </summary>
        /// <param name="deviceInfo">WinBleEahpDeviceInfo</param>
        /// <param name="productCode">製品コード</param>
        /// <param name="bindInfo">Bind情報</param>
        /// <returns></returns>
        public bool Initialize(NativeApiFunction.WinBleEahpDeviceInfo deviceInfo, NativeApiFunction.ProductCode productCode, out ShortBindInformation bindInfo)
            => _bleService == null ? SetNoBindInformationAndReturnFalse(out bindInfo) : _bleService.Initialize(deviceInfo, productCode, out bindInfo);

        /// <summary>
        /// USB-BLEを使用するディバイス情報を取得するメソッド。
        /// </summary>
        /// <param name="deviceInfo">WinBleEahpDeviceInfo</param>
        /// <param name="reportId">レポートID</param>
        /// <param name="productCode">製品コード</param>
        /// <param name="result">デバイス情報(out)</param>
        /// <returns></returns>
        public bool GetDeviceInformation(NativeApiFunction.WinBleEahpDeviceInfo deviceInfo, byte reportId, NativeApiFunction.ProductCode productCode, out SytemexPlusDeviceInformation result)
            => _bleService == null ? SetNoDeviceInformationAndReturnFalse(out result) : _bleService.GetDeviceInformation(deviceInfo, reportId, productCode, out result);

        /// <summary>
        /// ディバイス情報更新時に削除される際に使用するメソッド。
        /// </summary>
        /// <param name="transmissionId">送受信ID</param>
        /// <returns></returns>
        public bool Destroy(uint transmissionId)
        {
            // Tries HID first, then BLE, then bridge. An instance from the Bridge-E constructor
            // holds the same object in _hidService, so this first branch already tears it down.
            if (_hidService != null)
                return _hidService.Destroy(transmissionId);

            if (_bleService != null)
                return _bleService.Destroy(transmissionId);

            // False when no service is set. Otherwise it forwards the bridge service's own Destroy
            // result.
            return _bridgeService != null && _bridgeService.Destroy(transmissionId);
        }

        #region private method

        /// <summary>
        /// BindInfoに既定値を代入してfalseを返す。
        /// </summary>
        /// <param name="bindInfo">BindInfo</param>
        /// <returns>常にfalse</returns>
        private static bool SetNoBindInformationAndReturnFalse(out ShortBindInformation bindInfo)
        {
            // A default ShortBindInformation leaves every field at its zero or null value, so
            // callers must check the returned false before reading it.
            bindInfo = default;
            return false;
        }

        /// <summary>
        /// DeviceInfoに既定値を代入してfalseを返す。
        /// </summary>
        /// <param name="result">デバイス情報</param>
        /// <returns>常にfalse</returns>
        private static bool SetNoDeviceInformationAndReturnFalse(out SytemexPlusDeviceInformation result)
        {
            // The default result has a null name and serialNumber, unlike the bridge path, which
            // always gives name a 30-byte buffer.
            result = default;
            return false;
        }

        #endregion

        #region Hw API Service FW Update

        /// <summary>
        /// Hid FW更新を可能にするためのメソッド。
        /// </summary>
        /// <param name="parameters">更新に必要なパラメータ</param>
        /// <param name="callback">FW更新進捗表示用のコールバック</param>
        /// <returns>FW更新結果</returns>
        public Task<bool> UpdateFw(HidUpdateParameters parameters, Action<double> callback) => _hidFwUpdatable?.UpdateFw(parameters, callback) ?? Task.FromResult(false);

        /// <summary>
        /// Ble FW更新を可能にするためのメソッド。
        /// </summary>
        /// <param name="parameters">更新に必要なパラメータ</param>
        /// <param name="callback">FW更新進捗表示用のコールバック</param>
        /// <returns>FW更新結果</returns>
        public Task<bool> UpdateFw(BleUpdateParameters parameters, Action<double> callback) => _bleFwUpdatable?.UpdateFw(parameters, callback) ?? Task.FromResult(false);

        /// <summary>
        /// Bridge-E子機のFW更新を可能にするためのメソッド。
        /// </summary>
        /// <param name="parameters">更新に必要なパラメータ</param>
        /// <param name="callback">FW更新進捗表示用のコールバック</param>
        /// <returns>FW更新結果</returns>
        public Task<bool> UpdateFw(BridgeEUpdateParameters parameters, Action<double> callback) => _bridgeEChildFwUpdatable?.UpdateFw(parameters, callback) ?? Task.FromResult(false);

        #endregion
    }
}
