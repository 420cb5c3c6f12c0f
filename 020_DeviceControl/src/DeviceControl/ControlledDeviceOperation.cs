/*
 * Keeps a registry of controlled devices keyed by instance path, guarded by _devicesLock, and
 * hands every operation a snapshot copy from GetDevices. Each registered device's
 * DeviceStateUpdate event arrives in OnDeviceStateUpdate. That handler either forwards
 * device-switch notices through DeviceStateChanged or passes a property change on to related
 * devices through BroadcastControlProperty. Failed changes of a few kinds are queued and retried
 * every second by the timer. A device can ask to be kept alive, so that Remove parks it instead of
 * destroying it and a later Add under the same path brings it back. Serial-addressed commands are
 * offered to each device in turn.
 */
using Sytemex.ErrorCollector;
using ReferenceSource;
using System.Runtime.CompilerServices;
using Timer = System.Threading.Timer;

namespace DeviceControl
{
    /// <summary>
    /// 制御対象デバイスの監視、操作関連
    /// </summary>
    internal class ControlledDeviceOperation
    {
        /// <summary>
        /// Broadcast kinds that are queued for timer retry when no other device takes them; every
        /// other kind is dropped after one failed attempt.
        /// </summary>
        private static readonly HashSet<ControlProperty> PendingBroadcastProperties =
        [
            ControlProperty.ConnectedChildDevice,
            ControlProperty.DisconnectedChildDevice,
            ControlProperty.StartFilterDriver,
            ControlProperty.StopFilterDriver
        ];
        private readonly IErrorLogger _logger;
        /// <summary>
        /// Queue of broadcasts awaiting retry, each keyed by a fresh GUID string so that identical
        /// requests from the same sender can coexist and be removed one at a time; guarded by
        /// _pendingBroadcastLock.
        /// </summary>
        private readonly List<KeyValuePair<string, (IReadOnlyControlledDevice sender, DeviceStateBroadcastEventArgs eventArgs)>> _pendingBroadcastRequests = [];
        /// <summary>
        /// Active devices by instance path; every read or write goes through _devicesLock, and
        /// other methods work on copies from GetDevices.
        /// </summary>
        private readonly Dictionary<string, IReadOnlyControlledDevice> _devices = [];
        /// <summary>
        /// Devices taken out of _devices by Remove while a keep-alive request was pending; they
        /// stay subscribed and are not destroyed until Add restores them or finds them expired.
        /// </summary>
        private readonly Dictionary<string, IReadOnlyControlledDevice> _parkedDevices = [];
        /// <summary>
        /// Keep-alive requests by instance path; a null value means the request never expires.
        /// Guarded by _devicesLock.
        /// </summary>
        private readonly Dictionary<string, DateTimeOffset?> _keepAliveRequests = [];
        /// <summary>
        /// Expiry of each parked device, copied from its keep-alive request when Remove parks it;
        /// null means no expiry.
        /// </summary>
        private readonly Dictionary<string, DateTimeOffset?> _parkedDeviceExpirations = [];
        /// <summary>
        /// Guards _devices, _parkedDevices, _keepAliveRequests and _parkedDeviceExpirations
        /// together, so moving a device between the active and parked sets happens as one step.
        /// </summary>
        private readonly ReaderWriterLockSlim _devicesLock = new();
        /// <summary>
        /// Protects only _isTimerProcessing.
        /// </summary>
        private readonly object _timerProcessLockObj = new();
        /// <summary>
        /// Guards _pendingBroadcastRequests between the event handler that adds entries and the
        /// timer callback that retries them.
        /// </summary>
        private readonly object _pendingBroadcastLock = new();
        /// <summary>
        /// フィルタドライバのデバイス状態更新時のドライバ状態の定期取得用Timer
        /// </summary>
        private readonly Timer _pendingBroadcastRetryTimer;
        /// <summary>
        /// スレッドの起動中フラグ
        /// </summary>
        private bool _isTimerProcessing = false;
        /// <summary>
        /// ドライバの起動状態更新リクエスト一括処理用の排他ロック
        /// </summary>
        private readonly ReaderWriterLockSlim _broadcastLock = new(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// デバイスが切り替わった時に発生
        /// </summary>
        public event DeviceStateChangeEventHandler? DeviceStateChanged;

        /// <param name="errorLogger">エラーの格納先</param>
        internal ControlledDeviceOperation(IErrorLogger errorLogger)
        {
            _logger = errorLogger;
            // Created stopped, with infinite due time and period. OnDeviceStateUpdate starts it at
            // a one-second interval when it queues a request, and UpdateFilterDriverState stops it
            // once the queue is empty.
            _pendingBroadcastRetryTimer = new Timer(UpdateFilterDriverState, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Timer callback that retries queued broadcasts. A callback that starts while another is
        /// still running returns at once, so two retry passes never run side by side.
        /// </summary>
        private void UpdateFilterDriverState(object? o)
        {
            lock (_timerProcessLockObj)
            {
                if (_isTimerProcessing)
                {
                    return;
                }

                _isTimerProcessing = true;
            }

            try
            {
                // The queue lock is held across the whole pass, so OnDeviceStateUpdate waits for
                // the pass to finish before it can queue a new entry.
                lock (_pendingBroadcastLock)
                {
                    // 切り離されたデバイスによるリクエストは削除
                    var registeredDevices = GetDevices();
                    foreach (var key in _pendingBroadcastRequests
                        .Where(kvp => !registeredDevices.Values.Contains(kvp.Value.sender))
                        .Select(kvp => kvp.Key)
                        .ToList())
                    {
                        // A device that Remove parked is also absent from _devices, so its
                        // requests are dropped here as well. The key list is copied first because
                        // this loop changes the queue.
                        TryRemovePendingBroadcastRequest(key, out _);
                    }

                    // With nothing left to retry, the timer is stopped so the callback no longer
                    // fires until a new request is queued.
                    if (_pendingBroadcastRequests.Count == 0)
                    {
                        _pendingBroadcastRetryTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        return;
                    }

                    // Iterates a copy because successful entries are removed mid-loop. Each
                    // success removes its entry, and the timer stops as soon as the last one goes;
                    // failed entries stay queued for the next tick.
                    foreach (var kvp in _pendingBroadcastRequests.ToList())
                    {
                        if (BroadcastControlProperty(kvp.Value.sender, kvp.Value.eventArgs) &&
                            TryRemovePendingBroadcastRequest(kvp.Key, out _) &&
                            _pendingBroadcastRequests.Count == 0)
                        {
                            _pendingBroadcastRetryTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Any exception ends this pass and is only logged; the timer keeps whatever
                // schedule it had, so remaining entries come up again on the next tick.
                _logger.LogError(ex.ToString(), nameof(UpdateFilterDriverState));
            }
            finally
            {
                // Cleared in finally so that an exception or the early return on an empty queue
                // cannot block later callbacks.
                lock (_timerProcessLockObj)
                {
                    _isTimerProcessing = false;
                }
            }
        }

        /// <summary>
        /// Returns a copy of _devices taken under the read lock, so callers can loop and call into
        /// devices without holding the lock. If the lock cannot be entered, an empty map is
        /// returned and callers act as though no device is registered.
        /// </summary>
        private IReadOnlyDictionary<string, IReadOnlyControlledDevice> GetDevices()
        {
            try
            {
                _devicesLock.EnterReadLock();
            }
            catch (Exception ex) when (ex is LockRecursionException or ObjectDisposedException)
            {
                _logger.LogError(ex.ToString(), nameof(GetDevices));
                return new Dictionary<string, IReadOnlyControlledDevice>();
            }

            try
            {
                return new Dictionary<string, IReadOnlyControlledDevice>(_devices);
            }
            finally
            {
                if (_devicesLock.IsReadLockHeld) _devicesLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Subscribed to each registered device's DeviceStateUpdate by Add and unsubscribed by
        /// CleanupDevice. Senders that are not IReadOnlyControlledDevice and event args of any
        /// other type are ignored.
        /// </summary>
        private void OnDeviceStateUpdate(object? sender, EventArgs e)
        {
            if (sender is not IReadOnlyControlledDevice device)
            {
                return;
            }

            // コントロールプロパティの更新、受信した側は、不変であり通知の制御を行わない
            if (e is DeviceStateBroadcastEventArgs broadcastEventArgs)
            {
                // A broadcast that another device accepted needs nothing more. A false result
                // covers both a lock timeout and no device taking the change, and only the kinds
                // in PendingBroadcastProperties are then queued. RequestKeepAlive always returns
                // false, since it sets no flag, so it ends in this branch without being queued.
                if (BroadcastControlProperty(device, broadcastEventArgs))
                {
                    return;
                }
                else
                {
                    lock (_pendingBroadcastLock)
                    {
                        try
                        {
                            // 編集中に変更を失うリスクがある場合は、登録
                            if (PendingBroadcastProperties.Contains(broadcastEventArgs.ControlProperty))
                            {
                                // The GUID key makes each queued entry unique, so the retry pass
                                // removes exactly the entry it just sent.
                                var actionKey = Guid.NewGuid().ToString();
                                _pendingBroadcastRequests.Add(new KeyValuePair<string, (IReadOnlyControlledDevice device, DeviceStateBroadcastEventArgs broadcastEventArgs)>(actionKey, (device, broadcastEventArgs)));
                                if (_pendingBroadcastRequests.Count > 0)
                                {
                                    // 1秒間隔で定期的におこなう
                                    _pendingBroadcastRetryTimer.Change(1000, 1000);
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            // Logged and swallowed so that a failure while queuing never reaches
                            // the device raising the event.
                            _logger.LogError(ex.ToString(), nameof(OnDeviceStateUpdate));
                        }
                    }
                    return;
                }
            }

            // デバイスの切り替えがあった場合は、装着されたデバイスを発行し上位アプリにしらせる
            if (e is DeviceStateChangedEventArgs changedEventArgs)
            {
                // The device itself is passed as sender, and the changed args are forwarded
                // unchanged.
                DeviceStateChanged?.Invoke(device, changedEventArgs);
            }
        }

        /// <summary>
        /// プロパティの変更を他のデバイスに伝播する。詳細はプロパティ毎に判断する
        /// </summary>
        /// <returns>他のデバイスへのプロパティ変更が発生する場合はtrueが返る</returns>
        private bool BroadcastControlProperty(IReadOnlyControlledDevice controlledDevice, DeviceStateBroadcastEventArgs broadcastEventArgs)
        {
            // A write lock, so only one broadcast runs at a time, whether it comes from a device
            // event or from the retry timer. Recursion is allowed, so a nested call on the same
            // thread enters again instead of throwing. After one second of waiting the call gives
            // up and reports false.
            if (!_broadcastLock.TryEnterWriteLock(TimeSpan.FromMilliseconds(1000)))
            {
                _logger.LogWarning($"[BroadcastControlProperty] Timeout acquiring lock. Property: {broadcastEventArgs.ControlProperty}", nameof(BroadcastControlProperty));
                return false;
            }

            try
            {
                bool anyMatchingChild = false;
                bool anyControlSucceeded = false;
                bool childDeviceMatched = false;
                // The snapshot is taken after the broadcast lock is held, so each pass sees the
                // devices registered at that moment.
                var devices = GetDevices();

                switch (broadcastEventArgs.ControlProperty)
                {
                    case ControlProperty.RequestKeepAlive:
                        // Data may name another device's path, or fall back to the sender's own
                        // path. TryGetKeepAliveRequestData lists the accepted shapes.
                        if (TryGetKeepAliveRequestData(broadcastEventArgs.Data, controlledDevice.DeviceInstancePath, out var keepAliveKey, out var keepAliveMs))
                        {
                            RegisterKeepAliveRequest(keepAliveKey, keepAliveMs);
                        }
                        else
                        {
                            _logger.LogWarning("[ControlledDeviceOperation] RequestKeepAliveの引数が不正です", nameof(BroadcastControlProperty));
                        }
                        break;
                    // フィルタドライバの現在のファンクション変更を全てのデバイスに適用する
                    case ControlProperty.UpdateFunctionSettingMode:
                    case ControlProperty.UpdateFunctionSettingCursorSwitch:
                        // Data must be a two-item tuple whose first item describes the device
                        // being changed. Any other shape leaves all flags false, so the call
                        // returns false.
                        if (broadcastEventArgs.Data is ITuple args1 && args1.Length == 2)
                        {
                            if (args1[0] is IFilterDriverDeviceInfo info1)
                            {
                                foreach (var masterRc in devices.Values)
                                {
                                    // Matches every other registered device with the same
                                    // VendorId, ProductId and RevisionUi. The sender is skipped by
                                    // path, so it does not receive its own change.
                                    if (masterRc.VendorId == info1.VendorId &&
                                        masterRc.ProductId == info1.ProductId &&
                                        masterRc.RevisionUi == info1.RevisionUi &&
                                        masterRc.DeviceInstancePath != controlledDevice.DeviceInstancePath)
                                    {
                                        anyMatchingChild = true;
                                        anyControlSucceeded |= masterRc.Control(broadcastEventArgs.ControlProperty, broadcastEventArgs.Data);
                                    }

                                    // Each device is also asked for its child device list, and it
                                    // receives the change when one of its children matches.
                                    childDeviceMatched |= BroadcastToMatchingChildDevices(masterRc, controlledDevice, broadcastEventArgs);
                                }
                            }
                        }
                        break;
                    // フィルタドライバ接続有無の変更が発生した場合は、同一インターフェース上の全てのデバイスに通知する
                    case ControlProperty.ConnectedChildDevice:
                    case ControlProperty.DisconnectedChildDevice:
                    case ControlProperty.StartFilterDriver:
                    case ControlProperty.StopFilterDriver:
                    case ControlProperty.Hw_SetMaModeCpi:
                    case ControlProperty.Hw_SetMaModeCpiTempVal:
                        // Sent to every other device that shares the sender's
                        // UsbCompositeOrBtHidInstancePath; devices on other composite or Bluetooth
                        // HID paths are left alone.
                        foreach (var rc in devices.Values)
                        {
                            if (rc.DeviceInstancePath != controlledDevice.DeviceInstancePath &&
                                rc.UsbCompositeOrBtHidInstancePath == controlledDevice.UsbCompositeOrBtHidInstancePath)
                            {
                                anyMatchingChild = true;
                                anyControlSucceeded |= rc.Control(broadcastEventArgs.ControlProperty, broadcastEventArgs.Data);
                            }
                        }
                        break;
                }
                // True when at least one device took the change directly, or when a parent device
                // received it for a matching child. Example: two matching devices where only one
                // Control call returns true gives true; no matching device at all gives false,
                // which lets OnDeviceStateUpdate queue a retry.
                return (anyMatchingChild & anyControlSucceeded) | childDeviceMatched;
            }
            finally
            {
                if (_broadcastLock.IsWriteLockHeld) _broadcastLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Reads the device's child device list and looks for children that match the info in the
        /// event data by VendorId, ProductId and RevisionUi on a different composite or Bluetooth
        /// HID path than the caller. For each match, the whole event goes to the parent device
        /// through Control. Returns false when the data has the wrong shape or the list is not a
        /// non-empty IFilterDriverDeviceInfo array.
        /// </summary>
        private bool BroadcastToMatchingChildDevices(IReadOnlyControlledDevice device, IReadOnlyControlledDevice caller, DeviceStateBroadcastEventArgs broadcastEventArgs)
        {
            if (broadcastEventArgs.Data is not ITuple args || args.Length != 2 || args[0] is not IFilterDriverDeviceInfo info)
            {
                return false;
            }

            var result = device.Read(ReadProperty.Sw_ControlledChildDeviceList, null);
            if (result is not IFilterDriverDeviceInfo[] infos || infos.Length == 0)
            {
                return false;
            }

            var anyMatchingChild = false;
            var anyControlSucceeded = false;
            foreach (var childInfo in infos)
            {
                if (childInfo.VendorId == info.VendorId &&
                    childInfo.ProductId == info.ProductId &&
                    childInfo.RevisionUi == info.RevisionUi &&
                    childInfo.UsbCompositeOrBtHidInstancePath != caller.UsbCompositeOrBtHidInstancePath)
                {
                    anyMatchingChild = true;
                    // Control goes to the parent device once per matching child, so two matching
                    // children mean two calls.
                    anyControlSucceeded |= device.Control(broadcastEventArgs.ControlProperty, broadcastEventArgs.Data);
                }
            }
            return anyMatchingChild & anyControlSucceeded;
        }

        /// <summary>
        /// 追加
        /// </summary>
        public bool Add(string deviceInstancePath, IReadOnlyControlledDevice device)
        {
            // 詳細不明のデバイスは除外
            if (device.DeviceInstancePath == string.Empty)
            {
                return false;
            }

            // A parked device under this path is put back as it is, and the device passed in is
            // then neither initialized nor subscribed. An expired parked device comes back through
            // the out parameter, so it can be torn down before the new one takes its place.
            if (TryRestoreParkedDevice(deviceInstancePath, out var expiredParkedDevice))
            {
                return true;
            }

            if (expiredParkedDevice != null)
            {
                CleanupDevice(expiredParkedDevice, deviceInstancePath);
            }

            // Subscribed before Initialize, so events raised during initialization already reach
            // OnDeviceStateUpdate, although the device is not yet in _devices; a failure below
            // detaches it again.
            device.DeviceStateUpdate += OnDeviceStateUpdate;
            if (!device.Initialize())
            {
                _logger.LogError("[ControlledDeviceOperation] Initialize failed. Device:" + deviceInstancePath, nameof(Add));
                device.DeviceStateUpdate -= OnDeviceStateUpdate;
                return false;
            }

            // ソフト制御デバイスの場合
            if (device is ISwControlledDevice swvCntDevice && !swvCntDevice.Start(swvCntDevice.CurrentControlDevice))
            {
                // Soft-controlled devices must also start with their current control device; if
                // that start fails, the device is not registered.
                _logger.LogError("[ControlledDeviceOperation] Start failed. Device:" + deviceInstancePath, nameof(Add));
                device.DeviceStateUpdate -= OnDeviceStateUpdate;
                return false;
            }
            
            try
            {
                _devicesLock.EnterWriteLock();
            }
            catch (Exception ex) when (ex is LockRecursionException or ObjectDisposedException)
            {
                _logger.LogError($"{ex} Device:{deviceInstancePath}", nameof(Add));
                return false;
            }

            try
            {
                // Registration comes last, so broadcasts and serial commands see the device only
                // after it has initialized and, if needed, started. An existing entry under the
                // same path is replaced.
                _devices[deviceInstancePath] = device;
            }
            finally
            {
                if (_devicesLock.IsWriteLockHeld) _devicesLock.ExitWriteLock();
            }
            
            return true;
        }

        /// <summary>
        /// 消去
        /// </summary>
        public bool Remove(string instancePath)
        {
            IReadOnlyControlledDevice device;
            bool remove;
            try
            {
                _devicesLock.EnterWriteLock();
            }
            catch (Exception ex) when (ex is LockRecursionException or ObjectDisposedException)
            {
                _logger.LogError($"{ex} Device:{instancePath}", nameof(Remove));
                return false;
            }

            try
            {
                if (!_devices.TryGetValue(instancePath, out device!))
                {
                    _logger.LogWarning("[ControlledDeviceOperation] 指定したインスタンスパスが登録されていません Device:" + instancePath, nameof(Remove));
                    return false;
                }

                // A pending, unexpired keep-alive request turns removal into parking: the device
                // moves to _parkedDevices with the request's expiry, stays subscribed, and the
                // request is used up. Example: a request for 5000 ms made at T means Remove at T+2
                // s parks the device until T+5 s, while Remove at T+6 s destroys it.
                if (TryConsumeKeepAliveRequest(instancePath, out var expiration))
                {
                    _devices.Remove(instancePath);
                    _parkedDevices[instancePath] = device;
                    _parkedDeviceExpirations[instancePath] = expiration;
                    return true;
                }

                // Full removal also drops any keep-alive request and parked entry under this path,
                // so nothing stale can restore the device later.
                remove = true;
                _devices.Remove(instancePath);
                _keepAliveRequests.Remove(instancePath);
                _parkedDevices.Remove(instancePath);
                _parkedDeviceExpirations.Remove(instancePath);
            }
            finally
            {
                if (_devicesLock.IsWriteLockHeld) _devicesLock.ExitWriteLock();
            }

            if (remove)
            {
                // Cleanup runs after the lock is released, so calls into the device do not keep
                // other threads waiting on _devicesLock.
                CleanupDevice(device, instancePath);
            }
            return true;
        }

        /// <summary>
        /// 一時休止中以外の全てのデバイスを削除する
        /// </summary>
        public void Clear()
        {
            // Calls Remove for each path, so devices with a live keep-alive request are parked
            // rather than destroyed.
            var devices = GetDevices();
            foreach (var device in devices.Keys)
            {
                Remove(device);
            }
        }

        /// <summary>
        /// 情報を置き換える
        /// </summary>
        /// <param name="instancePath">置き換える対象のデバイスインスタンス</param>
        /// <param name="args">新しく登録するデバイス情報</param>
        public bool Replace(string instancePath, ControlledDeviceArgs args)
        {
            // Looked up in a snapshot, so the Update call itself runs outside _devicesLock. A
            // device that is only in the parked set is reported as not registered.
            var devices = GetDevices();

            if (!devices.ContainsKey(instancePath))
            {
                _logger.LogError("[ControlledDeviceOperation] 指定したインスタンスパス(" + instancePath + ")が登録されていません", nameof(Replace));
                return false;
            }

            // Only soft-controlled devices can take new settings; any other device fails with a
            // logged error.
            var swvDevice = devices[instancePath] as ISwControlledDevice;
            if (swvDevice == null)
            {
                _logger.LogError("[ControlledDeviceOperation]　指定したインスタンスパス(" + instancePath + ")はソフト制御デバイスではありません", nameof(Replace));
                return false;
            }
            return swvDevice.Update(args);
        }

        /// <summary>
        /// 情報を置き換える。ワイヤレスドングルの様に親と子がセットになっているデバイスに対して
        /// </summary>
        /// <param name="instancePath">置き換える対象のデバイスインスタンス</param>
        /// <param name="childDeviceInfo">置き換えが発生する子デバイスの情報</param>
        /// <param name="args">新しく登録するデバイス情報</param>
        public bool Replace(string instancePath, IFilterDriverDeviceInfo childDeviceInfo, ControlledDeviceArgs args)
        {
            var devices = GetDevices();

            if (!devices.ContainsKey(instancePath))
            {
                _logger.LogError("[ControlledDeviceOperation] 指定したインスタンスパス(" + instancePath + ")が登録されていません", nameof(Replace));
                return false;
            }

            // Needs the dongle variant, which updates the one child identified by childDeviceInfo.
            var swvDevice = devices[instancePath] as IDongleSwControlledDevice;
            if (swvDevice == null)
            {
                _logger.LogError("[ControlledDeviceOperation]　指定したインスタンスパス(" + instancePath + ")はソフト制御デバイスではありません", nameof(Replace));
                return false;
            }
            return swvDevice.UpdateChildDevice(childDeviceInfo, args);
        }

        /// <summary>
        /// フィルタドライバで提供される全てのデバイスで指定したコントロールコードを実行する
        /// </summary>
        public void SaveAll()
        {
            // Every registered device receives the command and the results are ignored; parked
            // devices are not included.
            foreach (var device in GetDevices().Values)
            {
                device.Control(ControlProperty.SaveState, null);
            }
        }

        /// <summary>
        /// フィルタドライバで提供される全てのデバイスで指定したコントロールコードを実行する
        /// </summary>
        public void RestoreAll()
        {
            // Same pattern as SaveAll, sending RestoreState.
            foreach (var device in GetDevices().Values)
            {
                device.Control(ControlProperty.RestoreState, null);
            }
        }

        /// <summary>
        /// フィルタドライバに設定済みの全デバイスのIOCTLパラメータを再発行する（スリープ復帰時のドライバ側リセット対策）
        /// </summary>
        public void ReapplyFilterConfigAll()
        {
            // Same pattern as SaveAll, sending ReapplyFilterConfig.
            foreach (var device in GetDevices().Values)
            {
                device.Control(ControlProperty.ReapplyFilterConfig, null);
            }
        }

        /// <summary>
        /// フィルタドライバで提供される全てのデバイスで指定したコントロールコードを実行する
        /// </summary>
        public bool BroadcastInputUpdate(ControlInputUpdateArgs args)
        {
            // Stops at the first device that returns true, so later devices do not receive the
            // input update.
            foreach (var device in GetDevices().Values)
            {
                if (device.Control(ControlProperty.UpdateInput, args))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 本体側(MaApp)のモード変更を通知
        /// </summary>
        public bool ChangeControlMode(byte[] serial, bool isMaModeEnable)
        {
            bool result = false;
            // Unlike the other serial commands, every device receives this one even after a match.
            // The result is true if any device accepted, and an error is logged when none did.
            foreach (var device in GetDevices().Values)
            {
                if (device.Control(ControlProperty.Hw_ChangeHwControlMode, (serial, isMaModeEnable)))
                {
                    result = true;
                }
            }
            if (!result)
            {
                _logger.LogError("[ControlledDeviceOperation] 指定したシリアル番号(" + BitConverter.ToString(serial) + ")が登録されていません", nameof(ChangeControlMode));
            }
            return result;
        }

        /// <summary>
        /// 本体側のファクトリーリセットを実行する(USB用)
        /// </summary>
        public bool RunFactoryReset(byte[] serial, FactoryResetCategory[] categories)
        {
            // The first device whose Control returns true ends the loop. Reaching the end is
            // logged as an unregistered serial.
            foreach (var device in GetDevices().Values)
            {
                if (device.Control(ControlProperty.Hw_FactoryReset, (serial, categories)))
                {
                    return true;
                }
            }
            // BitConverter.ToString writes the serial as dash-separated hex, so the bytes 0x01,
            // 0xAB appear as 01-AB.
            _logger.LogError("[ControlledDeviceOperation] 指定したシリアル番号(" + BitConverter.ToString(serial) + ")が登録されていません", nameof(RunFactoryReset));
            return false;
        }

        /// <summary>
        /// プロパティ取得
        /// </summary>
        public object GetProperty(string instancePath, ReadProperty property, object? value = null)
        {
            // An unknown path yields a new bare object instead of null, so callers must check the
            // type of the result.
            if (GetDevices().TryGetValue(instancePath, out var device))
            {
                return device.Read(property, value);
            }
            else
            {
                _logger.LogError("[ControlledDeviceOperation] 指定したインスタンスパス(" + instancePath + ")が登録されていません", nameof(GetProperty));
                return new object();
            }
        }

        /// <summary>
        /// プロパティ設定
        /// </summary>
        public bool SetProperty(string instancePath, WriteProperty property, object? value = null)
        {
            if (GetDevices().TryGetValue(instancePath, out var device))
            {
                return device.Write(property, value);
            }
            else
            {
                _logger.LogError("[ControlledDeviceOperation] 指定したインスタンスパス(" + instancePath + ")が登録されていません", nameof(SetProperty));
                return false;
            }
        }

        /// <summary>
        /// 本体側のポート設定を削除する
        /// </summary>
        /// <param name="portNum">削除対象のポート番号</param>
        public bool RemovePortSetting(byte[] serial, byte portNum)
        {
            foreach (var device in GetDevices().Values)
            {
                // The payload is the serial paired with the port number. The overload below sends
                // a MAC address string in its place under the same command.
                if (device.Control(ControlProperty.Hw_RemovePortSetting, (serial, portNum)))
                {
                    return true;
                }
            }
            _logger.LogError("[ControlledDeviceOperation] 指定したシリアル番号(" + BitConverter.ToString(serial) + ")が登録されていません", nameof(RemovePortSetting));
            return false;
        }

        /// <summary>
        /// 本体側のポート設定を削除する(MADongle用)
        /// </summary>
        /// <param name="macAddress">本体側のMacアドレス</param>
        public bool RemovePortSetting(byte[] serial, string macAddress)
        {
            foreach (var device in GetDevices().Values)
            {
                if (device.Control(ControlProperty.Hw_RemovePortSetting, (serial, macAddress)))
                {
                    return true;
                }
            }
            _logger.LogError("[ControlledDeviceOperation] 指定したシリアル番号(" + BitConverter.ToString(serial) + ")が登録されていません", nameof(RemovePortSetting));
            return false;
        }

        /// <summary>
        /// 本体とペアリングを指示する
        /// </summary>
        /// <param name="portNum">指示先ポート番号</param>
        public bool StartPairing(byte[] serial, byte portNum)
        {
            foreach (var device in GetDevices().Values)
            {
                if (device.Control(ControlProperty.Hw_StartDonglePairing, (serial, portNum)))
                {
                    return true;
                }
            }
            _logger.LogError("[ControlledDeviceOperation] 指定したシリアル番号(" + BitConverter.ToString(serial) + ")が登録されていません", nameof(StartPairing));
            return false;
        }

        /// <summary>
        /// 非対応
        /// </summary>
        public bool StartPairing(byte[] serial)
        {
            foreach (var device in GetDevices().Values)
            {
                // Same command as the port overload, but the second tuple item is a bare object
                // rather than a port number.
                if (device.Control(ControlProperty.Hw_StartDonglePairing, (serial, new object())))
                {
                    return true;
                }
            }
            _logger.LogError("[ControlledDeviceOperation] 指定したシリアル番号(" + BitConverter.ToString(serial) + ")が登録されていません", nameof(StartPairing));
            return false;
        }

        /// <summary>
        /// スキャン後に検出された未接続デバイスをポート設定して接続
        /// </summary>
        public bool ConnectScannedDevice(byte[] serial, string targetMacAddress, string deviceType)
        {
            foreach (var device in GetDevices().Values)
            {
                // The MAC address and device type travel as a nested tuple in the second item.
                if (device.Control(ControlProperty.Hw_ConnectScannedDevice, (serial, (targetMacAddress, deviceType))))
                {
                    return true;
                }
            }
            _logger.LogError("[ControlledDeviceOperation] 指定したシリアル番号(" + BitConverter.ToString(serial) + ")が登録されていません", nameof(ConnectScannedDevice));
            return false;
        }

        /// <summary>
        /// 本体とペアリングを中止する
        /// </summary>
        public bool StopPairing(byte[] serial)
        {
            foreach (var device in GetDevices().Values)
            {
                if (device.Control(ControlProperty.Hw_StopDonglePairing, (serial, new object())))
                {
                    return true;
                }
            }
            _logger.LogError("[ControlledDeviceOperation] 指定したシリアル番号(" + BitConverter.ToString(serial) + ")が登録されていません", nameof(StopPairing));
            return false;
        }

        /// <summary>
        /// 本体のファームウェア更新(USB)
        /// </summary>
        public bool UpdateFirmware(byte[] serial, FwUpdateInfo fwUpdateInfo)
        {
            foreach (var device in GetDevices().Values)
            {
                if (device.Control(ControlProperty.Hw_UpdateFW, (serial, fwUpdateInfo)))
                {
                    return true;
                }
            }
            _logger.LogError("[ControlledDeviceOperation] 指定したシリアル番号(" + BitConverter.ToString(serial) + ")が登録されていません", nameof(UpdateFirmware));
            return false;
        }

        /// <summary>
        /// 本体の再起動(USB)
        /// </summary>
        public bool RebootDevice(byte[] serial)
        {
            foreach (var device in GetDevices().Values)
            {
                if (device.Control(ControlProperty.Hw_Reboot, (serial, new object())))
                {
                    return true;
                }
            }
            _logger.LogError("[ControlledDeviceOperation] 指定したシリアル番号(" + BitConverter.ToString(serial) + ")が登録されていません", nameof(RebootDevice));
            return false;
        }

        /// <summary>
        /// Removes the first entry with the given key by linear search and hands back its sender
        /// and args. It returns false with default values when the key is absent. Callers hold
        /// _pendingBroadcastLock.
        /// </summary>
        private bool TryRemovePendingBroadcastRequest(string key, out (IReadOnlyControlledDevice device, DeviceStateBroadcastEventArgs eventArgs) removedRequest)
        {
            for (var index = 0; index < _pendingBroadcastRequests.Count; index++)
            {
                if (_pendingBroadcastRequests[index].Key != key)
                {
                    continue;
                }

                removedRequest = _pendingBroadcastRequests[index].Value;
                _pendingBroadcastRequests.RemoveAt(index);
                return true;
            }

            removedRequest = default;
            return false;
        }

        /// <summary>
        /// Under the write lock, this either moves a parked device back into _devices or, if its
        /// expiry has passed, drops it from the parked set and returns it through
        /// expiredParkedDevice for cleanup. Returns false with a null out value when nothing is
        /// parked under the path.
        /// </summary>
        private bool TryRestoreParkedDevice(string instancePath, out IReadOnlyControlledDevice? expiredParkedDevice)
        {
            expiredParkedDevice = null;
            try
            {
                _devicesLock.EnterWriteLock();
            }
            catch (Exception ex) when (ex is LockRecursionException or ObjectDisposedException)
            {
                _logger.LogError($"{ex} Device:{instancePath}", nameof(TryRestoreParkedDevice));
                return false;
            }

            try
            {
                if (!_parkedDevices.TryGetValue(instancePath, out var parkedDevice))
                {
                    return false;
                }

                // A null expiry never passes. Example: a device parked with expiry T+5 s is
                // restored by an Add at T+3 s, and is handed back for cleanup by an Add at T+5 s
                // or later.
                if (_parkedDeviceExpirations.TryGetValue(instancePath, out var expiration) &&
                    expiration.HasValue &&
                    expiration.Value <= DateTimeOffset.UtcNow)
                {
                    _parkedDevices.Remove(instancePath);
                    _parkedDeviceExpirations.Remove(instancePath);
                    expiredParkedDevice = parkedDevice;
                    return false;
                }

                _parkedDevices.Remove(instancePath);
                _parkedDeviceExpirations.Remove(instancePath);
                _devices[instancePath] = parkedDevice;
                return true;
            }
            finally
            {
                if (_devicesLock.IsWriteLockHeld)
                {
                    _devicesLock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Stores or overwrites the keep-alive request for key. A positive keepAliveMs sets the
        /// expiry to now plus that many milliseconds, so 3000 gives now+3 s; zero or a negative
        /// value stores null, which never expires. It takes _devicesLock because Remove reads these
        /// requests under the same lock.
        /// </summary>
        private void RegisterKeepAliveRequest(string key, int keepAliveMs)
        {
            if (key == string.Empty) return;

            DateTimeOffset? expiration = keepAliveMs > 0
                ? DateTimeOffset.UtcNow.AddMilliseconds(keepAliveMs)
                : null;

            try
            {
                _devicesLock.EnterWriteLock();
            }
            catch (Exception ex) when (ex is LockRecursionException or ObjectDisposedException)
            {
                _logger.LogError($"{ex} Device:{key}", nameof(RegisterKeepAliveRequest));
                return;
            }

            try
            {
                _keepAliveRequests[key] = expiration;
            }
            finally
            {
                if (_devicesLock.IsWriteLockHeld) _devicesLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// リクエストに期限が残っていれば true を返す。期限切れならリクエストを破棄して false を返す。
        /// </summary>
        private bool TryConsumeKeepAliveRequest(string key, out DateTimeOffset? expiration)
        {
            expiration = null;
            if (!_keepAliveRequests.TryGetValue(key, out expiration)) return false;

            // One-shot: the request is removed whether or not it is still valid, so each request
            // parks a device at most once. A null expiry counts as valid. Runs inside Remove's
            // write lock.
            _keepAliveRequests.Remove(key);
            if (expiration.HasValue && expiration.Value <= DateTimeOffset.UtcNow) return false;
            return true;
        }

        /// <summary>
        /// Reads the key and duration from event data, defaulting the key to the sender's path and
        /// the duration to zero, meaning no expiry. Accepts a non-empty string key, a (string, int)
        /// value tuple or Tuple, or any two-item ITuple whose second item is an int. Example: ("",
        /// 3000) fails the value-tuple guard and falls to the ITuple case, giving the fallback key
        /// with 3000 ms.
        /// </summary>
        private static bool TryGetKeepAliveRequestData(object? data, string fallbackKey, out string key, out int keepAliveMs)
        {
            key = fallbackKey;
            keepAliveMs = default;

            switch (data)
            {
                case string stringKey when stringKey != string.Empty:
                    key = stringKey;
                    return true;
                case ValueTuple<string, int> valueTuple when valueTuple.Item1 != string.Empty:
                    key = valueTuple.Item1;
                    keepAliveMs = valueTuple.Item2;
                    return true;
                case Tuple<string, int> tuple when tuple.Item1 != string.Empty:
                    key = tuple.Item1;
                    keepAliveMs = tuple.Item2;
                    return true;
                case ITuple tupleData when tupleData.Length == 2 && tupleData[1] is int expectedKeepAliveMs:
                    if (tupleData[0] is string tupleKey && tupleKey != string.Empty)
                    {
                        key = tupleKey;
                    }
                    keepAliveMs = expectedKeepAliveMs;
                    return key != string.Empty;
            }

            // Any other data, including null, uses the fallback path with no expiry, and fails
            // only when that path is empty.
            return key != string.Empty;
        }

        /// <summary>
        /// Tears a device down: stops soft-controlled devices, unsubscribes the event handler, then
        /// destroys the device. Failures are logged as warnings and do not stop the later steps.
        /// </summary>
        private void CleanupDevice(IReadOnlyControlledDevice device, string instancePath)
        {
            if (device is ISwControlledDevice swvCntDevice && !swvCntDevice.Stop())
            {
                _logger.LogWarning("[ControlledDeviceOperation] 停止に失敗しました Device:" + instancePath, nameof(CleanupDevice));
            }

            device.DeviceStateUpdate -= OnDeviceStateUpdate;
            if (!device.Destroy())
            {
                _logger.LogWarning("[ControlledDeviceOperation] Destroyに失敗しました Device:" + instancePath, nameof(CleanupDevice));
            }
        }
    }
}
