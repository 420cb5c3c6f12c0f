/*
 * Wraps three firmware-update commands of the native driver: reading the running firmware version,
 * inspecting a firmware file, and sending that file to the device. Each method copies a request
 * structure into unmanaged memory, passes it to OperateCmd together with the caller's device
 * pointer and transmission id, and then reads the filled structure back. All unmanaged memory is
 * freed in finally blocks. Errors and exceptions are logged and turned into a false result rather
 * than thrown. The Task results are already completed when returned, so the out parameters are set
 * by the time a caller sees the task.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace PlusSeriesHardwareService.Update;

public sealed class UpdateApi
{
    /// <summary>
    /// Native entry point shared by every method; it is taken from the process-wide
    /// Delegate.Instance, not created per object.
    /// </summary>
    private readonly INativeApi _update;
    private readonly Sytemex.ErrorCollector.IErrorLogger _logger;

    public UpdateApi(Sytemex.ErrorCollector.IErrorLogger logger)
    {
        _update = NativeApiUpdate.Delegate.Instance;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Runs synchronously and returns a completed task, which is what lets it declare an out
    /// parameter: an async method could not. A zero transmission id is rejected before any native
    /// call.
    /// </summary>
    public Task<bool> OtaGetVersion(IntPtr devicePtr, uint transmissionId, out string version)
    {
        try
        {
            if (transmissionId == 0)
            {
                _logger.LogError("OtaGetVersion called without an active link (call g_initialize_link first).");
                version = string.Empty;
                return Task.FromResult(false);
            }
            _logger.LogInformation("Getting current firmware version...");

            // The name array is sized to 30 bytes before the struct is copied out, so the native
            // side gets a buffer of that length to write the version text into.
            NativeApiUpdate.SytemexDeviceInformation deviceInfo = new NativeApiUpdate.SytemexDeviceInformation
            {
                name = new byte[30]
            };

            IntPtr deviceInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeApiUpdate.SytemexDeviceInformation)));

            try
            {
                // The final false argument means no old contents at the freshly allocated address
                // are released first.
                Marshal.StructureToPtr(deviceInfo, deviceInfoPtr, false);

                ElApiErrorCode result = _update.OperateCmd(devicePtr, transmissionId,
                    8192,
                    deviceInfoPtr,
                    (uint)Marshal.SizeOf(typeof(NativeApiUpdate.SytemexDeviceInformation)));

                if (result == ElApiErrorCode.Success)
                {
                    NativeApiUpdate.SytemexDeviceInformation updatedInfo =
                        Marshal.PtrToStructure<NativeApiUpdate.SytemexDeviceInformation>(deviceInfoPtr);

                    // The version is decoded as UTF-8 and trailing NUL padding is stripped, so a
                    // name "1.2.3" followed by 25 zero bytes becomes "1.2.3"; a null array yields
                    // an empty string.
                    version = System.Text.Encoding.UTF8.GetString(updatedInfo.name ?? Array.Empty<byte>()).TrimEnd('\0');

                    _logger.LogInformation($"Current firmware version: {version}");
                    return Task.FromResult(true);
                }
                else
                {
                    _logger.LogError($"Failed to get firmware version. Error code: 0x{(int)result:X8}");
                    version = string.Empty;
                    return Task.FromResult(false);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(deviceInfoPtr);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Error getting firmware version: " + ex.Message);
            version = string.Empty;
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Returns true and a filled firmwareInfo only when the file exists and the native command
    /// accepts it; every other path sets firmwareInfo to default.
    /// </summary>
    public Task<bool> OtaGetFirmwareInfo(IntPtr devicePtr, uint transmissionId, string firmwarePath,
     out NativeApiUpdate.SytemexOtaFirmwareInfo firmwareInfo)
    {
        try
        {
            _logger.LogInformation("Getting firmware binary information...");

            _logger.LogInformation($"Checking firmware file: {firmwarePath}");

            if (!File.Exists(firmwarePath))
            {
                _logger.LogError($"Firmware file does not exist: {firmwarePath}");
                firmwareInfo = default;
                return Task.FromResult(false);
            }

            FileInfo fileInfo = new FileInfo(firmwarePath);
            _logger.LogInformation($"File size(on disk): {fileInfo.Length} bytes");
            _logger.LogInformation($"File attributes: {fileInfo.Attributes}");

            // The absolute path is what the native side receives, so a relative path is resolved
            // against the current directory here.
            string normalizedPath = Path.GetFullPath(firmwarePath);
            _logger.LogInformation($"Normalized path: {normalizedPath}");

            NativeApiUpdate.SytemexOtaFirmwareInfo blankInfo = new NativeApiUpdate.SytemexOtaFirmwareInfo
            {
                version = new byte[9],
                size = 0
            };
            // The ANSI copy of the path is referenced from inside the struct and must stay
            // allocated until OperateCmd returns; it is freed together with the struct buffer
            // below.
            IntPtr filePathPtr = Marshal.StringToHGlobalAnsi(normalizedPath);
            blankInfo.filePath = filePathPtr;

            IntPtr firmwareInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeApiUpdate.SytemexOtaFirmwareInfo)));

            try
            {
                Marshal.StructureToPtr(blankInfo, firmwareInfoPtr, false);

                ElApiErrorCode result = _update.OperateCmd(devicePtr, transmissionId,
                    8193,
                    firmwareInfoPtr,
                    (uint)Marshal.SizeOf(typeof(NativeApiUpdate.SytemexOtaFirmwareInfo)));

                if (result == ElApiErrorCode.Success)
                {
                    firmwareInfo = Marshal.PtrToStructure<NativeApiUpdate.SytemexOtaFirmwareInfo>(firmwareInfoPtr);

                    // The 9-byte version field is read as ASCII, with trailing NULs and spaces
                    // removed before logging.
                    string versionString = System.Text.Encoding.ASCII.GetString(firmwareInfo.version).TrimEnd('\0', ' ');
                    _logger.LogInformation($"Binary version: {versionString}");
                    _logger.LogInformation($"Binary size (reported): {firmwareInfo.size} bytes");

                    return Task.FromResult(true);
                }
                else
                {
                    _logger.LogError($"Failed to get firmware info. Error code: 0x{(int)result:X8}");

                    if (result == ElApiErrorCode.OtaDataUncomplete)
                    {
                        _logger.LogError("OTA data incomplete - possibly invalid file path or file access issue");
                    }

                    firmwareInfo = default;
                    return Task.FromResult(false);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(firmwareInfoPtr);
                Marshal.FreeHGlobal(filePathPtr);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Error getting firmware info: " + ex.Message);
            firmwareInfo = default;
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// The progress callback receives percentages from the native library during the send and a
    /// final 100 on success. Logging of progress is throttled, but the callback itself sees every
    /// report.
    /// </summary>
    public Task<bool> OtaUpdateSend(IntPtr devicePtr, uint transmissionId, string firmwarePath,
    Action<double> progressCallback)
    {
        try
        {
            if (transmissionId == 0)
            {
                _logger.LogError("OtaUpdateSend called without an active link (call g_initialize_link first).");
                return Task.FromResult(false);
            }
            _logger.LogInformation("Starting OTA firmware update...");

            if (!File.Exists(firmwarePath))
            {
                _logger.LogError($"Firmware file not found: {firmwarePath}");
                return Task.FromResult(false);
            }

            string normalizedPath = Path.GetFullPath(firmwarePath);
            _logger.LogInformation($"Using normalized path: {normalizedPath}");

            // Starting at -10 makes the first report log at once: a first report of 0 gives 0 -
            // (-10) = 10, which meets the 10-point threshold.
            double lastLoggedPercent = -10;
            long lastLoggedTicks = 0;

            var callbackDelegate = new NativeApiUpdate.FirmwareUpdateStatusCallback((byte percentage) =>
            {
                long now = DateTime.UtcNow.Ticks;
                // A report is logged when progress has risen at least 10 points since the last
                // log, when at least one second has passed (10,000,000 ticks of 100 ns), or at
                // 100%. For example, after a log at 20%, a report of 25% two seconds later is
                // logged, while 25% half a second later is not.
                if (percentage - lastLoggedPercent >= 10 || now - lastLoggedTicks >= 10_000_000 || percentage >= 100)
                {
                    _logger.LogInformation($"Firmware update progress: {percentage}%");
                    lastLoggedPercent = percentage;
                    lastLoggedTicks = now;
                }
                progressCallback?.Invoke(percentage);
            });

            // The function pointer is only valid while callbackDelegate is reachable; the
            // KeepAlive call in the finally block keeps it reachable until the native send has
            // returned.
            IntPtr callbackPtr = Marshal.GetFunctionPointerForDelegate(callbackDelegate);

            IntPtr filePathPtr = Marshal.StringToHGlobalAnsi(normalizedPath);

            NativeApiUpdate.SytemexOtaUpdate updateInfo = new NativeApiUpdate.SytemexOtaUpdate
            {
                filePath = filePathPtr,
                callback = callbackPtr
            };

            IntPtr updateInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeApiUpdate.SytemexOtaUpdate)));

            try
            {
                Marshal.StructureToPtr(updateInfo, updateInfoPtr, false);

                // Timing covers only the blocking OperateCmd call, which is the whole transfer
                // because progress is reported from inside it.
                DateTime uploadStart = DateTime.Now;
                ElApiErrorCode result = _update.OperateCmd(devicePtr, transmissionId,
                    8194,
                    updateInfoPtr,
                    (uint)Marshal.SizeOf(typeof(NativeApiUpdate.SytemexOtaUpdate)));
                TimeSpan uploadDuration = DateTime.Now - uploadStart;

                if (result == ElApiErrorCode.Success)
                {
                    _logger.LogInformation($"Firmware send elapsed time: {uploadDuration.TotalMilliseconds:F0} ms");
                    _logger.LogInformation("The update binary was sent successfully");
                    // Called again with 100 even if the native side already reported 100, so
                    // callers always see completion on success.
                    progressCallback?.Invoke(100);
                    return Task.FromResult(true);
                }
                else
                {
                    _logger.LogError($"Update failed. Error code: 0x{(int)result:X8} - {NativeConstants.GetErrorCodeDescription(result)}");
                    return Task.FromResult(false);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(updateInfoPtr);
                Marshal.FreeHGlobal(filePathPtr);
                GC.KeepAlive(callbackDelegate);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Error during OTA update: " + ex.Message);
            return Task.FromResult(false);
        }
    }

}
