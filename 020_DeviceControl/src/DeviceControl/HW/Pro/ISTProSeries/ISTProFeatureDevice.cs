/*
 * Wraps the hardware link for one mouse and exposes it as a read-only controlled device. The
 * constructor picks a restricted control for any connection other than USB and the full control
 * for USB, and both get one HardwareService built on the caller's lock. Initialize must succeed
 * before Read and Write reach the hardware, and it also subscribes to the inner control's state
 * events, which are raised again here with this object as sender. Destroy unsubscribes and always
 * returns the state to Invalid, so Initialize can run again afterwards.
 */
using ApiDelegate;
using DeviceControl.ISTPro;
using DeviceControlPropertyCollector;
using DeviceDetection;
using Sytemex.ErrorCollector;
using ReferenceSource;
using System;
using System.Threading;

namespace DeviceControl.HW.Pro.ISTProSeries;

internal sealed class ISTProFeatureDevice
    : IReadOnlyControlledDevice
{
    //エラーログ出力用
    private readonly IErrorLogger log;

    public ushort VendorId { get; }
    public ushort ProductId { get; }
    public ushort Revision { get; }
    public ushort RevisionUi { get; }
    public string UsbCompositeOrBtHidInstancePath { get; }
    public string DeviceInstancePath { get; set; }

    public event EventHandler? DeviceStateUpdate;
    /// <summary>
    /// Starts as Invalid and is set to Initialized only by a successful Initialize; Destroy sets it
    /// back to Invalid.
    /// </summary>
    public State CurrentState { get; private set; } = State.Invalid;
    public IHwDeviceControl IhwDeviceControl { get; private set; }
    public DeviceType DeviceType { get; }

    /// <summary>
    /// コンストラクタ
    /// </summary>
    /// <param name="setting"></param>
    /// <param name="istProLockSlim"></param>
    /// <param name="logger"></param>
    public ISTProFeatureDevice(DeviceControlProperty setting, ReaderWriterLockSlim istProLockSlim, IErrorLogger logger)
    {
        DeviceInstancePath = setting.DeviceInstancePath;
        VendorId = setting.VendorId;
        ProductId = setting.ProductId;
        Revision = setting.Revision;
        RevisionUi = setting.RevisionUi;
        UsbCompositeOrBtHidInstancePath = setting.UsbCompositeOrBtHidInstancePath;
        DeviceType = setting.DeviceType;
        log = logger;

        // The ReaderWriterLockSlim from the caller is passed unchanged to the hardware service,
        // and both control variants below share this one service instance.
        HardwareService hardwareService = new(istProLockSlim, log);
        // Every non-USB connection type gets the restricted control. The constructor arguments are
        // identical in both branches, so only the class differs.
        if (setting.ConnectionType != ConnectionType.USB)
        {
            IhwDeviceControl = new ISTProRestrictedDeviceControl(
                setting.DeviceInstancePath,
                StructDefinition.LinkNo.OnBoardMouse,
                setting.HardwareConfig.Feature.ReportID,
                setting.HardwareConfig.DeviceSettingSpecific.hw_device.min_supported_fw_ver,
                hardwareService,
                UsbCompositeOrBtHidInstancePath,
                log,
                setting.MultiInterfaceNumber);
        }
        else
        {
            IhwDeviceControl = new ISTProDeviceControl(
                setting.DeviceInstancePath,
                StructDefinition.LinkNo.OnBoardMouse,
                setting.HardwareConfig.Feature.ReportID,
                setting.HardwareConfig.DeviceSettingSpecific.hw_device.min_supported_fw_ver,
                hardwareService,
                UsbCompositeOrBtHidInstancePath,
                log,
                setting.MultiInterfaceNumber);
        }
    }

    /// <summary>
    /// IHwDeviceControlから状態更新通知を受け取る
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnDeviceControlStateUpdate(object? sender, EventArgs e)
    {
        DeviceStateUpdate?.Invoke(this, e);
    }

    #region IReadOnlyControlledDevice

    /// <summary>
    /// 初期化 (デバイス情報更新/ハードウェアに予め備わっている機能の初期設定)
    /// </summary>
    /// <returns></returns>
    public bool Initialize()
    {
        // A second Initialize is refused without touching the hardware. A failed inner Initialize
        // leaves the state at Invalid, so the call can simply be retried.
        if (CurrentState != State.Invalid)
        {
            log.LogError("[ISTProFeatureDevice] This instance is already initialized or in an invalid state. Device:" + DeviceInstancePath);
            return false;
        }
        var ret = IhwDeviceControl.Initialize();
        if (ret)
        {
            CurrentState = State.Initialized;
            // The handler is attached only after success, so a failed initialization leaves no
            // subscription behind; Destroy removes it again.
            IhwDeviceControl.DeviceStateUpdate += OnDeviceControlStateUpdate;
        }

        return ret;
    }

    /// <summary>
    /// IHwDeviceControl のDestroyを呼び出す
    /// </summary>
    /// <returns></returns>
    public bool Destroy()
    {
        // The inner Destroy runs whatever the current state is. Its result is returned, but the
        // local state becomes Invalid even when it reports false.
        var ret = IhwDeviceControl.Destroy();
        IhwDeviceControl.DeviceStateUpdate -= OnDeviceControlStateUpdate;
        CurrentState = State.Invalid;
        return ret;
    }

    /// <summary>
    /// 値を取得する
    /// </summary>
    /// <param name="property">要求する値</param>
    /// <param name="value">引数</param>
    /// <returns>
    /// 取得成功時: 上記記述の型
    /// 取得失敗時: 空のobjectを返却する
    /// 注意：返却される型は固定ではない為、呼び出し側で適切な型の判定を行ってください
    /// </returns>
    public object Read(ReadProperty property, object? value = null)
    {
        if (this.CurrentState == State.Invalid)
        {
            log.LogError($"[ISTProFeatureDevice] " +
                $"This instance is not initialized." +
                $" Device:{this.DeviceInstancePath}, Property:{property}");
            // On refusal this returns a plain new object rather than null, so callers that
            // type-check the result see an unmatched type instead of a null reference.
            return new object();
        }

        return IhwDeviceControl.Read(property, value);
    }

    /// <summary>
    /// デバイス制御
    /// </summary>
    /// <param name="property">デバイス制御項目</param>
    /// <param name="value">制御に必要な引数</param>
    /// <returns>true:成功/false:失敗</returns>
    public bool Control(ControlProperty property, object value)
    {
        return IhwDeviceControl.Control(property, value);
    }

    /// <summary>
    /// デバイスへの値の書き込み
    /// </summary>
    /// <param name="property">書き込む項目</param>
    /// <param name="value">書き込み情報</param>
    /// <returns>true:成功/false:失敗</returns>
    public bool Write(WriteProperty property, object value)
    {
        if (CurrentState == State.Invalid)
        {
            log.LogError($"[ISTProFeatureDevice] " +
                $"This instance is not initialized. " +
                $"Device:{DeviceInstancePath}, Property:{property}");
            return false;
        }

        // The inner control decides success; this layer only guards against use before Initialize.
        var ret = IhwDeviceControl.Write(property, value);

        return ret;
    }
    #endregion
}
