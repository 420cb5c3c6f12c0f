/*
 * Wraps a dongle device and the devices paired to its ports behind one interface. Read, Control
 * and Write take a (serial, payload) tuple and send it to the dongle controller or to the
 * paired-device controller whose serial matches, which is held in PairingDeviceMap. Initialize
 * sets up the dongle controller, forwards its state events, and may start a one-second timer. The
 * timer callback, UpdatePortStatus, polls port connection, creates or removes paired-device
 * controllers, and watches a pending pairing. Destroy stops the timer, waits for any running poll
 * through a shared lock object and flag, then tears down every controller. Arrivals, removals and
 * pairing timeouts reach subscribers through DeviceStateUpdate.
 */
using Sytemex.ErrorCollector;
using ValreDex;
using ValreDex.StructDefinition;
using ReferenceSource;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using DeviceControlPropertyCollector;

namespace DeviceControl.G1000Series
{
    internal sealed class G1000FeatureDevice : IReadOnlyControlledDevice
    {
        /// <summary>
        /// Sentinel port index meaning "no port". ToPortIndex returns it for any link number that
        /// is not a paired device, and as the default for InitPairingTemp it leaves
        /// IsPairingInProgress false.
        /// </summary>
        private const Byte DISABLE_DONGLE_PORT_INDEX = 0xFF;
        private readonly IErrorLogger log;
        /// <summary>
        /// The same lock instance is handed to every HardwareService created here, for the dongle
        /// and for paired devices alike.
        /// </summary>
        private readonly ReaderWriterLockSlim _dongleLockSlim;
        public ushort VendorId { get; }
        public ushort ProductId { get; }
        public ushort Revision { get; }
        public ushort RevisionUi { get; }
        public string UsbCompositeOrBtHidInstancePath { get; }
        public string DeviceInstancePath { get; }
        public DeviceType DeviceType { get; }
        public ControlledDeviceArgs CurrentControlDevice { get; }
        public event EventHandler DeviceStateUpdate;
        public State CurrentState { get; private set; }
        /// <summary>
        /// Paired-device controllers keyed by link number. UpdatePortStatus fills it on the timer
        /// thread, RemovePortDevice empties it, and Control(Hw_UpdatePortDevice) replaces entries
        /// from caller threads, so it is a ConcurrentDictionary.
        /// </summary>
        private ConcurrentDictionary<LinkNo, IControlledTargetG1000Device> PairingDeviceMap { get; set; }
        /// <summary>
        /// 親機のIF
        /// </summary>
        public IControlledTargetG1000Device ControlledHwDevice { get; private set; }
        // 親機構成情報
        public HardwareConfig HardwareConfig { get; }

        /// <summary>親機自身のlinkNo</summary>
        private LinkNo LinkNo { get; } = LinkNo.Dongle;

        /// <summary>ペアリング対象 0始まり</summary>
        private byte PairingPortIndex { get; set; } = DISABLE_DONGLE_PORT_INDEX;

        /// <summary>
        /// Set by InitPairingTemp when given a real port index. While true, each timer tick asks
        /// the dongle for Hw_IsPairing, and the flag is cleared once the dongle reports that
        /// pairing has ended.
        /// </summary>
        private Boolean IsPairingInProgress { get; set; }

        /// <summary>
        /// Address of the target port taken before pairing started. If the same address is read
        /// back after pairing ends, UpdatePortStatus raises OnPairingTimeout.
        /// </summary>
        private UInt32 PrePairingAddress { get; set; }

        /// <summary>
        /// Created stopped. Initialize may start it with a 1000 ms due time and period, Destroy
        /// stops it, and a successful dongle factory reset disposes it.
        /// </summary>
        public Timer PortConnectionCheckTimer { get; }
        /// <summary>
        /// Guarded by _portConnectionCheckLockObj. It is true while a tick runs, so overlapping
        /// ticks return at once, and Destroy leaves it set so later ticks also return until
        /// Initialize clears it.
        /// </summary>
        private Boolean IsRunPortConnectionCheck { get; set; } = false;
        private readonly object _portConnectionCheckLockObj = new object();

