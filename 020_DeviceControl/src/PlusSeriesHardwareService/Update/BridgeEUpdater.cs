/*
 * Updates firmware and reads versions for a device reached through a BridgeE receiver. The device
 * is addressed by the receiver's HID device path plus the target's 6-byte MAC and address type.
 * The device path is copied into unmanaged UTF-16 memory, and that pointer is placed with the MAC
 * into a BridgeEDeviceInfo block, which is itself marshalled into unmanaged memory and passed to
 * InitializeLink. Each call opens a link, runs UpdateApi operations on it, then destroys the link
 * and frees both unmanaged blocks. Reading a firmware file's version is handed to HidUpdater over
 * the plain device path instead.
 */
using System.IO;
using System.Runtime.InteropServices;
using Sytemex.ErrorCollector;

namespace PlusSeriesHardwareService.Update
{
    /// <summary>
    /// BridgeE ファームウェア更新クラス
    /// BridgeE経由で接続された機器のファームウェア更新処理を実装
    /// </summary>
    public sealed class BridgeEUpdater
    {
        private readonly UpdateApi _updateApi;
        private readonly INativeApi _nativeApi;
        /// <summary>
        /// Used only by GetFileVersion, which goes through the HID path rather than the bridge.
        /// </summary>
        private readonly HidUpdater _hidUpdater;
        private IErrorLogger el;

        public BridgeEUpdater(IErrorLogger logger)
        {
            el = logger;
            _updateApi = new UpdateApi(el);
            _nativeApi = NativeApiUpdate.Delegate.Instance;
            _hidUpdater = new HidUpdater(el);
        }

        /// <summary>
        /// BridgeE更新パラメータ
        /// </summary>
        public class UpdateParameters
        {
            /// <summary>HID製品のデバイスパス</summary>
            public string DeviceId { get; set; } = string.Empty;

            /// <summary>表示用デバイス名</summary>
            public string DeviceDisplay { get; set; } = string.Empty;

            /// <summary>更新するファームウェアファイルのパス</summary>
            public string FirmwarePath { get; set; } = string.Empty;

            /// <summary>HID通信に使うレポートID</summary>
            public byte ReportId { get; set; }

            /// <summary>デバイスを識別するコード;使用する製品のプロダクトコードを指定する</summary>
            public ushort ProductCode { get; set; }

            /// <summary>6byte分のMACアドレス</summary>
            public byte[] MacAddress { get; set; } = new byte[6];

            /// <summary>アドレスタイプ</summary>
            public byte AddrType { get; set; }
        }

        /// <summary>
        /// Copies the MAC only when it is exactly 6 bytes and otherwise leaves six zero bytes, so
        /// mac_addr is always 6 bytes long; the public callers reject other lengths before getting
        /// here. hid_interface_handle receives the pointer to the caller's unmanaged device path
        /// string.
        /// </summary>
        private static NativeApiUpdate.BridgeEDeviceInfo BuildBridgeEDeviceInfo(
            IntPtr hidHandle,
            byte addrType,
            byte[] macAddress)
        {
            var macBytes = new byte[6];
            if (macAddress is { Length: 6 })
                Array.Copy(macAddress, macBytes, 6);

            return new NativeApiUpdate.BridgeEDeviceInfo
            {
                hid_interface_handle = hidHandle,
                addr_type = addrType,
                mac_addr = macBytes
            };
        }

