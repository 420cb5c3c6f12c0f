/*
 * Presents an ISTPro device as a read-only controlled device by delegating to a hardware control
 * chosen at construction: the restricted control for non-Bluetooth connections, the full device
 * control for Bluetooth. Initialize starts that control and, on success, re-raises its
 * DeviceStateUpdate events with this object as sender. Destroy undoes both and returns the state
 * to Invalid. Start, Update and Stop do nothing and report success, so reads, controls and writes
 * are the only real operations.
 */
using Sytemex.ErrorCollector;
using ValreDex;
using ValreDex.ISTProSeries;
using ValreDex.StructDefinition;
using ReferenceSource;
using DeviceControlPropertyCollector;

namespace DeviceControl.ISTProSeries;

internal sealed class ISTProFeatureDevice : IReadOnlyControlledDevice
{
    private readonly IErrorLogger log;

    public ushort VendorId { get; }

    public ushort ProductId { get; }

    public ushort Revision { get; }

    public ushort RevisionUi { get; }

    public string UsbCompositeOrBtHidInstancePath { get; }

    public string DeviceInstancePath { get; set; }

    public DeviceType DeviceType { get; }

    public ControlledDeviceArgs CurrentControlDevice { get; }

    public event EventHandler? DeviceStateUpdate;

    public State CurrentState { get; private set; }

    public IControlledHwDevice ControlledHwDevice { get; private set; }

    /// <summary>
    /// The lock goes to the HardwareService built here. The control chosen depends only on
    /// ConnectionType, and both options get the on-board mouse link, the config's report id and its
    /// firmware major.
    /// </summary>
    public ISTProFeatureDevice(DeviceControlProperty setting, ReaderWriterLockSlim istProLockSlim,
        IErrorLogger logger)
    {
        DeviceInstancePath = setting.DeviceInstancePath;
        VendorId = setting.VendorId;
        ProductId = setting.ProductId;
        Revision = setting.Revision;
        RevisionUi = setting.RevisionUi;
        UsbCompositeOrBtHidInstancePath = setting.UsbCompositeOrBtHidInstancePath;
        DeviceType = setting.DeviceType;
        CurrentControlDevice = new ControlledDeviceArgs(setting.FunctionSettingSelector);
        log = logger;

        var hws = new HardwareService(istProLockSlim, log);
        ControlledHwDevice = setting.ConnectionType != DeviceDetection.ConnectionType.Bluetooth
            ? new ISTProRestrictedDeviceControl(setting.DeviceInstancePath, LinkNo.OnBoardMouse, setting.HardwareConfig.Feature.ReportID,
                setting.HardwareConfig.DeviceSettingSpecific.hw_device.fw_major, hws, UsbCompositeOrBtHidInstancePath, log,
                setting.MultiInterfaceNumber)
            : new ISTProDeviceControl(setting.DeviceInstancePath, LinkNo.OnBoardMouse, setting.HardwareConfig.Feature.ReportID,
                setting.HardwareConfig.DeviceSettingSpecific.hw_device.fw_major, hws, UsbCompositeOrBtHidInstancePath, log,
                setting.MultiInterfaceNumber);
    }
    
    /// <summary>
    /// Re-raises the hardware control's event with this instance as sender and keeps the original
    /// event args.
    /// </summary>
    private void OnDeviceStateUpdate(object? sender, EventArgs e) => DeviceStateUpdate?.Invoke(this, e);

    public bool Initialize()
    {
        // Only an Invalid instance, fresh or destroyed, can initialize; any other state logs and
        // returns false.
        if (CurrentState != State.Invalid)
        {
            log.LogError(
                $"[{nameof(ISTProFeatureDevice)}] " +
                $"This instance is already initialized or in an invalid state. " +
                $"Device:{DeviceInstancePath}",
                nameof(Initialize));
            return false;
        }

        var result = ControlledHwDevice.Initialize();
        if (result)
        {
            CurrentState = State.Initialized;
            // The handler is subscribed only on success, and Destroy removes it.
            ControlledHwDevice.DeviceStateUpdate += OnDeviceStateUpdate;
        }

        return result;
    }

    public bool Start(ControlledDeviceArgs args)
    {
        return true;
    }
    
    public bool Update(ControlledDeviceArgs args)
    {
        return true;
    }
    
    public bool Stop()
    {
        return true;
    }

    /// <summary>
    /// State returns to Invalid and the handler is removed even when the hardware Destroy fails, so
    /// Initialize can be called again.
    /// </summary>
    public bool Destroy()
    {
        var result = ControlledHwDevice.Destroy();
        ControlledHwDevice.DeviceStateUpdate -= OnDeviceStateUpdate;
        CurrentState = State.Invalid;
        return result;
    }

    public object? Read(ReadProperty property, object? value = null)
    {
        if (CurrentState != State.Initialized)
        {
            log.LogError($"[{nameof(ISTProFeatureDevice)}] " +
                         $"This instance is not initialized." +
                         $" Device:{DeviceInstancePath}, Property:{property}",
                nameof(Read));
            // A read before Initialized returns the boxed -1.
            return -1;
        }

        return ControlledHwDevice.Read(property, value);
    }

    public bool Control(ControlProperty property, object? value)
    {
        // Passed straight through with no state check here; the hardware control applies its own
        // checks.
        return ControlledHwDevice.Control(property, value);
    }
    
    public bool Write(WriteProperty property, object? value)
    {
        // Write rejects only Invalid, whereas Read requires exactly Initialized.
        if (CurrentState == State.Invalid)
        {
            log.LogError($"[{nameof(ISTProFeatureDevice)}] " +
                         $"This instance is not initialized. " +
                         $"Device:{DeviceInstancePath}, Property:{property}",
                nameof(Write));
            return false;
        }

        return ControlledHwDevice.Write(property, value);
    }
}
