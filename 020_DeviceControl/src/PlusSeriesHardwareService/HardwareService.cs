/*
 * Opens links to input devices through a native API and keeps one PlusDeviceContext per open link,
 * keyed by transmission id. It also hands out cached per-device driver services. Initialize opens
 * a link through InitializeCore and records the context, TryGetPlusFunctionService builds or
 * reuses a driver object for that id and type, and Destroy drops the context and every cached
 * service before closing the link. GetDeviceInformation instead opens a short-lived link, runs a
 * fixed sequence of EAHP queries through an EahpApi and always closes the link at the end.
 * Firmware updates go to the HID or BLE updater created in the constructor, and every EahpApi
 * shares the injected ReaderWriterLockSlim.
 */
using PlusSeriesHardwareService.Eahp.v1;
using PlusSeriesHardwareService.Models.Generic;
using PlusSeriesHardwareService.Models.M_ER10;
using PlusSeriesHardwareService.Update;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using static PlusSeriesHardwareService.NativeApiFunction;

namespace PlusSeriesHardwareService;

/// <summary>
/// Unified implementation of I/F-2 interfaces for the universal hardware service.
/// Implements IUnknownPlusHardwareService, IHidPlusHardwareService, and IBlePlusHardwareService.
/// This is the single entry point for all device operations.
/// </summary>
public sealed class HardwareService : IUnknownPlusHardwareService, IHidPlusHardwareService, IBlePlusHardwareService, IHidFwUpdatable, IBleFwUpdatable
{
    /// <summary>
    /// Dictionary of per-device context, keyed by TransmissionId.
    /// This holds the IoLock and Eahpib connection for each connected device.
    /// </summary>
    private readonly Dictionary<uint, PlusDeviceContext> deviceContexts = new();
    /// <summary>
    /// Stays null until the HID Initialize sees the Bridge-E product code. While it is null,
    /// GetBridgeEDriverApi throws for every device.
    /// </summary>
    private Dictionary<ProductCode, Func<IBridgeEDriverApi>>? bridgeEApiFactories;

    /// <summary>
    /// Separate cache for PlusFunction services, keyed by (TransmissionId, ServiceType).
    /// This ensures each service type (e.g., IDriverApi, IBridgeEDriverApi) gets its own independent adapter instance,
    /// preventing race conditions when multiple services are retrieved from the same device context.
    /// </summary>
    private readonly ConcurrentDictionary<(uint TransmissionId, Type ServiceType), object> plusFunctionServices = new();

    /// <summary>
    /// Replaces the factory map for the whole service, not only for this device. Later lookups use
    /// it to check support and then build a driver around the context they are given.
    /// </summary>
    private void InitializeBridgeE(PlusDeviceContext context)
    {
        bridgeEApiFactories = CreateBridgeEApiFactories(context);
    }

    private Dictionary<ProductCode, Func<IBridgeEDriverApi>> CreateBridgeEApiFactories(PlusDeviceContext context)
    {
        // The map holds a single entry, keyed by product code value 1. Each call of its factory
        // builds a new adapter and a new BridgeEDriver around the captured context.
        var bridgeEApiFactories = new Dictionary<ProductCode, Func<IBridgeEDriverApi>>
        {
            [(ProductCode)1] = () =>
            {
                // A fresh adapter and driver are made per call; caching happens in
                // TryGetPlusFunctionService, not here.
                var bridgeEAdapter = new BridgeEBaseHardwareServiceAdapter(this);
                return new BridgeEDriver(log, bridgeEAdapter, context);
            },
        };
        return bridgeEApiFactories;
    }

    /// <summary>
    /// Gets the driver API for the specified device.
    /// Returns an IBridgeEDriverApi implementation for the device.
    /// </summary>
    /// <param name="context">The device context.</param>
    /// <returns>An IBridgeEDriverApi implementation for the device.</returns>
    private IBridgeEDriverApi GetBridgeEDriverApi(PlusDeviceContext context)
    {
        // The lookup uses the context's own ProductCode, so a device whose code is not a key in
        // the map fails with NotSupportedException even after the factories exist.
        if (this.bridgeEApiFactories is null || !this.bridgeEApiFactories.ContainsKey(context.ProductCode))
        {
            throw new NotSupportedException($"Unsupported ProductCode: 0x{context.ProductCode:X4}");
        }

        return CreateBridgeEApiFactories(context)[context.ProductCode]();
    }

