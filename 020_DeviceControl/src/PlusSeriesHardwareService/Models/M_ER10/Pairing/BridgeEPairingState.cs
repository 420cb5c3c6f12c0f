/*
 * Drives a BLE dongle through scanning and pairing, and turns its raw reports into state and
 * events. The host feeds each report into HandleProtocolEvent. Under one lock, that method updates
 * a shared PairingState, raises PairingUpdate, DeviceConnected or DeviceDisconnected, and wakes
 * waiters through Monitor.PulseAll and a one-slot semaphore. Callers run StartScan, then StopScan
 * or GetDetectedDevices to read the device list built from advertisement reports, then
 * StartPairing, then GetPinCode to fetch and publish the PIN, then the Wait methods to follow key
 * entry and the final SMP result. StartPairing resets every flag, counter and the scan list, so
 * waits and PIN data only reflect the session it starts.
 */
using Sytemex.ErrorCollector;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace PlusSeriesHardwareService.Models.M_ER10.Pairing
{
    /// <summary>
    /// BridgeE Pairing State Machine
    /// Handles advertisement detection, connection, pairing, MAC address processing
    /// </summary>
    public class BridgeEPairingState
    {



        // Events
        public event Action<string> LogMessage;
        /// <summary>
        /// Raised with a snapshot list in two ways: on the thread pool after each advertisement
        /// report, and synchronously while the state lock is held when StopScan rebuilds the list.
        /// </summary>
        public event Action<List<DetectedDevice>> DevicesDetected;
        /// <summary>
        /// The payload depends on the event type: Completed carries a bool, KeypressProgress the
        /// int count, Timeout null, PinCodeReceived a PinCodeEventData, and KeyboardDigitProgress a
        /// KeyboardDigitProgressData.
        /// </summary>
        public event Action<PairingEventType, object> PairingUpdate;
        // Events triggered by raw BLE events (Connected/Disconnected) - exposed for consumers to react without polling
        public event Action<byte[], byte> DeviceConnected; // raw MAC (6 bytes), AddrType
        public event Action<byte[], byte> DeviceDisconnected; // raw MAC (6 bytes), Reason
        /// <summary>
        /// Event fired for any data received from the BridgeE dongle
        /// </summary>
        public event Action<byte[]> DataReceived;

        /// <summary>
        /// Log with automatic calling method name
        /// </summary>
        private void Log(string message, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            // CallerMemberName fills the tag, so Log("x") called inside StartScan produces
            // "[StartScan] x".
            LogWithTag(memberName, message);
        }

        /// <summary>
        /// Log message with tag format [TagName] message
        /// </summary>
        private void LogWithTag(string tag, string message)
        {
            var formattedMessage = $"[{tag}] {message}";
            // Handlers run synchronously on the caller's thread, often while _stateLock is held,
            // so a handler that blocks on another thread needing that lock would stall report
            // processing.
            LogMessage?.Invoke(formattedMessage);
        }

        // State
        private readonly PairingState _state = new PairingState();
        /// <summary>
        /// Guards every read and write of _state, and doubles as the monitor that
        /// WaitForPairingResult and WaitForSecurityDone wait on and HandleProtocolEvent pulses.
        /// </summary>
        private readonly object _stateLock = new object();

        // Keypress semaphore
        private readonly SemaphoreSlim _keypressSemaphore = new SemaphoreSlim(0, 1);

        // PIN code completion notification
        private TaskCompletionSource<ushort> _pinCodeTcs;
        private TaskCompletionSource<int> _pinCode6DigitTcs;

        // Constants
        private const int KEYPRESS_TIMEOUT_SEC = 30;
        /// <summary>
        /// These are the keypress counts a mouse or keyboard entry needs; HandleProtocolEvent uses
        /// them only to decide whether a keypress timeout report still raises a Timeout event.
        /// </summary>
        private const int KEYPRESS_COUNT_MOUSE = 12;
        private const int KEYPRESS_COUNT_KEYBOARD = 6;
        private const int BLE_ADV_PACKET_LEN = 37; // 6 (MAC) + 31 (AD Type)
        /// <summary>
        /// Also used as the length of the MAC copy and as the offset where AD structures start in
        /// each advertisement packet.
        /// </summary>
        private const int minimumAdvertisementPacketLength = 6; // Minimum length: 6-byte MAC address

        // Callback memory management
        private IntPtr _callbackParamPtr = IntPtr.Zero;
        private readonly IBridgeEApiBase _apiBase;

        /// <summary>
        /// Keeps the dongle API that carries out the scan, pair and PIN requests issued below.
        /// </summary>
        public BridgeEPairingState(IErrorLogger logger, IBridgeEApiBase service)
        {
            _apiBase = service;
        }

        /// <summary>
        /// Event callback handler - called when event result is received
        /// </summary>
        public void HandleProtocolEvent(byte opcode, byte dataLength, byte cmd, byte[] data)
        {
            // Null or empty reports are dropped before any event fires, so DataReceived never sees
            // an empty array.
            if (data == null || data.Length == 0)
            {
                return;
            }

            // Notify data received event
            DataReceived?.Invoke(data);

            // Everything after DataReceived runs under _stateLock, so the state changes, handlers
            // and PulseAll for one report finish before another report or a waiter can touch the
            // state.
            lock (_stateLock)
            {
                switch (cmd)
                {
                    case (byte)BleToHostReportKind.AdvertiseReport:
                        HandleAdvertiseReport(data);
                        break;

                    case (byte)BleToHostReportKind.BLEConnected:
                        // No state changes here; DeviceConnected is raised later, from the
                        // security-done report.
                        Log("Received connect event, waiting for security process to complete...");
                        break;

                    case (byte)BleToHostReportKind.BLEDisconnected:
                        HandleDisconnectEvent(data);
                        break;

                    case (byte)BleToHostReportKind.SMPPairingBegin:
                        Log("SMP: Pairing process started");
                        break;

                    case (byte)BleToHostReportKind.SMPPairingSuccess:
                        Log("SMP: Pairing SUCCESS");
                        _state.PairingSuccess = true;
                        PairingUpdate?.Invoke(PairingEventType.Completed, true);
                        // Wakes WaitForPairingResult, which blocks in Monitor.Wait until
                        // PairingSuccess or PairingFail is set.
                        Monitor.PulseAll(_stateLock);
                        break;

                    case (byte)BleToHostReportKind.SMPPairingFail:
                        Log("SMP: Pairing FAILED");
                        _state.PairingFail = true;
                        PairingUpdate?.Invoke(PairingEventType.Completed, false);
                        Monitor.PulseAll(_stateLock);
                        break;

                    case (byte)BleToHostReportKind.SMPSecurityRequestProcessDone:
                        Log("SMP: Security process DONE");
                        _state.SecurityDone = true;
                        Monitor.PulseAll(_stateLock);
                        // The security-done payload is read with the connect layout (AddrType,
                        // BdAddr, Result), which is why DeviceConnected is raised from here and
                        // not from BLEConnected.
                        HandleConnectEvent(data);
                        break;

                    case (byte)BleToHostReportKind.SMPKeypressInputStarted:
                        Log("SMP: Keypress input started");
                        break;

                    case (byte)BleToHostReportKind.SMPKeypressEntered:
                        // The counter starts at 0 after StartPairing's Reset; the Wait methods
                        // compare it against the index of the press they wait for.
                        _state.KeypressCount++;
                        Log($"SMP: Keypress entered [{_state.KeypressCount}] (Thread: {Thread.CurrentThread.ManagedThreadId})");
                        Log($"     PairingUpdate subscribers: {PairingUpdate?.GetInvocationList().Length ?? 0}");
                        PairingUpdate?.Invoke(PairingEventType.KeypressProgress, _state.KeypressCount);
                        Log($"     PairingUpdate invoked, now signaling semaphore");
                        // Signal both monitor and semaphore
                        Monitor.PulseAll(_stateLock);
                        // The semaphore's maximum is 1, and a Release past it throws
                        // SemaphoreFullException. A burst of presses therefore leaves one signal,
                        // but waiters re-read KeypressCount under the lock and still see every
                        // press.
                        if (_keypressSemaphore.CurrentCount == 0)
                        {
                            _keypressSemaphore.Release();
                        }
                        Log($"     Semaphore signaled");
                        break;

                    case (byte)BleToHostReportKind.SMPKeypressCleared:
                        Log("SMP: Keypress CLEARED (incorrect input - pairing failed)");
                        _state.KeypressCompleted = true;
                        _state.PairingFail = true;  // Also set PairingFail to ensure WaitForPairingResult returns false
                        PairingUpdate?.Invoke(PairingEventType.Completed, false);  // Send failed completion event
                        Monitor.PulseAll(_stateLock);
                        // WaitForKeypressCompletionAsync waits on the semaphore, so it is signaled too.
                        if (_keypressSemaphore.CurrentCount == 0)
                        {
                            _keypressSemaphore.Release();
                        }
                        break;

                    case (byte)BleToHostReportKind.SMPKeypressCompleted:
                        Log("SMP: Keypress COMPLETED (correct input)");
                        _state.KeypressCompleted = true;
                        // Completed comes with the SMP success or failure report that follows.
                        Monitor.PulseAll(_stateLock);
                        if (_keypressSemaphore.CurrentCount == 0)
                        {
                            _keypressSemaphore.Release();
                        }
                        break;

                    case (byte)BleToHostReportKind.SMPKeypressTimeout:
                        Log("SMP: Keypress TIMEOUT");
                        _state.KeypressTimeout = true;
                        // Only send timeout event if not all keys have been pressed yet
                        int requiredKeypressCount = _state.DeviceType == PairingDeviceType.Keyboard
                            ? KEYPRESS_COUNT_KEYBOARD
                            : KEYPRESS_COUNT_MOUSE;
                        // For example, a keyboard that already sent 6 presses gets no Timeout
                        // event, while a mouse at 7 of 12 does; the timeout flag is set either
                        // way.
                        if (_state.KeypressCount < requiredKeypressCount)
                        {
                            PairingUpdate?.Invoke(PairingEventType.Timeout, null);
                        }
                        Monitor.PulseAll(_stateLock);
                        break;

                    default:
                        Log($"Unknown command: 0x{cmd:X2}");
                        break;
                }
            }
        }

        private void HandleAdvertiseReport(byte[] data)
        {
            // Reports shorter than the 6-byte MAC are logged and skipped, and add nothing to the
            // scan buffer.
            if (data.Length < minimumAdvertisementPacketLength)
            {
                Log($"Invalid advertise packet: too short ({data.Length} bytes)");
                return;
            }

            // Extract MAC address (first 6 bytes)
            var mac = new byte[6];
            Array.Copy(data, 0, mac, 0, minimumAdvertisementPacketLength);
            // The report carries the address least significant byte first, so it is reversed for
            // the usual display order.
            var macString = MacAddressHelper.FormatColonSeparated(mac, reverse: true);
            var macStrDisplay = string.IsNullOrEmpty(macString) ? "Invalid MAC" : macString;

            // Log raw data for debugging
            var rawHex = BitConverter.ToString(data).Replace("-", " ");
            // Each report is appended to the scan buffer that StopScan later re-splits, and is
            // also merged into the live device list right away.
            Log($"Advertise detected: MAC={macStrDisplay}, Raw[{data.Length}]: {rawHex}");

            // Store raw advertise data
            _state.AdvertiseRawData.AddRange(data);

            // Process current packet for device list update
            ProcessSingleDevice(data);
        }

        /// <summary>
        /// Called only for SMPSecurityRequestProcessDone reports; a payload under 8 bytes is logged
        /// and raises no event.
        /// </summary>
        private void HandleConnectEvent(byte[] data)
        {
            // Connect event data: AddrType(1) + BdAddr(6) + Result(1) = 8 bytes
            if (data.Length < 8)
            {
                Log("BLE: Device CONNECTED (invalid data length)");
                return;
            }

            byte addrType = data[0];
            byte[] bdAddr = new byte[6];
            Array.Copy(data, 1, bdAddr, 0, 6);
            // A Result of 0 is logged as success and anything else as failure; DeviceConnected
            // fires in both cases.
            byte result = data[7];

            // BdAddr is in little-endian, reverse for display
            var reversedMac = MacAddressHelper.FormatColonSeparated(bdAddr, reverse: true);
            var macStrDisplay = string.IsNullOrEmpty(reversedMac) ? "Invalid MAC" : reversedMac;

            Log($"BLE: Device CONNECTED\n     Addr Type={addrType}, MAC={macStrDisplay}, Result={result}{(result == 0 ? " (Success)" : " (Failed)")}");
            // Raise an event so services/consumers can handle connection triggers
            DeviceConnected?.Invoke(bdAddr, addrType);
        }

        /// <summary>
        /// Runs for every BLEDisconnected report and touches no pairing flag, so a disconnect does
        /// not wake any waiter.
        /// </summary>
        private void HandleDisconnectEvent(byte[] data)
        {
            // Disconnect event data: AddrType(1) + BdAddr(6) + Reason(1) = 8 bytes
            if (data.Length < 8)
            {
                Log("BLE: Device DISCONNECTED (invalid data length)");
                return;
            }

            byte addrType = data[0];
            byte[] bdAddr = new byte[6];
            Array.Copy(data, 1, bdAddr, 0, 6);
            // The reason byte is passed raw to DeviceDisconnected and is only translated to text
            // for the log.
            byte reason = data[7];

            // BdAddr is in little-endian, reverse for display
            var reversedMac = MacAddressHelper.FormatColonSeparated(bdAddr, reverse: true);
            var macStrDisplay = string.IsNullOrEmpty(reversedMac) ? "Invalid MAC" : reversedMac;

            Log($"BLE: Device DISCONNECTED\n     Addr Type={addrType}, MAC={macStrDisplay}, Reason=0x{reason:X2} ({GetDisconnectReasonString(reason)})");
            // Raise an event so services/consumers can handle disconnection and clean state
            DeviceDisconnected?.Invoke(bdAddr, reason);
        }

        private static string GetDisconnectReasonString(byte reason)
        {
            // Codes not listed fall through to "Unknown/Reserved"; the text is used only in the
            // disconnect log line.
            return reason switch
            {
                0x00 => "Success",
                0x05 => "Authentication Failure",
                0x06 => "PIN or Key Missing",
                0x08 => "Connection Timeout",
                0x13 => "Remote User Terminated Connection",
                0x14 => "Remote Device Terminated (Low Resources)",
                0x15 => "Remote Device Terminated (Power Off)",
                0x16 => "Connection Terminated By Local Host",
                0x1F => "Unspecified Error",
                0x2F => "Insufficient Security",
                0x3D => "Connection Terminated (MIC Failure)",
                0x3E => "Connection Failed to be Established",
                _ => "Unknown/Reserved"
            };
        }

        /// <summary>
        /// Start scanning for BridgeE devices
        /// </summary>
        public bool StartScan(string deviceInstancePath, uint transmissionId)
        {
            Log("Starting BridgeE device scan...");

            // Clears the buffer and list before asking the dongle, so results reflect this scan
            // only; they stay cleared even when the start request fails.
            lock (_stateLock)
            {
                _state.AdvertiseRawData.Clear();
                _state.UniqueDevices.Clear();
            }

            if (!_apiBase.DongleStartScan(deviceInstancePath, transmissionId))
            {
                Log("Failed to start scan");
                return false;
            }

            Log("Scan started successfully");
            return true;
        }

        /// <summary>
        /// Stop scanning for BridgeE devices
        /// </summary>
        public bool StopScan(string deviceInstancePath, uint transmissionId)
        {
            Log("Stopping BridgeE device scan...");

            // The scan buffer is not cleared here, so calling StopScan again without StartScan
            // rebuilds the same list.
            if (!_apiBase.DongleStopScan(deviceInstancePath, transmissionId))
            {
                Log("Failed to stop scan");
                return false;
            }

            Log("Scan stopped successfully");
            // Rebuilds the device list from the whole scan buffer once scanning has stopped; a
            // failed stop returns before this and leaves the incrementally built list.
            ProcessAdvertiseData();

            return true;
        }

        /// <summary>
        /// Get detected devices list
        /// </summary>
        public List<DetectedDevice> GetDetectedDevices()
        {
            lock (_stateLock)
            {
                // Returns a new list, so callers can enumerate it while reports keep changing the
                // dictionary.
                return _state.UniqueDevices.Values.ToList();
            }
        }

        /// <summary>
        /// Start pairing with selected device
        /// </summary>
        public bool StartPairing(string deviceInstancePath, uint transmissionId, byte[] macAddress,
            PairingDeviceType deviceType = PairingDeviceType.Mouse)
        {
            // The MAC must be exactly 6 bytes, least significant first, as the reports deliver it;
            // null or any other length fails before any state is touched.
            if (macAddress == null || macAddress.Length != 6)
            {
                Log("Invalid MAC address");
                return false;
            }

            // Reset also empties the scan buffer and device list, so GetDetectedDevices returns
            // nothing until a new scan runs.
            lock (_stateLock)
            {
                // Reset state before starting new pairing to avoid reusing previous session
                _state.Reset();
                _state.SelectedMacAddress = macAddress;
                _state.DeviceType = deviceType;
            }

            Log($"Device type set to: {deviceType}");

            var macString = MacAddressHelper.FormatColonSeparated(macAddress, reverse: true);
            var macStrDisplay = string.IsNullOrEmpty(macString) ? "Invalid MAC" : macString;
            var hexString = BitConverter.ToString(macAddress).Replace("-", " ");
            Log($"Starting pairing process with device: {macStrDisplay}");
            Log($"  MAC (little-endian for API): {hexString}");

            // Returns true once the request is sent; the outcome arrives later as SMP reports,
            // read through WaitForPairingResult or PairingUpdate.
            if (!this._apiBase.DonglePair(deviceInstancePath, transmissionId, macAddress))
            {
                Log("Failed to start pairing");
                return false;
            }

            Log("Pairing request sent");
            return true;
        }
        /// <summary>
        /// Request PIN code (for legacy pairing)
        /// </summary>
        public bool GetPinCode(string deviceInstancePath, uint transmissionId, byte addrType, byte[] macAddress, out uint pincode)
        {
            // The DeviceType set by StartPairing picks the keyboard or mouse branch below; a MAC
            // of any length but 6 fails with pincode 0.
            if (macAddress.Length != 6)
            {
                Log("Invalid MAC address");
                pincode = 0;
                return false;
            }

            if (!_apiBase.DongleGetPinCode(deviceInstancePath, transmissionId, addrType, macAddress, out var pin))
            {
                Log("Failed to request pairing input");
                pincode = 0;
                return false;
            }

            // A zero PIN from the dongle is treated as no PIN, so 0 is never stored or published.
            if (pin == 0)
            {
                Log("Pairing input was not received.");
                pincode = 0;
                return false;
            }

            lock (_stateLock)
            {
                if (_state.DeviceType == PairingDeviceType.Keyboard)
                {
                    // Keyboard: 6-digit PIN (0-999999)
                    var pin6Digit = (int)(pin % 1000000);
                    // Only the last six decimal digits are kept: pin 1234567 becomes 234567, which
                    // is stored as the digits [2,3,4,5,6,7].
                    _state.PinCode6Digit = pin6Digit;

                    // Decompose into individual digits (big-endian: first digit = most significant)
                    int tempPin = pin6Digit;
                    for (int i = 5; i >= 0; i--)
                    {
                        // Fills from index 5 down, taking the lowest digit each time, so a short
                        // value is zero-padded on the left: 4321 yields [0,0,4,3,2,1].
                        _state.PinCodeDigits[i] = tempPin % 10;
                        tempPin /= 10;
                    }

                    // Send 6-digit PIN event for keyboard
                    var pinData6Digit = new PinCodeEventData 
                    { 
                        PinCode = 0,  // Not used for keyboard
                        PinCode6Digit = _state.PinCode6Digit,
                        AddressType = addrType, 
                        MacAddress = macAddress,
                        DeviceType = PairingDeviceType.Keyboard
                    };
                    // Handlers see the six-digit value, and PinCode stays 0 for keyboards.
                    PairingUpdate?.Invoke(PairingEventType.PinCodeReceived, pinData6Digit);

                    // Notify waiting tasks for 6-digit PIN
                    _pinCode6DigitTcs?.TrySetResult(_state.PinCode6Digit);
                }
                else
                {
                    // Mouse: 3-digit PIN (0-999)
                    _state.PinCode = (ushort)(pin & 0xFFF);  // PIN code is 12-bit

                    // Send 3-digit PIN event for mouse
                    var pinData = new PinCodeEventData 
                    { 
                        PinCode = _state.PinCode,
                        PinCode6Digit = 0,  // Not used for mouse
                        AddressType = addrType, 
                        MacAddress = macAddress,
                        DeviceType = PairingDeviceType.Mouse
                    };
                    // The event carries the masked PIN, so a raw 0x1234 is stored and published as
                    // 0x234.
                    PairingUpdate?.Invoke(PairingEventType.PinCodeReceived, pinData);

                    // Notify waiting tasks for 3-digit PIN
                    _pinCodeTcs?.TrySetResult(_state.PinCode);
                }
            }

            // The out value is the dongle's raw PIN, not the six-digit or masked form kept in the
            // state.
            pincode = pin;
            return true;
        }

        /// <summary>
        /// Get individual PIN digit (big-endian: first digit = most significant)
        /// </summary>
        /// <param name="digitIndex">0-based index (0 = first displayed digit)</param>
        /// <returns>Digit value 0-9, or -1 if index out of range</returns>
        public int GetPinDigitAt(int digitIndex)
        {
            lock (_stateLock)
            {
                // Digits stay 0 until GetPinCode has run for a keyboard, since Reset allocates a
                // fresh zeroed array.
                if (digitIndex < 0 || digitIndex >= _state.PinCodeDigits.Length)
                    return -1;
                return _state.PinCodeDigits[digitIndex];
            }
        }

        /// <summary>
        /// Wait for next key entry, ensuring keypress count >= digitIndex+1
        /// Timeout default is 30 seconds; returns false if exceeded
        /// </summary>
        /// <param name="digitIndex">0-based digit index</param>
        /// <param name="timeoutSeconds">Timeout in seconds (default 30)</param>
        /// <returns>True if key was entered; false if timeout</returns>
        public async Task<bool> WaitForKeyboardDigitAsync(int digitIndex, int timeoutSeconds = 30)
        {
            var timeout = TimeSpan.FromSeconds(timeoutSeconds);
            var startTime = DateTime.Now;
            while (true)
            {
                lock (_stateLock)
                {
                    // The press for this digit is checked before the failure flags, so a press that
                    // arrived together with a timeout or completion still counts. A press that came
                    // before this wait began counts too.
                    if (_state.KeypressCount > digitIndex)
                    {
                        // Build string of all entered digits up to digitIndex
                        string enteredDigits = "";
                        // The digit text comes from the expected PIN, not from keys the device
                        // reports: with digits 234567 and digitIndex 2, the result is "234" and
                        // NextDisplayDigit is 5.
                        for (int i = 0; i <= digitIndex; i++)
                        {
                            enteredDigits += _state.PinCodeDigits[i].ToString();
                        }
                        
                        // Next display digit (if not last digit)
                        int nextDisplayDigit = digitIndex < 5 ? _state.PinCodeDigits[digitIndex + 1] : -1;
                        
                        var progressData = new KeyboardDigitProgressData
                        {
                            CurrentDigit = digitIndex + 1,  // 1-based for UI display
                            TotalDigits = 6,
                            NextDisplayDigit = nextDisplayDigit,
                            EnteredDigits = enteredDigits
                        };
                        Log($"Keyboard digit {digitIndex + 1}/{6} confirmed.");
                        // Raised under the lock just before returning true, so each successful
                        // wait produces exactly one progress event.
                        PairingUpdate?.Invoke(PairingEventType.KeyboardDigitProgress, progressData);
                        return true;
                    }

                    // KeypressTimeout stays set until the next StartPairing, so every later
                    // keypress wait returns false at once.
                    if (_state.KeypressTimeout)
                        return false;

                    if (_state.KeypressCompleted)
                        return false;

                    if (_state.PairingFail)
                        return false;
                }

                // The remaining time is recomputed after each wake-up, so the total wait stays
                // within timeoutSeconds however many signals arrive.
                var remaining = timeout - (DateTime.Now - startTime);
                if (remaining <= TimeSpan.Zero)
                {
                    lock (_stateLock)
                    {
                        Log($"Keyboard digit {digitIndex + 1} timeout");
                        _state.KeypressTimeout = true;
                    }
                    return false;
                }

                try
                {
                    // A release means a press report came in; the loop goes back to re-check the
                    // count under the lock rather than trusting the signal.
                    if (!await _keypressSemaphore.WaitAsync(remaining))
                    {
                        lock (_stateLock)
                        {
                            Log($"Keyboard digit {digitIndex + 1} timeout (semaphore)");
                            _state.KeypressTimeout = true;
                        }
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // An exception from the wait ends it with false and does not set the timeout
                    // flag.
                    Log("Keyboard digit wait exception: " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Wait for keypress count to exceed previous value
        /// Timeout default is 30 seconds; returns false if exceeded
        /// </summary>
        /// <param name="previousCount">Previous keypress count</param>
        /// <param name="timeoutSeconds">Timeout in seconds (default 30)</param>
        /// <returns>True if keypress detected; false if timeout/failure</returns>
        public async Task<bool> WaitForKeypressAsync(int previousCount, int timeoutSeconds = 30)
        {
            var timeout = TimeSpan.FromSeconds(timeoutSeconds);
            var startTime = DateTime.Now;

            while (true)
            {
                lock (_stateLock)
                {
                    // The caller supplies the baseline, so presses that arrive between reading
                    // KeypressCount and calling here are still detected.
                    if (_state.KeypressCount > previousCount)
                        return true;

                    if (_state.KeypressTimeout)
                        return false;

                    // KeypressCompleted is set by both the correct and the cleared report, so a
                    // finished entry of either kind ends this wait with false.
                    if (_state.KeypressCompleted)
                        return false;
                }

                var remaining = timeout - (DateTime.Now - startTime);
                if (remaining <= TimeSpan.Zero)
                {
                    lock (_stateLock)
                    {
                        Log("Keypress timeout");
                        _state.KeypressTimeout = true;
                    }
                    return false;
                }

                try
                {
                    if (!await _keypressSemaphore.WaitAsync(remaining))
                    {
                        lock (_stateLock)
                        {
                            Log("Keypress timeout (semaphore)");
                            _state.KeypressTimeout = true;
                        }
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Log("Keypress wait exception: " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Wait for keypress to be completed (all 12 keys entered) - event-driven, no polling
        /// Timeout default is 30 seconds; returns false if exceeded
        /// </summary>
        /// <param name="timeoutSeconds">Timeout in seconds (default 30)</param>
        /// <returns>True if keypress completed; false if timeout</returns>
        public async Task<bool> WaitForKeypressCompletionAsync(int timeoutSeconds = 30)
        {
            var timeout = TimeSpan.FromSeconds(timeoutSeconds);
            var startTime = DateTime.Now;

            lock (_stateLock)
            {
                // The flag is cleared first, so only a completion report that arrives after this
                // call returns true.
                _state.KeypressCompleted = false;
            }

            while (true)
            {
                lock (_stateLock)
                {
                    if (_state.KeypressCompleted)
                        return true;

                    if (_state.KeypressTimeout)
                        return false;
                }

                var remaining = timeout - (DateTime.Now - startTime);
                if (remaining <= TimeSpan.Zero)
                {
                    lock (_stateLock)
                    {
                        Log("Keypress completion timeout");
                        _state.KeypressTimeout = true;
                    }
                    return false;
                }

                try
                {
                    // Waits on the same semaphore as the other keypress waits, so each wake-up
                    // comes from a press or completion report, and the flags are read again on the
                    // next pass.
                    if (!await _keypressSemaphore.WaitAsync(remaining))
                    {
                        lock (_stateLock)
                        {
                            Log("Keypress completion timeout (semaphore)");
                            _state.KeypressTimeout = true;
                        }
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Log("Keypress completion wait exception: " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Wait for pairing result - uses Monitor.Wait for event-driven notification (no polling)
        /// </summary>
        public bool WaitForPairingResult(int timeoutSeconds = 10)
        {
            var timeout = TimeSpan.FromSeconds(timeoutSeconds);
            var startTime = DateTime.Now;

            lock (_stateLock)
            {
                // Monitor.Wait releases the lock while blocked, letting HandleProtocolEvent set
                // the flags and pulse. The loop re-checks because any PulseAll, such as one for a
                // keypress, also wakes it.
                while (_state?.PairingSuccess != true && _state?.PairingFail != true)
                {
                    var remaining = timeout - (DateTime.Now - startTime);
                    if (remaining <= TimeSpan.Zero)
                    {
                        Log("Pairing result timeout");
                        return false;
                    }

                    // Blocks the calling thread; it must not be the thread that delivers protocol
                    // events, or no result could arrive before the timeout.
                    Monitor.Wait(_stateLock, remaining);
                }

                // A timeout changes no flag, so a later call with a fresh timeout still sees the
                // eventual result.
                return _state.PairingSuccess;
            }
        }

        /// <summary>
        /// Wait for security process to complete (pairing or bonding done)
        /// </summary>
        public bool WaitForSecurityDone(int timeoutSeconds = 5)
        {
            var timeout = TimeSpan.FromSeconds(timeoutSeconds);
            var startTime = DateTime.Now;

            lock (_stateLock)
            {
                // SecurityDone is set only by the security-done report and cleared only by Reset.
                while (!_state.SecurityDone)
                {
                    var remaining = timeout - (DateTime.Now - startTime);
                    if (remaining <= TimeSpan.Zero)
                    {
                        Log("Security process timeout (not critical)");
                        return false;
                    }

                    Monitor.Wait(_stateLock, remaining);
                }

                return true;
            }
        }

        /// <summary>
        /// Process a single device packet
        /// </summary>
        private void ProcessSingleDevice(byte[] packetData)
        {
            // Merges one report into the live list, keyed by the display MAC string, so repeated
            // reports from one device update its entry instead of adding a new one.
            if (packetData.Length < minimumAdvertisementPacketLength) return;

            var mac = new byte[6];
            Array.Copy(packetData, 0, mac, 0, minimumAdvertisementPacketLength);
            var macString = MacAddressHelper.FormatColonSeparated(mac, reverse: true);
            var macStrDisplay = string.IsNullOrEmpty(macString) ? "Invalid MAC" : macString;

            lock (_stateLock)
            {
                if (_state.UniqueDevices.ContainsKey(macStrDisplay))
                {
                    var existingDevice = _state.UniqueDevices[macStrDisplay];
                    existingDevice.RawData = packetData;
                    // Raw data and AD elements are replaced by the latest report, while the stored
                    // MAC and AddressType 0 stay as first set.
                    existingDevice.AdvertisementData = ParseAdvertisementData(packetData, minimumAdvertisementPacketLength);
                    _state.UniqueDevices[macStrDisplay] = existingDevice;

                    Log($"Device updated: {macStrDisplay} (Total: {_state.UniqueDevices.Count})");
                }
                else
                {
                    var newDevice = new DetectedDevice
                    {
                        MacAddress = mac,
                        AddressType = 0,
                        RawData = packetData,
                        AdvertisementData = ParseAdvertisementData(packetData, minimumAdvertisementPacketLength)
                    };

                    _state.UniqueDevices[macStrDisplay] = newDevice;
                    Log($"New device added: {macStrDisplay} (Total: {_state.UniqueDevices.Count})");
                }

                // The snapshot keeps handlers from seeing later changes. Because of Task.Run,
                // deliveries for quick successive reports may reach handlers out of order.
                var devicesCopy = new List<DetectedDevice>(_state.UniqueDevices.Values);

                // Call event outside lock to avoid deadlock
                Task.Run(() => DevicesDetected?.Invoke(devicesCopy));
            }
        }

        /// <summary>
        /// Process advertisement data (full re-process)
        /// </summary>
        private void ProcessAdvertiseData()
        {
            lock (_stateLock)
            {
                var newUniqueDevices = new Dictionary<string, DetectedDevice>();
                int offset = 0;
                // Copies the buffer so it can be sliced in fixed 37-byte steps.
                var rawDataArray = _state.AdvertiseRawData.ToArray();

                while (offset < rawDataArray.Length)
                {
                    // Trailing bytes short of a full packet are ignored: an 80-byte buffer gives
                    // two packets and drops the last 6 bytes.
                    if (offset + BLE_ADV_PACKET_LEN > rawDataArray.Length)
                        break;

                    var packetData = new byte[BLE_ADV_PACKET_LEN];
                    Array.Copy(rawDataArray, offset, packetData, 0, BLE_ADV_PACKET_LEN);

                    var mac = new byte[6];
                    Array.Copy(packetData, 0, mac, 0, minimumAdvertisementPacketLength);
                    var macString = MacAddressHelper.FormatColonSeparated(mac, reverse: true);
                    var macStrDisplay = string.IsNullOrEmpty(macString) ? "Invalid MAC" : macString;

                    var newDevice = new DetectedDevice
                    {
                        MacAddress = mac,
                        AddressType = 0,
                        RawData = packetData,
                        AdvertisementData = ParseAdvertisementData(packetData, minimumAdvertisementPacketLength)
                    };

                    // A later packet from the same MAC overwrites the earlier one, so each device
                    // keeps its last advertisement.
                    newUniqueDevices[macStrDisplay] = newDevice;
                    offset += BLE_ADV_PACKET_LEN;
                }

                // Replaces the live list, discarding the entries ProcessSingleDevice added, then
                // raises DevicesDetected synchronously while the lock is still held.
                _state.UniqueDevices = newUniqueDevices;
                Log($"Total packets: {rawDataArray.Length / BLE_ADV_PACKET_LEN}, Unique devices: {newUniqueDevices.Count}");

                DevicesDetected?.Invoke(newUniqueDevices.Values.ToList());
            }
        }

        /// <summary>
        /// Parse Advertisement Data packet to extract AD structures
        /// </summary>
        private List<AdvertisementElement> ParseAdvertisementData(byte[] packet, int startOffset)
        {
            var elements = new List<AdvertisementElement>();
            int offset = startOffset;

            while (offset < packet.Length)
            {
                if (offset >= packet.Length) break;

                // Each AD structure is a length byte covering type plus data: bytes 02 01 06 at
                // offset 6 give type 0x01 with data [06], and parsing moves on to offset 9.
                byte length = packet[offset];
                // A zero length, or a structure whose last byte would lie beyond the packet, stops
                // parsing and keeps the elements read so far.
                if (length == 0 || offset + length >= packet.Length) break;

                var adType = (BleAdType)packet[offset + 1];
                var data = new byte[length - 1];
                int dataLen = Math.Min(length - 1, packet.Length - offset - 2);
                if (dataLen > 0)
                {
                    Array.Copy(packet, offset + 2, data, 0, dataLen);
                }

                elements.Add(new AdvertisementElement
                {
                    Length = length,
                    AdType = adType,
                    Data = data
                });

                offset += length + 1;
            }

            return elements;
        }

        /// <summary>
        /// Clean up resources (should call at application exit or when BridgeEPairingState is disposed)
        /// </summary>
        public void Cleanup()
        {
            if (_callbackParamPtr != IntPtr.Zero)
            {
                try
                {
                    Marshal.FreeHGlobal(_callbackParamPtr);
                }
                catch (Exception ex)
                {
                    Log("Error freeing callback memory: " + ex.Message);
                }
                _callbackParamPtr = IntPtr.Zero;
            }
        }

        /// <summary>
        /// State of the current scan and pairing session
        /// </summary>
        private class PairingState
        {
            /// <summary>
            /// HandleAdvertiseReport fills this with each report's bytes back to back, and
            /// ProcessAdvertiseData re-splits it into 37-byte packets.
            /// </summary>
            public List<byte> AdvertiseRawData { get; set; } = new List<byte>();
            /// <summary>
            /// Keyed by the reversed, colon-separated MAC text, for example "66:55:44:33:22:11".
            /// </summary>
            public Dictionary<string, DetectedDevice> UniqueDevices { get; set; } = new Dictionary<string, DetectedDevice>();
            public byte[] SelectedMacAddress { get; set; } = Array.Empty<byte>();
            public byte SelectedAddrType { get; set; }
            public ushort PinCode { get; set; }
            public int PinCode6Digit { get; set; }
            /// <summary>
            /// Keyboard PIN digits, most significant first, filled by GetPinCode.
            /// </summary>
            public int[] PinCodeDigits { get; set; } = new int[6];
            public PairingDeviceType DeviceType { get; set; }
            /// <summary>
            /// Incremented once per keypress-entered report and never decremented, not even by a
            /// cleared report.
            /// </summary>
            public int KeypressCount { get; set; }
            public bool KeypressCompleted { get; set; }
            public bool KeypressTimeout { get; set; }
            public bool PairingSuccess { get; set; }
            public bool PairingFail { get; set; }
            public bool SecurityDone { get; set; }

            /// <summary>
            /// Called by StartPairing under the lock; it clears the scan results too, and allocates
            /// a new digit array instead of zeroing the old one.
            /// </summary>
            public void Reset()
            {
                AdvertiseRawData.Clear();
                UniqueDevices.Clear();
                SelectedMacAddress = Array.Empty<byte>();
                SelectedAddrType = 0;
                PinCode = 0;
                PinCode6Digit = 0;
                PinCodeDigits = new int[6];
                DeviceType = PairingDeviceType.Mouse;
                KeypressCount = 0;
                KeypressCompleted = false;
                KeypressTimeout = false;
                PairingSuccess = false;
                PairingFail = false;
                SecurityDone = false;
            }
        }
    }

}
