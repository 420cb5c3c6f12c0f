/*
 * Presents a receiver dongle as one driver. Pairing calls go to a PairingController, and its
 * events are raised again here. Initialize, device information and main firmware update go to the
 * wrapped base service. Dongle queries, unpair and child firmware update go to BridgeEApiBase with
 * the context's transmission id. The constructor registers a native read-monitoring callback: each
 * protocol event is copied into a managed array, checked for connect and disconnect commands, then
 * passed to the pairing controller. Child details are read over EahpApi by switching target,
 * opening a session and running a fixed query sequence. Dispose unsubscribes, frees the callback
 * memory and disposes the controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Sytemex.ErrorCollector;
using PlusSeriesHardwareService.Eahp.v1;
using PlusSeriesHardwareService.Models.Generic;
using PlusSeriesHardwareService.Models.M_ER10.Pairing;
using PlusSeriesHardwareService.Update;
using static PlusSeriesHardwareService.NativeApiFunction;

namespace PlusSeriesHardwareService.Models.M_ER10;

/// <summary>
/// Bridge E-specific HID service.
/// Adds pairing and child-device update capabilities on top of <see cref="IBridgeEBaseHardwareService"/>.
/// Owns a <see cref="PairingController"/> and subscribes to pairing/device-event callbacks.
/// </summary>
public sealed class BridgeEDriver : IBridgeEDriverApi, IBridgeEBaseHardwareService
{
    /// <summary>
    /// Receives the base operations (initialize, device information, destroy, main firmware
    /// update); GetDriverApi also requires it to be the adapter type defined at the end of this
    /// file.
    /// </summary>
    private readonly IBridgeEBaseHardwareService bridgeEBaseService;
    /// <summary>
    /// Native wrapper used for dongle queries, unpairing, protocol-callback registration and child
    /// firmware update; it is built on the override API when one is given.
    /// </summary>
    private readonly BridgeEApiBase bridgeEApiBase;
    /// <summary>
    /// Owned by this driver: created in the constructor and disposed in Dispose, after its events
    /// are unsubscribed.
    /// </summary>
    private readonly PairingController pairingController;
    /// <summary>
    /// EAHP channel used only for child-device queries and retargeting; it is bound to the
    /// context's path and transmission id at construction.
    /// </summary>
    private readonly EahpApi eahpApi;
    /// <summary>
    /// Shared device context supplying instance path, transmission id and I/O lock; GetDriverApi
    /// also writes the chosen child target into it.
    /// </summary>
    private readonly PlusDeviceContext derivedContext;
    /// <summary>
    /// The five handlers are kept in fields so that Dispose can remove the same delegate instances
    /// it added, because unsubscribing with a new lambda would remove nothing.
    /// </summary>
    private readonly Action<string> onLogMessage;
    private readonly Action<List<DetectedDevice>> onDevicesDetected;
    private readonly Action<PairingEventType, object> onPairingUpdate;
    private readonly Action<string> onStatusChanged;
    private readonly Action<string> onErrorOccurred;
    private readonly IErrorLogger log;

    /// <summary>
    /// Native signature of a protocol event: opcode, payload length, command byte and payload
    /// pointer, called with the cdecl convention.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ProtocolEventCallback(byte opcode, byte dataLength, byte cmd, IntPtr dataPtr);

    /// <summary>
    /// Keeps the delegate referenced while native code holds its function pointer, so the garbage
    /// collector cannot reclaim it while the callback is still registered.
    /// </summary>
    private ProtocolEventCallback? _protocolEventCallbackDelegate;
    /// <summary>
    /// Unmanaged block holding the callback's function pointer; zero means that no block is
    /// allocated.
    /// </summary>
    private IntPtr _protocolEventCallbackParamPtr = IntPtr.Zero;

    /// <summary>Initializes the BridgeE driver with a shared device context.</summary>
    public BridgeEDriver(IErrorLogger logger, IBridgeEBaseHardwareService bridgeEBaseService, PlusDeviceContext context)
        : this(logger, bridgeEBaseService, context, null)
    {
    }

    /// <summary>
    /// The internal overload accepts an INativeApi replacement for the native layer; null builds
    /// the default BridgeEApiBase.
    /// </summary>
    internal BridgeEDriver(IErrorLogger logger, IBridgeEBaseHardwareService bridgeEBaseService, PlusDeviceContext context, INativeApi? nativeApiOverride)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(bridgeEBaseService);
        log = logger;
        this.bridgeEBaseService = bridgeEBaseService;
        bridgeEApiBase = nativeApiOverride == null ? new(logger) : new(logger, nativeApiOverride);
        derivedContext = context;
        // The controller receives the same native wrapper and transmission id, so its pairing
        // commands go through the same path as this driver's dongle calls.
        pairingController = new PairingController(logger, bridgeEApiBase, context.TransmissionId);

        // Each handler reads the public event only when it fires, so subscribers added after
        // construction still receive controller events, and a null event is skipped.
        onLogMessage = (message) =>
        {
            LogMessage?.Invoke(message);
        };
        onDevicesDetected = (devices) =>
        {
            DevicesDetected?.Invoke(devices);
        };
        onPairingUpdate = (type, data) =>
        {
            PairingUpdate?.Invoke(type, data);
        };
        onStatusChanged = (status) =>
        {
            StatusChanged?.Invoke(status);
        };
        onErrorOccurred = (error) =>
        {
            ErrorOccurred?.Invoke(error);
        };

        // Subscriptions are made before the protocol callback is registered, so controller events
        // raised while handling the first protocol event already reach this driver.
        pairingController.LogMessage += onLogMessage;
        pairingController.DevicesDetected += onDevicesDetected;
        pairingController.PairingUpdate += onPairingUpdate;
        pairingController.StatusChanged += onStatusChanged;
        pairingController.ErrorOccurred += onErrorOccurred;

        // The EAHP channel is opened in BridgeE mode and given the context's I/O lock, which other
        // users of the same device also receive.
        eahpApi = new EahpApi(
            context.HidDeviceInstancePath,
            context.TransmissionId,
            context.IoLock.IoLockSlim,
            logger,
            EahpConnectionMode.BridgeE);
        // Registered last, after the pairing controller is assigned, because every incoming
        // protocol event is forwarded to it.
        SetupProtocolEventCallback();
    }

    /// <summary>Gets whether the pairing loop is running.</summary>
    public bool IsRunning => pairingController.IsRunning;

    /// <summary>Gets whether pairing is in the scanning phase.</summary>
    public bool IsScanning => pairingController.IsScanning;

    /// <summary>Gets the currently detected devices.</summary>
    public List<DetectedDevice> DetectedDevices => pairingController.DetectedDevices;

    /// <summary>Raised when a pairing-related log message is produced.</summary>
    public event Action<string>? LogMessage;

    /// <summary>Raised when the list of detected devices changes.</summary>
    public event Action<List<DetectedDevice>>? DevicesDetected;

    /// <summary>Raised when the pairing state changes.</summary>
    public event Action<PairingEventType, object>? PairingUpdate;

    /// <summary>Raised when the pairing status text changes.</summary>
    public event Action<string>? StatusChanged;

    /// <summary>Raised when a pairing error occurs.</summary>
    public event Action<string>? ErrorOccurred;

    /// <summary>Raised when a child device connects.</summary>
    public event Action<byte[]>? DeviceConnected;

    /// <summary>Raised when a child device disconnects.</summary>
    public event Action<byte[]>? DeviceDisconnected;

    /// <summary>Releases resources and unsubscribes from pairing events.</summary>
    public void Dispose()
    {
        // Removes the exact handler instances added in the constructor before the controller is
        // disposed.
        pairingController.LogMessage -= onLogMessage;
        pairingController.DevicesDetected -= onDevicesDetected;
        pairingController.PairingUpdate -= onPairingUpdate;
        pairingController.StatusChanged -= onStatusChanged;
        pairingController.ErrorOccurred -= onErrorOccurred;
        // Stops native read monitoring so no further protocol events reach the callback.
        bridgeEApiBase.StopReadMonitoring(derivedContext.HidDeviceInstancePath, derivedContext.TransmissionId);
        // Frees the unmanaged pointer block and drops the delegate reference.
        CleanupProtocolEventCallback();
        pairingController.Dispose();
    }

    private void SetupProtocolEventCallback()
    {
        // Releases any earlier block first, so a repeated setup does not leave the previous
        // allocation behind.
        CleanupProtocolEventCallback();
        _protocolEventCallbackDelegate = BridgeEProtocolEventCallback;
        IntPtr callbackPtr = Marshal.GetFunctionPointerForDelegate(_protocolEventCallbackDelegate);
        // The native call receives a pointer to a pointer: a block of IntPtr.Size bytes that holds
        // the function pointer, with that size passed as the callback size.
        _protocolEventCallbackParamPtr = Marshal.AllocHGlobal(IntPtr.Size);
        Marshal.WriteIntPtr(_protocolEventCallbackParamPtr, callbackPtr);
        // A failed registration is only logged, and construction continues.
        if (!bridgeEApiBase.SetReadMonitoringCallback(derivedContext.HidDeviceInstancePath, derivedContext.TransmissionId, _protocolEventCallbackParamPtr, (uint)IntPtr.Size))
        {
            log.LogError($"[BridgeEDriver] Failed to set protocol callback. Device:{derivedContext.HidDeviceInstancePath}");
        }
    }

    private void CleanupProtocolEventCallback()
    {
        if (_protocolEventCallbackParamPtr != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(_protocolEventCallbackParamPtr);
            _protocolEventCallbackParamPtr = IntPtr.Zero;
        }
        _protocolEventCallbackDelegate = null;
    }

    /// <summary>
    /// Copies the payload into a managed array before use; a null pointer or zero length gives an
    /// empty array, and the empty array still reaches the pairing controller.
    /// </summary>
    private void BridgeEProtocolEventCallback(byte opcode, byte dataLength, byte cmd, IntPtr dataPtr)
    {
        byte[] data;
        if (dataPtr != IntPtr.Zero && dataLength > 0)
        {
            data = new byte[dataLength];
            Marshal.Copy(dataPtr, data, 0, dataLength);
        }
        else
        {
            data = [];
        }

        // Command 0x0F raises DeviceConnected and 0x07 raises DeviceDisconnected, but only when
        // the payload yields an address; every event, these included, is then passed to the
        // pairing controller.
        if (cmd == 0x0F && TryGetEventMacAddress(data, out byte[] connectedMac))
        {
            DeviceConnected?.Invoke(connectedMac);
        }
        else if (cmd == 0x07 && TryGetEventMacAddress(data, out byte[] disconnectedMac))
        {
            DeviceDisconnected?.Invoke(disconnectedMac);
        }

        pairingController.HandleProtocolEvent(opcode, dataLength, cmd, data);
    }

    /// <summary>
    /// Needs at least 7 bytes: byte 0 is skipped and bytes 1 to 6 are taken as the address. For
    /// example, a 5-byte payload returns false with an empty array.
    /// </summary>
    private static bool TryGetEventMacAddress(byte[] data, out byte[] macAddress)
    {
        macAddress = [];
        if (data.Length < 7)
        {
            return false;
        }
        byte[] macBytes = new byte[6];
        Array.Copy(data, 1, macBytes, 0, 6);
        // Formats the six bytes as a dash-separated string and parses it back, so the output is
        // whatever MacAddressHelper.TryParse yields, and a parse failure returns false.
        return MacAddressHelper.TryParse(MacAddressHelper.FormatMacAddress(macBytes, false, "-"), out macAddress, false);
    }

    /// <summary>Registers a native protocol callback for the specified device.</summary>
    public bool SetReadMonitoringCallback(string deviceInstancePath, IntPtr callback, uint callbackSize)
    {
        // Passes the caller's callback pointer and size through unchanged, pairing the given path
        // with the shared context's transmission id.
        return bridgeEApiBase.SetReadMonitoringCallback(
            deviceInstancePath, derivedContext.TransmissionId, callback, callbackSize);
    }

    /// <summary>Starts read monitoring for the specified device.</summary>
    public bool StartReadMonitoring(string deviceInstancePath)
    {
        // This and the dongle queries below forward to the native wrapper, always adding the
        // transmission id from the shared context.
        return bridgeEApiBase.StartReadMonitoring(deviceInstancePath, derivedContext.TransmissionId);
    }

    /// <summary>Stops read monitoring for the specified device.</summary>
    public bool StopReadMonitoring(string deviceInstancePath)
    {
        return bridgeEApiBase.StopReadMonitoring(deviceInstancePath, derivedContext.TransmissionId);
    }

    /// <summary>Gets whether read monitoring is active on the specified device.</summary>
    public bool GetReadMonitoringStatus(string deviceInstancePath, out bool isMonitoring)
    {
        return bridgeEApiBase.GetReadMonitoringStatus(deviceInstancePath, derivedContext.TransmissionId, out isMonitoring);
    }

    /// <summary>Gets the dongle MAC address.</summary>
    public bool GetDongleMacAddress(string deviceInstancePath, out byte[] macAddress)
    {
        return bridgeEApiBase.DongleGetDongleMacAddress(deviceInstancePath, derivedContext.TransmissionId, out macAddress);
    }

    /// <summary>Gets the paired device count.</summary>
    public bool GetPairedDeviceCount(string deviceInstancePath, out byte count)
    {
        return bridgeEApiBase.DongleGetPairedDeviceCount(deviceInstancePath, derivedContext.TransmissionId, out count);
    }

    /// <summary>Gets the paired device info by index.</summary>
    public bool GetPairedDeviceInfo(string deviceInstancePath, int deviceIndex, out NativeApiFunction.TelinkPairedDeviceInfo deviceInfo)
    {
        return bridgeEApiBase.DongleGetPairedDeviceInfo(deviceInstancePath, derivedContext.TransmissionId, deviceIndex, out deviceInfo);
    }

    /// <summary>Unpairs a child device by address type and MAC address.</summary>
    public bool UnpairChildDevice(string deviceInstancePath, byte addrType, byte[] macAddress)
    {
        // Rejects null or any address that is not exactly six bytes, before any device call is
        // made.
        if (macAddress == null || macAddress.Length != 6)
        {
            return false;
        }
        // The trigger is the address type followed by the address; for example, type 1 and
        // AA-BB-CC-DD-EE-FF give 01 AA BB CC DD EE FF.
        byte[] trigger = new byte[7];
        trigger[0] = addrType;
        Array.Copy(macAddress, 0, trigger, 1, 6);
        return bridgeEApiBase.DongleUnpair(deviceInstancePath, derivedContext.TransmissionId, trigger);
    }

    /// <summary>Gets detailed device information.</summary>
    public bool GetDeviceInformation(string deviceInstancePath, byte reportId, ProductCode productCode, out SytemexPlusDeviceInformation result)
    {
        // Base operations are delegated unchanged to the wrapped service.
        return bridgeEBaseService.GetDeviceInformation(deviceInstancePath, reportId, productCode, out result);
    }

    /// <summary>Initializes this driver with Bridge E context.</summary>
    public bool Initialize(string deviceInstancePath, byte reportId, ProductCode productCode, out ShortBindInformation bindInfo)
    {
        return bridgeEBaseService.Initialize(deviceInstancePath, reportId, productCode, out bindInfo);
    }

    /// <summary>Destroys shared device context resources.</summary>
    public bool Destroy(uint transmissionId)
    {
        return bridgeEBaseService.Destroy(transmissionId);
    }

    /// <summary>
    /// Performs main firmware update through Bridge E hardware service.
    /// </summary>
    public Task<bool> UpdateFw(HidUpdater.UpdateParameters parameters, Action<double> callback)
    {
        // The overload is chosen by parameter type: HidUpdater parameters update the receiver
        // through the base service, and BridgeEUpdater parameters update a child device through
        // the native wrapper.
        return bridgeEBaseService.UpdateFw(parameters, callback);
    }

    /// <summary>
    /// Updates firmware for an in-range child device over the Bridge E session.
    /// </summary>
    public Task<bool> UpdateFw(BridgeEUpdater.UpdateParameters parameters, Action<double> callback)
    {
        return bridgeEApiBase.UpdateChildDeviceFw(parameters, callback);
    }

    /// <summary>Starts Bridge E pairing scan.</summary>
    public Task<bool> StartPairingAsync(string devicePath, ProductCode productCode)
    {
        // Pairing operations are forwarded to the controller, and their progress comes back
        // through the events raised again above.
        return pairingController.StartPairingAsync(devicePath, productCode);
    }

    /// <summary>Stops Bridge E pairing scan and pending operation.</summary>
    public Task StopPairingAsync(ProductCode productCode)
    {
        return pairingController.StopPairingAsync(productCode);
    }

    /// <summary>Starts pairing with a specific known device.</summary>
    public Task<bool> PairWithDeviceAsync(string macAddressString, ProductCode productCode, PairingDeviceType deviceType)
    {
        return pairingController.PairWithDeviceAsync(macAddressString, productCode, deviceType);
    }

    /// <summary>Starts unpairing of a known device.</summary>
    public Task<bool> UnpairDeviceAsync(string macAddressString, ProductCode productCode)
    {
        return pairingController.UnpairDeviceAsync(macAddressString, productCode);
    }

    /// <summary>Gets device information for Bridge E dongle.</summary>
    public bool GetDeviceInformation(string deviceInstancePath, byte reportId, out SytemexPlusDeviceInformation result)
    {
        // Fixes the product code to the dongle and calls the four-argument overload, which reaches
        // the base service.
        return GetDeviceInformation(deviceInstancePath, reportId, ProductCode.Bridge_E_Dongle, out result);
    }

    /// <summary>
    /// Implements Bridge E device information sequence over EAHP.
    /// </summary>
    public bool GetChildDeviceInformation(byte[] macAddress, byte addressType, out SytemexPlusDeviceInformation deviceInfo)
    {
        // The name buffer is fixed at 30 bytes, and the device name is cut to fit it further down.
        deviceInfo = new SytemexPlusDeviceInformation { name = new byte[30] };

        try
        {
            // Points the following EAHP traffic at the child chosen by address and type.
            eahpApi.SwitchBridgeETarget(macAddress, addressType);

            // A random id from 1 to int.MaxValue - 1 is set, and acquisition must then report
            // exactly that id back; any other id fails the call.
            uint sessionId = (uint)new Random().Next(1, int.MaxValue);
            var setSessionResult = eahpApi.SetSession(sessionId);
            if (!setSessionResult.IsSuccess)
            {
                return false;
            }

            var acquireResult = eahpApi.AcquireSession();
            if (!acquireResult.Result.IsSuccess || !acquireResult.SessionId.HasValue || eahpApi.SessionId != sessionId)
            {
                return false;
            }

            // The command list is stored in the result and also installed as the EAHP filter
            // before any other query; if this step or the identifier read fails, the method
            // returns false.
            var (cmdResult, cmdList) = eahpApi.GetAvailableCommands();
            if (cmdResult.IsSuccess && cmdList != null)
            {
                deviceInfo.availableCommands = cmdList;
                eahpApi.SetFilter(cmdList);
            }
            else
            {
                return false;
            }

            var (idResult, devIdData) = eahpApi.GetDeviceIdentifier();
            if (idResult.IsSuccess && devIdData.HasValue)
            {
                deviceInfo.vendorId = devIdData.Value.VendorId;
                deviceInfo.productId = devIdData.Value.ProductId;
                deviceInfo.revision = devIdData.Value.Revision;
                deviceInfo.firmware.major = devIdData.Value.FwVersionMajor;
                deviceInfo.firmware.minor = devIdData.Value.FwVersionMinor;
                deviceInfo.firmware.patch = devIdData.Value.FwVersionPatch;
                deviceInfo.serialNumber = new byte[6];
                // The serial number is the first six bytes of the reported address; a shorter
                // address leaves the remaining bytes zero.
                Array.Copy(devIdData.Value.MacAddress, deviceInfo.serialNumber, Math.Min(6, devIdData.Value.MacAddress.Length));
                deviceInfo.currentConnectionNo = (EahpConnectionType)devIdData.Value.ConnectionNo;
            }
            else
            {
                return false;
            }

            // The power, paired-state, record target, name and input list queries are optional: a
            // failed query leaves those fields at their defaults, and the method still returns
            // true.
            var (powerResult, powerData) = eahpApi.GetPowerStatus();
            if (powerResult.IsSuccess && powerData.HasValue)
            {
                deviceInfo.powerState = PowerStateHelper.FromConnectionState(powerData.Value.ConnectionState, powerData.Value.BatteryLevel);
            }

            var (pairResult, pairData) = eahpApi.GetPairedStateList();
            if (pairResult.IsSuccess && pairData.HasValue)
            {
                deviceInfo.connection.WiredMax = pairData.Value.WiredMax;
                deviceInfo.connection.WirelessMax = pairData.Value.WirelessMax;
                deviceInfo.connection.BluetoothMax = pairData.Value.BluetoothMax;
                deviceInfo.connection.WiredBitMask = pairData.Value.WiredBitMask;
                deviceInfo.connection.WirelessBitMask = pairData.Value.WirelessBitMask;
                deviceInfo.connection.BluetoothBitMask = pairData.Value.BluetoothBitMask;
            }

            var (recResult, recData) = eahpApi.GetRecordTarget();
            if (recResult.IsSuccess && recData.HasValue)
            {
                deviceInfo.connection.Size = recData.Value.Size;
                deviceInfo.connection.Index = recData.Value.Index;
                deviceInfo.connection.List = recData.Value.List;
            }

            var (nameResult, deviceName) = eahpApi.GetDeviceName();
            if (nameResult.IsSuccess && !string.IsNullOrEmpty(deviceName))
            {
                // The name is stored as UTF-16 bytes cut to 30, so at most 15 code units fit; for
                // example, a 20-character name keeps its first 15.
                byte[] nameBytes = System.Text.Encoding.Unicode.GetBytes(deviceName);
                int lenToCopy = Math.Min(nameBytes.Length, deviceInfo.name.Length);
                Array.Copy(nameBytes, deviceInfo.name, lenToCopy);
            }

            // An empty list is handled like a failure, and parsedInfo is left unset.
            var (inputResult, physicalInputList) = eahpApi.GetPhysicalInputList(0);
            if (inputResult.IsSuccess && physicalInputList != null && physicalInputList.Count > 0)
            {
                deviceInfo.parsedInfo = physicalInputList;
            }

            return true;
        }
        catch (Exception)
        {
            // Any exception from the EAHP calls ends here as false, with deviceInfo holding
            // whatever was filled before it was thrown.
            return false;
        }
    }

    /// <summary>
    /// Returns a <see cref="DriverApi"/> whose active Bridge E child device is set to the specified target.
    /// Requires the underlying service to be a <see cref="BridgeEBaseHardwareServiceAdapter"/>.
    /// </summary>
    public IDriverApi GetDriverApi(byte addressType, byte[] macAddress)
    {
        // Only the adapter type is accepted; any other base service causes an
        // InvalidOperationException.
        if (bridgeEBaseService is not BridgeEBaseHardwareServiceAdapter)
        {
            throw new InvalidOperationException("BridgeEBaseHardwareServiceAdapter is not available.");
        }
        // The target is stored on the shared context object that the returned DriverApi receives,
        // so a later call overwrites it for everything holding that context.
        derivedContext.BridgeEChildAddressType = addressType;
        derivedContext.BridgeEChildMacAddress = macAddress;
        return new DriverApi(log, this, derivedContext);
    }

    /// <inheritdoc/>
    /// <remarks>Forwards the switch target command to the underlying <see cref="EahpApi"/>.</remarks>
    public void SwitchBridgeETarget(byte[] macAddress, byte addressType)
    {
        // Changes only the EAHP target; the child target stored on the context is left as it was.
        eahpApi.SwitchBridgeETarget(macAddress, addressType);
    }

    /// <summary>
    /// Queries the firmware version of a currently connected child device.
    /// </summary>
    public Task<bool> GetChildDeviceOtaVersion(BridgeEUpdater.UpdateParameters parameters)
    {
        return bridgeEApiBase.GetChildDeviceOtaVersion(parameters);
    }

    /// <summary>
    /// Gets the connection state of a paired child device.
    /// </summary>
    public bool GetDeviceStatus(string deviceInstancePath, byte addressType, byte[] macAddress, out PowerSourceConnectionState connectionState)
    {
        // Asks the dongle, through the native wrapper, for the child's state using address type
        // and address.
        return bridgeEApiBase.DongleGetDeviceStatus(deviceInstancePath, derivedContext.TransmissionId, addressType, macAddress, out connectionState);
    }
}

/// <summary>
/// Adapter that wraps <see cref="HardwareService"/> to provide <see cref="IBridgeEBaseHardwareService"/>.
/// </summary>
internal sealed class BridgeEBaseHardwareServiceAdapter : IBridgeEBaseHardwareService
{
    /// <summary>
    /// Every member of the adapter forwards directly to this HardwareService.
    /// </summary>
    private readonly HardwareService owner;

    /// <summary>
    /// Initializes a new instance wrapping the given <see cref="HardwareService"/>.
    /// </summary>
    public BridgeEBaseHardwareServiceAdapter(HardwareService owner)
    {
        this.owner = owner;
    }

    /// <summary>
    /// Gets the underlying <see cref="HardwareService"/> instance.
    /// </summary>
    internal HardwareService Owner => owner;

    /// <inheritdoc/>
    public bool Initialize(string deviceInstancePath, byte reportId, NativeApiFunction.ProductCode productCode, out ShortBindInformation bindInfo)
    {
        return owner.Initialize(deviceInstancePath, reportId, productCode, out bindInfo);
    }

    /// <inheritdoc/>
    public bool GetDeviceInformation(string deviceInstancePath, byte reportId, NativeApiFunction.ProductCode productCode, out SytemexPlusDeviceInformation result)
    {
        return owner.GetDeviceInformation(deviceInstancePath, reportId, productCode, out result);
    }

    /// <inheritdoc/>
    public bool Destroy(uint transmissionId)
    {
        return owner.Destroy(transmissionId);
    }

    /// <inheritdoc/>
    public Task<bool> UpdateFw(HidUpdater.UpdateParameters parameters, Action<double> callback)
    {
        return owner.UpdateFw(parameters, callback);
    }
}
