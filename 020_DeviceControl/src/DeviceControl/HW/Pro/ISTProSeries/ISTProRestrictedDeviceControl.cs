/*
 * Provides the hardware link for a mouse that is not connected by USB, offering only a narrow set
 * of operations. Initialize opens a transmission, reads the device information, and requires three
 * things before it enables external changes: the reported connection method must equal the
 * user-selected one, the firmware must be at least the minimum version, and the major version must
 * match. Control accepts only (serial, argument) tuples whose serial matches the device, and
 * handles only the mode switch, the CPI switch values and the temporary CPI. Firmware update and
 * writes are refused, and only device information can be read. Destroy releases the transmission
 * according to how far State has advanced.
 */
using DeviceControl.ISTPro;
using Sytemex.ErrorCollector;
using ReferenceSource;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using static DeviceControl.HW.ProSeriesHwDefinitionConverter;

namespace DeviceControl.HW.Pro.ISTProSeries;

internal class ISTProRestrictedDeviceControl(
    string deviceInstancePath,
    StructDefinition.LinkNo linkNo,
    byte reportId,
    string supportedFwVer,
    IISTProHardwareService hardwareService,
    string usbCompositeOrBtHidInstancePath,
    IErrorLogger logger,
    byte driverInterfaceNum = 0)
    : ITargetG1000Device
{
    private readonly IISTProHardwareService hardwareService = hardwareService;
    private readonly IErrorLogger logger = logger;

    #region Porperties

    /// <summary>
    /// Holds a placeholder until Initialize succeeds, and the methods that read it check State
    /// first.
    /// </summary>
    public HwDeviceInformation DeviceInfo { get; private set; } = default!;
    public string DeviceInstancePath { get; } = deviceInstancePath;
    public byte LinkNo { get; } = (byte)linkNo;
    public byte ReportId { get; } = reportId;
    /// <summary>
    /// The minimum version string is parsed in the constructor, so a malformed string makes the
    /// Version constructor throw during construction.
    /// </summary>
    public Version SupportedFwVer { get; } = new(supportedFwVer);
    public ulong TransmissionId { get; private set; } = default;
    public HwState State { get; private set; } = HwState.Invalid;
    public string UsbCompositeOrBtHidInstancePath { get; } = usbCompositeOrBtHidInstancePath;
    public byte DriverInterfaceNum { get; } = driverInterfaceNum;
    #endregion
    #region Event

    public event EventHandler? DeviceStateUpdate;

    /// <summary>
    /// このフレームワークを呼び出しているオブジェクトにイベントを通知する
    /// </summary>
    /// <param name="controlProperty"></param>
    /// <param name="data"></param>
    protected void OnDeviceStateUpdate(ControlProperty controlProperty, object? data)
    {
        DeviceStateUpdate?.Invoke(this, new DeviceStateBroadcastEventArgs(controlProperty, data));
    }

    #endregion
    #region Function

    /// <summary>
    /// デバイスの初期化。
    /// すでに初期化済みの場合はfalseを返す。
    /// </summary>
    /// <returns></returns>
    public bool Initialize()
    {
        if (State != HwState.Invalid)
        {
            logger.LogWarning("[ISTProRestrictedDeviceControl] This instance has already initialized. Device:" + DeviceInstancePath);
            return false;
        }

        // The transmission ID received here identifies every later call for this device.
        if (!hardwareService.Initialize(DeviceInstancePath, ReportId, LinkNo, out ulong transmissionId))
        {
            logger.LogError("[ISTProRestrictedDeviceControl] Fail Initialize Func. Device:" + DeviceInstancePath);
            return false;
        }

        // A zero vendor or product ID counts as failure even when the call itself reported
        // success.
        if (!hardwareService.GetDeviceInformation(DeviceInstancePath, ReportId, LinkNo, out StructDefinition.SytemexDeviceInformation dicDeviceInformation)
            || dicDeviceInformation.vendorId == 0
            || dicDeviceInformation.productId == 0)
        {
            logger.LogError("[ISTProRestrictedDeviceControl] Fail Get DeviceInformation. Device:" + DeviceInstancePath);
            hardwareService.Destroy(transmissionId);
            return false;
        }

        //コネクションをユーザーが選択されていないモードを選択していたら、初期化に失敗する。、
        //選んだタイミングでスイッチを有線モード以外に変更していたら、
        //ここで初期化に失敗する。スイッチラーを軸に、デバイスを再度選択して初期化する流れを期待する。
        if (dicDeviceInformation.connection.method != ProSeriesHwDefinitionConverter.ToConnectionType(dicDeviceInformation.connection.userSelectedConnectionMethod))
        {
            logger.LogError("[ISTProRestrictedDeviceControl] The connection type was not selected by the user. Device:" + DeviceInstancePath);
            hardwareService.Destroy(transmissionId);
            return false;
        }

        DeviceInfo = new HwDeviceInformation(dicDeviceInformation);

        // TransmissionId is stored only after the device-information and connection checks have
        // passed.
        TransmissionId = transmissionId;

        // Example with a minimum of 2.1.0: firmware 2.3.0 passes, 2.0.5 fails as older, and 3.0.0
        // fails on the major version. Because of short-circuiting, SetAllowExternalChanges is
        // attempted only when both version checks pass.
        if (SupportedFwVer.CompareTo(DeviceInfo.FwVersion) > 0
        || SupportedFwVer.Major != DeviceInfo.FwVersion.Major
        || !hardwareService.SetAllowExternalChanges(DeviceInstancePath, TransmissionId, true))
        {
            logger.LogError("[ISTProRestrictedDeviceControl] External Changes not allowed. Device:" + DeviceInstancePath);
            hardwareService.Destroy(TransmissionId);
            return false;
        }

        State = HwState.Initialized;
        return true;
    }

    /// <summary>
    /// デバイスの終了。
    /// </summary>
    /// <returns></returns>
    public bool Destroy()
    {
        // From HwIoInitialized the device I/O is torn down first, and the transmission is
        // destroyed only if that succeeds. Invalid yields false.
        bool ret = State switch
        {
            HwState.Initialized => hardwareService.Destroy(TransmissionId),
            HwState.HwIoInitialized => hardwareService.DestroyDeviceIo(TransmissionId) && hardwareService.Destroy(TransmissionId),
            _ => false,
        };
        // On failure State is left unchanged, so Destroy can be called again.
        if (ret)
        {
            State = HwState.Invalid;
        }
        return ret;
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
    public bool Control(ControlProperty property, object? value = default)
    {
        if (State == HwState.Invalid)
        {
            logger.LogError($"[ISTProRestrictedDeviceControl] This instance is not initialized. Device:{DeviceInstancePath}, Property:{property}");
            return false;
        }

        // The value must be a two-element tuple such as (serial, ushort[]), as
        // ISTProFilterInstalledDevice builds it. A null second element or a serial from another
        // device is rejected without logging.
        if (value is not ITuple t
            || t.Length != 2
            || t[0] is not byte[] serial
            || t[1] is not object args
            || !Enumerable.SequenceEqual(serial, DeviceInfo.SerialNumber))
        {
            return false;
        }

        //デバイスへのファームウェア更新は、サポートしない
        if (property == ControlProperty.Hw_UpdateFW)
        {
            return false;
        }


        // The same version rule as in Initialize is applied on every call before any hardware
        // command is sent.
        if (SupportedFwVer.CompareTo(DeviceInfo.FwVersion) > 0
            || SupportedFwVer.Major != DeviceInfo.FwVersion.Major)
        {
            logger.LogWarning($"[ISTProRestrictedDeviceControl] Unsupported FW version. Device:{DeviceInstancePath}, Property:{property}");
            return false;
        }

        switch (property)
        {
            case ControlProperty.Hw_ChangeHwControlMode:
                // The mode change is broadcast only after the hardware accepts it: true announces
                // StartFilterDriver and false announces StopFilterDriver, together with this device's
                // identity, the composite path and the interface number.
                if (args is not bool isHwControl || !hardwareService.SetMouseMode(DeviceInstancePath, TransmissionId, isHwControl))
                {
                    return false;
                }
                OnDeviceStateUpdate(
                               isHwControl ? ControlProperty.StartFilterDriver : ControlProperty.StopFilterDriver,
                               new ProSeriesDongleChildDeviceInfo(DeviceInfo.VendorId,
                                                DeviceInfo.ProductId,
                                                DeviceInfo.Revision,
                                                DeviceInfo.SerialNumber,
                                                UsbCompositeOrBtHidInstancePath,
                                                DriverInterfaceNum)
                               );

                return true;

            case ControlProperty.Hw_SetMaModeCpi:
                // Expects one value per CPI switch, and the values are volatile settings.
                return args is ushort[] cpis && hardwareService.SetCpiSwitchVolatileConfig(DeviceInstancePath, TransmissionId, cpis);

            case ControlProperty.Hw_SetMaModeCpiTempVal:
                if (args is ushort tempVal)
                {
                    // Sets the current CPI as a volatile value.
                    return hardwareService.SetCurrentCpiVolatileConfig(DeviceInstancePath, TransmissionId, tempVal);
                }
                return false;

            default:
                return false;
        }
    }

    /// <summary>
    /// なにかしらの値を取得する
    /// </summary>
    /// <see cref="ReadProperty"/>に応じた情報を返します
    public object Read(ReadProperty property, object? value = null)
    {
        if (State == HwState.Invalid)
        {
            logger.LogError($"[ISTProRestrictedDeviceControl] This instance is not initialized. Device:{DeviceInstancePath}, Property:{property}");
            return new object();
        }

        if (property == ReadProperty.Hw_Information)
        {
            return DeviceInfo;
        }

        // Every other readable property yields an empty object.
        return new object();
    }

    /// <summary>
    /// Restrictedデバイスでは書き込み実行APIが公開されていない為、何もしない。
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
        // Exactly the three properties that Control can carry out are marked as needing a
        // connection check; all reads and writes are not.
        return property == ControlProperty.Hw_ChangeHwControlMode
            || property == ControlProperty.Hw_SetMaModeCpi
            || property == ControlProperty.Hw_SetMaModeCpiTempVal;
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
}
