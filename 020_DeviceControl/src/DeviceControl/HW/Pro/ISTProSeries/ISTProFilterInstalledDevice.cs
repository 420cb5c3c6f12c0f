/*
 * Drives the mouse from the software side through a filter driver, building on
 * FilterInstalledDevice. It stays inert until a StartFilterDriver control delivers the device
 * serial; every CPI notification it raises is tagged with that serial, and most calls fail while
 * the serial is empty. The CPI switch values and the temporary CPI value are reset when the
 * assignment content changes, the filter driver starts or stops, the function-setting mode is
 * updated, or a discrete-CPI function fires. Button input runs the assigned function and records
 * whether a non-zero temporary CPI is currently in force.
 */
using DeviceControl.ISTPro;
using DeviceControl.SW.FilterDriver;
using DeviceControl.SW.FunctionExecute;
using DeviceControlPropertyCollector;
using Sytemex.ErrorCollector;
using Launcher;
using ReferenceSource;
using System;
using System.Linq;

namespace DeviceControl.HW.Pro.ISTProSeries;

internal sealed class ISTProFilterInstalledDevice
    : FilterInstalledDevice, ISwControlledDevice
{
    /// <summary>
    /// Cpiの設定値を初期値に戻す際に使う値
    /// cpi_switch配列のすべての値を "0" にする。
    /// "0" = ソフト側のCPIの値を使う指示
    /// </summary>
    private readonly ushort[] _cpiSwitchResetVal;

    //CPIの初期化時に使用
    private const ushort CPI_TEMP_RESET_VAL = 0x0000;

    /// <summary>
    /// CPI+にRAMの値を送信しているかどうかの状態を保持する
    /// ドライバーから値が送信されるたびに状態を更新し、
    /// ボタンが押されたときにドライバーから送信された値を適用するかどうかを判定する。
    /// </summary>
    public bool IsApplyHwCpiTemp { get; private set; } = false;

    /// <summary>
    /// Serial received from the filter driver. The empty array means no started driver session; it
    /// is set on StartFilterDriver and cleared on StopFilterDriver after the reset notifications
    /// are sent.
    /// </summary>
    private byte[] Serial { get; set; } = [];
    private IErrorLogger log;


    public ISTProFilterInstalledDevice(DeviceControlProperty setting, ControlledDeviceArgs controlledDeviceArgs, DeviceControlInfrastructure infrastructure, IErrorLogger logger)
    : base(setting, controlledDeviceArgs, infrastructure, logger)
    {
        log = logger;
        // The array length comes from the hardware config's cpi_switch count, and all elements
        // default to 0. For example, a count of 4 gives {0,0,0,0}, which ResetHwControlStateAll
        // sends on driver stop.
        _cpiSwitchResetVal = new ushort[setting.HardwareConfig.DeviceSettingSpecific.hw_device.hw.cpi_switch];
    }

    #region ISwControlledDevice

    /// <summary>
    ///  デバイス制御を開始する
    /// </summary>
    /// <returns>true:成功/false:失敗</returns>
    public bool Start(ControlledDeviceArgs args)
    {
        // Only stores the arguments. The real base.Start is deferred until the StartFilterDriver
        // control arrives with the serial.
        CurrentControlDevice = args;
        return true;
    }

    /// <summary>
    ///  デバイス制御を開始する
    /// </summary>
    /// <returns>true:成功/false:失敗</returns>
    bool ISwControlledDevice.Start(ControlledDeviceArgs args)
    {
        return Start(args);
    }

    /// <summary>
    /// デバイスの状態を更新する
    /// </summary>
    public override bool Update(ControlledDeviceArgs args)
    {
        // Before the device has started, the new arguments are just stored so that a later
        // StartFilterDriver uses them.
        if (CurrentState == State.Started)
        {
            //Assignment設定の変更を検出して、以前の動作設定をリセット
            if (CurrentControlDevice.AssignmentContentId != args.AssignmentContentId)
            {
                //CPIとCPI温度センサーの状態をリセット
                OnDeviceStateUpdate(ControlProperty.Hw_SetMaModeCpi, new ValueTuple<byte[], ushort[]>(Serial, args.FunctionSetting.HwDeviceOnly.cpi));
                ResetCpiTemp();
            }

            // The reset notifications above are sent even without a serial, but base.Update runs
            // only once a driver session exists.
            if (Serial.Equals(Array.Empty<byte>()))
            {
                return false; //デバイスが初期化されていない
            }
            return base.Update(args);
        }
        else
        {
            CurrentControlDevice = args;
        }
        return true;
    }

    /// <summary>
    /// デバイスの状態をDisconnectに更新する
    /// </summary>
    public bool Stop()
    {
        // Does nothing beyond reporting success; the base session is stopped only through the
        // StopFilterDriver control.
        return true;
    }

    /// <summary>
    /// デバイスの状態をDisconnectに更新する
    /// </summary>
    bool ISwControlledDevice.Stop()
    {
        return Stop();
    }

    /// <summary>
    /// 情報取得
    /// </summary>
    /// <param name="property"></param>
    /// <param name="value"></param>
    /// <see cref="ReadProperty"/>に応じた情報を返します
    public override object Read(ReadProperty property, object? value = null)
    {
        if (property == ReadProperty.BatteryLevel)
        {
            // Battery level is answered with -1 in every state, before the serial check.
            return -1;
        }

        if (Serial.Equals(Array.Empty<byte>()))
        {
            // Without a driver session the result is a boxed false, not a value of the requested
            // property's type.
            return false;
        }

        return base.Read(property);
    }

    /// <summary>
    /// デバイス制御の呼び出し
    /// </summary>
    /// <param name="property"></param>
    /// <param name="value"></param>
    public override bool Control(ControlProperty property, object? value = default)
    {
        switch (property)
        {
            case ControlProperty.StartFilterDriver:
                // The driver information must carry the serial that identifies this device in
                // later notifications.
                if (value is not IFilterDriverHwDeviceInfo Info)
                {
                    return false;
                }
                if (CurrentState == State.Started)
                {//filterDriver再起動や、filterdriverではないドライバで何らかの原因で「デバイスにソフトウェアCD情報を送信」が再度実行された時
                    return true;
                }
                // Starts with the arguments last stored by Start or Update.
                bool ret = base.Start(CurrentControlDevice);
                if (ret)
                {
                    // The serial is assigned before the CPI notifications so that they already
                    // carry it.
                    Serial = Info.Serial;
                    //CPIの値をデフォルトに戻す
                    OnDeviceStateUpdate(ControlProperty.Hw_SetMaModeCpi, new ValueTuple<byte[], ushort[]>(Serial, CurrentControlDevice.FunctionSetting.HwDeviceOnly.cpi));
                    ResetCpiTemp();
                }
                return ret;
            case ControlProperty.StopFilterDriver:
                if (CurrentState != State.Started)  //既にDisconnectか初期の状態ならtrueで帰る
                {
                    return true;
                }
                // The stop request must carry the same serial that started the session. A request
                // from another device returns false and leaves this session running.
                if (value is not IFilterDriverHwDeviceInfo sinfo || !Enumerable.SequenceEqual(this.Serial, sinfo.Serial))
                {
                    return false;
                }
                bool ret2 = base.Stop();
                if (ret2)
                {
                    // The reset is sent while the old serial is still set, so the hardware side
                    // can still match it; clearing it first would send an empty serial.
                    ResetHwControlStateAll();
                    this.Serial = [];
                }
                return ret2;
            case ControlProperty.UpdateFunctionSettingMode:

                // No early return here: after the reset, execution falls through to the serial
                // check and base.Control like any other property.
                ResetCpiTemp(); //プロファイル変更時にリセット
                break;
        }

        if (Serial.Equals(Array.Empty<byte>()))
        {
            return false;
        }
        // Every other property, and UpdateFunctionSettingMode after its reset, needs an active
        // driver session.
        return base.Control(property, value);
    }

    /// <summary>
    /// デバイスでボタンイベント検知時の処理
    /// </summary>
    /// <param name="value">イベント情報</param>
    /// <returns>true:制御成功/false:制御失敗</returns>
    protected override bool UpdateInput(ControlInputUpdateArgs? value)
    {
        if (value == default)
        {
            log.LogError("[ISTProFilterInstalledDevice] UpdateInput argument is null.");
            return false;
        }

        // The button is looked up in the settings of the current mode. An unassigned position, or
        // a null entry, is ignored with false.
        if (!CurrentControlDevice.FunctionSetting.GetButtonSetting(CurrentSettingMode).TryGetValue(value.ButtonPos, out DeviceControlPropertyCollector.Function? button) || button == default)
        {
            return false;
        }

        // The event's RandomId must match the assigned function's Guid, so events that do not
        // belong to the currently assigned function are dropped.
        if (!MappConfigDataAdapter.IsMatchAppFunctionId(value.RandomId, button.Guid))
        {
            return false;
        }

        FunctionRunOption option = new(
            value.AppButtonState, value.PressedFunction, value.ButtonPos,
            CurrentControlDevice.FunctionSetting.Gesture.GestureCollection, CurrentControlDevice.FunctionSetting.Gesture.ShowStroke,
            this.DeviceInstancePath,
            button.InputKey,
            CurrentControlDevice.CurrentForegroundAppFileName, //アプリケーション実行時の挙動をふるまう際に使用するアクティブウィンドウのexe名
            Installer, StateUpdateCallback, //デバイスの状態が更新された際に最終の設定状態を書き戻す必要があるのでInstaller経由で更新するため渡しておく
            IsApplyHwCpiTemp, //CPI直接設定を適用するかどうか
            CurrentControlDevice.FunctionSetting.HwDeviceOnly.cpi_temp
            );

        bool ret = FunctionRun.Execute(
           option,
           this.Gesture,
           new CrossLauncher(),  // UI プログラム起動インフラストラクチャへの参照
           SwapMouseButtonsWatcher, // マウス左右ボタン反転機能の参照
           (property, data) =>
            {
                //CPI直接設定の反映状態を保持する
                if (property == ControlProperty.Hw_SetMaModeCpiTempVal && data is ushort cpiTemp)
                {
                    // A value of 0 means reset, so any other value, for example 800, marks the
                    // temporary CPI as applied until the next reset.
                    IsApplyHwCpiTemp = cpiTemp != CPI_TEMP_RESET_VAL;
                }
                // Each state change from the function is wrapped as (serial, data) before it is
                // broadcast, matching the tuple shape the hardware controls require.
                OnDeviceStateUpdate(this, new DeviceStateBroadcastEventArgs(property, new ValueTuple<byte[], object?>(Serial, data)));
            }
        );

        return ret;
    }

    /// <summary>
    /// ドライバデバイスの状態を更新する際に呼び出されます。
    /// 主にデバイスのボタンにファンクション発火通知を受け取った際に、ICP-Serviceに初期状態に戻す為に必要かどうかを判定する。
    /// </summary>
    /// <param name="no"></param>
    /// <param name="pos"></param>
    /// <returns></returns>
    protected override bool StateUpdateCallback(SettingFunctionNumber no, ButtonType pos)
    {
        //ディスクリートCpiの場合はファンクション発火通知を受け取った時にCPI温度センサーを初期化する
        if (no == SettingFunctionNumber.DpiCycle)
        {
            // Only the discrete-CPI function clears the temporary CPI; other functions pass
            // straight to the base handling.
            ResetCpiTemp();
        }

        return base.StateUpdateCallback(no, pos);
    }

    /// <summary>
    /// デバイスの制御を初期化する
    /// </summary>
    private void ResetHwControlStateAll()
    {
        //CPIを初期化
        OnDeviceStateUpdate(ControlProperty.Hw_SetMaModeCpi, new ValueTuple<byte[], ushort[]>(this.Serial, _cpiSwitchResetVal));
        ResetCpiTemp();
    }

    /// <summary>
    /// CPI温度センサーを初期化する
    /// </summary>
    private void ResetCpiTemp()
    {
        //CPI温度センサーをOFF
        OnDeviceStateUpdate(ControlProperty.Hw_SetMaModeCpiTempVal, new ValueTuple<byte[], ushort>(this.Serial, CPI_TEMP_RESET_VAL));
        // The flag is cleared right after the notification is sent, whether or not the hardware
        // applied it, because the notification has no return value.
        this.IsApplyHwCpiTemp = false;
    }

    #endregion ISwControlledDevice
}
