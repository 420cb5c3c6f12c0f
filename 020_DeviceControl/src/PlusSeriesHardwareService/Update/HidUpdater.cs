/*
 * Updates firmware and reads device or file versions over a USB HID connection identified by its
 * device path. Each method copies the path into unmanaged UTF-16 memory and passes that pointer,
 * with the report id and product code, straight to InitializeLink; the resulting link id drives
 * the UpdateApi calls. The link is destroyed and the string freed in a finally block on every exit
 * path, and failures are logged and returned as false. BridgeEUpdater reuses GetFileVersion from
 * this class.
 */
using System.IO;
using System.Runtime.InteropServices;
using Sytemex.ErrorCollector;

namespace PlusSeriesHardwareService.Update
{
    /// <summary>
    /// HID ファームウェア更新クラス
    /// USB/HID経由でファームウェア更新処理を実装
    /// </summary>
    public sealed class HidUpdater
    {
        private readonly UpdateApi updateApi;
        private readonly INativeApi nativeApi;
        private IErrorLogger el;

        /// <summary>
        /// Creates its own UpdateApi with the given logger, so each HidUpdater, including the one
        /// inside BridgeEUpdater, has a separate instance.
        /// </summary>
        public HidUpdater(IErrorLogger logger)
        {
            el = logger;
            updateApi = new UpdateApi(el);
            nativeApi = NativeApiUpdate.Delegate.Instance;
        }

        /// <summary>
        /// HID更新パラメータ
        /// </summary>
        public class UpdateParameters
        {
            /// <summary>
            /// The device path is copied into unmanaged memory and handed to InitializeLink.
            /// </summary>
            public string DeviceId { get; set; } = string.Empty;
            public string FirmwarePath { get; set; } = string.Empty;
            /// <summary>
            /// Passed unchanged to InitializeLink together with ProductCode.
            /// </summary>
            public byte ReportId { get; set; }
            public ushort ProductCode { get; set; }
        }