        /// <summary>
        /// Copies identity fields from the setting and builds the dongle controller on
        /// LinkNo.Dongle with its own HardwareService over the shared lock. No device call is made
        /// until Initialize.
        /// </summary>
        public G1000FeatureDevice(
            DeviceControlProperty setting,
            ReaderWriterLockSlim dongleLockSlim,
            IErrorLogger logger)
        {
            this.DeviceInstancePath = setting.DeviceInstancePath;
            this.UsbCompositeOrBtHidInstancePath = setting.UsbCompositeOrBtHidInstancePath;
            this.VendorId = setting.VendorId;
            this.ProductId = setting.ProductId;
            this.Revision = setting.Revision;
            this.RevisionUi = setting.RevisionUi;
            this.DeviceType = setting.DeviceType;
            this.CurrentControlDevice = new ControlledDeviceArgs(setting.FunctionSettingSelector);
            this.ControlledHwDevice = new G1000DeviceControl(setting.DeviceInstancePath,
                LinkNo.Dongle,
                setting.HardwareConfig,
                new HardwareService(dongleLockSlim, logger),
                logger);  // 親機
            this.HardwareConfig = setting.HardwareConfig;

            this._dongleLockSlim = dongleLockSlim;
            this.log = logger;

            PairingDeviceMap = new ConcurrentDictionary<LinkNo, IControlledTargetG1000Device>();

            // Timeout.Infinite for both due time and period creates the timer disabled.
            PortConnectionCheckTimer = new Timer(this.UpdatePortStatus, null, Timeout.Infinite, Timeout.Infinite);

        }
        /// <summary>
        /// Wraps a notification type and payload in DeviceStateChangedEventArgs and raises
        /// DeviceStateUpdate with this instance as sender.
        /// </summary>
        private void OnDeviceStateUpdate(DeviceStateNotificationType notificationType, Object data)
        {
            this.DeviceStateUpdate?.Invoke(this, new DeviceStateChangedEventArgs(notificationType, data));
        }
        /// <summary>
        /// Attached to the events of child controllers. It re-raises their args with this instance
        /// as sender, so subscribers see a single source.
        /// </summary>
        private void OnDeviceStateUpdate(Object sender, EventArgs e)
        {
            this.DeviceStateUpdate?.Invoke(this, e);
        }
        public Boolean Initialize()
        {
            // If the dongle controller fails to initialize, this returns false with CurrentState
            // and event wiring left as they were.
            Boolean result = ControlledHwDevice.Initialize();
            if (result == false)
            {
                return false;
            }
            CurrentState = State.Initialized;
            // 親機制御からのイベント発行をこのクラスで行うための登録メソッド
            ControlledHwDevice.DeviceStateUpdate += this.OnDeviceStateUpdate;
            // Clears the flag that an earlier Destroy left set, so timer ticks can run again.
            lock (_portConnectionCheckLockObj)
            {
                IsRunPortConnectionCheck = false;
            }

            // Polling starts only when the dongle firmware major equals
            // DongleSettingSpecific.fw_major. Otherwise no paired-device controllers are created
            // and pairing timeouts are not detected.
            if(ControlledHwDevice.DeviceInfo.firmware.firmVersion.major == HardwareConfig.DongleSettingSpecific.fw_major)
            {
                // 親機のfw_majorが1.x系ならМonitor pairingテーブル変更ができない為、ポート状態取得を行わない
                PortConnectionCheckTimer.Change(1000, 1000);
            }

            return true;
        }
        /// <summary>
        /// Start, Update and Stop do no work and report success.
        /// </summary>
        public Boolean Start(ControlledDeviceArgs args)
        {
            return true;
        }
        public Boolean Update(ControlledDeviceArgs args)
        {
            return true;
        }
        public Boolean Stop()
        {
            return true;
        }
        public Boolean Destroy()
        {
            try
            {
                // Change(-1, -1) stops the timer. ObjectDisposedException is ignored because a
                // dongle factory reset in Control may already have disposed it.
                PortConnectionCheckTimer.Change(-1, -1);
            }
            catch (ObjectDisposedException)
            {
            }
            // Waits until a running tick pulses from its finally block, then claims the flag. This
            // keeps any later tick from touching controllers while they are being destroyed.
            lock (_portConnectionCheckLockObj)
            {
                while (IsRunPortConnectionCheck)
                {
                    Monitor.Wait(_portConnectionCheckLockObj);
                }
                IsRunPortConnectionCheck = true;
            }
            // result is ANDed with each Destroy call, and &= on bool does not short-circuit, so
            // every paired controller is destroyed even after a failure.
            Boolean result = ControlledHwDevice.Destroy();
            foreach (IControlledTargetG1000Device pairingHw in PairingDeviceMap.Values)
            {
                result &= pairingHw.Destroy();
            }
            // The handler is detached and the state set to Invalid only when every destroy
            // succeeded. PairingDeviceMap keeps its entries either way.
            if (result == true)
            {
                ControlledHwDevice.DeviceStateUpdate -= this.OnDeviceStateUpdate;
                this.CurrentState = State.Invalid;
            }
            return result;
        }
        // 親機、子機に関わらず使用する
        public Object Read(ReadProperty property, Object value = null)
        {
            // Before Initialize this returns a boxed int -1 rather than false or null.
            if (this.CurrentState == State.NotInitialized)
            {
                log.LogError($"[G1000FeatureDevice] This instance is not initialized. " +
                                  $"Device:{this.DeviceInstancePath}, Property:{property}", nameof(this.Read));
                return -1;
            }

            // A (serial, non-null payload) tuple routes the read to the device that owns that
            // serial. Any other value falls through to the dongle-level properties in the switch
            // below.
            if (value is ITuple tuple && tuple.Length == 2 &&
                tuple[0] is byte[] readSerial && tuple[1] is not null)
            {
                // 親機、子機が取得可能なプロパティ
                (LinkNo linkNo, IControlledTargetG1000Device readHw) = GetControlledHwDevice(readSerial);

                // 存在しないデバイスを読んでも無意味なためサーバアクセスを行わない
                if (linkNo != LinkNo.Dongle && readHw != null && readHw.IsConnectionConfirmation(property))
                {
                    // 親機の子機ポート物理接続状態を確認する
                    if (this.ControlledHwDevice.Read(ReadProperty.Hw_IsPortConnect,
                            (ControlledHwDevice.DeviceInfo.serialNumber, new object())) is not bool[] isPortConnect)
                    {
                        // A failed port-state read returns false to the caller, not -1.
                        log.LogError($"[G1000FeatureDevice] Failed to read port connection state." +
                                          $" Device:{this.DeviceInstancePath}, Property:{property}", nameof(this.Read));
                        return false;
                    }

                    // DonglePairedDevice1..3 map to indices 0..2; for example, a device on
                    // DonglePairedDevice2 is checked at isPortConnect[1].
                    int portIndex = ToPortIndex(linkNo);

                    // The length test guards a short array. A port reported as disconnected
                    // returns false without sending the read to the paired device.
                    if (isPortConnect.Length <= portIndex || isPortConnect[portIndex] == false)
                    {
                        //未接続だったらreadしない
                        return false;
                    }
                }

                if (readHw != null)
                {
                    // Forwards a new tuple made of the same serial and payload.
                    return readHw.Read(property, (readSerial, tuple[1]));
                }

                // Reached when no controller matched the serial; the caller gets a bare object.
                return new Object();
            }

            switch (property)
            {
                case ReadProperty.Hw_Information:
                    return this.ControlledHwDevice.Read(property);
                // Builds a map keyed by 0-based port number. For example, with port_num 3 and
                // controllers only on DonglePairedDevice1 and DonglePairedDevice3, the keys are 0
                // and 2.
                case ReadProperty.Hw_PortDeviceInfoMap:
                    // DictionaryInfoをかえすプロパティはここで返す
                    Dictionary<Byte, SytemexDeviceInformation> portDevInfoMap = [];
                    
                    // ToLinkNo only knows ports 1..3, so a port_num above 3 yields LinkNo.None for
                    // the extra ports and they are never found.
                    for (Byte portNum = 0; portNum < this.HardwareConfig.DongleSettingSpecific.port_num; portNum++)
                    {
                        LinkNo linkNo = ToLinkNo((byte)(portNum + 1));
                        if (PairingDeviceMap.ContainsKey(linkNo))
                        {
                            // Ports whose Hw_Information read is not SytemexDeviceInformation are
                            // left out of the map.
                            if (PairingDeviceMap[linkNo].Read(ReadProperty.Hw_Information) is
                                SytemexDeviceInformation readDevInfo)
                            {
                                portDevInfoMap[portNum] = readDevInfo;
                            }
                        }
                    }
                    return portDevInfoMap.AsReadOnly();
                // Without a tuple, properties other than the two above return a bare object.
                default:
                    return new Object();
            }
        }

