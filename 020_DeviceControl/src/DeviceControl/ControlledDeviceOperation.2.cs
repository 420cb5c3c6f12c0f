/*
 * Keeps a registry of controlled devices keyed by instance path, guarded by a
 * ReaderWriterLockSlim, and routes commands and events between those devices and the layer above.
 * Every public method reads the registry through GetDevices, which copies it under a read lock, so
 * calls into devices run outside the lock. Add attaches OnDeviceStateUpdate to the device and
 * initializes and starts it before inserting it under a write lock. Remove stops the device,
 * detaches the handler and destroys it, and only then deletes the entry. OnDeviceStateUpdate
 * relays broadcast requests to sibling devices and passes state-change events up through
 * DeviceStateChanged, while the serial-addressed commands offer a (serial, payload) tuple to each
 * device's Control until one accepts it.
 */
using Sytemex.ErrorCollector;
using System;
using System.Collections.Generic;
using System.Threading;
using static DeviceControl.ControlledDevice;
using static ValreDex.StructDefinition;
using static ReferenceSource.FactoryResetCategory;
using ReferenceSource;

namespace DeviceControl
{
    /// <summary>
    /// 制御対象デバイスの操作クラス
    /// </summary>
    class ControlledDeviceOperation
    {
        /// <summary>
        /// 接続されているデバイスの一覧
        /// CreateHIDInstancePathをキーに持つ
        /// </summary>
        private readonly Dictionary<string, IReadOnlyControlledDevice> devices;

        /// <summary>
        /// デバイスリストを使用する際のロック
        /// </summary>
        private readonly ReaderWriterLockSlim _devicesLock = new ReaderWriterLockSlim();

        /// <summary>
        /// 各デバイスのErrorLogger
        /// </summary>
        private readonly IErrorLogger logger;

        /// <summary>
        /// デバイスのコントロールに変更があった場合に発生するイベント
        /// </summary>
        public event DeviceStateChangeEventHandler DeviceStateChanged;

        /// <summary>
        /// The registry starts empty, and the logger given here records every lock, lifecycle and
        /// lookup failure in this class.
        /// </summary>
        public ControlledDeviceOperation(IErrorLogger errorLogger)
        {
            devices = new Dictionary<string, IReadOnlyControlledDevice>();
            logger = errorLogger;
        }