        /// <summary>
        /// HID経由のファームウェア更新を実行
        /// </summary>
        public async Task<bool> ExecuteUpdate(UpdateParameters parameters,
            Action<double> progressCallback = null)
        {
            try
            {
                // An empty path ends the call before allocation; a whitespace-only path is not
                // rejected here and goes on to InitializeLink.
                if (string.IsNullOrEmpty(parameters.DeviceId))
                {
                    el.LogError("Error: No device selected");
                    return false;
                }

                // The firmware file must exist on disk before a link is opened.
                if (string.IsNullOrEmpty(parameters.FirmwarePath) || !File.Exists(parameters.FirmwarePath))
                {
                    el.LogError("Error: Firmware file not found");
                    return false;
                }

                el.LogInformation(
                    $"Using Report ID: {parameters.ReportId}, Product Code: 0x{parameters.ProductCode:X4}");
                el.LogInformation($"Firmware file: {parameters.FirmwarePath}");

                // This pointer is the device argument for InitializeLink and all UpdateApi calls,
                // so it is freed only in the finally block after DestroyLink.
                var devicePtr = Marshal.StringToHGlobalUni(parameters.DeviceId);
                // Assigned before the try so the finally block can test it even if InitializeLink
                // throws.
                var bindInfo = new ShortBindInformation();

                try
                {
                    // デバイス接続の初期化
                    el.LogInformation("Initializing device connection...");
                    bindInfo = nativeApi.InitializeLink(devicePtr,
                        parameters.ReportId,
                        parameters.ProductCode);

                    // A link of type Invalid or Hid, or with id 0, counts as a failure. A Hid link
                    // with a nonzero id is still destroyed in the finally block.
                    if (bindInfo.transmissionType == TransmissionType.Invalid ||
                        bindInfo.transmissionType == TransmissionType.Hid ||
                        bindInfo.transmissionId == 0)
                    {
                        el.LogError("Failed to initialize device connection");
                        return false;
                    }

                    el.LogInformation(
                        $"Device connected. Transmission Type: {bindInfo.transmissionType}, ID: {bindInfo.transmissionId:X8}");

                    // ファームウェア情報の取得
                    if (!await updateApi.OtaGetFirmwareInfo(devicePtr,
                            bindInfo.transmissionId,
                            parameters.FirmwarePath,
                            out _))
                    {
                        el.LogError("Failed to get firmware info");
                        return false;
                    }

                    // ファームウェア更新の実行
                    if (!await updateApi.OtaUpdateSend(devicePtr,
                            bindInfo.transmissionId,
                            parameters.FirmwarePath,
                            progressCallback))
                    {
                        el.LogError("Firmware update failed");
                        return false;
                    }

                    el.LogInformation("Firmware update completed successfully");
                    return true;
                }
                finally
                {
                    // リンクの解放
                    if (bindInfo.transmissionType != TransmissionType.Invalid && bindInfo.transmissionId != 0)
                    {
                        // The link is closed before the path string it was opened with is freed.
                        var destroyResult = nativeApi.DestroyLink(bindInfo.transmissionId);
                        el.LogInformation($"Device connection destroyed: {destroyResult}");
                    }

                    Marshal.FreeHGlobal(devicePtr);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from linking or the awaited UpdateApi calls are logged and turned
                // into false after the finally block has cleaned up.
                el.LogError($"Error during firmware update: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// デバイスファームウェアバージョンを取得
        /// </summary>
        public async Task<bool> GetDeviceVersion(string deviceId,
            byte reportId,
            ushort productCode)
        {
            try
            {
                // No argument checks are made here; deviceId goes to InitializeLink as given.
                el.LogInformation($"Get Device Version: ReportID={reportId}, Product=0x{productCode:X4}");

                var devicePtr = Marshal.StringToHGlobalUni(deviceId);
                var bindInfo = new ShortBindInformation();

                try
                {
                    bindInfo = nativeApi.InitializeLink(devicePtr,
                        reportId,
                        productCode);

                    if (bindInfo.transmissionType == TransmissionType.Invalid ||
                        bindInfo.transmissionType == TransmissionType.Hid ||
                        bindInfo.transmissionId == 0)
                    {
                        el.LogError("Failed to initialize link");
                        return false;
                    }

                    el.LogInformation(
                        $"Link established (Type={bindInfo.transmissionType}, ID=0x{bindInfo.transmissionId:X8})");
                    // Only OtaGetVersion's success flag is returned and its out value is
                    // discarded. Awaiting inside the try holds the link open until the read ends.
                    return await updateApi.OtaGetVersion(devicePtr,
                        bindInfo.transmissionId,
                        out _);
                }
                finally
                {
                    // リンクの解放
                    if (bindInfo.transmissionType != TransmissionType.Invalid && bindInfo.transmissionId != 0)
                    {
                        var destroyResult = nativeApi.DestroyLink(bindInfo.transmissionId);
                        el.LogInformation($"Link destroyed: {destroyResult}");
                    }

                    Marshal.FreeHGlobal(devicePtr);
                }
            }
            catch (Exception ex)
            {
                el.LogError($"Get Device Version error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// ファームウェアファイルのバージョン情報を取得
        /// </summary>
        public async Task<bool> GetFileVersion(string deviceId,
            string firmwarePath,
            byte reportId,
            ushort productCode)
        {
            try
            {
                // Whitespace-only paths are rejected too, before any unmanaged memory is
                // allocated.
                if (string.IsNullOrWhiteSpace(firmwarePath) || !File.Exists(firmwarePath))
                {
                    el.LogError("Firmware file not found");
                    return false;
                }

                el.LogInformation($"Get File Version: ReportID={reportId}, Product=0x{productCode:X4}");

                // deviceId itself is not checked; the link is opened on it as given.
                var devicePtr = Marshal.StringToHGlobalUni(deviceId);
                var bindInfo = new ShortBindInformation();

                try
                {
                    bindInfo = nativeApi.InitializeLink(devicePtr,
                        reportId,
                        productCode);

                    if (bindInfo.transmissionType == TransmissionType.Invalid ||
                        bindInfo.transmissionType == TransmissionType.Hid ||
                        bindInfo.transmissionId == 0)
                    {
                        el.LogError("Failed to initialize link");
                        return false;
                    }

                    el.LogInformation(
                        $"Link established (Type={bindInfo.transmissionType}, ID=0x{bindInfo.transmissionId:X8})");
                    // Returns OtaGetFirmwareInfo's success flag over the open link and discards
                    // the file information. This flag is also what BridgeEUpdater.GetFileVersion
                    // returns.
                    return await updateApi.OtaGetFirmwareInfo(devicePtr,
                        bindInfo.transmissionId,
                        firmwarePath,
                        out _);
                }
                finally
                {
                    // リンクの解放
                    if (bindInfo.transmissionType != TransmissionType.Invalid && bindInfo.transmissionId != 0)
                    {
                        var destroyResult = nativeApi.DestroyLink(bindInfo.transmissionId);
                        el.LogInformation($"Link destroyed: {destroyResult}");
                    }

                    Marshal.FreeHGlobal(devicePtr);
                }
            }
            catch (Exception ex)
            {
                // Covers failures from StringToHGlobalUni, InitializeLink and the firmware info
                // read alike.
                el.LogError($"Get File Version error: {ex.Message}");
                return false;
            }
        }
    }
}