    /// <summary>
    /// The same lock backs SelfIoLock, which every PlusDeviceContext receives, and is also passed
    /// directly to each EahpApi built for device information queries.
    /// </summary>
    private readonly ReaderWriterLockSlim lockSlim;
    /// <summary>
    /// Only the BLE Initialize reads and advances this value. As a byte it wraps from 255 back to 0
    /// after 256 successful BLE initializations.
    /// </summary>
    private byte nextSaveIndex; // 塗り替え保存領域を度に更新（0-255）
    private readonly Sytemex.ErrorCollector.IErrorLogger log;

    // BLE firmware updater instance
    private readonly BleUpdater bleUpdater;
    private readonly HidUpdater hidUpdater;

    /// <summary>
    /// Gets the IoLock instance for this service.
    /// All queries made through this service that go through the EAHP API
    /// will automatically acquire this lock.
    /// </summary>
    public IoLock SelfIoLock { get; }

    /// <summary>
    /// Gets the native API interface for P/Invoke operations.
    /// Used for the InitializeLink function which is Device-independent.
    /// </summary>
    private static INativeApi NativeFunctionApi => new NativeApiFunction.Delegate();

    #region Constructor

    /// <summary>
    /// Creates a new instance of HardwareService.
    /// </summary>
    /// <param name="lockSlim">The reader-writer lock for synchronizing access.</param>
    /// <param name="logger">The error logger for diagnostic output.</param>
    public HardwareService(ReaderWriterLockSlim lockSlim, Sytemex.ErrorCollector.IErrorLogger logger)
    {
        // The lock is stored as given and is not created or disposed here. The two updaters
        // receive only the logger.
        this.lockSlim = lockSlim;
        this.log = logger;
        SelfIoLock = new IoLock(lockSlim);
        hidUpdater = new HidUpdater(logger);
        bleUpdater = new BleUpdater(logger);
    }

    #endregion

    #region IHidPlusHardwareService Implementation

    /// <summary>
    /// Initializes a USB HID device connection.
    /// </summary>
    /// <param name="deviceInstancePath">The USB device instance path.</param>
    /// <param name="reportId">The report ID for communication.</param>
    /// <param name="productCode">The expected product code for validation.</param>
    /// <param name="bindInfo">The bind information returned on success.</param>
    /// <returns>True if initialization was successful; otherwise, false.</returns>
    public bool Initialize(string deviceInstancePath, byte reportId, ProductCode productCode, out ShortBindInformation bindInfo)
    {
        // A blank path is passed to the native call as a null pointer rather than as an empty
        // string. The unmanaged copy is freed in the finally block on every exit.
        IntPtr devicePtr = string.IsNullOrWhiteSpace(deviceInstancePath) ? IntPtr.Zero : Marshal.StringToHGlobalUni(deviceInstancePath);
        try
        {
            // The HID path uses the caller's report id as the save index and leaves nextSaveIndex
            // unchanged.
            var saveIndex = reportId;
            if (!InitializeCore(devicePtr, saveIndex, productCode, out bindInfo))
                return false;

            // If a context already exists for this transmission id, it is replaced without its
            // link being closed first.
            deviceContexts[bindInfo.transmissionId] = new PlusDeviceContext(this.SelfIoLock)
            {
                SaveIndex = saveIndex,
                ProductCode = productCode,
                HidDeviceInstancePath = deviceInstancePath,
                TransmissionType = bindInfo.transmissionType,
                TransmissionId = bindInfo.transmissionId
            };

            // Only this product code gets Bridge-E factories, and they are built around the
            // context just stored.
            if (productCode == ProductCode.Telink_M_ER_10)
                InitializeBridgeE(deviceContexts[bindInfo.transmissionId]);

            return true;
        }
        finally
        {
            if (devicePtr != IntPtr.Zero)
                Marshal.FreeHGlobal(devicePtr);
        }
    }

    #endregion

    #region IBlePlusHardwareService Implementation

