/*
 * Provides the hardware link for the wireless dongle. Initialize opens a transmission and caches
 * the device information. Control and Read then require a (serial, argument) tuple whose serial
 * matches the dongle, except for reading the device information. Firmware update bypasses the
 * version check and reports its progress through DeviceStateUpdate. Factory reset, reboot, pairing
 * start and stop, port unpairing and the port reads need firmware at least at the configured
 * minimum with the same major version. Port queries are sized by the configured port count.
 */
using DeviceControl.G1000;
using DeviceControlPropertyCollector;
using Sytemex.ErrorCollector;
using ReferenceSource;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using static DeviceControl.HW.ProSeriesHwDefinitionConverter;

namespace DeviceControl.HW.Pro.G1000Series;

internal class G1000DeviceControl(
    string deviceInstancePath,
    StructDefinition.LinkNo linkNo,
    HardwareConfig hardwareConfig,
    IG1000HardwareService hardwareService,
    IErrorLogger logger)
    : ITargetG1000Device
{
    private readonly IG1000HardwareService hardwareService = hardwareService;
    private readonly IErrorLogger log = logger;

    public HwDeviceInformation DeviceInfo { get; private set; } = default!;
    public string DeviceInstancePath { get; } = deviceInstancePath;
    public byte LinkNo { get; } = (byte)linkNo;
    public byte ReportId { get; } = hardwareConfig.Feature.ReportID;
    /// <summary>
    /// Parsed from the dongle section of the config, so a malformed string makes the constructor
    /// throw.
    /// </summary>
    public Version SupportedFwVer { get; } = new(hardwareConfig.DongleSettingSpecific.min_supported_fw_ver);
    public ulong TransmissionId { get; private set; } = default!;
    public HwState State { get; private set; } = HwState.Invalid;
    /// <summary>
    /// The number of dongle ports, passed to the hardware service to size the arrays for pairing
    /// and connection state.
    /// </summary>
    public int PortCount { get; } = hardwareConfig.DongleSettingSpecific.port_num;

    public event EventHandler? DeviceStateUpdate;

    /// <summary>
    /// このフレームワークを呼び出しているオブジェクトにイベントを通知する
    /// </summary>
    /// <param name="notificationType"></param>
    /// <param name="data"></param>
    private void OnDeviceStateUpdate(DeviceStateNotificationType notificationType, object? data)
    {
        DeviceStateUpdate?.Invoke(this, new DeviceStateChangedEventArgs(notificationType, data));
    }

    #region Function

    /// <summary>
    /// デバイスの初期化。
    /// すでに初期化済みの場合はfalseを返す。
    /// </summary>
    /// <returns></returns>
    public bool Initialize()
    {
        // Re-initialization is refused; only a fresh instance in the Invalid state proceeds.
        if (State != HwState.Invalid)
        {
            log.LogError("[G1000DeviceControl] This instance has already initialized. Device:" + DeviceInstancePath);
            return false;
        }

        if (!hardwareService.Initialize(DeviceInstancePath, ReportId, LinkNo, out ulong transmissionId))
        {
            log.LogError("[G1000DeviceControl] Fail Initialize Func. Device:" + DeviceInstancePath);
            return false;
        }

        if (!hardwareService.GetDeviceInformation(DeviceInstancePath,
                                           ReportId,
                                           LinkNo,
                                           out StructDefinition.SytemexDeviceInformation dicDeviceInformation)
            || dicDeviceInformation.vendorId == 0
            || dicDeviceInformation.productId == 0)
        {
            log.LogError("[G1000DeviceControl] Fail Get DeviceInformation. Device:" + DeviceInstancePath);
            hardwareService.Destroy(transmissionId);
            return false;
        }

        // Device information and the transmission ID are stored only after the zero-ID checks
        // pass, and State becomes Initialized last.
        DeviceInfo = new HwDeviceInformation(dicDeviceInformation);

        TransmissionId = transmissionId;

        State = HwState.Initialized;
        return true;
    }

    /// <summary>
    /// デバイスの終了。
    /// </summary>
    /// <returns></returns>
    public bool Destroy()
    {
        return hardwareService.Destroy(LinkNo);
    }

    /// <summary>
    /// なにかしらのデバイスに対して通信を行う
    /// </summary>
    /// <see cref="ControlProperty"/>
    /// <param name="property"></param>
    /// <param name="value"></param>
    /// <returns>
    /// 送信成功時: true
    /// 送信失敗時: false
    /// </returns>
    public bool Control(ControlProperty property, object? value = null)
    {
        if (State == HwState.Invalid)
        {
            log.LogError($"[G1000DeviceControl] This instance is not initialized. Device:{DeviceInstancePath}, Property:{property}");
            return false;
        }

        // The same tuple rule as in the mouse controls: a non-null second element and a serial
        // equal to the dongle's.
        if (value is not ITuple t
            || t.Length != 2
            || t[0] is not byte[] serial
            || t[1] is not object args
            || !Enumerable.SequenceEqual(serial, DeviceInfo.SerialNumber))
        {
            return false;
        }

        FwUpdateInfo? fwUpdateInfo;
        // Because this branch returns before the version check, a dongle whose firmware fails that
        // check can still be updated.
        if (property == ControlProperty.Hw_UpdateFW)
        {
            fwUpdateInfo = args as FwUpdateInfo;
            if (fwUpdateInfo is null)
            {
                log.LogError($"[G1000DeviceControl] Invalid data type for FW update. Device:{DeviceInstancePath}, Property:{property}");
                return false;
            }

            return hardwareService.UpdateFw(DeviceInstancePath, TransmissionId, fwUpdateInfo.path, (percentage) =>
            {
                // Each progress report, a byte percentage, raises FwUpdateState with the cached
                // device information, so listeners can tell which dongle it belongs to.
                OnDeviceStateUpdate(DeviceStateNotificationType.FwUpdateState,
                    new ValueTuple<HwDeviceInformation, byte>(DeviceInfo, percentage));
            });
        }

        // Example with a minimum of 1.2.0: firmware 1.4.1 passes, 1.1.9 is older, and 2.0.0
        // differs in major version.
        if (SupportedFwVer > DeviceInfo.FwVersion || SupportedFwVer.Major != DeviceInfo.FwVersion.Major)
        {
            log.LogError($"[G1000DeviceControl] Unsupported FW version. Device:{DeviceInstancePath}, Property:{property}");
            return false;
        }

        return property switch
        {
            ControlProperty.Hw_FactoryReset
                => args is FactoryResetCategory[] categories && hardwareService.FactoryReset(DeviceInstancePath, TransmissionId, categories),
            ControlProperty.Hw_Reboot
                => hardwareService.RunReboot(DeviceInstancePath, TransmissionId),

            //Dongleのペアリング系API
            ControlProperty.Hw_StartDonglePairing =>
                args is byte sendPortNum && hardwareService.StartDongleParing(DeviceInstancePath, TransmissionId, sendPortNum),
            ControlProperty.Hw_StopDonglePairing =>
                hardwareService.StopDongleParing(DeviceInstancePath, TransmissionId),
            ControlProperty.Hw_RemovePortSetting =>
                RemovePortSettingAndNotify(args),

            _ => false,
        };
    }

    /// <summary>
    /// なにかしらの値を取得する
    /// </summary>
    /// <see cref="ReadProperty"/>に応じた情報を返します
    public object Read(ReadProperty property, object? args = null)
    {
        if (State == HwState.Invalid)
        {
            log.LogError($"[G1000DeviceControl] This instance is not initialized. Device:{DeviceInstancePath}, Property:{property}");
            return new object();
        }

        if (property == ReadProperty.Hw_Information)
        {
            // Device information is returned before the version and tuple checks, so callers can
            // read it with no arguments.
            return DeviceInfo;
        }

        if (SupportedFwVer > DeviceInfo.FwVersion || SupportedFwVer.Major != DeviceInfo.FwVersion.Major)
        {
            log.LogError($"[G1000DeviceControl] Unsupported FW version. Device:{DeviceInstancePath}, Property:{property}");
            // On unsupported firmware the result is a boxed false rather than an empty object.
            return false;
        }

        // The second element must be non-null, although no case below uses its value.
        if (args is not ITuple t
            || t.Length != 2
            || t[0] is not byte[] serial
            || t[1] == default
            || !Enumerable.SequenceEqual(serial, DeviceInfo.SerialNumber))
        {
            return new object();
        }

        switch (property)
        {
            // dongleの、ペアリング済みのポートのチェック

            case ReadProperty.GR10_PortPairedState:
                // Raw pairing records for PortCount ports are converted into a per-port state
                // array.
                if (!hardwareService.GetDonglePairedState(DeviceInstancePath,
                    TransmissionId,
                    out StructDefinition.BridgeMasterPairingInformation[] bridgeMasterPairingInformation, PortCount))
                {
                    log.LogError($"[G1000DeviceControl] Fail Get Dongle Paired State. Device:{DeviceInstancePath}, Property:{property}");
                }
                else
                {
                    return ToPortConnectStateArray(bridgeMasterPairingInformation);
                }
                // A failed query is logged and falls through to the empty object at the end.
                break;

            // Hardwareの接続状態を取得する

            case ReadProperty.Hw_IsPortConnect:
                // The connection query uses the report ID rather than the transmission ID and
                // yields one bool per port.
                if (!hardwareService.GetDeviceConnection(DeviceInstancePath, ReportId, out bool[] deviceConnection, PortCount))
                {
                    log.LogError($"[G1000DeviceControl] Fail Get Port Connect State. Device:{DeviceInstancePath}, Property:{property}");
                }
                else
                {
                    return deviceConnection;
                }
                break;

            case ReadProperty.Hw_IsPairing:
                // Returns the service's result boxed as a bool.
                return hardwareService.IsPairing(DeviceInstancePath, TransmissionId);

            default:
                break;
        }

        return new object();
    }

    /// <summary>
    /// G1000デバイスでは書き込み実行APIが公開されていない為、何もしない。
    /// </summary>
    /// <param name="property"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    public bool Write(WriteProperty property, object? value = default)
    {
        return false;
    }

    public bool IsConnectionConfirmation(ControlProperty property)
    {
        return false;
    }

    public bool IsConnectionConfirmation(ReadProperty property)
    {
        return false;
    }

    public bool IsConnectionConfirmation(WriteProperty property)
    {
        return false;
    }

    #endregion

    /// <summary>
    /// Dongleのポートペアリングを解除して、設定状態変更通知を行う
    /// </summary>
    /// <param name="data"></param>
    private bool RemovePortSettingAndNotify(object? data)
    {
        if (data is byte port)
        {
            if (!hardwareService.RemoveDonglePairedSetting(DeviceInstancePath, TransmissionId, port))
            {
                return false;
            }
            // The connection-changed notification is raised only after the service confirms the
            // unpairing, and its payload is an empty object.
            OnDeviceStateUpdate(DeviceStateNotificationType.OnDonglePortDeviceConnectionChanged, new());
        }
        else
        {
            // A port argument that is not a byte fails without calling the hardware.
            return false;
        }

        return true;
    }
}