        public Boolean Control(ControlProperty property, Object value)
        {
            if (this.CurrentState == State.NotInitialized)
            {
                this.log.LogError($"[G1000FeatureDevice] This instance is not initialized." +
                                  $" Device:{this.DeviceInstancePath}, Property:{property}", nameof(this.Control));
                return false;
            }

            // これより下部はプロパティに該当するデバイスのインスタンスを変数に格納する処理
            if (value is not ITuple tuple || tuple.Length != 2 || tuple[0] is not byte[] serial || tuple[1] is null)
            {
                // Unlike Write, a malformed value is rejected here without logging.
                return false;
            }

            // VIDのBlockList/AllowList変更時にデバイスインスタンス情報を更新する
            if (property == ControlProperty.Hw_UpdatePortDevice)
            {
                // クラス、シリアルの取得
                if (tuple[1] is not ITuple classConfigTuple || classConfigTuple.Length != 2 ||
                    classConfigTuple[0] is not DeviceClassType classType ||
                    classConfigTuple[1] is not HardwareConfig classHardwareConfig)
                {
                    // ありえないエラー
                    log.LogError($"[G1000FeatureDevice] Invalid data format for property." +
                                      $" Device:{this.DeviceInstancePath}, Property:{property}", nameof(this.Control));
                    return false;
                }

                // 該当シリアルがあるかチェック
                foreach (LinkNo linkno in this.PairingDeviceMap.Keys)
                {
                    // Finds the paired controller whose reported serial equals the given serial.
                    // Only the first match is handled, and no match falls through to return false.
                    if (PairingDeviceMap[linkno].Read(ReadProperty.Hw_Information) is SytemexDeviceInformation updateinfo &&
                        serial.SequenceEqual(updateinfo.serialNumber))
                    {
                        //子機のインスタンス置き換え
                        try
                        {
                            IControlledTargetG1000Device previousHw = this.PairingDeviceMap[linkno];
                            // Only DeviceType.ISTProSeries gets a new
                            // ISTProRestrictedDeviceControl on the same link. It uses the dongle's
                            // ReportID, fw_major from the supplied config and
                            // ToInterfaceNumber(linkno). Every other class keeps the existing
                            // controller object.
                            this.PairingDeviceMap[linkno] = (DeviceType)classType switch
                            {
                                DeviceType.ISTProSeries =>
                                // ISTProの場合はクラスの置き換えを行う。
                                    new ISTProSeries.ISTProRestrictedDeviceControl(
                                    this.DeviceInstancePath,
                                    linkno,
                                    this.HardwareConfig.Feature.ReportID,
                                    fw_major: classHardwareConfig.DeviceSettingSpecific.hw_device.fw_major,
                                    new HardwareService(this._dongleLockSlim, log),
                                    this.UsbCompositeOrBtHidInstancePath,
                                    log,
                                    interface_num: ToInterfaceNumber(linkno)
                                   ),
                                _ => 
                                // その他のクラスの場合はそのまま。
                                 this.PairingDeviceMap[linkno],
                            };
                            // The old controller is detached and destroyed only when it was
                            // actually replaced, so a kept controller stays alive.
                            if (previousHw != this.PairingDeviceMap[linkno])
                            {
                                previousHw.DeviceStateUpdate -= this.OnDeviceStateUpdate;
                                previousHw.Destroy();
                            }
                        }
                        catch (Exception ex)
                        {
                            // The exception is logged, and processing continues with whatever
                            // controller is now in the map.
                            log.LogError($"{ex} Device:{this.DeviceInstancePath}, Property:{property}", nameof(Control));

                        }
                        
                        // Wires and initializes the controller now in the map. If that fails, the
                        // controller is detached, destroyed and removed, so a later tick recreates
                        // a generic controller if the port is still connected.
                        this.PairingDeviceMap[linkno].DeviceStateUpdate += this.OnDeviceStateUpdate;
                        if (!this.PairingDeviceMap[linkno].Initialize())
                        {
                            this.PairingDeviceMap[linkno].DeviceStateUpdate -= this.OnDeviceStateUpdate;
                            this.PairingDeviceMap[linkno].Destroy();
                            this.PairingDeviceMap.Remove(linkno, out _);
                            return false;
                        }

                        // 成功していたら置き換え後のデバイス情報で通知
                        OnDeviceStateUpdate(DeviceStateNotificationType.OnInitDonglePortDevice, updateinfo);
                        return true;
                    }
                }

                return false;
            }

            // wedbackDongleのペアリング開始時にTempを初期化する
            // 再ペアリング時に連続接続状態で一旦、非接続状態をチェックする為に過去のアドレスを残しておく
            if (property == ControlProperty.Hw_StartDonglePairing && tuple[1] is Byte startDonglePort)
            {
                // The target port and its pre-pairing address are recorded before the request
                // reaches the dongle, so the address reflects the state before pairing can change
                // it.
                this.InitPairingTemp(startDonglePort);
            }

            // 親機、子機が設定可能なプロパティ
            (LinkNo linkNo, IControlledTargetG1000Device writeHw) = GetControlledHwDevice(serial);

            // 存在しないデバイスを書いても無意味なためサーバアクセスを行わない
            if (linkNo != LinkNo.Dongle && writeHw != null && writeHw.IsConnectionConfirmation(property))
            {
                // 親機の子機ポート物理接続状態を確認する
                if (this.ControlledHwDevice.Read(ReadProperty.Hw_IsPortConnect,
                        (ControlledHwDevice.DeviceInfo.serialNumber, new object())) is not bool[] isPortConnect)
                {
                    // Unlike Read and Write, a failed port-state read returns false here without
                    // logging.
                    return false;
                }

                int portIndex = ToPortIndex(linkNo);

                if (isPortConnect.Length <= portIndex || isPortConnect[portIndex] == false)
                {
                    return false;
                }
            }

            // An unknown serial leaves writeHw null, which yields false. The original tuple is
            // passed through unchanged.
            bool ret = writeHw?.Control(property, value) ?? false;



            if (ret)
            {
                switch (property)
                {
                    case ControlProperty.Hw_FactoryReset:
                        // A factory reset of a paired device leaves the timer running. A factory
                        // reset of the dongle disposes the timer, so no further polling ticks are
                        // scheduled.
                        if (this.ControlledHwDevice != writeHw)
                        {
                            break;
                        }
                        this.PortConnectionCheckTimer.Dispose();
                        break;

                    case ControlProperty.Hw_StopDonglePairing:
                        // Resets to the sentinel index, which clears IsPairingInProgress so the
                        // timer stops watching pairing.
                        this.InitPairingTemp();
                        break;
                }
            }
            return ret;
        }