    /// <summary>
    /// Initializes a BLE device connection.
    /// </summary>
    /// <param name="deviceInfo">The BLE device information.</param>
    /// <param name="productCode">The expected product code for validation.</param>
    /// <param name="bindInfo">The bind information returned on success.</param>
    /// <returns>True if initialization was successful; otherwise, false.</returns>
    public bool Initialize(WinBleEahpDeviceInfo deviceInfo, ProductCode productCode, out ShortBindInformation bindInfo)
    {
        // Unlike the HID overload, any exception here, including a marshalling error, is logged
        // and reported as false with a default bindInfo.
        try
        {
            // Allocate memory for the structure and marshal it to IntPtr
            IntPtr devicePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinBleEahpDeviceInfo>());
            try
            {
                // The struct is copied into unmanaged memory because InitializeCore takes a raw
                // pointer. fDeleteOld is false because the block is freshly allocated.
                Marshal.StructureToPtr(deviceInfo, devicePtr, false);

                // The save index is read before the call but advanced only after a successful
                // link, so a failed attempt reuses it. For example, with nextSaveIndex at 4, a
                // failure leaves it at 4, while a success stores 4 in the context and moves the
                // counter to 5.
                var saveIndex = nextSaveIndex;
                if (!InitializeCore(devicePtr, saveIndex, productCode, out bindInfo))
                    return false;

                nextSaveIndex++;

                // HidDeviceInstancePath keeps the empty default set by the PlusDeviceContext
                // constructor.
                deviceContexts[bindInfo.transmissionId] = new PlusDeviceContext(this.SelfIoLock)
                {
                    SaveIndex = saveIndex,
                    ProductCode = productCode,
                    BleAddress = deviceInfo.address,
                    TransmissionType = bindInfo.transmissionType,
                    TransmissionId = bindInfo.transmissionId
                };

                return true;
            }
            finally
            {
                // Always free the unmanaged memory
                Marshal.FreeHGlobal(devicePtr);
            }

        }
        catch (Exception ex)
        {
            log.LogError("InitializeBle failed: " + ex.Message);
            bindInfo = default;
            return false;
        }
    }

    #endregion

    #region Common Initialization

    /// <summary>
    /// Common initialization logic for both HID and BLE devices.
    /// </summary>
    /// <param name="devicePtr">Pointer to the device-specific structure.</param>
    /// <param name="saveIndex">Save area index (0-255).</param>
    /// <param name="productCode">The product code for validation.</param>
    /// <param name="bindInfo">The bind information.</param>
    /// <returns>True if successful; otherwise, false.</returns>
    private bool InitializeCore(
        IntPtr devicePtr,
        byte saveIndex,
        ProductCode productCode,
        out ShortBindInformation bindInfo)
    {
        // Any exception from the native call is logged and turned into false with a default
        // bindInfo. NativeFunctionApi builds a new native delegate on every access, so this call
        // and later DestroyLink calls go through separate wrapper objects.
        try
        {
            // Call InitializeLink via unmanaged wrapper (Device-independent)
            var result = NativeFunctionApi.InitializeLink(devicePtr, saveIndex, (ushort)productCode);
            var type = result.transmissionType;
            // Only Invalid and Unknown (no such device) count as failure. Every other transmission
            // type is accepted, logged and returned.
            switch (type)
            {
                case TransmissionType.Invalid:
                case TransmissionType.Unknown:
                    log.LogError($"Failed to initialize link: {result.transmissionType}");
                    bindInfo = default;
                    return false;
            }

            log.LogInformation($"Initialized: TransmissionId=0x{result.transmissionId:X8}, Type={result.transmissionType}, SaveIndex={saveIndex}");

            // Store the result and return true
            bindInfo = result;
            return true;
        }
        catch (Exception ex)
        {
            log.LogError("Initialize failed: " + ex.Message);
            bindInfo = default;
            return false;
        }
    }
    #endregion

    #region GetDeviceInformation

    /// <summary>
    /// Bridge-E devices skip InitializeCore and EahpApi. The method opens a link directly through
    /// the update delegate with product code 1, fills a SytemexDeviceInformation with one command,
    /// then opens a second link through the function delegate to read six more bytes.
    /// </summary>
    private bool GetBridgeEDeviceInformation(string deviceInstancePath, byte reportId, out SytemexPlusDeviceInformation result)
    {
        // Returns 0 for null, non-numeric or out-of-range text, such as "x" or "70000", so a bad
        // version part becomes 0 instead of throwing.
        ushort ToUShort(string? @if)
        {
            if (!ushort.TryParse(@if, out var @in))
                return 0;

            return @in;
        }

        result = default;
        // The same blank-path rule applies as in Initialize: a blank path becomes a null pointer.
        IntPtr devicePtr = string.IsNullOrWhiteSpace(deviceInstancePath) ? IntPtr.Zero : Marshal.StringToHGlobalUni(deviceInstancePath);
        try
        {
            INativeApi nativeApi = new NativeApiUpdate.Delegate();
            var bindInfo = nativeApi.InitializeLink(devicePtr, reportId, 1);
            // A non-positive transmission type or a zero id means no link was opened, so nothing
            // needs to be destroyed on this return.
            if ((int)bindInfo.transmissionType <= 0 || bindInfo.transmissionId == 0)
            {
                result = default;
                return false;
            }

            var sytemexDevInfo = new NativeApiUpdate.SytemexDeviceInformation
            {
                name = new byte[30]
            };

            // The buffer size equals the marshalled structure size, which is also the length
            // handed to the command.
            IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf<NativeApiUpdate.SytemexDeviceInformation>());
            try
            {
                Marshal.StructureToPtr(sytemexDevInfo, buffer, false);
                // Command 0x2000 fills the buffer in place, and any nonzero return is failure. The
                // finally block still frees the buffer and destroys the link.
                var cmdResult = nativeApi.OperateCmd(devicePtr, bindInfo.transmissionId, 0x2000, buffer, (uint)Marshal.SizeOf<NativeApiUpdate.SytemexDeviceInformation>());
                if (cmdResult != 0)
                {
                    result = default;
                    return false;
                }

                sytemexDevInfo = Marshal.PtrToStructure<NativeApiUpdate.SytemexDeviceInformation>(buffer);
                // The version is parsed from the returned name field as UTF-8 text after trailing
                // NULs are stripped. For example, "V1.2.3" gives 1.2.3 and "v2" gives 2.0.0, while
                // a blank name leaves firmware at its default.
                var name = System.Text.Encoding.UTF8.GetString(sytemexDevInfo.name ?? Array.Empty<byte>()).TrimEnd('\0');
                if (!string.IsNullOrWhiteSpace(name))
                {
                    name = name.Trim();
                    if (name.StartsWith('V') || name.StartsWith('v'))
                    {
                        name = name.Substring(1);
                    }

                    // Empty parts are dropped, so "1..3" yields the tokens 1 and 3 and becomes
                    // version 1.3.0.
                    var tokens = name.Split('.', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                    result.firmware = new SemanticVersion
                    {
                        major = tokens.Length > 0 ? ToUShort(tokens[0]) : (ushort)0,
                        minor = tokens.Length > 1 ? ToUShort(tokens[1]) : (ushort)0,
                        patch = tokens.Length > 2 ? ToUShort(tokens[2]) : (ushort)0
                    };
                }

                // Reading the six bytes is best effort. Any exception is only logged, and the
                // method still returns true with serialNumber left null.
                try
                {
                    INativeApi nativeApi2 = new NativeApiFunction.Delegate();
                    // This second link is opened while the first one is still open, and it is
                    // destroyed in its own finally block before the first.
                    var bindInfo2 = nativeApi2.InitializeLink(devicePtr, reportId, 1);
                    if ((int)bindInfo2.transmissionType > 0 && bindInfo2.transmissionId != 0)
                    {
                        try
                        {
                            var macBytes = new byte[6];
                            var macBuffer = Marshal.AllocHGlobal(macBytes.Length);
                            try
                            {
                                // A zeroed buffer is copied out before the command runs. It is
                                // read back into serialNumber only when the command returns 0.
                                Marshal.Copy(macBytes, 0, macBuffer, macBytes.Length);
                                var cmdResult2 = nativeApi2.OperateCmd(devicePtr, bindInfo2.transmissionId, 0x300C, macBuffer, (uint)macBytes.Length);
                                if (cmdResult2 == 0)
                                {
                                    Marshal.Copy(macBuffer, macBytes, 0, macBytes.Length);
                                    result.serialNumber = new byte[6];
                                    Array.Copy(macBytes, result.serialNumber, macBytes.Length);
                                }
                            }
                            finally
                            {
                                Marshal.FreeHGlobal(macBuffer);
                            }
                        }
                        finally
                        {
                            nativeApi2.DestroyLink(bindInfo2.transmissionId);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.LogWarning("Failed to get dongle mac address: " + ex.Message);
                }

                // Returns true once command 0x2000 has succeeded, whether or not a version or the
                // six bytes were obtained.
                return true;
            }
            finally
            {
                // The buffer is freed and the first link destroyed on every exit after the link
                // was opened, including the failure return above.
                Marshal.FreeHGlobal(buffer);
                nativeApi.DestroyLink(bindInfo.transmissionId);
            }
        }
        finally
        {
            if (devicePtr != IntPtr.Zero)
                Marshal.FreeHGlobal(devicePtr);
        }
    }

    /// <summary>
    /// Gets device information via USB HID connection.
    /// </summary>
    /// <param name="deviceInstancePath">The USB device instance path.</param>
    /// <param name="reportId">The report ID for communication.</param>
    /// <param name="productCode">The expected product code.</param>
    /// <param name="result">The retrieved device information.</param>
    /// <returns>True if successful; otherwise, false.</returns>
    public bool GetDeviceInformation(string deviceInstancePath, byte reportId, ProductCode productCode,
        out SytemexPlusDeviceInformation result)
    {
        // The Bridge-E product code takes its own path. All other products open a link via
        // InitializeCore and are queried through EahpApi.
        if (productCode == ProductCode.Telink_M_ER_10)
            return this.GetBridgeEDeviceInformation(deviceInstancePath, reportId, out result);

        IntPtr devicePtr = string.IsNullOrWhiteSpace(deviceInstancePath) ? IntPtr.Zero : Marshal.StringToHGlobalUni(deviceInstancePath);
        try
        {
            if (!InitializeCore(devicePtr, reportId, productCode, out var bindInfo))
            {
                result = default;
                return false;
            }

            // The path is read back from the unmanaged copy, so a blank input becomes an empty
            // string. HidOrHogp mode is chosen here, while the BLE overload uses the EahpApi
            // default.
            var eahpApi = new EahpApi(Marshal.PtrToStringUni(devicePtr) ?? string.Empty, bindInfo.transmissionId, this.lockSlim, this.log, EahpConnectionMode.HidOrHogp);
            using (eahpApi)
            {
                // GetDeviceInformationCore destroys the native link itself; the using block only
                // disposes the EahpApi.
                return this.GetDeviceInformationCore(devicePtr, bindInfo, eahpApi, out result);
            }
        }
        finally
        {
            if (devicePtr != IntPtr.Zero)
                Marshal.FreeHGlobal(devicePtr);
        }
    }

    /// <summary>
    /// Gets device information via BLE connection.
    /// </summary>
    /// <param name="deviceInfo">The BLE device information.</param>
    /// <param name="reportId">The report ID for communication.</param>
    /// <param name="productCode">The expected product code.</param>
    /// <param name="result">The retrieved device information.</param>
    /// <returns>True if successful; otherwise, false.</returns>
    public bool GetDeviceInformation(WinBleEahpDeviceInfo deviceInfo, byte reportId, ProductCode productCode,
        out SytemexPlusDeviceInformation result)
    {
        // Exceptions from marshalling or from building the EahpApi are logged and reported as
        // false.
        try
        {
            var devicePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinBleEahpDeviceInfo>());
            try
            {
                Marshal.StructureToPtr(deviceInfo, devicePtr, false);

                // The report id is passed as the save index, as in the HID overload, whereas the
                // BLE Initialize uses nextSaveIndex.
                if (!InitializeCore(devicePtr, reportId, productCode, out var bindInfo))
                {
                    result = default;
                    return false;
                }

                // The BLE address identifies the device to EahpApi.
                var eahpApi = new EahpApi(deviceInfo.address, bindInfo.transmissionId, this.lockSlim, this.log);
                using (eahpApi)
                {
                    return this.GetDeviceInformationCore(devicePtr, bindInfo, eahpApi, out result);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(devicePtr);
            }
        }
        catch (Exception ex)
        {
            this.log.LogError("GetDeviceInformation (BLE) failed: " + ex.Message);
            result = default;
            return false;
        }
    }

    /// <summary>
    /// Core logic for retrieving device information using the eahpib API bridge via P/Invoke.
    /// </summary>
    /// <param name="devicePtr">Pointer to the device instance path or BLE address.</param>
    /// <param name="bindInfo">The bind information from InitializeLink.</param>
    /// <param name="eahpApi">The EAHP API instance.</param>
    /// <param name="result">The retrieved device information.</param>
    /// <param name="targetPort">The physical connection port (0: Unspecified, 1: Bluetooth paired, 2: Wireless paired, 3: Wired connected). Default is 0.</param>
    /// <returns>True if successful; otherwise, false.</returns>
    private bool GetDeviceInformationCore(IntPtr devicePtr, ShortBindInformation bindInfo, EahpApi eahpApi, out SytemexPlusDeviceInformation result,
        byte targetPort = 0)
    {
        // result is set to default first so the out parameter is assigned even if a later step
        // throws. After the next assignment, any false return carries whatever fields were already
        // filled.
        result = default;
        try
        {
            // Initialize result structure
            result = new SytemexPlusDeviceInformation
            {
                name = new byte[30]
            };

            // Step 1: Set Session (using random number)
            uint sessionValue = (uint)Random.Shared.Next(1, int.MaxValue);
            // Random.Next(1, int.MaxValue) yields a value from 1 to int.MaxValue - 1, so the
            // session value is never 0.
            var setSessionResult = eahpApi.SetSession(sessionValue);
            if (setSessionResult.IsSuccess)
            {
                log.LogInformation($"Session set: 0x{sessionValue:X8}");
            }
            else
            {
                log.LogWarning("Failed to set session: " + setSessionResult.ErrorMessage);
                return false;
            }

            // Acquire session and verify it matches the value that was set
            (var spanResult, var sessionId) = eahpApi.AcquireSession();
            // The first four steps are mandatory. A failed session set, a session id that differs
            // from the value set, a failed command list or a failed identifier each end the call
            // with false.
            if (!(spanResult.IsSuccess && sessionId.HasValue && eahpApi.SessionId == sessionValue))
            {
                log.LogWarning("Session acquisition failed: " + spanResult.ErrorMessage);
                return false;
            }

            // Get available commands (CGETOPTIONCOMMANDLIST) - use GetAvailableCommands for consistency
            (var cmdResult, var availableCommands) = eahpApi.GetAvailableCommands(targetPort);
            if (cmdResult.IsSuccess && availableCommands != null)
            {
                // Store available commands in result
                result.availableCommands = availableCommands;

                // SetFilter receives the command list before any of the remaining queries are
                // issued on this EahpApi.
                eahpApi.SetFilter(availableCommands);

                log.LogInformation($"Available commands: {availableCommands.Length} commands");
                log.LogInformation($"  Commands: [{string.Join(", ", availableCommands.Select(c => $"0x{c:X4}"))}]");
            }
            else
            {
                log.LogWarning("Failed to get available commands: " + cmdResult.ErrorMessage);
                return false;
            }

            // Get device identifier (CSC_Get_Device_Identifier)
            (var idResult, var deviceId) = eahpApi.GetDeviceIdentifier();
            if (idResult.IsSuccess && deviceId.HasValue)
            {
                result.vendorId = deviceId.Value.VendorId;
                result.productId = deviceId.Value.ProductId;
                result.revision = deviceId.Value.Revision;
                result.firmware.major = deviceId.Value.FwVersionMajor;
                result.firmware.minor = deviceId.Value.FwVersionMinor;
                result.firmware.patch = deviceId.Value.FwVersionPatch;
                result.serialNumber = new byte[6];
                // Copies at most 6 bytes: a shorter MAC leaves the remaining bytes zero, and a
                // longer one is truncated.
                Array.Copy(deviceId.Value.MacAddress, result.serialNumber, Math.Min(6, deviceId.Value.MacAddress.Length));

                log.LogInformation($"Device: VID=0x{result.vendorId:X4}, PID=0x{result.productId:X4}, REV=0x{result.revision:X4}");
                log.LogInformation($"FW: {result.firmware.major}.{result.firmware.minor}.{result.firmware.patch}");
            }
            else
            {
                log.LogWarning("Failed to get device identifier: " + idResult.ErrorMessage);
                return false;
            }

            // Get power status (CSC_Get_Port_Power_Status)
            (var powerResult, var powerStatus) = eahpApi.GetPowerStatus(targetPort);
            // From power status onward every query is optional. A failure is only logged, and the
            // matching field keeps its default.
            if (powerResult.IsSuccess && powerStatus.HasValue)
            {
                // ConnectionState is unpacked by PowerStateHelper. For example, 0x0001 with
                // BatteryLevel 80 gives battery present, 80%, and every other field 0.
                result.powerState = PowerStateHelper.FromConnectionState(
                    powerStatus.Value.ConnectionState,
                    powerStatus.Value.BatteryLevel);

                log.LogInformation($"Power: Battery={result.powerState.batteryLevel}%, " +
                    $"Wired={result.powerState.wired}, " +
                    $"Wireless={result.powerState.wireless}, " +
                    $"ChargeState={result.powerState.batteryChargeState}, " +
                    $"ChargeLevel={result.powerState.batteryChargeLevel}");
            }
            else
            {
                log.LogWarning("Failed to get power status: " + powerResult.ErrorMessage);
            }

            // Get paired state list (CSC_Get_Paired_State_List)
            (var statesResult, var states) = eahpApi.GetPairedStateList(targetPort);
            // The maximum counts and bit masks for the wired, wireless and Bluetooth ports are
            // copied as they arrive.
            if (statesResult.IsSuccess && states.HasValue)
            {
                result.connection.WiredMax = states.Value.WiredMax;
                result.connection.WirelessMax = states.Value.WirelessMax;
                result.connection.BluetoothMax = states.Value.BluetoothMax;
                result.connection.WiredBitMask = states.Value.WiredBitMask;
                result.connection.WirelessBitMask = states.Value.WirelessBitMask;
                result.connection.BluetoothBitMask = states.Value.BluetoothBitMask;

                log.LogInformation($"Paired State: " +
                    $"WiredMax={states.Value.WiredMax}, WiredBitMask=0x{states.Value.WiredBitMask:X2}, " +
                    $"WirelessMax={states.Value.WirelessMax}, WirelessBitMask=0x{states.Value.WirelessBitMask:X2}, " +
                    $"BluetoothMax={states.Value.BluetoothMax}, BluetoothBitMask=0x{states.Value.BluetoothBitMask:X2}");
            }
            else
            {
                log.LogWarning("Failed to get paired state: " + statesResult.ErrorMessage);
            }

            // Get record target (CSC_Get_Record_Target)
            (var targetResult, var recordTarget) = eahpApi.GetRecordTarget(targetPort);
            if (targetResult.IsSuccess && recordTarget.HasValue)
            {
                result.connection.Size = recordTarget.Value.Size;
                result.connection.Index = recordTarget.Value.Index;
                // List is stored by reference and may be null. It is logged only when it is
                // non-empty.
                result.connection.List = recordTarget.Value.List;
                log.LogInformation($"Record Target: Size={recordTarget.Value.Size}, Index={recordTarget.Value.Index}");
                if (recordTarget.Value.List != null && recordTarget.Value.List.Length > 0)
                {
                    log.LogInformation($"  List: [{string.Join(", ", recordTarget.Value.List)}]");
                }
            }
            else
            {
                log.LogWarning("Failed to get record target: " + targetResult.ErrorMessage);
            }

            // Get device name (CSC_Get_Device_Name)
            (var nameResult, var deviceName) = eahpApi.GetDeviceName(targetPort);
            if (nameResult.IsSuccess && !string.IsNullOrEmpty(deviceName))
            {
                // UTF-16 uses 2 bytes per code unit, so the 30-byte field holds at most 15 code
                // units. A 20-character name keeps its first 15, and unused bytes stay zero.
                var nameBytes = System.Text.Encoding.Unicode.GetBytes(deviceName);
                int copyLen = Math.Min(nameBytes.Length, result.name.Length);
                Array.Copy(nameBytes, result.name, copyLen);
                log.LogInformation("Device Name: " + deviceName);
            }
            else
            {
                log.LogWarning("Failed to get device name: " + nameResult.ErrorMessage);
            }

            // Get physical input list (CSC_Get_Physical_Input_List)
            (var physicalInputResult, var physicalInputDefinitions) = eahpApi.GetPhysicalInputList(targetPort);
            // An empty input list is treated like a failure and leaves parsedInfo unset.
            if (physicalInputResult.IsSuccess && physicalInputDefinitions != null && physicalInputDefinitions.Count > 0)
            {
                result.parsedInfo = physicalInputDefinitions;
                log.LogInformation($"Physical Input: {physicalInputDefinitions.Count} inputs");
                foreach (var def in physicalInputDefinitions)
                {
                    log.LogInformation($"  [{def.Id}] {EahpDataParsers.GetCategoryName(def.Category)}/{EahpDataParsers.GetTypeName(def.Type)}/{EahpDataParsers.GetUsageName(def.Usage)}");
                }
            }
            else
            {
                log.LogWarning("Failed to get physical input: " + physicalInputResult.ErrorMessage);
            }

            // All operations completed/attempted successfully regardless of individual missing fields
            return true;
        }
        catch (Exception ex)
        {
            // Exceptions are logged and reported as false, and result keeps whatever had been
            // filled before the throw.
            this.log.LogError("GetDeviceInformationCore failed: " + ex.Message);
            return false;
        }
        finally
        {
            // The link is closed on every exit, including success, so these queries leave no open
            // link and create no PlusDeviceContext.
            NativeFunctionApi.DestroyLink(bindInfo.transmissionId);
        }
    }

    #endregion

    #region Destroy

    /// <summary>
    /// Destroys the device connection and releases resources.
    /// </summary>
    /// <param name="transmissionId">The transmission ID.</param>
    /// <returns>True if successful; otherwise, false.</returns>
    public bool Destroy(uint transmissionId)
    {
        // Remove device context from dictionary
        deviceContexts.Remove(transmissionId);

        // Remove cached PlusFunction services for this device
        foreach (var key in plusFunctionServices.Keys)
        {
            // ConcurrentDictionary.Keys returns a snapshot, so removing matching entries inside
            // the loop does not disturb the enumeration. Every service type cached for this id is
            // dropped.
            if (key.TransmissionId == transmissionId)
            {
                plusFunctionServices.TryRemove(key, out _);
            }
        }

        // The context and cached services are removed before the native close. This happens even
        // when DestroyLink then returns false or the id was never registered.
        return NativeFunctionApi.DestroyLink(transmissionId);
    }

    #endregion

    #region FW Updatable
    /// <summary>
    /// Updates firmware for a HID device asynchronously.
    /// </summary>
    /// <param name="parameters">Update parameters including transfer command and payload.</param>
    /// <param name="callback">Progress callback receiving 0-100.</param>
    /// <returns>True if update completed successfully, false otherwise.</returns>
    public async Task<bool> UpdateFw(HidUpdater.UpdateParameters parameters, Action<double> callback)
    {
        try
        {
            // Exceptions from the updater are logged and turned into false, so callers see a
            // failed update rather than a faulted task.
            return await this.hidUpdater.ExecuteUpdate(parameters, callback);
        }
        catch (Exception ex)
        {
            this.log.LogError("HID firmware update failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Updates firmware for a BLE device asynchronously.
    /// </summary>
    /// <param name="parameters">BLE update parameters including OTA service path and payload.</param>
    /// <param name="callback">Progress callback receiving 0-100.</param>
    /// <returns>True if update completed successfully, false otherwise.</returns>
    public async Task<bool> UpdateFw(BleUpdater.BleUpdateParameters parameters, Action<double> callback)
    {
        try
        {
            // This overload follows the same contract as the HID one: an exception becomes a
            // logged false result.
            return await this.bleUpdater.ExecuteUpdate(parameters, callback);
        }
        catch (Exception ex)
        {
            this.log.LogError("BLE firmware update failed: " + ex.Message);
            return false;
        }
    }
    #endregion

    #region IUnknownPlusHardwareService PlusFunction Support

    public bool TryGetPlusFunctionService<T>(uint transmissionId, out T service)
    {
        // With no context for the id, which is the case before a successful Initialize or after
        // Destroy, the method returns false with a default service.
        if (!this.deviceContexts.TryGetValue(transmissionId, out var context))
        {
            service = default!;
            return false;
        }

        // Use a cache key that combines transmissionId with the requested type
        // This ensures each service type (e.g., IDriverApi, IBridgeEDriverApi) gets its own independent adapter instance
        var cacheKey = (transmissionId, typeof(T));

        // Check if this is the IDriverApi service
        if (typeof(T) == typeof(IDriverApi))
        {
            // Under concurrent calls GetOrAdd may run this factory more than once, but only one
            // result is stored and returned. The adapter is chosen by TransmissionType: BleDevice
            // gets the BLE adapter, both Bridge-E types get the Bridge-E adapter, and every other
            // type gets the HID adapter.
            var createdService = plusFunctionServices.GetOrAdd(cacheKey, key =>
            {
                // Determine if this is a BLE or HID device based on TransmissionType (not ProductCode)
                // BLE devices use EAHP BLE profile, other HID devices use EAHP HID profile, Bridge-E devices have their own HID interface
                if (context.TransmissionType == TransmissionType.BleDevice)
                {
                    var bleAdapter = new DriverBleHardwareServiceAdapter(this);
                    // Pass context to the adapter so it can route device commands correctly
                    return new DriverApi(this.log, bleAdapter, context);
                }
                else if (context.TransmissionType == TransmissionType.BridgeEHidDevice || context.TransmissionType == TransmissionType.BridgeEBleDevice)
                {
                    var bridgeEAdapter = new BridgeEBaseHardwareServiceAdapter(this);
                    return new DriverApi(this.log, bridgeEAdapter, context);
                }
                else
                {
                    var hidAdapter = new DriverHidHardwareServiceAdapter(this);
                    // Pass context to the adapter so it can route device commands correctly
                    return new DriverApi(this.log, hidAdapter, context);
                }
            });
            service = (T)createdService;
            return true;
        }

        // Check if this is the IBridgeEDriverApi service
        if (typeof(T) == typeof(IBridgeEDriverApi))
        {
            // If GetBridgeEDriverApi throws NotSupportedException, the exception leaves this
            // method instead of producing false, and nothing is cached for the key.
            var createdService = plusFunctionServices.GetOrAdd(cacheKey, key =>
            {
                // Get IBridgeEDriverApi from the registered factory
                return GetBridgeEDriverApi(context);
            });
            service = (T)createdService;
            return true;
        }

        // Unsupported service type
        service = default!;
        // Any other requested type is reported as unavailable.
        return false;
    }

    #endregion
}
