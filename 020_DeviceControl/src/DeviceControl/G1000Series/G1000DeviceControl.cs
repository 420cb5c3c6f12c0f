/*
 * Drives one G1000-series dongle through a hardware service. Initialize opens a transmission and
 * caches the device information, and only after that do Control and Read act. Both expect a
 * two-item tuple of (serial bytes, payload), and the serial must match the cached device serial so
 * that one unit is addressed. Firmware update is allowed on any firmware. Every other control, and
 * every read except device information, also requires the firmware major to equal the one the
 * hardware config supports. Firmware-update progress is reported through DeviceStateUpdate.
 */
using System.Runtime.CompilerServices;
using Sytemex.ErrorCollector;
using ValreDex;
using ValreDex.ISTProSeries;
using ValreDex.StructDefinition;
using DeviceControlPropertyCollector;
using ReferenceSource;

namespace DeviceControl.G1000Series;

/// <summary>
/// Property initializers capture the primary-constructor parameters directly, and the methods use
/// hardwareService and logger as captured parameters.
/// </summary>
internal class G1000DeviceControl(
    string deviceInstancePath,
    LinkNo linkNo,
    HardwareConfig hardwareConfig,
    IG1000HardwareService hardwareService,
    IErrorLogger logger) : IControlledTargetG1000Device
{
    public SytemexDeviceInformation DeviceInfo { get; private set; }

    public string DeviceInstancePath { get; } = deviceInstancePath;

    public byte LinkNo { get; } = (byte)linkNo;

    public byte ReportId { get; } = hardwareConfig.Feature.ReportID;

    /// <summary>
    /// Compared with DeviceInfo's firmware major in Control and Read; a mismatch blocks everything
    /// except firmware update and the information read.
    /// </summary>
    public int SupportedFwMajor { get; } = hardwareConfig.DongleSettingSpecific.fw_major;

    /// <summary>
    /// Issued by hardwareService.Initialize; it stays 0 until Initialize succeeds.
    /// </summary>
    public ulong TransmissionId { get; private set; }

    /// <summary>
    /// Only Initialize changes it, from Invalid to Initialized; nothing in this class sets it back.
    /// </summary>
    public HwState State { get; private set; } = HwState.Invalid;

    public event EventHandler? DeviceStateUpdate;

    /// <summary>
    /// Wraps the payload in DeviceStateChangedEventArgs with this instance as sender; nothing
    /// happens when no handler is attached.
    /// </summary>
    private void OnDeviceStateUpdate(DeviceStateNotificationType notificationType, object data)
        => DeviceStateUpdate?.Invoke(this, new DeviceStateChangedEventArgs(notificationType, data));

    /// <summary>
    /// Passed as the port count to the paired-state and port-connection reads.
    /// </summary>
    public int PortCount { get; } = hardwareConfig.DongleSettingSpecific.port_num;

    /// <summary>
    /// Runs once: a second call logs and fails. It opens a transmission, reads the device info,
    /// then commits both and changes state, so State moves only after both steps succeed.
    /// </summary>
    public bool Initialize()
    {
        if (State != HwState.Invalid)
        {
            logger.LogError($"[{nameof(G1000DeviceControl)}] " +
                            $"This instance has already initialized. Device:{DeviceInstancePath}",
                nameof(Initialize));
            return false;
        }

        if (!hardwareService.Initialize(DeviceInstancePath, ReportId, LinkNo, out var transmissionId))
        {
            logger.LogError($"[{nameof(G1000DeviceControl)}] " +
                            $"Fail {nameof(hardwareService.Initialize)} Func. Device:{DeviceInstancePath}",
                nameof(Initialize));
            return false;
        }

        // A read that succeeds is still treated as failure when vendor or product id is 0; for
        // example, vendorId 0 ends here.
        if (!hardwareService.GetDeviceInformation(DeviceInstancePath, ReportId, LinkNo, out var information)
            || information.vendorId == 0
            || information.productId == 0)
        {
            logger.LogError($"[{nameof(G1000DeviceControl)}] " +
                            $"Fail Get DeviceInformation. Device:{DeviceInstancePath}",
                nameof(Initialize));
            // Releases the transmission just opened, so a failed Initialize leaves the instance
            // Invalid and Initialize can be called again.
            hardwareService.Destroy(transmissionId);
            return false;
        }

        DeviceInfo = information;
        TransmissionId = transmissionId;
        State = HwState.Initialized;
        return true;
    }

    public bool Destroy()
    {
        return hardwareService.Destroy(LinkNo);
    }

    /// <summary>
    /// Returns false for any request it cannot route. Only three cases are logged: missing
    /// initialization, a wrong firmware-update payload and unsupported firmware.
    /// </summary>
    public bool Control(ControlProperty property, object? value = null)
    {
        if (State == HwState.Invalid)
        {
            logger.LogError($"[{nameof(G1000DeviceControl)}] " +
                            $"This instance is not initialized. Device:{DeviceInstancePath}, Property:{property}",
                nameof(Control));
            return false;
        }

        // value must be a 2-tuple (serial, data) with non-null data, and serial must equal the
        // cached serial byte for byte; otherwise the call returns false without a log, e.g.
        // (otherSerial, x).
        if (value is not ITuple { Length: 2 } t
            || t[0] is not byte[] serial
            || t[1] is not { } data
            || !serial.SequenceEqual(DeviceInfo.serialNumber))
        {
            return false;
        }

        // Checked before the firmware-version test, so a device on an unsupported major can still
        // be updated.
        if (property == ControlProperty.Hw_UpdateFW)
        {
            if (data is not FwUpdateInfo fw)
            {
                logger.LogError($"[{nameof(G1000DeviceControl)}] " +
                                $"Invalid data type for FW update. Device:{DeviceInstancePath}, Property:{property}",
                    nameof(Control));
                return false;
            }

            // Each progress percentage is broadcast as FwUpdateState with a (DeviceInfo,
            // percentage) pair; the result is whatever UpdateFw returns.
            return hardwareService.UpdateFw(DeviceInstancePath, TransmissionId, fw.path, percentage =>
            {
                OnDeviceStateUpdate(DeviceStateNotificationType.FwUpdateState, (DeviceInfo, percentage));
            });
        }

        if (DeviceInfo.firmware.firmVersion.major != SupportedFwMajor)
        {
            logger.LogError($"[{nameof(G1000DeviceControl)}] " +
                            $"Unsupported FW version. Device:{DeviceInstancePath}, Property:{property}",
                nameof(Control));
            return false;
        }

        // Payload types are checked per property: factory reset needs a FactoryResetCategory
        // array, and pairing start and port removal need a byte port number. Reboot and
        // stop-pairing ignore data, and any other property returns false.
        return property switch
        {
            ControlProperty.Hw_FactoryReset =>
                data is FactoryResetCategory[] states
                && hardwareService.FactoryReset(DeviceInstancePath, TransmissionId, states),
            ControlProperty.Hw_Reboot =>
                hardwareService.RunReboot(DeviceInstancePath, TransmissionId),
            ControlProperty.Hw_StartDonglePairing =>
                data is byte portNo
                && hardwareService.StartDongleParing(DeviceInstancePath, TransmissionId, portNo),
            ControlProperty.Hw_StopDonglePairing =>
                hardwareService.StopDongleParing(DeviceInstancePath, TransmissionId),
            ControlProperty.Hw_RemovePortSetting =>
                data is byte portNo
                && hardwareService.RemoveDonglePairedSetting(DeviceInstancePath, TransmissionId, portNo),
            _ => false,
        };
    }

    /// <summary>
    /// Returns a new object() instead of null when it has no result: on missing initialization, bad
    /// args, a failed service read or an unhandled property.
    /// </summary>
    public object? Read(ReadProperty property, object? args = null)
    {
        if (State == HwState.Invalid)
        {
            logger.LogError($"[{nameof(G1000DeviceControl)}] " +
                            $"This instance is not initialized. Device:{DeviceInstancePath}, Property:{property}",
                nameof(Read));
            return new object();
        }

        // Device information comes from the cache, before the firmware and args checks.
        if (property == ReadProperty.Hw_Information)
        {
            return DeviceInfo;
        }

        if (DeviceInfo.firmware.firmVersion.major != SupportedFwMajor)
        {
            logger.LogError($"[{nameof(G1000DeviceControl)}] " +
                            $"Unsupported FW version. Device:{DeviceInstancePath}, Property:{property}",
                nameof(Read));
            // Unlike the other fallbacks, this path returns the boxed value false.
            return false;
        }

        // Uses the same (serial, payload) addressing as Control; the payload is checked only for
        // null and is not otherwise used.
        if (args is not ITuple { Length: 2 } t
            || t[0] is not byte[] serial
            || t[1] is null
            || !serial.SequenceEqual(DeviceInfo.serialNumber))
        {
            return new object();
        }

        switch (property)
        {
            case ReadProperty.Hw_PortPairedState:
            {
                if (!hardwareService.GetDonglePairedState(DeviceInstancePath, TransmissionId,
                        out var states, PortCount))
                {
                    logger.LogError($"[{nameof(G1000DeviceControl)}] " +
                                    $"Fail Get Dongle Paired State. Device:{DeviceInstancePath}, Property:{property}",
                        nameof(Read));
                    // break leads to the generic new object() result at the end.
                    break;
                }

                // The raw paired states are converted into port connect states before being
                // returned.
                return HwDefinitionConverter.ToPortConnectStateArray(states);
            }
            case ReadProperty.Hw_IsPortConnect:
            {
                // This read addresses the device by ReportId instead of the transmission id.
                if (!hardwareService.GetDeviceConnection(DeviceInstancePath, ReportId,
                        out var states, PortCount))
                {
                    logger.LogError($"[{nameof(G1000DeviceControl)}] " +
                                    $"Fail Get Port Connect State. Device:{DeviceInstancePath}, Property:{property}",
                        nameof(Read));
                    break;
                }

                return states;
            }
            case ReadProperty.Hw_IsPairing:
            {
                return hardwareService.IsPairing(DeviceInstancePath, TransmissionId);
            }
        }

        return new object();
    }

    /// <summary>
    /// No write property is supported, so every write returns false.
    /// </summary>
    public bool Write(WriteProperty property, object? value = null)
    {
        return false;
    }

    /// <summary>
    /// None of this device's properties are flagged for connection confirmation.
    /// </summary>
    public bool IsConnectionConfirmation(ControlProperty property) 
        => false;
    
    public bool IsConnectionConfirmation(ReadProperty property) => false;

    public bool IsConnectionConfirmation(WriteProperty property) => false;
}