        // 親機、子機問わず使用する
        public Boolean Write(WriteProperty property, Object value)
        {
            // Applies the same routing and port-connection guard as Control, but logs each
            // failure. No property has a follow-up side effect here.
            if (this.CurrentState == State.NotInitialized)
            {
                this.log.LogError("[G1000FeatureDevice] This instance is not initialized." +
                                  $" Device:{this.DeviceInstancePath}, Property:{property}", nameof(this.Write));
                return false;
            }

            if (value is not ITuple tuple || tuple.Length != 2 || tuple[0] is not byte[] serial || tuple[1] is null)
            {
                log.LogError("[G1000FeatureDevice] Invalid value format." +
                                  $" Device:{this.DeviceInstancePath}, Property:{property}", nameof(this.Write));
                return false;
            }

            // 親機、子機が設定可能なプロパティ
            (LinkNo linkNo, var writeHw) = GetControlledHwDevice(serial);

            // 存在しないデバイスを書いても無意味なためサーバアクセスを行わない
            if (linkNo != LinkNo.Dongle && writeHw != null && writeHw.IsConnectionConfirmation(property))
            {
                // 親機の子機ポート物理接続状態を確認する
                if (this.ControlledHwDevice.Read(ReadProperty.Hw_IsPortConnect,
                        (ControlledHwDevice.DeviceInfo.serialNumber, new object())) is not bool[] isPortConnect)
                {
                    log.LogError("[G1000FeatureDevice] Failed to read port connection state." +
                                      $" Device:{this.DeviceInstancePath}, Property:{property}",
                        nameof(this.Write));
                    return false;
                }

                // byteSearch is the 0-based port index, as in Read.
                int byteSearch = ToPortIndex(linkNo);

                if (isPortConnect.Length <= byteSearch || isPortConnect[byteSearch] == false)
                {
                    log.LogError("[G1000FeatureDevice] Port is not connected." +
                                      $" Device:{this.DeviceInstancePath}, Property:{property}", 
                        nameof(this.Write));
                    return false;
                }
            }

            // A null writeHw, meaning no device matched the serial, counts as a failed write and
            // is logged.
            bool ret = writeHw?.Write(property, value) ?? false;
            if (!ret)
            {
                log.LogError($"[G1000FeatureDevice] Failed to write property." +
                                  $" Device:{this.DeviceInstancePath}, Property:{property}", nameof(this.Write));
            }

            return ret;
        }
        private void UpdatePortStatus(object? o)
        {
            bool bStatus;
            // Returns if a previous tick is still running or Destroy holds the flag. Otherwise the
            // flag is claimed and later cleared in finally.
            lock (_portConnectionCheckLockObj)
            {
                if (IsRunPortConnectionCheck)
                {
                    return;
                }
                IsRunPortConnectionCheck = true;
            }

            try
            {
                // Any result other than a bool[] ends the tick, which still passes through
                // finally.
                if (this.ControlledHwDevice.Read(ReadProperty.Hw_IsPortConnect,
                        (ControlledHwDevice.DeviceInfo.serialNumber, new object())) is not bool[] isPortConnect)
                    return;

                // Removals run in a first pass before additions. For example, [true, false, true]
                // removes DonglePairedDevice2 and then checks ports 1 and 3 for new controllers.
                // The i + 1 is needed because ToLinkNo is 1-based.
                for (byte i = 0; i < isPortConnect.Length; i++)
                {
                    LinkNo linkNo = ToLinkNo((byte)(i + 1));
                    if (isPortConnect[i] == false)
                    {
                        //接続なし
                        RemovePortDevice(linkNo);
                    }
                }

                for (byte i = 0; i < isPortConnect.Length; i++)
                {
                    LinkNo linkNo = ToLinkNo((byte)(i + 1));
                    if (isPortConnect[i] == true)
                    {
                        //接続あり
                        if (this.PairingDeviceMap.ContainsKey(linkNo) == false)
                        {
                            try
                            {
                                // A newly connected port starts with a GenericHwDeviceControl.
                                // Control(Hw_UpdatePortDevice) can later swap it for a
                                // class-specific controller.
                                var pairingHw = new GenericHwDeviceControl(this.DeviceInstancePath, linkNo,
                                    this.HardwareConfig.Feature.ReportID,
                                    new HardwareService(this._dongleLockSlim, log),
                                    log);

                                // The arrival event is raised only when initialize succeeds, the
                                // info read succeeds and the add wins. Otherwise nothing is stored
                                // and the next tick tries again.
                                if (pairingHw.Initialize()
                                    && pairingHw.Read(ReadProperty.Hw_Information) is SytemexDeviceInformation connectedDevice
                                    && PairingDeviceMap.TryAdd(linkNo, pairingHw))
                                {
                                    //wedbackDongleの場合、Dongle＋orpheusMonitorをinstanceeに登録して初期化
                                    FilterDriverHwDongleInfo hwDongleInfo = new FilterDriverHwDongleInfo(
                                        connectedDevice.serialNumber, connectedDevice.vendorId,
                                        connectedDevice.productId, connectedDevice.revision,
                                        UsbCompositeOrBtHidInstancePath, ToInterfaceNumber(linkNo));
                                    //ControlledHubにアタッチ用イベントを発行(接続先DeviceからDongleの認識用)
                                    OnDeviceStateUpdate(DeviceStateNotificationType.OnArrivalDonglePortDevice, hwDongleInfo);
                                }
                            }
                            catch (Exception e)
                            {
                                // The exception is logged, and the port is retried on the next
                                // tick because nothing was added for it.
                                log.LogError(e.ToString(), nameof(UpdatePortStatus));
                            }
                        }
                    }
                }

                //ペアリング状態を確認する
                if (this.IsPairingInProgress)
                {
                    if (this.ControlledHwDevice.Read(ReadProperty.Hw_IsPairing, (ControlledHwDevice.DeviceInfo.serialNumber, new object())) is bool status)
                        bStatus = status;
                    else
                        return;
                }
                else
                {
                    return;
                }

                // While the dongle reports pairing, the tick ends here with IsPairingInProgress
                // still true, so later ticks check again.
                if (bStatus)
                {
                    return; //ペアリング中はここで強制終了
                }

                //ペアリング中ではなかったら、ペアリング完了したかのチェック
                this.IsPairingInProgress = false;
                var dev = this.ControlledHwDevice.Read(ReadProperty.Hw_PortPairedState,
                (ControlledHwDevice.DeviceInfo.serialNumber, new object())) as PortConnectState[];

                if (dev == null)
                {
                    return;
                }

                // A sentinel index of 0xFF or a short array ends the check without an event.
                if (dev.Length <= PairingPortIndex)
                {
                    return;
                }

                var pairingDev = dev[this.PairingPortIndex];
                // A changed address means a new pairing took hold, and nothing is raised. An
                // unchanged one raises OnPairingTimeout; for example, recording 0x1234 and reading
                // 0x1234 again raises it.
                if (pairingDev.address != PrePairingAddress)
                {
                    return;
                }
                OnDeviceStateUpdate(DeviceStateNotificationType.OnPairingTimeout, new object()); // ペアリング開始中にすでにペアリングされている場合

            }
            finally
            {
                // Clears the flag and wakes Destroy if it is waiting on the monitor.
                lock (_portConnectionCheckLockObj)
                {
                    IsRunPortConnectionCheck = false;
                    Monitor.PulseAll(_portConnectionCheckLockObj);
                }
            }

        }
        /// <summary>
        /// Removes the controller on a link only if its Hw_Information read succeeds. If the read
        /// fails, the entry stays and false is returned, so the next tick tries again.
        /// </summary>
        private Boolean RemovePortDevice(LinkNo linkNo)
        {
            if (PairingDeviceMap.ContainsKey(linkNo))
            {
                if (PairingDeviceMap[linkNo].Read(ReadProperty.Hw_Information) is
                    SytemexDeviceInformation removeAssignedDevice)
                {
                    // Unlike the arrival info, this uses the paired device's serial together with
                    // this dongle's own vendor, product and revision values.
                    FilterDriverHwDongleInfo device = new FilterDriverHwDongleInfo(
                        removeAssignedDevice.serialNumber,
                        this.VendorId, this.ProductId, this.Revision,
                        this.UsbCompositeOrBtHidInstancePath,
                        ToInterfaceNumber(linkNo));
                    // The removal event is raised before the controller is destroyed and taken out
                    // of the map.
                    OnDeviceStateUpdate(DeviceStateNotificationType.OnRemovalDonglePortDevice, device);

                    PairingDeviceMap[linkNo].Destroy();
                    PairingDeviceMap[linkNo].DeviceStateUpdate -= OnDeviceStateUpdate;
                    PairingDeviceMap.Remove(linkNo, out _);
                    return true;
                }
            }
            return false;
        }
        // ペアリング対象ポートとペアリング前のアドレスを保持する。
        private void InitPairingTemp(byte portIndex = DISABLE_DONGLE_PORT_INDEX)
        {
            // The paired state is read before PairingPortIndex changes, and its result only sets
            // PrePairingAddress.
            var temp = ((IControlledHwDevice)ControlledHwDevice).Read(ReadProperty.Hw_PortPairedState,
                (ControlledHwDevice.DeviceInfo.serialNumber, new object())) as PortConnectState[];
            PairingPortIndex = portIndex;

            // ポート指定が不正と判断されたらペアリング待機は行わない ※ポート指定が不正でも親機側でペアリング待機されてしまうのでそこを緩和するために行う。
            IsPairingInProgress = portIndex != DISABLE_DONGLE_PORT_INDEX;   // 0xFFがペアリング対象ではない値とする

            // With the default 0xFF, any array shorter than 256 entries stores address 0. For a
            // 3-entry array and port 1, temp[1].address is stored.
            if (temp == null || temp.Length <= portIndex)
            {
                PrePairingAddress = 0;
                return;
            }

            PrePairingAddress = temp[this.PairingPortIndex].address;
            return;
        }
        /// <summary>
        /// ポート番号からLinkNoに変換
        /// </summary>
        /// <param name="portNum">親機から見たポート番号 1～3</param>
        private static LinkNo ToLinkNo(byte portNum)
        {
            // Any value outside 1..3, including 0, gives LinkNo.None.
            return portNum switch
            {
                1 => LinkNo.DonglePairedDevice1,
                2 => LinkNo.DonglePairedDevice2,
                3 => LinkNo.DonglePairedDevice3,
                _ => LinkNo.None
            };
        }
        /// <summary>
        /// LinkNoからポート番号(0-index)に変換
        /// </summary>
        /// <param name="linkNo"></param>
        private static Byte ToPortIndex(LinkNo linkNo)
        {
            // Anything that is not a paired-device link, including LinkNo.Dongle and LinkNo.None,
            // gives 0xFF. The port-connection guards then treat it as not connected.
            return linkNo switch
            {
                LinkNo.DonglePairedDevice1 => 0,
                LinkNo.DonglePairedDevice2 => 1,
                LinkNo.DonglePairedDevice3 => 2,
                _ => DISABLE_DONGLE_PORT_INDEX
            };
        }