        /// <summary>
        /// 接続されているデバイスの一覧を取得する
        /// </summary>
        /// <returns>デバイスの一覧</returns>
        public IReadOnlyDictionary<string, IReadOnlyControlledDevice> GetDevices()
        {
            // With the default no-recursion policy, EnterReadLock throws LockRecursionException if
            // this thread already holds the lock, and ObjectDisposedException once the lock is
            // disposed. Both are logged and turned into an empty result, so callers simply see no
            // devices.
            try
            {
                _devicesLock.EnterReadLock();
            }
            catch (Exception ex) when (ex is LockRecursionException || ex is ObjectDisposedException)
            {
                this.logger.LogError(ex.ToString());
                return new Dictionary<string, IReadOnlyControlledDevice>();
            }

            try
            {
                // The copy lets callers iterate and call into devices without holding the lock. A
                // device added or removed after this point is not reflected in the copy the caller
                // already holds.
                return new Dictionary<string, IReadOnlyControlledDevice>(devices);
            }
            finally
            {
                // ExitReadLock throws SynchronizationLockException when the lock is not held, so
                // it is called only while the read lock is actually held.
                if (_devicesLock.IsReadLockHeld)
                {
                    _devicesLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// デバイスのコントロールが変化したときに呼び出されるメソッド
        /// デバイスから送られるコントロールの変化を受け取り,関連するデバイスに伝達する
        /// </summary>
        /// <param name="sender">変化が通知されたデバイス</param>
        /// <param name="e">コントロール変化時の引数</param>
        private void OnDeviceStateUpdate(object sender, EventArgs e)
        {
            //送信元がデバイスでなかった場合は無視する
            if (!(sender is IReadOnlyControlledDevice device))
            {
                // Only events raised by a registered device type are handled. Any other sender is
                // dropped without logging.
                return;
            }

            //通常のコントロール変化引数の場合は,一覧内の関連するデバイスにコントロールを伝達する
            if (e is DeviceStateBroadcastEventArgs args)
            {
                // The loops below work on a snapshot, so an Add or Remove made while Control runs
                // on a sibling cannot break the enumeration.
                IReadOnlyDictionary<string, IReadOnlyControlledDevice> devices = this.GetDevices();

                // Example: a RequestSaveState from a device with Vid/Pid/Rev = 1/2/3 goes to every
                // other entry that also has 1/2/3. A SaveState goes only to entries that share the
                // sender's UsbCompositeOrBtHidInstancePath, whatever their model.
                switch (args.ControlProperty)
                {
                    //同一型番のデバイスに伝播するイベント
                    case ControlProperty.RequestSaveState:
                    case ControlProperty.RequestRestoreState:
                        // デバイスの抽象インスタンス(DeviceInstancePath)を除く
                        // 全く同じ型番(Vid/Pid/Rev)のデバイスに伝播する
                        foreach (IReadOnlyControlledDevice d in devices.Values)
                        {
                            // The sender is recognised by comparing DeviceInstancePath values, not
                            // references, so every entry with the same path is skipped, not only
                            // the sender itself.
                            if (d.DeviceInstancePath == device.DeviceInstancePath)
                            {
                                // 抽象インスタンスは伝播しない
                                continue;
                            }
                            // All three of VendorId, ProductId and RevisionUi must match. Two
                            // devices with equal Vid and Pid but different revisions do not
                            // receive each other's requests.
                            if (d.VendorId != device.VendorId)
                            {
                                continue;
                            }
                            if (d.ProductId != device.ProductId)
                            {
                                continue;
                            }
                            if (d.RevisionUi != device.RevisionUi)
                            {
                                continue;
                            }
                            //処理対象デバイス以外に更新を送る
                            d.Control(args.ControlProperty, args.Data);
                        }
                        break;

                    //同一USBコンポジットデバイスに伝播するイベント
                    case ControlProperty.RestoreState:
                    // In these four cases the relayed data is args.Data, unchanged, and each
                    // receiving device decides how to use it.
                    case ControlProperty.SaveState:
                    case ControlProperty.UpdatePollingRate:
                    case ControlProperty.UpdateInput:
                        //同一USBコンポジットデバイスのデバイスに対して,コントロールの変化を伝達する
                        foreach (IReadOnlyControlledDevice d in devices.Values)
                        {
                            if (d.DeviceInstancePath == device.DeviceInstancePath)
                            {
                                continue;
                            }
                            // A device is skipped when its composite or BT HID path differs from
                            // the sender's, even if it is the same model. Only entries that share
                            // the sender's path receive the update.
                            if (d.UsbCompositeOrBtHidInstancePath != device.UsbCompositeOrBtHidInstancePath)
                            {
                                continue;
                            }
                            //処理対象デバイス以外に更新を送る
                            d.Control(args.ControlProperty, args.Data);
                        }
                        break;

                    // Broadcast args that carry any other ControlProperty are accepted but have no
                    // effect.
                    default:
                        /* NOP */
                        break;
                }
            }
            //コントロール変化引数がコントロール変化元デバイスからの引数だった場合は上位クラスに伝播させる
            else if (e is DeviceStateChangedEventArgs stateArgs)
            {
                // Copying the delegate first means a subscriber that leaves between the null check
                // and the call cannot cause a NullReferenceException.
                DeviceStateChangeEventHandler handler = DeviceStateChanged;
                if (handler is null)
                {
                    //変化元デバイスの上位クラスにイベントが登録されていなければここで処理がとまる
                    return;
                }
                // The originating device, not this operation object, is passed as the sender, so
                // subscribers can tell which device changed.
                handler(device, stateArgs);
            }
        }

        /// <summary>
        /// 制御対象デバイスの一覧に新たなデバイスを追加する
        /// </summary>
        /// <param name="deviceInstancePath">追加するデバイスの識別用パス</param>
        /// <param name="device">追加するデバイス</param>
        /// <returns>追加に成功したらtrue,失敗したらfalse</returns>
        public bool Add(string deviceInstancePath, IReadOnlyControlledDevice device)
        {
            // The check uses the device's own DeviceInstancePath, while the dictionary key is the
            // deviceInstancePath parameter. The two values are not compared with each other.
            if (device.DeviceInstancePath == string.Empty)
            {
                return false;
            }
            // The handler is hooked before Initialize and Start, so state updates raised during
            // startup are already routed. On a failure below it is detached again.
            device.DeviceStateUpdate += OnDeviceStateUpdate;

            // Initialize must succeed before Start is attempted. If either fails, the handler is
            // detached and nothing is added to the registry.
            if (!device.Initialize())
            {
                logger.LogError($"[{nameof(ControlledDeviceOperation)}] Initialize failed. Device:{deviceInstancePath}");
                device.DeviceStateUpdate -= OnDeviceStateUpdate;
                return false;
            }

            // Start receives the device's own CurrentControlDevice, so the argument is taken from
            // the device being started.
            if (!device.Start(device.CurrentControlDevice))
            {
                logger.LogError($"[{nameof(ControlledDeviceOperation)}] Start failed. Device:{deviceInstancePath}");
                device.DeviceStateUpdate -= OnDeviceStateUpdate;
                return false;
            }

            try
            {
                // If the write lock cannot be taken, the error is logged together with the device
                // path and Add reports failure.
                _devicesLock.EnterWriteLock();
            }
            catch (Exception ex) when (ex is LockRecursionException || ex is ObjectDisposedException)
            {
                logger.LogError($"{ex} Device:{deviceInstancePath}");
                return false;
            }

            // The duplicate flag is set while the write lock is held and read after the lock is
            // released, so the rollback's Stop and Destroy calls run outside the lock.
            bool duplicate = false;
            try
            {
                // A duplicate key is not added; the caller gets false instead of an exception.
                duplicate = this.devices.ContainsKey(deviceInstancePath);
                if (!duplicate)
                {
                    this.devices.Add(deviceInstancePath, device);
                }
            }
            finally
            {
                if (_devicesLock.IsWriteLockHeld)
                {
                    _devicesLock.ExitWriteLock();
                }
            }

            // Rolling back a duplicate affects only the new instance: it is detached, stopped and
            // destroyed, and the device already stored under that key stays registered and
            // running.
            if (duplicate)
            {
                logger.LogError($"[{nameof(ControlledDeviceOperation)}] Already registered. Device:{deviceInstancePath}");
                device.DeviceStateUpdate -= OnDeviceStateUpdate;
                device.Stop();
                device.Destroy();
                return false;
            }

            return true;
        }

        /// <summary>
        /// 制御対象デバイスの一覧から指定したデバイスを削除する
        /// </summary>
        /// <param name="instancePath">削除するデバイスのInstancePath</param>
        /// <returns>削除に成功したらtrue,失敗したらfalse</returns>
        public bool Remove(string instancePath)
        {
            // The device is looked up in a snapshot, and the dictionary is changed only at the
            // end. A path that is not registered logs a warning and returns false without touching
            // any device.
            IReadOnlyDictionary<string, IReadOnlyControlledDevice> devices = this.GetDevices();

            if (!devices.ContainsKey(instancePath))
            {
                //この時点でdevices内にinstancePathが存在しない場合
                logger.LogWarning($"[{nameof(ControlledDeviceOperation)}] 指定したインスタンスパスが登録されていません " +
                                    $"Device:{instancePath}");
                return false;
            }
            IReadOnlyControlledDevice device = devices[instancePath];

            // Failures of Stop and Destroy are only logged as warnings, and teardown continues.
            // The handler is detached after Stop and before Destroy, so events raised while the
            // device stops are still relayed.
            if (!device.Stop())
            {
                logger.LogWarning($"[{nameof(ControlledDeviceOperation)}] 停止に失敗しました Device:{instancePath}");
            }
            device.DeviceStateUpdate -= OnDeviceStateUpdate;

            if (!device.Destroy())
            {
                logger.LogWarning($"[{nameof(ControlledDeviceOperation)}] Destroyに失敗しました Device:{instancePath}");
            }

            try
            {
                // By this point the device has already been stopped and destroyed. If the lock
                // cannot be taken, false is returned and the entry stays in the dictionary.
                _devicesLock.EnterWriteLock();
            }
            catch (Exception ex) when (ex is LockRecursionException || ex is ObjectDisposedException)
            {
                logger.LogError($"{ex} Device:{instancePath}");
                return false;
            }

            try
            {
                // The result is Dictionary.Remove's own, so it is false when another thread has
                // already deleted the key since the snapshot was taken.
                return this.devices.Remove(instancePath);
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
        /// 制御対象デバイスの一覧を空にする
        /// </summary>
        public void Clear()
        {
            // Each key in the snapshot is passed to Remove, and each result is ignored. A device
            // added by another thread during the loop stays registered.
            IReadOnlyDictionary<string, IReadOnlyControlledDevice> devices = this.GetDevices();

            foreach (string instancePath in devices.Keys)
            {
                Remove(instancePath);
            }
        }

        /// <summary>
        /// 指定したデバイスの更新を試みる
        /// </summary>
        /// <param name="instancePath">更新するデバイスのインスタンスパス</param>
        /// <param name="args">更新する情報</param>
        /// <returns>更新を実行したデバイスが存在したらtrue,していなければfalse</returns>
        public bool Replace(string instancePath, ControlledDeviceArgs args)
        {
            // When the path exists, the result is whatever the device's Update returns. True
            // therefore means the entry was found and Update reported success.
            IReadOnlyDictionary<string, IReadOnlyControlledDevice> devices = this.GetDevices();

            if (!devices.ContainsKey(instancePath))
            {
                logger.LogError($"[{nameof(ControlledDeviceOperation)}] 指定したインスタンスパス({instancePath})が登録されていません");
                return false;
            }

            return devices[instancePath].Update(args);
        }

        /// <summary>
        /// すべてのデバイスの設定を保存する
        /// </summary>
        public void SaveAll()
        {
            // SaveState is sent to every registered device with null data. This is the same
            // property that OnDeviceStateUpdate relays between devices that share a composite
            // path.
            IReadOnlyDictionary<string, IReadOnlyControlledDevice> devices = this.GetDevices();

            foreach (IReadOnlyControlledDevice device in devices.Values)
            {
                device.Control(ControlProperty.SaveState, null);
            }
        }

        /// <summary>
        /// すべてのデバイスの設定を再適用する
        /// </summary>
        public void RestoreAll()
        {
            // Each registered device gets RestoreState with null data, and the Control results are
            // not collected.
            IReadOnlyDictionary<string, IReadOnlyControlledDevice> devices = this.GetDevices();

            foreach (IReadOnlyControlledDevice device in devices.Values)
            {
                device.Control(ControlProperty.RestoreState, null);
            }
        }

        /// <summary>
        /// 任意のデバイスに対してマウスイベント変化の通知を行う
        /// </summary>
        /// <param name="args">マウスイベントの変化情報</param>
        /// <returns>マウスイベント変化の通知に成功したらtrue,それ以外の失敗ならfalse</returns>
        public bool BroadcastInputUpdate(ControlInputUpdateArgs args)
        {
            // The loop stops at the first device whose Control returns true, so devices later in
            // the enumeration do not receive the input. With no devices registered the method
            // returns false.
            IReadOnlyDictionary<string, IReadOnlyControlledDevice> devices = this.GetDevices();

            foreach (IReadOnlyControlledDevice device in devices.Values)
            {
                //マウスイベントの変化の通知に成功したらtrueを返す
                if (device.Control(ControlProperty.UpdateInput, args))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 指定したデバイスにモードの変更を行う
        /// </summary>
        /// <param name="serial">モードを切り替えるデバイスのシリアルナンバー</param>
        /// <param name="mode">変更するモード</param>
        /// <returns>変更命令がハードウェアに受け入れられたらtrue,それ以外はfalse</returns>
        public bool ChangeControlMode(byte[] serial, MouseMode mode)
        {
            // Unlike the other serial commands, the mode change is offered to every device, even
            // after one accepts it. Example: with three devices where only the second accepts, all
            // three are called and true is returned.
            bool ret = false;
            IReadOnlyDictionary<string, IReadOnlyControlledDevice> devices = this.GetDevices();

            foreach (IReadOnlyControlledDevice device in devices.Values)
            {
                //各デバイスにcontrolModeの値が変更された事を通知する
                if (device.Control(ControlProperty.Hw_ChangeHwControlMode, (serial, mode)))
                {
                    ret = true;
                }
            }

            // BitConverter.ToString writes the serial as hyphen-separated hex pairs, so bytes 0x01
            // and 0xAB are logged as "01-AB". A null serial reaching this line makes it throw
            // ArgumentNullException.
            if (ret == false)
            {
                logger.LogError($"[{nameof(ControlledDeviceOperation)}] 指定したシリアル番号(" +
                                $"{BitConverter.ToString(serial)})が登録されていません");
            }

            return ret;
        }

        /// <summary>
        /// 指定したデバイスにファクトリーリセットを実行する
        /// </summary>
        /// <param name="serial">ファクトリーリセットをするデバイスのシリアルナンバー</param>
        /// <param name="categories">ファクトリーリセットで消去する設定カテゴリ</param>
        /// <returns>ファクトリーリセットを実行できたらtrue,それ以外はfalse</returns>
        public bool RunFactoryReset(byte[] serial, FactoryResetCategory[] categories)
        {
            // The categories array goes in the tuple's second element, and the first device whose
            // Control returns true ends the search. If no device accepts, the serial is logged and
            // false is returned.
            IReadOnlyDictionary<string, IReadOnlyControlledDevice> devices = this.GetDevices();

            foreach (IReadOnlyControlledDevice device in devices.Values)
            {
                //ファクトリーリセットをデバイスに指示する
                if (device.Control(ControlProperty.Hw_FactoryReset, (serial, categories)))
                {
                    return true;
                }
            }

            logger.LogError($"[{nameof(ControlledDeviceOperation)}] 指定したシリアル番号(" +
                            $"{BitConverter.ToString(serial)})が登録されていません");
            return false;
        }

        /// <summary>
        /// 指定したデバイスからプロパティを読み込む
        /// </summary>
        /// <param name="instancePath">プロパティを取得したいデバイスのインスタンスパス</param>
        /// <param name="property">デバイスに行う読み込み命令の種類</param>
        /// <param name="value">読み込み命令に引き渡す引数（種類に応じたキャスト先にキャストして使用してください）</param>
        /// <returns>読み込んだプロパティの値(キャストして使用してください)</returns>
        public object GetProperty(string instancePath, ReadProperty property, object value = null)
        {
            // An unregistered path returns a new plain object rather than null, so a cast to the
            // type expected for the property will not succeed. Otherwise the value comes straight
            // from the device's Read.
            IReadOnlyDictionary<string, IReadOnlyControlledDevice> devices = this.GetDevices();

            if (devices.TryGetValue(instancePath, out IReadOnlyControlledDevice device))
            {
                return device.Read(property, value);
            }

            logger.LogError($"[{nameof(ControlledDeviceOperation)}] 指定したインスタンスパス({instancePath})が登録されていません");
            return new object();
        }

        /// <summary>
        /// 指定したデバイスのプロパティを設定する
        /// </summary>
        /// <param name="instancePath">プロパティを設定するデバイスのインスタンスパス</param>
        /// <param name="property">デバイスに行う書き込み命令の種類</param>
        /// <param name="value">書き込み命令で使用するデータ(引数を使用する書き込みがあるかどうかはWriteProperty参照)</param>
        /// <returns>書き込み命令に成功したらtrue,それ以外の失敗ならfalse</returns>
        /// <remarks>WriteProperty参照</remarks>
        public bool SetProperty(string instancePath, WriteProperty property, object value = null)
        {
            // The result is the device's Write result, and false also covers an unregistered path,
            // which is logged first.
            IReadOnlyDictionary<string, IReadOnlyControlledDevice> devices = this.GetDevices();

            if (devices.TryGetValue(instancePath, out IReadOnlyControlledDevice device))
            {
                return device.Write(property, value);
            }

            logger.LogError($"[{nameof(ControlledDeviceOperation)}] 指定したインスタンスパス({instancePath})が登録されていません");
            return false;
        }

        /// <summary>
        /// 指定したデバイスにポートの削除を行う
        /// </summary>
        /// <param name="serial">ポートを削除するデバイスのシリアルナンバー</param>
        /// <param name="portNum">削除するポートの番号</param>
        /// <returns>変更命令がハードウェアに受け入れられたらtrue,それ以外はfalse</returns>
        public bool RemovePortSetting(byte[] serial, byte portNum)
        {
            // The port number goes in the tuple's second element, and the search stops at the
            // first device that accepts the command.
            IReadOnlyDictionary<string, IReadOnlyControlledDevice> devices = this.GetDevices();

            foreach (IReadOnlyControlledDevice device in devices.Values)
            {
                //ポートの削除命令をデバイスに送る
                if (device.Control(ControlProperty.Hw_RemovePortSetting, (serial, portNum)))
                {
                    return true;
                }
            }

            logger.LogError($"[{nameof(ControlledDeviceOperation)}] 指定したシリアル番号(" +
                            $"{BitConverter.ToString(serial)})が登録されていません");
            return false;
        }

        /// <summary>
        /// 指定したデバイスにペアリングの開始を行う
        /// </summary>
        /// <param name="serial">ペアリング開始をするデバイスのシリアルナンバー</param>
        /// <param name="portNum">ペアリングを行うレシーバーのポート番号　有効なのはAとBのみ</param>
        /// <returns>変更命令がハードウェアに受け入れられたらtrue,それ以外はfalse</returns>
        public bool StartPairing(byte[] serial, byte portNum)
        {
            // This uses the same first-acceptance search as the other serial commands, with
            // portNum passed as the tuple's second element.
            IReadOnlyDictionary<string, IReadOnlyControlledDevice> devices = this.GetDevices();

            foreach (IReadOnlyControlledDevice device in devices.Values)
            {
                //ペアリングの開始をデバイスに指示する
                if (device.Control(ControlProperty.Hw_StartDonglePairing, (serial, portNum)))
                {
                    return true;
                }
            }

            logger.LogError($"[{nameof(ControlledDeviceOperation)}] 指定したシリアル番号(" +
                            $"{BitConverter.ToString(serial)})が登録されていません");
            return false;
        }

        /// <summary>
        /// 指定したデバイスにペアリングの終了を行う
        /// </summary>
        /// <param name="serial">ペアリング終了をするデバイスのシリアルナンバー</param>
        /// <returns>変更命令がハードウェアに受け入れられたらtrue,それ以外はfalse</returns>
        public bool StopPairing(byte[] serial)
        {
            // The tuple's second element is a newly created object that carries no data. Only the
            // serial identifies the target.
            IReadOnlyDictionary<string, IReadOnlyControlledDevice> devices = this.GetDevices();

            foreach (IReadOnlyControlledDevice device in devices.Values)
            {
                //ペアリングの終了をデバイスに指示する
                if (device.Control(ControlProperty.Hw_StopDonglePairing, (serial, new object())))
                {
                    return true;
                }
            }

            logger.LogError($"[{nameof(ControlledDeviceOperation)}] 指定したシリアル番号(" +
                            $"{BitConverter.ToString(serial)})が登録されていません");
            return false;
        }

        /// <summary>
        /// 指定したデバイスのファームウェアアップデートを行う
        /// </summary>
        /// <param name="serial">ファームウェアアップデートをするデバイスのシリアルナンバー</param>
        /// <param name="fwUpdateInfo">ファームウェアアップデートに必要な情報</param>
        /// <returns>ファームウェアアップデートが完了出来たらtrue,それ以外はfalse</returns>
        public bool UpdateFirmware(byte[] serial, FwUpdateInfo fwUpdateInfo)
        {
            // True means a device's Control accepted Hw_UpdateFW with this serial and
            // FwUpdateInfo. Devices after the first one that accepts are not asked.
            IReadOnlyDictionary<string, IReadOnlyControlledDevice> devices = this.GetDevices();

            foreach (IReadOnlyControlledDevice device in devices.Values)
            {
                //ファームウェアアップデートをデバイスに指示する
                if (device.Control(ControlProperty.Hw_UpdateFW, (serial, fwUpdateInfo)))
                {
                    return true;
                }
            }

            logger.LogError($"[{nameof(ControlledDeviceOperation)}] 指定したシリアル番号(" +
                            $"{BitConverter.ToString(serial)})が登録されていません");
            return false;
        }

        /// <summary>
        /// 指定したデバイスに再起動を指示する
        /// </summary>
        /// <param name="serial">再起動するデバイスのシリアルナンバー</param>
        /// <returns>再起動するのに成功したらtrue,それ以外はfalse</returns>
        public bool RebootDevice(byte[] serial)
        {
            // Reboot uses the same (serial, empty object) tuple as StopPairing and stops at the
            // first device whose Control returns true.
            IReadOnlyDictionary<string, IReadOnlyControlledDevice> devices = this.GetDevices();

            foreach (IReadOnlyControlledDevice device in devices.Values)
            {
                //再起動をデバイスに指示する
                if (device.Control(ControlProperty.Hw_Reboot, (serial, new object())))
                {
                    return true;
                }
            }

            logger.LogError($"[{nameof(ControlledDeviceOperation)}] 指定したシリアル番号(" +
                            $"{BitConverter.ToString(serial)})が登録されていません");
            return false;
        }
    }
}
