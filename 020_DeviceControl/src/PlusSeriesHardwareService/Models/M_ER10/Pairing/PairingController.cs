/*
 * Runs one pairing session against a receiver identified by a device path and a transmission ID.
 * StartPairingAsync builds a new BridgeEPairingState, relays its events and starts a scan.
 * PairWithDeviceAsync then starts pairing with a parsed MAC, waits for the pairing-begin event
 * that HandleProtocolEvent routes in, requests the input value, collects six keyboard digits or
 * twelve mouse presses, and waits for confirmation and the result. The flags, manager and path are
 * shared state: StartPairingAsync, StopScan and StopPairingAsync take a one-slot gate, while
 * PairWithDeviceAsync and UnpairDeviceAsync do not. Pairing and unpairing refuse to run until a
 * start has set the manager and path.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

#pragma warning disable SYSLIB1054

namespace PlusSeriesHardwareService.Models.M_ER10.Pairing
{
    /// <summary>
    /// Pairing control wrapper class
    /// </summary>
    public class PairingController : IDisposable
    {
        #region Constants

        /// <summary>
        /// Get PIN code delay after entering pairing mode (milliseconds)
        /// [JP] ペアリングモードに入ってからPINコードを取得するまでの待機時間（ミリ秒）
        /// </summary>
        private const int GET_PINCODE_DELAY_MS = 5000;

        #endregion

        #region Private Fields

        private readonly Sytemex.ErrorCollector.IErrorLogger _logger;
        private readonly IBridgeEApiBase _apiBase;
        /// <summary>
        /// Zero is treated as "not initialized" by every guard in the class, so a controller built
        /// with zero can never start a session.
        /// </summary>
        private readonly uint _transmissionId;
        /// <summary>
        /// Created by StartPairingAsync and set back to null by StopPairingCore; null means no
        /// session, and the pairing, unpair and event-forwarding paths check for it.
        /// </summary>
        private BridgeEPairingState? _pairingManager;
        /// <summary>
        /// Path given to StartPairingAsync, kept so later scan, pairing and unpair calls address
        /// the same receiver; cleared on stop.
        /// </summary>
        private string? _deviceInstancePath;
        /// <summary>
        /// True from a successful start request until stop or the end of a pairing attempt; while
        /// it is true a second StartPairingAsync returns false.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Set true only after StartScan succeeds; every stop and pairing path clears it.
        /// </summary>
        private bool _isScanning;
        /// <summary>
        /// Exists only between the StartPairing call and the end of the wait for the pairing-begin
        /// event, so pairing-begin events outside that window complete nothing.
        /// </summary>
        private TaskCompletionSource<bool>? _pairingBeginTcs;
        /// <summary>
        /// One-slot gate that serializes start, scan stop and stop; StopScan blocks on it
        /// synchronously, the others await it.
        /// </summary>
        private readonly SemaphoreSlim _gate;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logger">Logger instance</param>
        /// <param name="apiBase">Bridge API base instance</param>
        /// <param name="transmissionId">Dongle transmission ID</param>
        public PairingController(
            Sytemex.ErrorCollector.IErrorLogger logger,
            IBridgeEApiBase apiBase,
            uint transmissionId)
        {
            _logger = logger;
            _apiBase = apiBase;
            _transmissionId = transmissionId;
            // Capacity one means at most one gated method body runs at a time; the gate is not
            // reentrant.
            _gate = new SemaphoreSlim(1, 1);
        }

        /// <summary>
        /// Convert bool to ElApiErrorCode
        /// </summary>
        /// <param name="success">Success flag</param>
        /// <returns>Error code</returns>
        private static ElApiErrorCode ToErrorCode(bool success) => success
            ? ElApiErrorCode.Success
            : ElApiErrorCode.InvalidStatus;

        /// <summary>
        /// Log message event
        /// </summary>
        public event Action<string>? LogMessage;

        #endregion

        #region Events

        /// <summary>
        /// Devices detected event
        /// </summary>
        public event Action<List<DetectedDevice>>? DevicesDetected;

        /// <summary>
        /// Pairing update event
        /// </summary>
        public event Action<PairingEventType, object?>? PairingUpdate;

        /// <summary>
        /// Status changed event
        /// </summary>
        public event Action<string>? StatusChanged;

        /// <summary>
        /// Error occurred event
        /// </summary>
        public event Action<string>? ErrorOccurred;

        #endregion

        #region Logging Helpers

        /// <summary>
        /// CallerMemberName fills memberName with the calling method, so Log("x") inside StopScan
        /// yields "[StopScan] x"; a second argument overrides it, which StopPairingCore uses to tag
        /// its lines as StopPairingAsync.
        /// </summary>
        private void Log(string message, [CallerMemberName] string memberName = "")
        {
            LogWithTag(memberName, message);
        }

        private void LogWithTag(string tag, string message)
        {
            // Nothing is written when LogMessage has no subscriber.
            LogMessage?.Invoke($"[{tag}] {message}");
        }

        #endregion

        #region Properties

        /// <summary>
        /// Indicates if pairing is running
        /// </summary>
        public bool IsRunning => _isRunning;

        /// <summary>
        /// Indicates if scan is running
        /// </summary>
        public bool IsScanning => _isScanning;

        /// <summary>
        /// Detected devices list
        /// </summary>
        public List<DetectedDevice> DetectedDevices =>
            _pairingManager?.GetDetectedDevices() ?? new List<DetectedDevice>();

        #endregion

        #region Public Methods

        /// <summary>
        /// Start pairing
        /// </summary>
        public async Task<bool> StartPairingAsync(string devicePath, NativeApiFunction.ProductCode productCode)
        {
            // The gate is taken before any state is read, so concurrent start and stop calls
            // cannot interleave their flag changes.
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_isRunning)
                {
                    Log("Pairing already in progress");
                    return false;
                }

                // An empty path or a zero transmission ID fails before any state changes, so the
                // flags stay as they were.
                if (string.IsNullOrWhiteSpace(devicePath) || _transmissionId == 0)
                {
                    Log("Invalid device path or transmission ID");
                    StatusChanged?.Invoke("Initialization failed");
                    ErrorOccurred?.Invoke("Device initialization failed");
                    return false;
                }

                // State is set before the manager is built, so every failure below resets it
                // through StopPairingCore.
                _deviceInstancePath = devicePath;
                _isRunning = true;
                _isScanning = false;

                StatusChanged?.Invoke("Initializing...");

                try
                {
                    // Events are wired before the scan starts, so devices found by the scan
                    // already reach DevicesDetected.
                    _pairingManager?.Cleanup();
                    _pairingManager = new BridgeEPairingState(_logger, _apiBase);
                    SetupEventHandlers();

                    StatusChanged?.Invoke("Using shared callback...");
                    await Task.Delay(500).ConfigureAwait(false);

                    StatusChanged?.Invoke("Scanning for devices...");

                    // StartScan returns a bool, and ToErrorCode maps false to InvalidStatus, so
                    // the hex value logged below is always that code's value and not a native
                    // error.
                    ElApiErrorCode scanResult = ToErrorCode(_pairingManager.StartScan(_deviceInstancePath, _transmissionId));
                    if (scanResult != ElApiErrorCode.Success)
                    {
                        Log($"Failed to start scan: error 0x{(int)scanResult:X8}");
                        ErrorOccurred?.Invoke($"Scan start failed: 0x{(int)scanResult:X8}");
                        // The core method is called directly because the gate is already held;
                        // calling StopPairingAsync here would wait on the same gate forever.
                        StopPairingCore();
                        return false;
                    }

                    // This is the only place that sets the scanning flag to true.
                    _isScanning = true;
                    StatusChanged?.Invoke("Scanning...");
                    return true;
                }
                catch (Exception ex)
                {
                    Log("Error during pairing start: " + ex.Message);
                    ErrorOccurred?.Invoke("Pairing start error: " + ex.Message);
                    StopPairingCore();
                    return false;
                }
            }
            finally
            {
                // Released in finally, so early returns and exceptions above never leave the gate
                // held.
                _gate.Release();
            }
        }

        /// <summary>
        /// Handle a protocol event and pass it to the pairing manager
        /// </summary>
        /// <param name="opcode">Protocol event kind</param>
        /// <param name="dataLength">Data length</param>
        /// <param name="cmd">Command</param>
        /// <param name="data">Payload data</param>
        internal void HandleProtocolEvent(byte opcode, byte dataLength, byte cmd, byte[]? data)
        {
            // CMD_SMP_PAIRING_BEGIN
            if (cmd == 12)
            {
                // TrySetResult ignores repeats and does nothing when no attempt is waiting. The
                // source was created with RunContinuationsAsynchronously, so the rest of
                // PairWithDeviceAsync does not run on the thread that delivered this event.
                _pairingBeginTcs?.TrySetResult(true);
                LogWithTag(nameof(HandleProtocolEvent), "CMD_SMP_PAIRING_BEGIN received");
            }

            // Every event, including the pairing-begin one, is forwarded; events are dropped while
            // no session exists.
            _pairingManager?.HandleProtocolEvent(opcode, dataLength, cmd, data);
        }

        /// <summary>
        /// Stop scan
        /// </summary>
        internal bool StopScan()
        {
            // A synchronous Wait blocks the calling thread while an async start holds the gate.
            _gate.Wait();
            try
            {
                // Returns false without changing state when no scan was started or it was already
                // stopped.
                if (!_isScanning)
                {
                    Log("Scan is not running");
                    return false;
                }

                if (_pairingManager == null || _transmissionId == 0 || string.IsNullOrWhiteSpace(_deviceInstancePath))
                {
                    Log("No active scan to stop");
                    return false;
                }

                try
                {
                    StatusChanged?.Invoke("Stopping scan...");

                    ElApiErrorCode stopResult = ElApiErrorCode.Success;
                    _isScanning = false;

                    if (stopResult == ElApiErrorCode.Success)
                    {
                        Log("Scan stopped successfully");
                        // The device count comes from the manager's detected list at the moment of
                        // stopping.
                        var devices = _pairingManager.GetDetectedDevices();
                        StatusChanged?.Invoke($"Scan stopped - {devices.Count} device(s) found");
                        return true;
                    }
                    else
                    {
                        Log($"Failed to stop scan: error 0x{(int)stopResult:X8}");
                        ErrorOccurred?.Invoke($"Scan stop failed: 0x{(int)stopResult:X8}");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Log("Error stopping scan: " + ex.Message);
                    ErrorOccurred?.Invoke("Scan stop error: " + ex.Message);
                    _isScanning = false;
                    return false;
                }
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Stop pairing
        /// </summary>
        public async Task StopPairingAsync(NativeApiFunction.ProductCode productCode)
        {
            // Taking the gate makes a stop wait until any StartPairingAsync in progress has
            // finished.
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                StopPairingCore();

                await Task.CompletedTask;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Resets the whole session: flags cleared, manager cleaned up and dropped, path cleared.
        /// It does not take the gate itself, so callers must hold it.
        /// </summary>
        private void StopPairingCore()
        {
            // Stop scan if scan is running
            // Note: Scan may not be running if it was already stopped
            if (_isScanning && _pairingManager != null && _transmissionId != 0 && !string.IsNullOrWhiteSpace(_deviceInstancePath))
            {
                try
                {
                    Log("Stopping scan before pairing stop...", "StopPairingAsync");
                }
                catch (Exception ex)
                {
                    Log("Error stopping scan before pairing stop: " + ex.Message, "StopPairingAsync");
                }
            }

            // Flags are cleared before cleanup, so they end up false even if Cleanup throws.
            _isRunning = false;
            _isScanning = false;

            // Cleanup runs only for a fully set up session, and its exceptions are only logged, so
            // the reset below always happens.
            if (_pairingManager != null && _transmissionId != 0 && !string.IsNullOrWhiteSpace(_deviceInstancePath))
            {
                try
                {
                    _pairingManager.Cleanup();
                }
                catch (Exception ex)
                {
                    Log("Error cleaning up pairing manager: " + ex.Message, "StopPairingAsync");
                }
            }

            // Dropping the reference also drops the event handlers wired in SetupEventHandlers,
            // since they are attached only to this instance.
            _pairingManager = null;
            _deviceInstancePath = null;
            StatusChanged?.Invoke("Stopped");
            Log("Pairing stopped", "StopPairingAsync");
        }

        /// <summary>
        /// Pair with device using MAC address (Keyboard or Mouse)
        /// </summary>
        /// <param name="macAddressString">MAC address string (format: "XX:XX:XX:XX:XX:XX" or "XXXXXXXXXXXX")</param>
        /// <param name="productCode">Product code (not used, kept for API compatibility)</param>
        /// <param name="deviceType">Device type (Keyboard or Mouse)</param>
        /// <returns>True if pairing succeeded, false otherwise</returns>
        public async Task<bool> PairWithDeviceAsync(string macAddressString, NativeApiFunction.ProductCode productCode, PairingDeviceType deviceType)
        {
            // Requires a prior successful StartPairingAsync. The gate is not taken here, so a stop
            // can run during the awaits below.
            if (_pairingManager == null || _transmissionId == 0 || string.IsNullOrWhiteSpace(_deviceInstancePath))
            {
                Log("Pairing not initialized");
                return false;
            }

            // Store pairing manager reference to avoid repeated null checks
            BridgeEPairingState? pairingManager = _pairingManager;
            // The local copy keeps this attempt on the same manager even if a concurrent stop sets
            // the field to null during the awaits.
            if (pairingManager == null)
            {
                Log("Pairing manager reference lost");
                return false;
            }

            try
            {
                // Ensure scan is stopped before pairing (may already be stopped)
                Log($"Ensuring scan is stopped before {deviceType} pairing...");

                // Parse MAC address
                if (!MacAddressHelper.TryParse(macAddressString, out byte[]? macBytes, false))
                {
                    // Each failure path clears the flags but leaves the manager and path set, so
                    // StopPairingAsync is still needed to release the session.
                    Log($"Invalid MAC address format: {macAddressString}");
                    _isRunning = false;
                    LogAndTryStopScan("PairWithDeviceAsync");
                    return false;
                }

                Log($"Starting {deviceType} pairing with device: {macAddressString}");
                StatusChanged?.Invoke($"{deviceType} pairing in progress...");

                // Start pairing
                _pairingBeginTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                // The completion source is created before StartPairing, so a pairing-begin event
                // that arrives during that call is not lost.
                ElApiErrorCode pairResult = ToErrorCode(pairingManager.StartPairing(_deviceInstancePath, _transmissionId, macBytes, deviceType));
                if (pairResult != ElApiErrorCode.Success)
                {
                    Log($"Failed to start {deviceType} pairing: error 0x{(int)pairResult:X8}");
                    // Cleared so that later pairing-begin events complete nothing.
                    _pairingBeginTcs = null;
                    _isRunning = false;
                    LogAndTryStopScan("PairWithDeviceAsync");
                    return false;
                }

                // Waits up to GET_PINCODE_DELAY_MS (5000 ms), or returns at once if the event
                // already arrived. A timeout is only logged, so the input request below runs
                // either way.
                if (!await WaitForPairingBeginAsync(GET_PINCODE_DELAY_MS).ConfigureAwait(false))
                {
                    Log($"CMD_SMP_PAIRING_BEGIN was not received within {GET_PINCODE_DELAY_MS} ms. Continuing.");
                }

                // The wait is over, so later pairing-begin events are ignored.
                _pairingBeginTcs = null;

                // Request pairing input
                Log($"Requesting pairing input...");
                StatusChanged?.Invoke("Requesting pairing input...");

                // The input value comes back through the out parameter and must be non-zero to
                // continue.
                ElApiErrorCode getPinResult = ToErrorCode(pairingManager.GetPinCode(_deviceInstancePath, _transmissionId, 0x1, macBytes, out uint inputValue));
                if (getPinResult != ElApiErrorCode.Success)
                {
                    Log($"Failed to request pairing input: error 0x{(int)getPinResult:X8}");
                    _isRunning = false;
                    LogAndTryStopScan("PairWithDeviceAsync");
                    return false;
                }

                // A zero input value is treated as no input and ends the attempt.
                if (inputValue == 0)
                {
                    Log($"Pairing input not received");
                    StatusChanged?.Invoke("Pairing input not received");
                    _isRunning = false;
                    LogAndTryStopScan("PairWithDeviceAsync");
                    return false;
                }

                // Mark scan as stopped before input
                _isScanning = false;
                ElApiErrorCode stopScanResult = ElApiErrorCode.Success;
                Log(stopScanResult == ElApiErrorCode.Success ? "Scan stopped successfully" : $"Warning: StopScan returned error 0x{(int)stopScanResult:X8} (continuing anyway)");

                // Switch input mode
                Log($"Switching to Interrupt mode for {deviceType} input...");
                StatusChanged?.Invoke(deviceType == PairingDeviceType.Keyboard ? "Keyboard input mode..." : "Mouse input mode...");

                bool success;
                // Only Keyboard takes the digit path; any other device type goes through the mouse
                // keypress path.
                if (deviceType == PairingDeviceType.Keyboard)
                {
                    success = await HandleKeyboardInputAsync(pairingManager);
                }
                else // Mouse
                {
                    success = await HandleMouseInputAsync(pairingManager);
                }

                // The scanning flag was already cleared above, so only the running flag is reset;
                // the status is left at the timeout text set by the input handler.
                if (!success)
                {
                    _isRunning = false;
                    return false;
                }

                // Display confirmation prompt before confirmation wait
                string confirmationMessage = deviceType == PairingDeviceType.Keyboard
                    ? "Waiting for Enter key..."
                    : "Waiting for confirmation... (Press Button1 + Button2)";
                StatusChanged?.Invoke(confirmationMessage);

                // Wait for confirmation (Enter for keyboard, Buttons for mouse)
                if (!await pairingManager.WaitForKeypressCompletionAsync(30))
                {
                    // Both device types use the same completion wait, and only the status text
                    // differs.
                    Log("Confirmation timeout");
                    StatusChanged?.Invoke(deviceType == PairingDeviceType.Keyboard ? "Enter timeout" : "Confirmation timeout");
                    _isRunning = false;
                    return false;
                }

                // Wait for pairing result
                Log($"Waiting for {deviceType} pairing result...");
                StatusChanged?.Invoke("Waiting for result...");

                // This call is synchronous and blocks the current thread; its result becomes the
                // method's return value.
                bool success2 = pairingManager.WaitForPairingResult(10);

                if (success2)
                {
                    Log($"*** {deviceType.ToString().ToUpper()} PAIRING SUCCESS ***");
                    StatusChanged?.Invoke($"{deviceType} pairing successful");
                    // The security wait is only waited on, and its result does not change the
                    // returned success.
                    pairingManager.WaitForSecurityDone(5);
                }
                else
                {
                    Log($"*** {deviceType.ToString().ToUpper()} PAIRING FAILED ***");
                    StatusChanged?.Invoke($"{deviceType} pairing failed");
                }

                // Runs for both success and failure, so the scanning flag always ends up false.
                LogAndTryStopScan("PairWithDeviceAsync");

                // Cleanup
                _pairingBeginTcs = null;
                // The manager and path are kept, so another PairWithDeviceAsync can run without a
                // new start.
                _isRunning = false;
                StatusChanged?.Invoke("Ready");
                return success2;
            }
            catch (Exception ex)
            {
                // Any exception from parsing, the manager or input handling ends here, so callers
                // get false and not an exception.
                Log($"Error during {deviceType} pairing: {ex.Message}");
                StatusChanged?.Invoke("Error: " + ex.Message);
                _isRunning = false;
                _isScanning = false;

                // Cleanup
                _pairingBeginTcs = null;
                LogAndTryStopScan("PairWithDeviceAsync");

                // Half-second pause before the final Ready status in the error path.
                await Task.Delay(500);
                StatusChanged?.Invoke("Ready");
                return false;
            }
        }

        /// <summary>
        /// Handle keyboard input for pairing (6 digits)
        /// </summary>
        /// <param name="pairingManager">Pairing manager instance</param>
        /// <returns>True if successful, false otherwise</returns>
        private async Task<bool> HandleKeyboardInputAsync(BridgeEPairingState pairingManager)
        {
            // Digits are requested by index 0 to 5, each with the same limit of 30, and the first
            // failure ends input.
            StatusChanged?.Invoke("Waiting for keyboard input (6 digits)...");

            // Wait for 6 keyboard digits
            for (int i = 0; i < 6; i++)
            {
                StatusChanged?.Invoke($"Waiting for keyboard digit {i + 1}/6...");

                if (!await pairingManager.WaitForKeyboardDigitAsync(i, 30))
                {
                    Log($"Digit {i + 1} input failed");
                    StatusChanged?.Invoke("Keyboard input timeout/error");
                    return false;
                }

                // After the 0-based digit i, the status announces the next one, for example after
                // i = 2 it shows "4/6". After i = 5 it asks for Enter, which
                // WaitForKeypressCompletionAsync then waits for.
                if (i < 5)
                {
                    StatusChanged?.Invoke($"Waiting for keyboard digit {i + 2}/6...");
                }
                else
                {
                    StatusChanged?.Invoke("Press Enter to confirm");
                }
            }

            return true;
        }

        /// <summary>
        /// Handle mouse input for pairing (12 keypresses)
        /// </summary>
        /// <param name="pairingManager">Pairing manager instance</param>
        /// <returns>True if successful, false otherwise</returns>
        private async Task<bool> HandleMouseInputAsync(BridgeEPairingState pairingManager)
        {
            StatusChanged?.Invoke("Waiting for keypress input (12 bits)...");

            // Wait for 12 keypresses
            int pressCount = 0;
            // i counts down from 11 to 0 only for the display, where 12 - i gives 1/12 through
            // 12/12. pressCount counts up from 0 to 11 and is the index passed to the manager.
            for (int i = 11; i >= 0; i--)
            {
                StatusChanged?.Invoke($"Keypress: {12 - i}/12");
                if (!await pairingManager.WaitForKeypressAsync(pressCount, 30))
                {
                    Log($"TIMEOUT or ERROR");
                    StatusChanged?.Invoke("Keypress timeout");
                    return false;
                }
                // Incremented only after a press succeeds, so indices stay contiguous.
                pressCount++;
            }

            return true;
        }

        /// <summary>
        /// Unpair device by MAC address
        /// </summary>
        /// <param name="macAddressString">MAC address string (format: "XX:XX:XX:XX:XX:XX" or "XXXXXXXXXXXX")</param>
        /// <param name="productCode">Product code (not used, kept for API compatibility)</param>
        /// <returns>True if unpair succeeded, false otherwise</returns>
        public Task<bool> UnpairDeviceAsync(string macAddressString, NativeApiFunction.ProductCode productCode)
        {
            // Runs synchronously and wraps the result in a completed Task. Like pairing, it needs
            // a started session only for the path it reuses.
            if (_pairingManager == null || _transmissionId == 0 || string.IsNullOrWhiteSpace(_deviceInstancePath))
            {
                Log("Pairing manager is not initialized");
                return Task.FromResult(false);
            }

            // The ! below only silences the nullable warning; UnpairDevice rejects a null array or
            // one that is not 6 bytes anyway.
            if (!MacAddressHelper.TryParse(macAddressString, out byte[]? macBytes, false))
            {
                Log($"Invalid MAC address format: {macAddressString}");
                return Task.FromResult(false);
            }

            try
            {
                StatusChanged?.Invoke("Unpairing device...");

                // Unpair using macBytes (address_type = 0)
                ElApiErrorCode unpairResult = ToErrorCode(UnpairDevice(_deviceInstancePath, macBytes!));

                // UnpairDevice returns a bool, so a failure always logs InvalidStatus.
                if (unpairResult != ElApiErrorCode.Success)
                {
                    Log($"Unpair command failed: error 0x{(int)unpairResult:X8}");
                    StatusChanged?.Invoke("Unpair failed");
                    return Task.FromResult(false);
                }

                StatusChanged?.Invoke("Unpaired");
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                Log($"Error during unpair: {ex.Message}");
                StatusChanged?.Invoke("Unpair error");
                return Task.FromResult(false);
            }
        }

        #endregion

        #region Unpair

        /// <summary>
        /// Unpair device
        /// </summary>
        /// <param name="deviceInstancePath">Device instance path</param>
        /// <param name="macAddress">Device MAC address (6 bytes)</param>
        /// <param name="addrType">Address type</param>
        /// <returns>True if unpair succeeded, false otherwise</returns>
        public bool UnpairDevice(string deviceInstancePath, byte[] macAddress, byte addrType = 0)
        {
            // Anything but exactly six bytes is refused before any call to the receiver.
            if (macAddress == null || macAddress.Length != 6)
            {
                Log("Invalid MAC address");
                return false;
            }

            string macStr = MacAddressHelper.FormatColonSeparated(macAddress, true);
            // Falls back to display text when formatting yields an empty string, so the log line
            // is never blank.
            string macDisplay = string.IsNullOrEmpty(macStr) ? "Invalid MAC" : macStr;
            Log($"Unpairing device: {macDisplay}");

            // Prepare device_addr: [0] = address type, [1-6] = MAC address
            byte[] deviceAddr = new byte[7];
            // Layout is 7 bytes with the type first, for example addrType 0 and MAC m0..m5 give
            // [0, m0, m1, m2, m3, m4, m5].
            deviceAddr[0] = addrType;              // Address type
            Array.Copy(macAddress, 0, deviceAddr, 1, 6);  // MAC address

            // Execute unpair using DongleUnpair
            if (!_apiBase.DongleUnpair(deviceInstancePath, _transmissionId, deviceAddr))
            {
                // A false result from DongleUnpair is logged and passed straight back; no retry is
                // made.
                Log("Failed to unpair");
                return false;
            }

            Log("Device unpaired successfully");
            return true;
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Subscribes lambdas to the current manager. They are never unsubscribed; StopPairingCore
        /// drops the manager instead, and does nothing when none exists.
        /// </summary>
        private void SetupEventHandlers()
        {
            if (_pairingManager == null)
                return;

            // Manager log lines are re-tagged with this method's name and go through LogMessage.
            _pairingManager.LogMessage += (message) => LogWithTag(nameof(SetupEventHandlers), message);

            _pairingManager.DevicesDetected += (detectedDevices) =>
            {
                // Subscribers get the list before the per-device MAC lines are logged.
                DevicesDetected?.Invoke(detectedDevices);
                LogWithTag(nameof(SetupEventHandlers), $"Detected {detectedDevices.Count} device(s)");
                foreach (var device in detectedDevices)
                {
                    LogWithTag(nameof(SetupEventHandlers), $"  - {MacAddressHelper.FormatMacAddress(device.MacAddress, true, ":")}");
                }
            };

            // Pairing updates are forwarded unchanged, with the same type and payload.
            _pairingManager.PairingUpdate += (type, data) => PairingUpdate?.Invoke(type, data);

            _pairingManager.DeviceConnected += (macAddr, connHandle) =>
            {
                // BitConverter gives dash-separated hex in array order, for example 0A-1B-…, and
                // the replace turns that into 0A:1B:….
                string macStr = BitConverter.ToString(macAddr).Replace("-", ":");
                LogWithTag(nameof(SetupEventHandlers), $"Device connected: {macStr}");
            };

            _pairingManager.DeviceDisconnected += (macAddr, connHandle) =>
            {
                string macStr = BitConverter.ToString(macAddr).Replace("-", ":");
                LogWithTag(nameof(SetupEventHandlers), $"Device disconnected: {macStr}");
            };
        }

        public void Dispose()
        {
            // Canceling makes a pending WaitForPairingBeginAsync return false, because a canceled
            // task is not IsCompletedSuccessfully. The manager is cleaned up and dropped here.
            _pairingBeginTcs?.TrySetCanceled();
            _pairingBeginTcs = null;
            try
            {
                _pairingManager?.Cleanup();
            }
            catch (Exception ex)
            {
                Log("Error cleaning up pairing manager: " + ex.Message);
            }
            _pairingManager = null;
            _gate?.Dispose();
        }

        private async Task<bool> WaitForPairingBeginAsync(int timeoutMs)
        {
            // The field is read once, so a concurrent reset to null cannot change which task is
            // awaited.
            TaskCompletionSource<bool>? tcs = _pairingBeginTcs;
            if (tcs == null)
            {
                // Without a source there is nothing to wait for, and the caller treats false as a
                // timeout.
                return false;
            }

            // Races the event against a timer. The timer task is not canceled and simply expires
            // on its own.
            var completed = await Task.WhenAny(
                tcs.Task,
                Task.Delay(timeoutMs)
            ).ConfigureAwait(false);

            // True only when the event won the race and set true. A timeout or a cancellation from
            // Dispose gives false.
            return completed == tcs.Task && tcs.Task.IsCompletedSuccessfully && tcs.Task.Result;
        }

        private void LogAndTryStopScan(string tag)
        {
            try
            {
                // Cleared before the guard, so even the skipped path leaves the scanning flag off.
                _isScanning = false;
                if (_pairingManager == null || _transmissionId == 0 || string.IsNullOrWhiteSpace(_deviceInstancePath))
                {
                    LogWithTag(tag, "StopScan skipped (not initialized)");
                    return;
                }

                // Best-effort: never fail the pairing flow because of scan stop.
                ElApiErrorCode stopScanResult = ElApiErrorCode.Success;
                LogWithTag(tag, stopScanResult == ElApiErrorCode.Success ? "Scan stopped successfully" : $"Warning: StopScan returned error 0x{(int)stopScanResult:X8} (continuing anyway)");
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed, so this helper never changes the outcome of a pairing
                // attempt.
                LogWithTag(tag, $"StopScan failed (ignored): {ex.Message}");
            }
        }

        #endregion
    }
}
