/*
 * Adapts one peripheral to the common device interfaces. The constructor copies identity and
 * configuration, builds a HardwareService over the shared lock, picks the firmware-update product
 * code for the connection type, and creates the control object that does the hardware work.
 * Initialize and Destroy drive that object's lifecycle and attach or detach forwarding of its
 * state-update event. Control, Read and Write refuse while the state is Invalid and otherwise pass
 * straight through.
 */
using DeviceDetection;
using Sytemex.ErrorCollector;
using PlusSeriesHardwareService;
using static PlusSeriesHardwareService.NativeApiFunction;
using static PlusSeriesHardwareService.NativeApiUpdate;
using DeviceSettingReader;
using ReferenceSource;

// This class instantiates and manages ISTPlusDeviceControl and implements IReadOnlyControlledDevice interfaces.
namespace DeviceControl.HW.Plus.ISTPlus;

internal class ISTPlusFeatureDevice : IReadOnlyControlledDevice, IReadOnlyControlledDeviceInfo
{
    private const string LogTag = "[ISTPlusFeatureDevice]";
    private readonly IErrorLogger _logger;
    public ushort VendorId { get; }

    public ushort ProductId { get; }

    public ushort Revision { get; }

    public ushort RevisionUi { get; }

    public string UsbCompositeOrBtHidInstancePath { get; }

    public string DeviceInstancePath { get; }
    public DeviceType DeviceType { get; }

    public event EventHandler? DeviceStateUpdate;

    public State CurrentState { get; private set; }

    public IHwDeviceControl HwDeviceControl { get; }

    public DeviceControlPropertyCollector.HardwareConfig HardwareConfig { get; }

    public ISTPlusFeatureDevice(DeviceControlPropertyCollector.DeviceControlProperty setting,
        ReaderWriterLockSlim lockSlim, IErrorLogger logger)
    {
        DeviceInstancePath = setting.DeviceInstancePath;
        UsbCompositeOrBtHidInstancePath = setting.UsbCompositeOrBtHidInstancePath;
        VendorId = setting.VendorId;
        ProductId = setting.ProductId;
        Revision = setting.Revision;
        RevisionUi = setting.RevisionUi;
        DeviceType = setting.DeviceType;
        HardwareConfig = setting.HardwareConfig;
        _logger = logger;

        var service = new PlusSeriesHardwareService.HardwareService(lockSlim, logger);
        var connectType = ToConnectType(setting.ConnectionType);
        var productCode = setting.HardwareConfig.DeviceSettingSpecific.hw_device.product_code;
        // Only the update code depends on the connection: wired uses hid, bluetooth uses
        // bt_update, and any other type falls to 0.
        PlusSeriesHardwareService.NativeApiUpdate.ProductCode updateProductCode = connectType switch
        {
            ConnectType.wired => (PlusSeriesHardwareService.NativeApiUpdate.ProductCode)productCode.hid,
            ConnectType.wireless => (PlusSeriesHardwareService.NativeApiUpdate.ProductCode)productCode.bridgeE_update,
            ConnectType.bluetooth => (PlusSeriesHardwareService.NativeApiUpdate.ProductCode)productCode.bt_update,
            _ => 0
        };
        // The function product code is always the hid code, whatever the connection type. new
        // Version throws on a malformed min_supported_fw_ver string, which makes construction
        // fail.
        HwDeviceControl = new ISTPlusDeviceControl(setting.DeviceInstancePath, setting.HardwareConfig.Feature.ReportID, service,
            new Version(setting.HardwareConfig.DeviceSettingSpecific.hw_device.min_supported_fw_ver), UsbCompositeOrBtHidInstancePath,
            connectType, (PlusSeriesHardwareService.NativeApiFunction.ProductCode)productCode.hid, updateProductCode, logger, setting.BluetoothAddress);
    }

    private void OnDeviceStateUpdate(object? sender, EventArgs e)
    {
        // Re-raises the event with this object as sender, so subscribers see the feature device
        // instead of the inner control.
        DeviceStateUpdate?.Invoke(this, e);
    }

    public bool Initialize()
    {
        // Initialize proceeds only from Invalid, so a second call on an initialized instance logs
        // and returns false, while a call after a successful Destroy is allowed.
        if (CurrentState != State.Invalid)
        {
            _logger.LogError(
                $"{LogTag} This instance is already initialized or in an invalid state. Device:{DeviceInstancePath}",
                nameof(Initialize));
            return false;
        }

        var result = HwDeviceControl.Initialize();
        if (result)
        {
            CurrentState = State.Initialized;
            // The handler is attached only after success and removed by Destroy, so repeated
            // initialize/destroy cycles never add it twice and a failed Initialize can be retried.
            HwDeviceControl.DeviceStateUpdate += OnDeviceStateUpdate;
        }

        return result;
    }

    public bool Destroy()
    {
        // No state check here: the inner Destroy runs even if Initialize never succeeded. On
        // failure the state and handler stay as they were, so calls keep passing through.
        var result = HwDeviceControl.Destroy();
        if (result)
        {
            HwDeviceControl.DeviceStateUpdate -= OnDeviceStateUpdate;
            CurrentState = State.Invalid;
        }

        return result;
    }

    public bool Control(ControlProperty property, object value)
    {
        if (CurrentState == State.Invalid)
        {
            _logger.LogError(
                $"{LogTag} This instance is not initialized. Device:{DeviceInstancePath}, Property:{property}",
                nameof(Control));
            return false;
        }

        // Delegates feature control to ISTPlusDeviceControl.
        return HwDeviceControl.Control(property, value);
    }

    public object Read(ReadProperty property, object? value = null)
    {
        if (CurrentState == State.Invalid)
        {
            _logger.LogError(
                $"{LogTag} This instance is not initialized. Device:{DeviceInstancePath}, Property:{property}",
                nameof(Read));
            // Returns a new empty object rather than null, so callers cannot detect this case with
            // a null check.
            return new object();
        }

        // Delegates feature reads to ISTPlusDeviceControl.
        return HwDeviceControl.Read(property, value);
    }

    public bool Write(WriteProperty property, object value)
    {
        if (CurrentState == State.Invalid)
        {
            _logger.LogError(
                $"{LogTag} This instance is not initialized. Device:{DeviceInstancePath}, Property:{property}",
                nameof(Write));
            return false;
        }

        // Delegates feature writes to ISTPlusDeviceControl.
        return HwDeviceControl.Write(property, value);
    }
    
    /// <summary>
    /// Everything except Bluetooth becomes wired.
    /// </summary>
    private static ConnectType ToConnectType(DeviceDetection.ConnectionType connectionType)
    {
        return connectionType switch
        {
            DeviceDetection.ConnectionType.Bluetooth => ConnectType.bluetooth,
            _ => ConnectType.wired
        };
    }
}