        /// <summary>
        /// linkNo（論理ポート）を引数にinterfaceNumber（物理ポート）値を返す関数
        /// linkNoとinterfaceNumberの不一致による機能不全が発生していた
        /// それを防ぐためデバイスの機能管理（接続許可可否、Priority）でシリアルではなく
        /// interfaceNumberを使っている箇所で本関数を使用すること。
        /// </summary>
        /// <param name="linkNo">Windowsから認識しているだけの少なくとも常時定義されている論理ポート番号</param>
        /// <returns>Macにドライバから通知されてくる物理ポート番号</returns>
        private static Byte ToInterfaceNumber(LinkNo linkNo)
        {
            // Same mapping as ToPortIndex shifted by one: ports 1..3 for paired devices and 0 for
            // anything else.
            return linkNo switch
            {
                LinkNo.DonglePairedDevice1 => 1,
                LinkNo.DonglePairedDevice2 => 2,
                LinkNo.DonglePairedDevice3 => 3,
                _ => 0
            };
        }
        /// <summary>
        /// Checks the dongle first, then each paired controller in key order, issuing a
        /// Hw_Information read on each until a serial matches. The first match wins.
        /// </summary>
        private (LinkNo LinkNo, IControlledTargetG1000Device ControlledHw) GetControlledHwDevice(Byte[] serial)
        {
            // ポートに接続されたデバイスをチェック
            if (this.ControlledHwDevice.Read(ReadProperty.Hw_Information) is SytemexDeviceInformation controlledDevice &&
                serial.SequenceEqual(controlledDevice.serialNumber))
            {
                // 引数のシリアルと親機のシリアルが一致した場合の返戻値
                return (LinkNo, ControlledHwDevice);
            }
            // 親機の子機を検索する
            foreach (LinkNo currentLinkNo in PairingDeviceMap.Keys)
            {
                if (PairingDeviceMap[currentLinkNo].Read(ReadProperty.Hw_Information) is SytemexDeviceInformation
                        pairedDeviceInfo &&
                    serial.SequenceEqual(pairedDeviceInfo.serialNumber))
                {
                    // 引数のシリアルと子機のシリアルが一致した場合の返戻値
                    return (currentLinkNo, PairingDeviceMap[currentLinkNo]);
                }
            }
            // No match returns (LinkNo)0xFF with a null controller. Callers then skip the port
            // check and fail or return a bare object.
            return ((LinkNo)0xFF, null);
        }
    }
}