        /// <summary>
        /// BridgeE経由のファームウェア更新を実行
        /// </summary>
        public async Task<bool> ExecuteUpdate(UpdateParameters parameters,
            Action<double> progressCallback = null)
        {
            try
            {
                // A null, empty or whitespace-only device path ends the call before anything is
                // allocated.
                if (string.IsNullOrWhiteSpace(parameters.DeviceId))
                {
                    el.LogError("Error: No device selected");
                    return false;
                }

                var macAddress = parameters.MacAddress;
                // A null MAC, or one of any length other than 6, stops the update. Bytes are
                // passed in the given order, without the reversal the Bluetooth LE updater applies
                // to its address.
                if (macAddress is not { Length: 6 })
                {
                    el.LogError("Error: Invalid BridgeE MAC address");
                    return false;
                }

                // The firmware file is checked before any unmanaged memory is allocated, so these
                // returns need no cleanup.
                if (string.IsNullOrEmpty(parameters.FirmwarePath) || !File.Exists(parameters.FirmwarePath))
                {
                    el.LogError("Error: Firmware file not found");
                    return false;
                }

                el.LogInformation(
                    $"Using Report ID: {parameters.ReportId}, Product Code: 0x{parameters.ProductCode:X4}");
                el.LogInformation($"Starting BridgeE firmware update for device: {parameters.DeviceDisplay}");
                el.LogInformation($"Firmware file: {parameters.FirmwarePath}");

                // Holds the device path as a null-terminated UTF-16 string. The info block built
                // below stores this pointer, so the string is freed only after the link is
                // destroyed.
                var hidHandlePtr = Marshal.StringToHGlobalUni(parameters.DeviceId);
                var bridgeInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<NativeApiUpdate.BridgeEDeviceInfo>());
                var bindInfo = new ShortBindInformation();

                try
                {
                    // fDeleteOld is false since the block was just allocated.
                    Marshal.StructureToPtr(
                        BuildBridgeEDeviceInfo(hidHandlePtr, parameters.AddrType, macAddress),
                        bridgeInfoPtr,
                        false);

                    // デバイス接続の初期化
                    el.LogInformation("Initializing BridgeE connection...");
                    // Unlike the Bluetooth LE updater, the caller's report id is forwarded.
                    bindInfo = _nativeApi.InitializeLink(bridgeInfoPtr,
                        parameters.ReportId,
                        parameters.ProductCode);

                    // Invalid, Hid or a zero id is treated as a failed bridge link. The finally
                    // block still destroys any link whose type is not Invalid and whose id is
                    // nonzero.
                    if (bindInfo.transmissionType == TransmissionType.Invalid ||
                        bindInfo.transmissionType == TransmissionType.Hid ||
                        bindInfo.transmissionId == 0)
                    {
                        el.LogError("Failed to initialize BridgeE connection");
                        return false;
                    }

                    el.LogInformation(
                        $"BridgeE connected. Transmission Type: {bindInfo.transmissionType}, ID: {bindInfo.transmissionId:X8}");

                    // ファームウェア情報の取得
                    if (!await _updateApi.OtaGetFirmwareInfo(bridgeInfoPtr,
                            bindInfo.transmissionId,
                            parameters.FirmwarePath,
                            out _))
                    {
                        el.LogError("Failed to get firmware info");
                        return false;
                    }

                    // ファームウェア更新の実行
                    if (!await _updateApi.OtaUpdateSend(bridgeInfoPtr,
                            bindInfo.transmissionId,
                            parameters.FirmwarePath,
                            progressCallback))
                    {
                        el.LogError("Firmware update failed");
                        return false;
                    }

                    el.LogInformation("BridgeE firmware update completed successfully");
                    return true;
                }
                finally
                {
                    // リンクの解放
                    if (bindInfo.transmissionType != TransmissionType.Invalid && bindInfo.transmissionId != 0)
                    {
                        // DestroyLink runs before either block is freed, because the link was
                        // opened from the info block that points at the device path string.
                        var destroyResult = _nativeApi.DestroyLink(bindInfo.transmissionId);
                        el.LogInformation($"BridgeE connection destroyed: {destroyResult}");
                    }

                    // The info block is freed before the string it points to; neither is read
                    // again after DestroyLink.
                    Marshal.FreeHGlobal(bridgeInfoPtr);
                    Marshal.FreeHGlobal(hidHandlePtr);
                }
            }
            catch (Exception ex)
            {
                // The inner finally has already run, so an exception here leaves no open link or
                // allocated block behind.
                el.LogError($"Error during BridgeE firmware update: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// BridgeE経由でデバイスファームウェアバージョンを取得
        /// </summary>
        public async Task<bool> GetDeviceVersion(UpdateParameters parameters)
        {
            try
            {
                // Same device and MAC checks as ExecuteUpdate, but no firmware file is involved.
                if (string.IsNullOrWhiteSpace(parameters.DeviceId))
                {
                    el.LogError("Error: No device selected");
                    return false;
                }

                var macAddress = parameters.MacAddress;
                if (macAddress is not { Length: 6 })
                {
                    el.LogError("Error: Invalid BridgeE MAC address");
                    return false;
                }

                el.LogInformation(
                    $"Get Device Version: ReportID={parameters.ReportId}, Product=0x{parameters.ProductCode:X4}");

                var hidHandlePtr = Marshal.StringToHGlobalUni(parameters.DeviceId);
                var bridgeInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<NativeApiUpdate.BridgeEDeviceInfo>());
                var bindInfo = new ShortBindInformation();

                try
                {
                    Marshal.StructureToPtr(
                        BuildBridgeEDeviceInfo(hidHandlePtr, parameters.AddrType, macAddress),
                        bridgeInfoPtr,
                        false);

                    bindInfo = _nativeApi.InitializeLink(bridgeInfoPtr,
                        parameters.ReportId,
                        parameters.ProductCode);

                    if (bindInfo.transmissionType == TransmissionType.Invalid ||
                        bindInfo.transmissionType == TransmissionType.Hid ||
                        bindInfo.transmissionId == 0)
                    {
                        el.LogError("Failed to initialize BridgeE link");
                        return false;
                    }

                    el.LogInformation(
                        $"BridgeE link established (Type={bindInfo.transmissionType}, ID=0x{bindInfo.transmissionId:X8})");
                    // Awaiting inside the try keeps the link and both blocks alive until the
                    // version read ends. Only the success flag is returned and the version read is
                    // discarded.
                    return await _updateApi.OtaGetVersion(bridgeInfoPtr,
                        bindInfo.transmissionId,
                        out _);
                }
                finally
                {
                    // リンクの解放
                    if (bindInfo.transmissionType != TransmissionType.Invalid && bindInfo.transmissionId != 0)
                    {
                        var destroyResult = _nativeApi.DestroyLink(bindInfo.transmissionId);
                        el.LogInformation($"BridgeE link destroyed: {destroyResult}");
                    }

                    Marshal.FreeHGlobal(bridgeInfoPtr);
                    Marshal.FreeHGlobal(hidHandlePtr);
                }
            }
            catch (Exception ex)
            {
                el.LogError($"Get Device Version error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// BridgeE経由でファームウェアファイルのバージョン情報を取得
        /// </summary>
        public Task<bool> GetFileVersion(string deviceId,
            string firmwarePath,
            byte reportId,
            ushort productCode)
        {
            // Ignores the MAC and address type and opens a HID link on deviceId directly, so
            // HidUpdater's checks, logging and cleanup apply.
            return _hidUpdater.GetFileVersion(deviceId, firmwarePath, reportId, productCode);
        }
    }
}
