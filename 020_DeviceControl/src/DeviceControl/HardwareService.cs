/*
 * Wraps a native firmware API in one class that serves three hardware-service interfaces. Every
 * native call runs as a delegate through an IoLock built on a caller-supplied
 * ReaderWriterLockSlim. Initialize yields the transmission id that nearly every later read or edit
 * passes on, and Destroy releases it. Reads follow one pattern: ask the native side for a byte
 * size, allocate a managed buffer, have it filled, then parse it field by field or marshal it into
 * structs with the private helpers at the end. Native exceptions are caught, logged with the
 * device path or id, and turned into false, while composite edits such as macro actions chain
 * several locked calls.
 */
using DeviceControl.G1000;
using DeviceControl.ISTPro;
using DeviceControl.V1;

using Sytemex.ErrorCollector;

using ReferenceSource;

using ValreDex;

using static StructDefinition;

using System.IO;
using System.Runtime.InteropServices;

namespace DeviceControl
{
    /// <summary>
    /// 受信スレッドからファームウェアAPIにアクセスする手段を提供するクラスです。
    /// </summary>
    public class HardwareService : IISTProHardwareService, IG1000HardwareService, IGenericHardwareService
    {
        /// <summary>
        /// 変更履歴数
        /// </summary>
        const byte CHANGE_HISTORY_NUM = 0;
        /// <summary>
        /// ロック確認用オブジェクト
        /// </summary>
        public IoLock IoLock;
        /// <summary>
        /// Receives every caught exception, tagged with the device path or the transmission id so
        /// each log line can be traced back to one device or link.
        /// </summary>
        private readonly IErrorLogger log;

        public HardwareService(ReaderWriterLockSlim lockSlim, IErrorLogger logger)
        {
            // Every method below routes its native work through this IoLock, so passing the same
            // ReaderWriterLockSlim to other components ties their device access to the same lock.
            IoLock = new IoLock(lockSlim);
            this.log = logger;
        }

        /// <summary>
        /// ファームウェアAPIリンク取得
        /// </summary>
        /// <param name="deviceInstancePath">デバイスインスタンスパス</param>
        /// <param name="reportId">リンク構築機能で使用するレポートID</param>
        /// <param name="linkNo">リンク構築機能で使用するリンク番号</param>
        /// <param name="transmissionId">進位</param>
        /// <returns>処理成功の真偽</returns>
        public bool Initialize(string deviceInstancePath, byte reportId, byte linkNo, out ulong transmissionId)
        {
            // The out value has to be assigned before it can be handed on by ref, and 0 is what
            // the caller keeps whenever the link cannot be built. C# forbids capturing an out
            // parameter in a lambda, so the ref overload of WriteAction passes it to the delegate,
            // whose parameter reuses the outer name.
            transmissionId = 0;
            return IoLock.WriteAction(false, ref transmissionId, delegate (ref ulong transmissionId)
            {
                try
                {
                    // Builds the link from the device path plus the report id and link number; the
                    // returned info carries both a transmission type and the id that later calls
                    // are keyed by.
                    var info = ApiFunction.g_initialize_link(deviceInstancePath, reportId, linkNo);
                    // A link reported with the DeviceIo transmission type is refused here, leaving
                    // transmissionId at 0 and returning false without writing a log line.
                    if (info.transmissionType is ApiDelegate.TransmissionType.DeviceIo)
                    {
                        return false;
                    }
                    // Assigned only after the type check passes, so a refused link never hands its
                    // id to the caller.
                    transmissionId = info.transmissionId;
                    log.LogInformation(
                        $"[{nameof(HardwareService)}] " +
                        $"{nameof(Initialize)} Success." +
                        $" Device:{deviceInstancePath} Id:{transmissionId}");
                    return true;
                }
                catch (Exception e)
                {
                    // The exception text and the device path are logged together, and the caller
                    // only sees false; the same catch-log-false shape repeats in every wrapper
                    // below.
                    log.LogError($"{e} Device:{deviceInstancePath}");
                    return false;
                }
            });
        }

        /// <summary>
        /// ファームウェアインスタンスを生成する(ロック獲得済みの場合)
        /// </summary>
        /// <param name="deviceInstancePath">デバイスインスタンスパス</param>
        /// <param name="transmissionId">進位</param>
        /// <returns>処理成功の真偽</returns>
        public bool InitializeDeviceIo(string deviceInstancePath, ulong transmissionId)
        {
            // Creates the firmware instance for a link id obtained earlier from Initialize;
            // isSuccess starts false, so a throwing native call also reports failure.
            return IoLock.WriteAction(false, delegate ()
            {
                bool isSuccess = false;
                try
                {
                    isSuccess = ApiFunction.db_initialize(deviceInstancePath, transmissionId);
                }
                catch (Exception e)
                {
                    log.LogError($"{e} Device:{deviceInstancePath}");
                }

                return isSuccess;
            });
        }

        /// <summary>
        /// ファームウェアAPIリンク解放
        /// </summary>
        /// <param name="transmissionId">進位</param>
        /// <returns>処理成功の真偽</returns>
        public bool Destroy(ulong transmissionId)
        {
            // Releases the link identified by the id that Initialize returned; the native result
            // is passed through, and false is returned if the call throws.
            return IoLock.WriteAction(false, delegate ()
            {
                bool isSuccess = false;
                try
                {
                    isSuccess = ApiFunction.g_destroy_link(transmissionId);
                }
                catch (Exception e)
                {
                    log.LogError($"{e} Id:{transmissionId}");
                }

                return isSuccess;
            });
        }

        /// <summary>
        /// ファームウェアインスタンスを破棄する(ロック獲得済みの場合)
        /// </summary>
        /// <param name="transmissionId">進位</param>
        /// <returns>処理成功の真偽</returns>
        public bool DestroyDeviceIo(ulong transmissionId)
        {
            // Counterpart of InitializeDeviceIo, keyed only by the transmission id, with the same
            // false-on-exception rule.
            return IoLock.WriteAction(false, delegate ()
            {
                bool isSuccess = false;
                try
                {
                    isSuccess = ApiFunction.db_destroy(transmissionId);
                }
                catch (Exception e)
                {
                    log.LogError($"{e} Id:{transmissionId}");
                }

                return isSuccess;
            });
        }

        /// <summary>
        /// ラッパー関数:get_device_information
        /// </summary>
        /// <param name="deviceInstancePath">デバイスインスタンスパス</param>
        /// <param name="reportId">リンク構築機能で使用するレポートID</param>
        /// <param name="linkNo">リンク構築機能で使用するリンク番号</param>
        /// <param name="result">取得結果</param>
        /// <returns></returns>
        public bool GetDeviceInformation(string deviceInstancePath, byte reportId, byte linkNo, out SytemexDeviceInformation result)
        {
            // default leaves the struct zeroed for callers that ignore a false return. Unlike most
            // calls here, this one takes no transmission id, only the path, report id and link
            // number, so it can run before a link exists.
            result = default;
            return IoLock.WriteAction(false, ref result, (ref SytemexDeviceInformation result) =>
            {
                bool isSuccess = false;
                try
                {
                    // The native call fills the delegate's ref parameter, which is how the struct
                    // reaches the caller's out argument.
                    isSuccess = ApiFunction.get_device_information(deviceInstancePath, reportId, linkNo, out result);
                }
                catch (Exception e)
                {
                    log.LogError($"{e} Device:{deviceInstancePath}");
                }

                return isSuccess;
            });
        }

        /// <summary>
        /// get_dongle_device_connection_stateラッパー
        /// </summary>
        /// <param name="deviceInstancePath">デバイスインスタンスパス</param>
        /// <param name="reportId">リンク構築機能で使用するレポートID</param>
        /// <param name="result">取得結果</param>
        /// <param name="resultSize">取得結果配列のサイズ</param>
        /// <returns>処理成功の真偽</returns>
        public bool GetDeviceConnection(string deviceInstancePath, byte reportId, out bool[] result, int resultSize)
        {
            // Allocated before the lock is taken, so the caller always gets resultSize entries,
            // all false, even when the query fails or throws.
            result = new bool[resultSize];
            return IoLock.WriteAction(false, ref result, (ref bool[] result) =>
            {
                try
                {
                    // A negative return is an error code and is logged with the device path; a
                    // non-negative one carries connection flags in its low byte.
                    var ret = ApiFunction.get_dongle_device_connection_state(deviceInstancePath, reportId);
                    if (ret < 0)
                    {
                        log.LogError($"{ApiFunction.get_dongle_device_connection_state.Method.Name} failed. " +
                            $"ErrorCode:{ret} Device:{deviceInstancePath}");
                        return false;
                    }
                    // Only the low eight bits are kept, so at most bits 1 to 7 can be reported as
                    // connected.
                    var connectionStates = (byte)(ret & 0xff);
                    // Bit i maps to result[i - 1] and bit 0 is not read. For example ret = 0x0A
                    // sets bits 1 and 3, so with resultSize 3 the result is true, false, true.
                    // With resultSize above 7 the later shifts pass the byte's width and those
                    // entries stay false.
                    for (int i = 1; i < resultSize + 1; i++)
                    {
                        result[i - 1] = (connectionStates & (1 << i)) != 0;
                    }
                    return true;
                }
                catch (Exception e)
                {
                    log.LogError($"{e} Device:{deviceInstancePath}");
                    return false;
                }
            });
        }

        /// <summary>
        /// ラッパー関数:get_user_tablespace
        /// </summary>
        /// <param name="deviceInstancePath">デバイスインスタンスパス</param>
        /// <param name="transmissionId">進位</param>
        /// <param name="result">成功時:解析結果</param>
        /// <returns>処理成功の真偽</returns>
        public bool GetUserTableSpace(string deviceInstancePath, ulong transmissionId, out UsageMetrics result)
        {
            // Starts from a new instance so the out value is constructed even on failure; the
            // native call then overwrites it through the delegate's ref parameter.
            result = new UsageMetrics();
            return IoLock.WriteAction(false, ref result, delegate (ref UsageMetrics result)
            {
                bool isSuccess = false;
                try
                {
                    isSuccess = ApiFunction.get_user_tablespace(deviceInstancePath, transmissionId, out result);
                }
                catch (Exception e)
                {
                    log.LogError($"{e} Device:{deviceInstancePath}");
                }

                return isSuccess;
            });
        }

        /// <summary>
        /// 外部変更可否の設定
        /// </summary>
        /// <param name="deviceInstancePath">デバイスインスタンスパス</param>
        /// <param name="transmissionId">進位</param>
        /// <param name="isAllow">外部変更機能</param>
        /// <returns>処理成功の真偽</returns>
        public bool SetAllowExternalChanges(string deviceInstancePath, ulong transmissionId, bool isAllow)
        {
            return IoLock.WriteAction(false, delegate ()
            {
                bool isSuccess = false;
                try
                {
                    // The flag is stored on the device as a byte: 1 allows external changes and 0
                    // forbids them.
                    var value = (byte)(isAllow is true ? 1 : 0);

                    // Reads the current flag first; if that read fails, nothing is written and
                    // false is returned without a log line.
                    if (!ApiFunction.get_device_flagged_config(deviceInstancePath, transmissionId, UserPropertyFlags.ExternalChangeConfig, out var currentValue))
                    {
                        return false;
                    }

                    // When the stored value already matches, the write is skipped and success is
                    // reported, so repeating the call with the same value does not touch the
                    // device again.
                    if (currentValue == value)
                    {
                        return true;
                    }

                    isSuccess = ApiFunction.set_device_flagged_config(deviceInstancePath, transmissionId, UserPropertyFlags.ExternalChangeConfig, value);
                }
                catch (Exception e)
                {
                    log.LogError($"{e} Device:{deviceInstancePath}");
                }

                return isSuccess;
            });
        }

        /// <summary>
        /// マウスモードの設定
        /// </summary>
        /// <param name="deviceInstancePath">デバイスインスタンスパス</param>
        /// <param name="transmissionId">進位</param>
        /// <param name="isEnableMaMode">false:RawCPI（Pointer Accelerationをオフにしてゲーム用途で使用可能) true:PointerSpeed（マウス用途）</param>
        /// <returns>処理成功の真偽</returns>
        public bool SetMouseMode(string deviceInstancePath, ulong transmissionId, bool isEnableMaMode)
        {
            return IoLock.WriteAction(false, delegate ()
            {
                bool isSuccess = false;
                try
                {
                    // The mode byte is inverted relative to the flag: true sends 0 (pointer speed)
                    // and false sends 1 (raw CPI).
                    isSuccess = ApiFunction.set_device_mode(deviceInstancePath, transmissionId, (byte)(isEnableMaMode is true ? 0 : 1));
                }
                catch (Exception e)
                {
                    log.LogError($"{e} Device:{deviceInstancePath}");
                }

                return isSuccess;
            });
        }

        /// <summary>
        /// 所望CPI/PointerSpeedを設定
        /// </summary>
        /// <param name="deviceInstancePath">デバイスインスタンスパス</param>
        /// <param name="transmissionId">進位</param>
        /// <param name="value">CPI(100の倍数)/PointerSpeed設定値の配列</param>
        public bool SetCpiSwitchVolatileConfig(string deviceInstancePath, ulong transmissionId, ushort[] value)
        {
            return IoLock.WriteAction(false, delegate ()
            {
                try
                {
                    // Starts true and is AND-ed with each step's result, so one failed write makes
                    // the whole call false while the remaining steps are still attempted. An empty
                    // array writes nothing and returns true.
                    bool retFlag = true;
                    for (byte i = 0; i < value.Length; i++)
                    {
                        // Array position selects the step: indices 0, 1 and 2 map to the three
                        // standard CPI steps. A fourth element maps to None and returns false
                        // after the first three have already been written, so those writes stay in
                        // effect.
                        var settingId = ToHardwareValueId(i);
                        if (settingId == HardwareConfigId.None)
                        {
                            return false;
                        }
                        // Values are sent in units of 100 through integer division: 1600 becomes
                        // 16, and 1650 is truncated to 16 as well.
                        retFlag &= ApiFunction.set_device_temp_config(deviceInstancePath, transmissionId, (byte)settingId, (ushort)(value[i] / 100));
                    }
                    return retFlag;
                }
                catch (Exception e)
                {
                    log.LogError($"{e} Device:{deviceInstancePath}");
                    return false;
                }
            });
        }

        /// <summary>
        /// 現在CPIを設定
        /// </summary>
        /// <param name="deviceInstancePath">デバイスインスタンスパス</param>
        /// <param name="transmissionId">進位</param>
        /// <param name="value">設定するCPI値</param>
        /// <returns>処理成功の真偽</returns>
        public bool SetCurrentCpiVolatileConfig(string deviceInstancePath, ulong transmissionId, ushort value)
        {
            return IoLock.WriteAction(false, delegate ()
            {
                bool isSuccess = false;
                try
                {
                    // Same unit rule as the step setter: 800 is sent as 8, and any remainder below
                    // 100 is dropped before the current CPI is written.
                    isSuccess = ApiFunction.set_device_temp_config(deviceInstancePath, transmissionId, (byte)HardwareConfigId.SensorCpiStep, (ushort)(value / 100));
                }
                catch (Exception e)
                {
                    log.LogError($"{e} Device:{deviceInstancePath}");
                }

                return isSuccess;
            });
        }

        /// <summary>
        /// 工場出荷状態に戻す
        /// </summary>
        /// <param name="deviceInstancePath">デバイスインスタンスパス</param>
        /// <param name="transmissionId">進位</param>
        /// <param name="categories">戻す設定カテゴリ</param>
        /// <returns>処理成功の真偽</returns>
        public bool FactoryReset(string deviceInstancePath, ulong transmissionId, FactoryResetCategory[] categories)
        {
            var ret = IoLock.WriteAction(false, delegate ()
            {
                // Starts false and is OR-ed with each category's result, so the reset counts as
                // done if any single category clears. An empty array, or one holding only
                // unhandled categories, stays false and skips the reboot.
                bool isSuccess = false;

                foreach (var category in categories)
                {
                    // The try sits inside the loop, so an exception in one category is logged and
                    // the next category is still processed.
                    try
                    {
                        switch (category)
                        {
                            case FactoryResetCategory.setting:
                                isSuccess |= ApiFunction.clear_user_profiles(deviceInstancePath, transmissionId);
                                break;
                            case FactoryResetCategory.pairing:
                                isSuccess |= ApiFunction.clear_user_pairings(deviceInstancePath, transmissionId);
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        log.LogError($"{e} Device:{deviceInstancePath}");
                    }
                }

                return isSuccess;
            });

            //戻すのが成功したらデバイスを再起動する
            if (ret)
            {
                // The reboot makes its own pass through WriteAction after the reset's delegate has
                // returned. If it fails, the overall result becomes false even though the settings
                // were already cleared.
                ret &= RunReboot(deviceInstancePath, transmissionId);
            }

            return ret;
        }

        /// <summary>
        /// ファームウェアを再起動します
        /// </summary>
        /// <param name="deviceInstancePath">デバイスインスタンスパス</param>
        /// <param name="transmissionId">進位</param>
        /// <returns>処理成功の真偽</returns>
        public bool RunReboot(string deviceInstancePath, ulong transmissionId)
        {
            return IoLock.WriteAction(false, delegate ()
            {
                bool isSuccess = false;
                try
                {
                    // Called by FactoryReset after clearing data and also callable on its own;
                    // returns the native result, or false on exception.
                    isSuccess = ApiFunction.run_reboot(deviceInstancePath, transmissionId);
                }
                catch (Exception e)
                {
                    log.LogError($"{e} Device:{deviceInstancePath}");
                }

                return isSuccess;
            });
        }

        /// <summary>
        /// ペアリング状態を取得
        /// </summary>
        /// <param name="deviceInstancePath">デバイスインスタンスパス</param>
        /// <param name="transmissionId">進位</param>
        /// <param name="portCount">取得するポート数</param>
        /// <param name="result">成功時:配列</param>
        /// <returns>処理成功の真偽</returns>
        public bool GetDonglePairedState(string deviceInstancePath, ulong transmissionId, out BridgeMasterPairingInformation[] result, int portCount)
        {
            // The empty array is what the caller keeps when the native call reports an error or
            // throws.
            result = Array.Empty<BridgeMasterPairingInformation>();
            return IoLock.WriteAction(false, ref result, delegate (ref BridgeMasterPairingInformation[] result)
            {
                try
                {

                    // The buffer holds one marshalled pairing struct per port, so four ports ask
                    // for four times the struct's marshalled size.
                    var size = portCount * Marshal.SizeOf(typeof(BridgeMasterPairingInformation));
                    var info = new byte[size];
                    // Zero means the buffer was filled; any other return leaves the empty result
                    // in place and gives false.
                    if (ApiFunction.get_wireless_usb_paired_device_state(deviceInstancePath, transmissionId, info, size) != 0)
                    {
                        return false;
                    }
                    // With portCount 0 the buffer is empty, and the converter throws because it is
                    // shorter than one struct; the catch turns that into a logged false.
                    result = ByteArrayToStructureArray<BridgeMasterPairingInformation>(info);
                    return true;
                }
                catch (Exception e)
                {
                    log.LogError($"{e} Device:{deviceInstancePath}");
                    return false;
                }
            });
        }

        /// <summary>
        /// ペアリングを解除
        /// </summary>
        /// <param name="deviceInstancePath">デバイスインスタンスパス</param>
        /// <param name="transmissionId">進位</param>
        /// <param name="portNum">解除するポート番号</param>
        /// <returns>処理成功の真偽</returns>
        public bool RemoveDonglePairedSetting(string deviceInstancePath, ulong transmissionId, ushort portNum)
        {
            return IoLock.WriteAction(false, delegate ()
            {
                bool isSuccess = false;
                try
                {
                    isSuccess = ApiFunction.remove_wireless_usb_paired_device(deviceInstancePath, transmissionId, portNum);
                }
                catch (Exception e)
                {
                    log.LogError($"{e} Device:{deviceInstancePath}");
                }

                return isSuccess;
            });
        }

        /// <summary>
        /// ペアリング状態を参照
        /// </summary>
        /// <param name="deviceInstancePath">デバイスインスタンスパス</param>
        /// <param name="transmissionId">進位</param>
        /// <returns>処理成功の真偽</returns>
        public bool IsPairing(string deviceInstancePath, ulong transmissionId)
        {
            return IoLock.WriteAction(false, delegate ()
            {
                bool isSuccess = false;
                try
                {
                    // The return value is the pairing state itself, so false covers "not pairing"
                    // as well as a failed or throwing query.
                    isSuccess = ApiFunction.get_wireless_usb_is_pairing(deviceInstancePath, transmissionId);
                }
                catch (Exception e)
                {
                    log.LogError($"{e} Device:{deviceInstancePath}");
                }

                return isSuccess;
            });
        }

        /// <summary>
        /// デバイスをペアリング状態に移行
        /// </summary>
        /// <param name="deviceInstancePath">デバイスインスタンスパス</param>
        /// <param name="transmissionId">進位</param>
        /// <param name="portNum">ポート番号</param>
        /// <returns>処理成功の真偽</returns>
        public bool StartDongleParing(string deviceInstancePath, ulong transmissionId, ushort portNum)
        {
            return IoLock.WriteAction(false, delegate ()
            {
                bool isSuccess = false;
                try
                {
                    // Short-circuit order matters: pairing on portNum is started only when the
                    // device reports it is not already pairing. If it is, no start is sent and
                    // false is returned.
                    isSuccess = !ApiFunction.get_wireless_usb_is_pairing(deviceInstancePath, transmissionId) &&
                                 ApiFunction.start_wireless_usb_pairing(deviceInstancePath, transmissionId, portNum);
                }
                catch (Exception e)
                {
                    log.LogError($"{e} Device:{deviceInstancePath}");
                }

                return isSuccess;
            });
        }

        /// <summary>
        /// ペアリング中のデバイスをキャンセル
        /// </summary>
        /// <param name="deviceInstancePath">デバイスインスタンスパス</param>
        /// <param name="transmissionId">進位</param>
        /// <returns>処理成功の真偽</returns>
        public bool StopDongleParing(string deviceInstancePath, ulong transmissionId)
        {
            return IoLock.WriteAction(false, delegate ()
            {
                bool isSuccess = false;
                try
                {
                    // Mirror of the start check: the cancel is sent only while pairing is in
                    // progress, so calling this when idle returns false without any native cancel.
                    isSuccess = ApiFunction.get_wireless_usb_is_pairing(deviceInstancePath, transmissionId) &&
                                 ApiFunction.cancel_wireless_usb_pairing(deviceInstancePath, transmissionId);
                }
                catch (Exception e)
                {
                    log.LogError($"{e} Device:{deviceInstancePath}");
                }

                return isSuccess;
            });
        }

        /// <summary>
        /// ファームウェアアップデート実行
        /// </summary>
        /// <param name="deviceInstancePath">デバイスインスタンスパス</param>
        /// <param name="transmissionId">進位</param>
        /// <param name="fwFilePath">アップデートファイルパス</param>
        /// <param name="callback">更新状況コールバック</param>
        /// <returns>処理成功の真偽</returns>
        public bool UpdateFw(string deviceInstancePath, ulong transmissionId, string fwFilePath, ApiDelegate.UpdateStatusCallback callback)
        {
            return IoLock.WriteAction(false, delegate ()
            {
                bool retFlag = false;

                // A missing file is rejected before any native call, so the device is never asked
                // to update from a path that does not exist.
                if (!File.Exists(fwFilePath))
                {
                    log.LogError(fwFilePath + " is not found. Device:" + deviceInstancePath);
                    return retFlag;
                }

                IntPtr ptr_update_path = IntPtr.Zero;
                try
                {
                    //対象デバイスのFWバージョンを取得
                    var before = new ret_fw_info_get();
                    // The version and checksum read before the update are kept in before and
                    // compared with the values read after it.
                    retFlag = ApiFunction.ota_get_version(deviceInstancePath, transmissionId, out before, (ulong)Marshal.SizeOf(typeof(ret_fw_info_get)));
                    if (retFlag is false)
                    {
                        log.LogError($"{ApiFunction.ota_get_version.Method.Name} failed. " +
                            $"Device:{deviceInstancePath} TransmissionId:{transmissionId}");
                        return retFlag;
                    }

                    //アップデートファイルのパスをHGlobalに割り付け
                    var update_path_u8 = System.Text.Encoding.UTF8.GetBytes(fwFilePath + '\0');
                    ptr_update_path = Marshal.AllocHGlobal(update_path_u8.Length);
                    Marshal.Copy(update_path_u8, 0, ptr_update_path, update_path_u8.Length);

                    //OSアーキテクチャ判別
                    NativeMethods.SYSTEM_INFO si = new NativeMethods.SYSTEM_INFO();
                    // GetNativeSystemInfo reports the machine's real processor architecture even
                    // from a 32-bit process, and that architecture is what the expected version
                    // encodes.
                    NativeMethods.GetNativeSystemInfo(ref si);
                    ArchitectureType architecture;
                    switch (si.wProcessorArchitecture)
                    {
                        case 0 /* PROCESSOR_ARCHITECTURE_INTEL  */:
                            architecture = ArchitectureType.win_x86;
                            break;
                        case 5 /* PROCESSOR_ARCHITECTURE_ARM    */:
                            architecture = ArchitectureType.win_arm;
                            break;
                        case 9 /* PROCESSOR_ARCHITECTURE_AMD64  */:
                            architecture = ArchitectureType.win_x64;
                            break;
                        case 12 /* PROCESSOR_ARCHITECTURE_ARM64 */:
                            architecture = ArchitectureType.win_arm64;
                            break;
                        default:    // Other/Unknown
                            // Any code not listed maps to unknown, and that value is still sent as
                            // the first byte of the expected version.
                            architecture = ArchitectureType.unknown;
                            break;
                    }

                    // BitConverter splits the OS minor version into two bytes in the machine's
                    // byte order; on little-endian Windows a minor of 2 becomes 02 00.
                    var osver_minor = BitConverter.GetBytes((ushort)VersionDefinition.CurrentOSVersion.Minor);
                    // The expected version is five bytes: architecture, the two minor-version
                    // bytes, then two zero bytes. It is both passed to the update and compared
                    // byte for byte with the version read afterwards.
                    var expectedVersion = new byte[] { (byte)architecture, osver_minor[0], osver_minor[1], 0, 0 };

                    //FW更新API
                    retFlag &= ApiFunction.ota_update(deviceInstancePath, transmissionId, expectedVersion, ptr_update_path, callback);
                    // retFlag is already true when this point is reached, so the &= above leaves
                    // exactly the update call's result.
                    if (retFlag is false)
                    {
                        log.LogError($"{ApiFunction.ota_update.Method.Name} failed. " +
                            $"Device:{deviceInstancePath} TransmissionId:{transmissionId} " +
                            $"ExpectedVersion:{BitConverter.ToString(expectedVersion)} ");
                        return retFlag;
                    }

                    //アップデート結果確認
                    var after = new ret_fw_info_get();
                    // The version is read a second time, after the update, and this read is the
                    // one used for verification.
                    retFlag &= ApiFunction.ota_get_version(deviceInstancePath, transmissionId, out after, (ulong)Marshal.SizeOf(typeof(ret_fw_info_get)));
                    // Success needs three things: the second read worked, the new version bytes
                    // equal expectedVersion exactly, and the checksum changed. An unchanged
                    // checksum counts as failure even when the version matches.
                    if (retFlag is false || 
                        !expectedVersion.SequenceEqual(after.version) || 
                         before.checksum == after.checksum)
                    {
                        log.LogError($"{ApiFunction.ota_get_version.Method.Name} failed. " +
                            $"Device:{deviceInstancePath} TransmissionId:{transmissionId} " +
                            $"ExpectedVersion:{BitConverter.ToString(expectedVersion)} " +
                            $"AfterVersion:{BitConverter.ToString(after.version)} " +
                            $"Checksum:{after.checksum}");
                        retFlag = false;
                        return retFlag;
                    }
                }
                catch (Exception e)
                {
                    log.LogError($"{e} Device:{deviceInstancePath}");
                }
                finally
                {
                    Marshal.FreeHGlobal(ptr_update_path);
                }

                return retFlag;
            });
        }

        /// <summary>
        /// マクロ情報の取得
        /// </summary>
        /// <param name="transmissionId">進位</param>
        /// <param name="result">成功時:マクロ結果</param>
        /// <returns>処理成功の真偽</returns>
        private bool GetMacroProfile(ulong transmissionId, out SytemexProfile[] result)
        {
            result = Array.Empty<SytemexProfile>();
            return IoLock.WriteAction(false, ref result, delegate (ref SytemexProfile[] result)
            {
                try
                {
                    // One query returns the list's byte length and, through num, the number of
                    // profiles in it; a negative length is an error code.
                    var size = ApiFunction.db_get_macro_profile_list_size(transmissionId, out var num);

                    if (size < 0)
                    {
                        log.LogError($"{ApiFunction.db_get_macro_profile_list_size.Method.Name} failed. " +
                            $"ErrorCode:{size} Id:{transmissionId}");
                        return false;
                    }

                    result = new SytemexProfile[num];
                    var profile = new byte[size];

                    // A zero return means the buffer was filled with num back-to-back profile
                    // records.
                    if (ApiFunction.db_get_macro_profile_list(transmissionId, profile, size) != 0)
                    {
                        return false;
                    }

                    // Replaces the presized array with the parsed records; ToSytemexProfile holds
                    // the record layout.
                    result = ToSytemexProfile(profile, num);
                    return true;
                }
                catch (Exception e)
                {
                    log.LogError($"{e} Id:{transmissionId}");
                    return false;
                }
            });
        }

        /// <summary>
        /// 現在のプロファイルのマクロを取得する
        /// </summary>
        /// <param name="transmissionId">進位</param>
        /// <param name="profileId">マクロプロファイルID</param>
        /// <param name="result">成功時:マクロ結果</param>
        /// <returns>処理成功の真偽</returns>
        private bool GetMacro(ulong transmissionId, ushort profileId, out SytemexMacro result)
        {
            result = new SytemexMacro();

            return IoLock.WriteAction(false, ref result, delegate (ref SytemexMacro result)
            {
                try
                {
                    // One query gives the byte size and the function count for this macro profile,
                    // and a second call fills the buffer.
                    var size = ApiFunction.db_get_macro_function_list_size(transmissionId, profileId, out var funcNum);

                    if (size < 0)
                    {
                        log.LogError($"{ApiFunction.db_get_macro_function_list_size.Method.Name} failed. " +
                            $"ErrorCode:{size} id:{transmissionId}");
                        return false;
                    }

                    var mp = new byte[size];

                    if (ApiFunction.db_get_macro_function_list(transmissionId, profileId, mp, size) != 0)
                    {
                        return false;
                    }

                    // The buffer is walked with a running offset. Each record's fixed part is
                    // 2+2+2+128+2+1+4 = 141 bytes, followed by its command bytes, so a record with
                    // commandSize 10 advances index by 151.
                    var index = 0;

                    //マクロ数
                    result.functionCount = BitConverter.ToUInt32(mp, index);
                    index += 4;
                    result.function = new SytemexMacroFunction[result.functionCount];

                    for (int i = 0; i < funcNum; i++)
                    {
                        //マクロ機能データのサイズ
                        result.function[i].size = BitConverter.ToUInt16(mp, index);
                        index += 2;
                        //キーID
                        result.function[i].keyId = BitConverter.ToUInt16(mp, index);
                        index += 2;
                        //マクロ用内定値
                        result.function[i].functionNo = (MacroFunction)BitConverter.ToUInt16(mp, index);
                        index += 2;
                        //マクロ名
                        result.function[i].functionName = GetUnicodeString(mp, index, 128);
                        index += 128;
                        //マクロID
                        result.function[i].macroId = BitConverter.ToUInt16(mp, index);
                        index += 2;
                        //アクション
                        result.function[i].action = (MacroBehavior)mp[index];
                        index++;
                        //マクロコマンド数
                        result.function[i].commandSize = BitConverter.ToUInt32(mp, index);
                        index += 4;
                        //マクロコマンド実体
                        result.function[i].command = mp.AsSpan(index, (int)result.function[i].commandSize).ToArray();
                        index += (int)result.function[i].commandSize;
                    }
                    return true;
                }
                catch (Exception e)
                {
                    log.LogError($"{e} Id:{transmissionId}");
                    return false;
                }
            });
        }

        /// <summary>
        /// 指定したマクロカテゴリのマクロを取得する
        /// </summary>
        /// <param name="transmissionId">進位</param>
        /// <param name="category">マクロカテゴリ</param>
        /// <param name="result">成功時:マクロ設定</param>
        /// <returns>処理成功の真偽</returns>
        public bool GetMacro(ulong transmissionId, MacroCategory category, out SytemexMacro result, out ushort profileId)
        {
            result = new SytemexMacro();
            profileId = 0;

            // If the profile list cannot be read, no category can be resolved and false is
            // returned with profileId 0.
            if (GetMacroProfile(transmissionId, out var profiles) is false)
            {
                return false;
            }

            // Profiles are matched by name against the enum member's text, so category Preset
            // matches a profile named "Preset"; the first match wins.
            profileId = profiles
                .Where(profile => profile.name == category.ToString())
                .Select(profile => profile.profileId)
                .FirstOrDefault();

            // FirstOrDefault gives 0 when nothing matches, so 0 is taken to mean the category was
            // not found.
            if (profileId == 0)
            {
                return false;
            }

            return GetMacro(transmissionId, profileId, out result);
        }


        /// <summary>
        /// 全てのマクロ一覧
        /// </summary>
        /// <param name="transmissionId">進位</param>
        /// <returns>取得結果</returns>
        private SytemexMacro[] GetMacroAll(ulong transmissionId)
        {
            // Categories are rebuilt from each profile's name; a failed profile list read yields
            // an empty array rather than an error.
            var macros = new List<SytemexMacro>();
            if (GetMacroProfile(transmissionId, out var profiles) is false)
            {
                return macros.ToArray();
            }

            foreach (var profile in profiles)
            {
                // Names that do not parse as a macro category are skipped, and so is the None
                // category.
                if (!Enum.TryParse(profile.name, out MacroCategory result))
                {
                    continue;
                }

                if (result is MacroCategory.None)
                {
                    continue;
                }

                // A profile whose macros cannot be read is left out without a log line here, so
                // the result can be shorter than the profile list.
                if (GetMacro(transmissionId, profile.profileId, out var macro))
                {
                    macros.Add(macro);
                }
            }
            return macros.ToArray();
        }

        /// <summary>
        /// マクロのIDからマクロ情報を取得
        /// </summary>
        /// <param name="transmissionId">進位</param>
        /// <param name="macroId">マクロID</param>
        /// <param name="result">取得結果</param>
        /// <returns>処理結果の真偽</returns>
        public bool GetMacroFunction(ulong transmissionId, ushort macroId, out SytemexMacroFunction result)
        {
            result = new SytemexMacroFunction();

            // Every macro of every category is fetched on each call, then scanned in profile
            // order. The first function with a matching macroId wins and the rest are not
            // examined.
            var macros = GetMacroAll(transmissionId);
            for (int i = 0; i < macros.Length; i++)
            {
                var func = macros[i].function;

                foreach (var item in func)
                {
                    if (item.macroId == macroId)
                    {
                        result = item;
                        return true;
                    }
                }
            }

            // When no function matches, result stays the new empty function struct set at the
            // start.
            return false;
        }

        /// <summary>
        /// 指定したマクロカテゴリのマクロファンクションを取得する
        /// </summary>
        /// <param name="transmissionId">進位</param>
        /// <param name="targetMacroFunction">指定している機能</param>
        /// <param name="searchCategories">マクロカテゴリ</param>
        /// <param name="result">マクロ設定</param>
        /// <returns>処理成功の真偽</returns>
        private bool GetMacroFunction(ulong transmissionId, MacroFunction targetMacroFunction, MacroCategory[] searchCategories, out SytemexMacroFunction result)
        {
            result = new SytemexMacroFunction();
            // Categories are searched in array order, so an earlier category wins when two hold
            // the same function number; categories that fail to load are skipped.
            foreach (var category in searchCategories)
            {
                if (GetMacro(transmissionId, category, out var macros, out _))
                {
                    foreach (var func in macros.function)
                    {
                        if (func.functionNo == targetMacroFunction)
                        {
                            result = func;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 機能のマクロカスタマイズ編集：アクション
        /// </summary>
        /// <param name="deviceInstancePath">デバイスインスタンスパス</param>
        /// <param name="transmissionId">進位</param>
        /// <param name="category">マクロカテゴリ</param>
        /// <param name="macroFunction">機能</param>
        /// <param name="action">アクション</param>
        /// <returns>処理成功の真偽</returns>
        public bool EditCustomMacroAction(string deviceInstancePath, ulong transmissionId, MacroCategory category, MacroFunction macroFunction, MacroBehavior action)
        {
            // The category's macro list and its profile id are fetched first, then reused for the
            // edit and for the button sync below.
            if (GetMacro(transmissionId, category, out var current, out var macroProfileId) is false)
            {
                return false;
            }

            foreach (var function in current.function)
            {
                // Only the first function whose number matches is edited; if none matches, the
                // loop ends and false is returned without any write.
                if (function.functionNo == macroFunction)
                {
                    // function is a foreach variable and cannot be modified, so this copy carries
                    // the new action into the button sync.
                    var macroFunc = function;
                    macroFunc.action = action;

                    // The button sync runs only when this write succeeds, and both must succeed
                    // for true. Because of the &&, the sync starts after this write's pass through
                    // the lock has ended.
                    return IoLock.WriteAction(false, delegate ()
                    {
                        bool isSuccess = false;
                        try
                        {
                            // Rewrites the macro entry with the new action while resending its
                            // existing command bytes unchanged.
                            isSuccess = ApiFunction.db_edit_preset_macro_function(
                                      deviceInstancePath, transmissionId, macroProfileId, function.keyId,
                                      action, function.command, (ulong)function.command.Length);
                        }
                        catch (Exception e)
                        {
                            log.LogError($"{e} Device:{deviceInstancePath}");
                        }

                        return isSuccess;
                    })
                    && MatchButtonActionToMacro(deviceInstancePath, transmissionId, macroFunc);
                }
            }

            return false;
        }

        /// <summary>
        /// 機能のマクロカスタマイズ編集：コマンド
        /// </summary>
        /// <param name="deviceInstancePath">デバイスインスタンスパス</param>
        /// <param name="transmissionId">進位</param>
        /// <param name="category">マクロカテゴリ</param>
        /// <param name="macroFunction">機能</param>
        /// <param name="command">コマンド</param>
        public bool EditCustomMacroCmd(string deviceInstancePath, ulong transmissionId, MacroCategory category, MacroFunction macroFunction, byte[] command)
        {
            if (GetMacro(transmissionId, category, out var current, out var macroProfileId) is false)
            {
                return false;
            }

            foreach (var function in current.function)
            {
                if (function.functionNo == macroFunction)
                {
                    // The counterpart of the action edit: the stored key id and action are kept,
                    // only the command bytes change, and no button sync follows.
                    return IoLock.WriteAction(false, delegate ()
                    {
                        bool isSuccess = false;
                        try
                        {
                            // The length argument is the byte count of the new command array.
                            isSuccess = ApiFunction.db_edit_preset_macro_function(
                                      deviceInstancePath, transmissionId, macroProfileId,
                                      function.keyId, function.action, command, (ulong)command.Length);
                        }
                        catch (Exception e)
                        {
                            log.LogError($"{e} Device:{deviceInstancePath}");
                        }

                        return isSuccess;
                    });
                }
            }

            return false;
        }

        /// <summary>
        /// 変更したマクロと対応したボタンアクションを反映する
        /// </summary>
        /// <param name="deviceInstancePath">デバイスインスタンスパス</param>
        /// <param name="transmissionId">進位</param>
        /// <param name="macroFunc">変更したマクロ機能</param>
        /// <returns>ステータス</returns>
        private bool MatchButtonActionToMacro(string deviceInstancePath, ulong transmissionId, SytemexMacroFunction macroFunc)
        {
            // Walks every button profile so that every button bound to the edited macro picks up
            // its new action.
            bool isSynced = true;
            if (GetButtonProfile(transmissionId, out var profiles) is false)
            {
                return false;
            }

            foreach (var profile in profiles)
            {
                // A profile whose button settings fail to load is skipped rather than ending the
                // walk.
                if (GetButtonSetting(transmissionId, profile.profileId, out var current))
                {
                    foreach (var func in current.function)
                    {
                        // Each button function is copied so that its macro action can be changed
                        // before it is written back.
                        var editValue = func;

                        //連動対象なら
                        if (func.macro.macroId == macroFunc.macroId &&
                            func.macro.macroActionId != (byte)macroFunc.action)
                        {
                            // Only buttons bound to this macroId whose stored action differs are
                            // rewritten, each in its own WriteAction call. The walk continues past
                            // every single edit.
                            isSynced &= IoLock.WriteAction(false, delegate ()
                            {
                                try
                                {
                                    editValue.macro.macroActionId = (byte)macroFunc.action;
                                    return ApiFunction.db_edit_button_function(deviceInstancePath, transmissionId, profile.profileId, ref editValue);
                                }
                                catch (Exception e)
                                {
                                    log.LogError($"{e} Device:{deviceInstancePath}");
                                }

                                return false;
                            });
                        }
                    }
                }
            }

            // Reached whenever the button profile list was read; false if any button rewrite
            // failed.
            return isSynced;
        }

        /// <summary>
        /// ボタンプロファイルを取得
        /// </summary>
        /// <param name="transmissionId">進位</param>
        /// <param name="result">成功時:ボタン設定プロファイルリスト</param>
        /// <returns>処理成功の真偽</returns>
        private bool GetButtonProfile(ulong transmissionId, out SytemexProfile[] result)
        {
            result = Array.Empty<SytemexProfile>();

            return IoLock.WriteAction(false, ref result, delegate (ref SytemexProfile[] result)
            {
                try
                {
                    // Same two-step size-then-fill read as the macro profile list, parsed with the
                    // same record layout.
                    int size = ApiFunction.db_get_button_profile_list_size(transmissionId, out var num);
                    if (size < 0)
                    {
                        log.LogError($"{ApiFunction.db_get_button_profile_list_size.Method.Name} failed. " +
                            $"ErrorCode:{size} Id:{transmissionId}");
                        return false;
                    }

                    result = new SytemexProfile[num];
                    var mp = new byte[size];

                    if (ApiFunction.db_get_button_profile_list(transmissionId, mp, size) != 0)
                    {
                        return false;
                    }

                    result = ToSytemexProfile(mp, num);
                    return true;
                }
                catch(Exception e)
                {
                    log.LogError($"{e} Id:{transmissionId}");
                    return false;
                }
            });
        }

        /// <summary>
        /// ボタン設定情報を取得する
        /// </summary>
        /// <param name="transmissionId">進位</param>
        /// <param name="profileId">プロファイルID</param>
        /// <param name="result">成功時:ボタン設定情報</param>
        /// <returns>処理成功の真偽</returns>
        public bool GetButtonSetting(ulong transmissionId, ushort profileId, out SytemexButton result)
        {
            result = new SytemexButton();

            return IoLock.WriteAction(false, ref result, delegate (ref SytemexButton result)
            {
                try
                {
                    // This size query takes no profile id, so one buffer size serves every button
                    // profile.
                    int size = ApiFunction.db_get_button_profile_size(transmissionId);

                    if (size < 0)
                    {
                        log.LogError($"{ApiFunction.db_get_button_profile_size.Method.Name} failed. " +
                            $"ErrorCode:{size} Id:{transmissionId}");
                        return false;
                    }

                    var mp = new byte[size];
                    if (ApiFunction.db_get_button_profile(transmissionId, profileId, mp, size) != 0)
                    {
                        return false;
                    }

                    // Layout: a 128-byte UTF-16 name, a 32-bit function count, then fixed-size
                    // button function structs to the end of the buffer.
                    int index = 0;
                    result.name = GetUnicodeString(mp, index, 128);
                    index += 128;
                    // The count is stored, but the function array's length comes from the
                    // remaining bytes divided by the struct size; leftover bytes smaller than one
                    // struct are ignored.
                    result.functionCount = BitConverter.ToInt32(mp, index);
                    index += 4;
                    //ボタン機能 実体
                    result.function = ByteArrayToStructureArray<SytemexButtonFunction>(mp.AsSpan(index, mp.Length - index).ToArray());

                    return true;
                }
                catch (Exception e)
                {
                    log.LogError($"{e} Id:{transmissionId}");
                    return false;
                }
            });
        }

        /// <summary>
        /// ボタン設定情報を編集する
        /// </summary>
        /// <param name="deviceInstancePath">デバイスインスタンスパス</param>
        /// <param name="transmissionId">進位</param>
        /// <param name="profileId">プロファイルID</param>
        /// <param name="buttonName">ボタン名称</param>
        /// <param name="macroFunction">マクロ機能の名称</param>
        /// <returns>処理成功の真偽</returns>
        public bool EditButtonSetting(string deviceInstancePath, ulong transmissionId, ushort profileId, HardwareButtonNameAlias buttonName, MacroFunction macroFunction)
        {
            // Preset is searched before the profile's own category, so a preset function wins over
            // one with the same number in Profile1 to Profile3. A profileId outside 1 to 3 turns
            // the second entry into None.
            var arrCategory = new MacroCategory[] { MacroCategory.Preset, ToMacroCategory(profileId) };
            // Both the macro function and the current button settings are read before anything is
            // written; either failure returns false.
            if (GetMacroFunction(transmissionId, macroFunction, arrCategory, out var macroFunc) is false ||
                GetButtonSetting(transmissionId, profileId, out var current) is false)
            {
                //マクロ機能取得失敗 or ボタン設定取得失敗
                return false;
            }

            foreach (var function in current.function)
            {
                // The button is found by its name alias. Only the first match is written, and an
                // unknown name returns false.
                if (function.name == buttonName)
                {
                    var editValue = function;
                    // The copy is bound to the chosen macro by its id; the action id is set next.
                    editValue.macro.macroId = macroFunc.macroId;

                    //コマンド設定の場合は "1"項目固定
                    if (macroFunc.functionNo is >= MacroFunction.ProfileButton1 and <= MacroFunction.ProfileTiltRight)
                    {
                        // Profile button functions (ProfileButton1 to ProfileTiltRight) are always
                        // bound with ContinuousOnPressing regardless of their stored action; any
                        // other function keeps the action stored in its macro.
                        editValue.macro.macroActionId = (byte)MacroBehavior.ContinuousOnPressing;
                    }
                    else
                    {
                        editValue.macro.macroActionId = (byte)macroFunc.action;
                    }

                    return IoLock.WriteAction(false, delegate ()
                    {
                        bool isSuccess = false;
                        try
                        {
                            isSuccess = ApiFunction.db_edit_button_function(deviceInstancePath, transmissionId, profileId, ref editValue);
                        }
                        catch (Exception e)
                        {
                            log.LogError($"{e} Device:{deviceInstancePath}");
                        }

                        return isSuccess;
                    });
                }
            }
            return false;
        }

        /// <summary>
        /// CPI設定情報を取得する
        /// </summary>
        /// <param name="transmissionId">進位</param>
        /// <param name="profileId">プロファイルID</param>
        /// <param name="result">成功時:CPI設定情報</param>
        /// <returns>処理成功の真偽</returns>
        public bool GetCpi(ulong transmissionId, ushort profileId, out SytemexCpi result)
        {
            result = new SytemexCpi();

            return IoLock.WriteAction(false, ref result, delegate (ref SytemexCpi result)
            {
                try
                {
                    // This size query takes the profile id, and the fill call reports success as a
                    // bool rather than a zero code.
                    var size = ApiFunction.db_get_cpi_profile_size(transmissionId, profileId);
                    if (size < 0)
                    {
                        log.LogError($"{ApiFunction.db_get_cpi_profile_size.Method.Name} failed. " +
                            $"ErrorCode:{size} Id:{transmissionId}");
                        return false;
                    }

                    var mp = new byte[size];
                    if(ApiFunction.db_get_cpi_profile(transmissionId, profileId, mp, size) is false)
                    {
                        return false;
                    }

                    // Layout: a 16-bit size, a 128-byte UTF-16 name, a 16-bit value count, then
                    // CPI property structs to the end of the buffer.
                    int index = 0;
                    result.size = BitConverter.ToUInt16(mp, index);
                    index += 2;
                    result.name = GetUnicodeString(mp, index, 128);
                    index += 128;
                    result.valueCount = BitConverter.ToUInt16(mp, index);
                    index += 2;
                    //CPI 実体
                    result.values = ByteArrayToStructureArray<CpiProperty>(mp.AsSpan(index, mp.Length - index).ToArray());
                    return true;
                }
                catch (Exception e)
                {
                    log.LogError($"{e} Id:{transmissionId}");
                    return false;
                }
            });
        }

        /// <summary>
        /// CPI設定情報を編集する
        /// </summary>
        /// <param name="deviceInstancePath">デバイスインスタンスパス</param>
        /// <param name="transmissionId">進位</param>
        /// <param name="profileId">プロファイルID</param>
        /// <param name="newValue">値</param>
        /// <returns>処理成功の真偽</returns>
        public bool EditCpi(string deviceInstancePath, ulong transmissionId, ushort profileId, ushort[] newValue)
        {
            return IoLock.WriteAction(false, delegate ()
            {
                bool isSuccess = false;
                try
                {
                    // The length argument is in bytes, two per ushort, so five steps send 10.
                    // Values are passed as given, without the division by 100 that the volatile
                    // setters apply. The byte cast wraps from 128 values on, where 256 becomes 0.
                    isSuccess = ApiFunction.db_edit_cpi_value_list(deviceInstancePath, transmissionId, profileId, newValue, (byte)(newValue.Length * 2));
                }
                catch (Exception e)
                {
                    log.LogError($"{e} Device:{deviceInstancePath}");
                }

                return isSuccess;
            });
        }

        /// <summary>
        /// 送信レート情報を取得する
        /// </summary>
        /// <param name="transmissionId">進位</param>
        /// <param name="result">成功時:送信レート情報</param>
        /// <returns>処理成功の真偽</returns>
        public bool GetReportRate(ulong transmissionId, out SytemexPollingRate result)
        {
            result = new SytemexPollingRate();
            var profileId = (byte)1;//固定1
            return IoLock.WriteAction(false, ref result, delegate (ref SytemexPollingRate result)
            {
                try
                {
                    // Same size-then-fill read as the CPI profile, keyed by the fixed profile id
                    // above.
                    var size = ApiFunction.db_get_polling_rate_profile_size(transmissionId, profileId);

                    if (size < 0)
                    {
                        log.LogError($"{ApiFunction.db_get_polling_rate_profile_size.Method.Name} failed. " +
                            $"ErrorCode:{size} Id:{transmissionId}");
                        return false;
                    }

                    var mp = new byte[size];
                    var retFlag = ApiFunction.db_get_polling_rate_profile(transmissionId, profileId, mp, size);

                    // The layout mirrors the CPI record: a 16-bit size, a 128-byte name, a 16-bit
                    // count, then the rates as 16-bit values to the end. Marshal.SizeOf of a
                    // ushort is 2, so the offsets match the CPI parser.
                    var index = 0;
                    result.size = BitConverter.ToUInt16(mp, index);
                    index += Marshal.SizeOf(result.size);
                    result.name = GetUnicodeString(mp, index, 128);//固定128byte
                    index += 128;
                    result.valueCount = BitConverter.ToUInt16(mp, index);
                    index += Marshal.SizeOf(result.valueCount);

                    //送信レート 実体
                    result.values = ByteArrayToStructureArray<ushort>(mp.AsSpan(index, mp.Length - index).ToArray());

                    // The fill call's result is what the caller receives, returned after the
                    // buffer has been parsed.
                    return retFlag;
                }
                catch (Exception e)
                {
                    log.LogError($"{e} Id:{transmissionId}");
                    return false;
                }
            });
        }

        /// <summary>
        /// 送信レート情報を編集する
        /// </summary>
        /// <param name="deviceInstancePath">デバイスインスタンスパス</param>
        /// <param name="transmissionId">進位</param>
        /// <param name="value">送信レート</param>
        public bool EditReportRate(string deviceInstancePath, ulong transmissionId, ushort value)
        {
            return IoLock.WriteAction(false, delegate ()
            {
                bool isSuccess = false;
                try
                {
                    // Writes a single rate value; the two fixed arguments before it are the same
                    // on every call.
                    isSuccess = ApiFunction.db_edit_polling_rate_value(deviceInstancePath, transmissionId, 1, 1, value);
                }
                catch (Exception e)
                {
                    log.LogError($"{e} Device:{deviceInstancePath}");
                }

                return isSuccess;
            });
        }

        /// <summary>
        /// プロファイルリストを取得
        /// </summary>
        /// <param name="transmissionId">進位</param>
        /// <param name="result">成功時:取得データ</param>
        /// <returns>処理成功の真偽</returns>
        public bool GetProfileList(ulong transmissionId, out SytemexProfileSelector[] result)
        {
            result = Array.Empty<SytemexProfileSelector>();

            return IoLock.WriteAction(false, ref result, delegate (ref SytemexProfileSelector[] result)
            {
                try
                {
                    // The first pass reads profile headers to learn each profile id; the second
                    // pass fetches each profile's selector struct by that id.
                    var size = ApiFunction.db_get_profile_selector_profile_list_size(transmissionId, out var num);

                    if (size < 0)
                    {
                        log.LogError($"{ApiFunction.db_get_profile_selector_profile_list_size.Method.Name} failed. " +
                            $"ErrorCode:{size} Id:{transmissionId}");
                        return false;
                    }

                    var mp = new byte[size];
                    // Sized from the header count, so each index i below fills one slot in list
                    // order.
                    result = new SytemexProfileSelector[num];

                    if (ApiFunction.db_get_profile_selector_profile_list(transmissionId, mp, size) != 0)
                    {
                        return false;
                    }

                    var profile = new SytemexProfile[num];

                    var index = 0;

                    // Same record layout as ToSytemexProfile: three 16-bit fields, then a UTF-16
                    // name of nameLength characters plus its NUL. A nameLength of 8 spans 18
                    // bytes, so that record is 24 bytes.
                    for (int i = 0; i < num; i++)
                    {
                        profile[i].size = BitConverter.ToUInt16(mp, index);
                        index += 2;
                        profile[i].profileId = BitConverter.ToUInt16(mp, index);
                        index += 2;
                        profile[i].nameLength = BitConverter.ToUInt16(mp, index);
                        index += 2;
                        profile[i].name = GetUnicodeString(mp, index, (profile[i].nameLength + 1) * 2 /*NULL文字を含めて2バイト*/);
                        index += (profile[i].nameLength + 1) * 2 /*NULL文字を含めて2バイト*/;
                    }

                    for (int i = 0; i < profile.Length; i++)
                    {
                        // The selector size takes no arguments, so every profile's struct is
                        // fetched into a buffer of the same size.
                        var size_profileSelector = ApiFunction.db_get_profile_selector_profile_size();

                        var mp_profileSelector = new byte[size_profileSelector];

                        // A failure on any single profile ends the whole call with false.
                        if (ApiFunction.db_get_profile_selector_profile(transmissionId, profile[i].profileId, mp_profileSelector, size_profileSelector) == false)
                        {
                            return false;
                        }

                        // The buffer is pinned so its address stays fixed while PtrToStructure
                        // reads it, and the handle is freed in finally even if marshalling throws.
                        GCHandle handle = GCHandle.Alloc(mp_profileSelector, GCHandleType.Pinned);
                        try
                        {
                            result[i] = (SytemexProfileSelector)Marshal.PtrToStructure(
                                handle.AddrOfPinnedObject(),
                                typeof(SytemexProfileSelector));
                        }
                        finally
                        {
                            handle.Free();
                        }
                    }

                    return true;
                }
                catch (Exception e)
                {
                    log.LogError($"{e} Id:{transmissionId}");
                    return false;
                }
            });
        }

        /// <summary>
        /// プロファイル名を編集
        /// </summary>
        /// <param name="deviceInstancePath">デバイスインスタンスパス</param>
        /// <param name="transmissionId">進位</param>
        /// <param name="profileId">プロファイルID</param>
        /// <param name="profileName">プロファイル名</param>
        /// <returns>処理成功の真偽</returns>
        public bool EditProfileName(string deviceInstancePath, ulong transmissionId, byte profileId, string profileName)
        {
            return IoLock.WriteAction(false, delegate ()
            {
                bool isSuccess = false;
                try
                {
                    // The length argument is the string's UTF-16 char count, not a byte count.
                    isSuccess = ApiFunction.db_edit_profile_selector_profile_name(deviceInstancePath, transmissionId, profileId, profileName, (ulong)profileName.Length);
                }
                catch (Exception e)
                {
                    log.LogError($"{e} Device:{deviceInstancePath}");
                }

                return isSuccess;
            });
        }

        /// <summary>
        /// 使用中のプロファイルを取得
        /// </summary>
        /// <param name="transmissionId">進位</param>
        /// <param name="result">成功時:プロファイルの配列</param>
        /// <returns>処理成功の真偽</returns>
        public bool GetActiveProfile(ulong transmissionId, out byte[] result)
        {
            result = Array.Empty<byte>();
            return IoLock.WriteAction(false, ref result, delegate (ref byte[] result)
                {
                    try
                    {
                        // The size is the byte count of the active list, and the caller receives
                        // the raw bytes exactly as the native call fills them.
                        var size = ApiFunction.db_get_profile_selector_active_list_size(transmissionId);
                        if (size < 0)
                        {
                            log.LogError($"{ApiFunction.db_get_profile_selector_active_list_size.Method.Name} failed. " +
                                $"ErrorCode:{size} Id:{transmissionId}");
                            return false;
                        }

                        result = new byte[size];
                        return ApiFunction.db_get_profile_selector_active_list(transmissionId, result, size);
                    }
                    catch (Exception e)
                    {
                        log.LogError($"{e} Id:{transmissionId}");
                        // On exception the result is reset to empty rather than holding a partly
                        // filled buffer.
                        result = Array.Empty<byte>();
                        return false;
                    }
                });
        }

        /// <summary>
        /// 使用中のプロファイルを編集
        /// </summary>
        /// <param name="deviceInstancePath">デバイスインスタンスパス</param>
        /// <param name="transmissionId">進位</param>
        /// <param name="activeProfile">プロファイルの配列</param>
        /// <returns>処理成功の真偽</returns>
        public bool EditActiveProfile(string deviceInstancePath, ulong transmissionId, byte[] activeProfile)
        {
            // Declared outside the delegate and captured by it; its final value is what the
            // delegate returns.
            bool isSuccess = false;

            return IoLock.WriteAction(false, delegate ()
            {
                try
                {
                    // The length is the array length cast to a byte, so the count wraps once the
                    // list reaches 256 entries.
                    isSuccess = ApiFunction.db_edit_profile_selector_active_list(deviceInstancePath, transmissionId, activeProfile, (byte)activeProfile.Length);
                }
                catch (Exception e)
                {
                    log.LogError($"{e} Device:{deviceInstancePath}");
                }

                return isSuccess;
            });
        }

        /// <summary>
        /// 接続先設定を取得
        /// </summary>
        /// <param name="transmissionId">進位</param>
        /// <param name="result">成功時:接続先設定</param>
        /// <returns>処理成功の真偽</returns>
        public bool GetConnectionSetting(ulong transmissionId, out HardwareConnectorNameAlias[] result)
        {
            result = Array.Empty<HardwareConnectorNameAlias>();

            return IoLock.WriteAction(false, ref result, delegate (ref HardwareConnectorNameAlias[] result)
            {
                try
                {
                    // Each byte of the buffer is one rotary position, so the result has as many
                    // entries as the reported size.
                    int size = ApiFunction.db_get_hw_connector_rotary_size(transmissionId);
                    if (size < 0)
                    {
                        log.LogError($"{ApiFunction.db_get_hw_connector_rotary_size.Method.Name} failed. " +
                            $"ErrorCode:{size} Id:{transmissionId}");
                        return false;
                    }

                    var mp = new byte[size];
                    result = new HardwareConnectorNameAlias[size];

                    if (!ApiFunction.db_get_hw_connector_rotary(transmissionId, mp, size))
                    {
                        return false;
                    }

                    for (int i = 0; i < mp.Length; i++)
                    {
                        // Bytes that are not a defined connector value become Invalid, so callers
                        // only ever see named enum members.
                        if (Enum.IsDefined(typeof(HardwareConnectorNameAlias), mp[i]))
                        {
                            result[i] = (HardwareConnectorNameAlias)mp[i];
                        }
                        else
                        {
                            result[i] = HardwareConnectorNameAlias.Invalid;
                        }
                    }
                    return true;
                }
                catch (Exception e)
                {
                    log.LogError($"{e} Id:{transmissionId}");
                    // Reset on exception so that a partly converted array is not left in the
                    // result.
                    result = Array.Empty<HardwareConnectorNameAlias>();
                    return false;
                }
            });
        }

        /// <summary>
        /// 接続先設定を編集
        /// </summary>
        /// <param name="deviceInstancePath">デバイスインスタンスパス</param>
        /// <param name="transmissionId">進位</param>
        /// <param name="rotaryPos">位置</param>
        /// <param name="connectorName">接続先デバイス名称</param>
        /// <returns>処理成功の真偽</returns>
        public bool EditConnectionSetting(string deviceInstancePath, ulong transmissionId, byte rotaryPos, HardwareConnectorNameAlias connectorName)
        {
            return IoLock.WriteAction(false, delegate ()
            {
                try
                {
                    // Binds one rotary position to a connector; the native result is returned
                    // directly.
                    return ApiFunction.db_edit_hw_connector_rotary(deviceInstancePath, transmissionId, rotaryPos, connectorName);
                }
                catch (Exception e)
                {
                    log.LogError($"{e} Device:{deviceInstancePath}");
                    return false;
                }
            });
        }

        /// <summary>
        /// Maps profile ids 1 to 3 to their macro categories; any other id, including 0, gives
        /// None.
        /// </summary>
        private MacroCategory ToMacroCategory(ushort profileId)
        {
            return profileId switch
            {
                1 => MacroCategory.Profile1,
                2 => MacroCategory.Profile2,
                3 => MacroCategory.Profile3,
                _ => MacroCategory.None,
            };
        }
        /// <summary>
        /// Decodes count bytes as UTF-16 little-endian and keeps the text before the first NUL. A
        /// 128-byte field holding "Left" followed by zeros gives "Left"; a field with no NUL at all
        /// gives the full text.
        /// </summary>
        private string GetUnicodeString(byte[] buffer, int index, int count)
        {
            var text = System.Text.Encoding.Unicode.GetString(buffer, index, count);
            var i = text.IndexOf('\0');
            return i is >= 0 ? text[..i] : text;
        }
        /// <summary>
        /// Parses profileNum back-to-back records: a 16-bit size, a 16-bit profile id, a 16-bit
        /// name length in characters, then the UTF-16 name plus its NUL. A name length of 5
        /// occupies 12 bytes, so that record is 18 bytes and the next one starts 18 bytes later.
        /// </summary>
        private SytemexProfile[] ToSytemexProfile(byte[] buffer, int profileNum)
        {
            var profile = new SytemexProfile[profileNum];
            int index = 0;
            for (var i = 0; i < profileNum; i++)
            {
                profile[i].size = BitConverter.ToUInt16(buffer, index);
                index += 2;
                profile[i].profileId = BitConverter.ToUInt16(buffer, index);
                index += 2;
                profile[i].nameLength = BitConverter.ToUInt16(buffer, index);
                index += 2;
                profile[i].name = GetUnicodeString(buffer, index, (profile[i].nameLength + 1)*2);
                index += (profile[i].nameLength + 1) * 2;
            }
            return profile;
        }

        /// <summary>
        /// Marshals back-to-back fixed-size structs out of a byte array, one element at a time.
        /// </summary>
        private T[] ByteArrayToStructureArray<T>(byte[] byteArray) where T : struct // T must be a struct with defined layout
        {
            int elementSize = Marshal.SizeOf(typeof(T));

            // Ensure the byte array length is a multiple of the struct size
            if (byteArray.Length < elementSize)
            {
                // Anything shorter than one element, including an empty array, throws; the
                // callers' catch blocks turn this into a logged false.
                throw new ArgumentException("Byte array length is less than structure size.");
            }

            // Integer division drops any tail: 10 bytes with a 4-byte element give 2 elements, and
            // the last 2 bytes are ignored.
            int count = byteArray.Length / elementSize;
            T[] structureArray = new T[count];

            // One scratch block of a single element's size is allocated once, overwritten for each
            // element, and freed in finally.
            IntPtr unmanagedMemory = Marshal.AllocHGlobal(elementSize);
            try
            {
                for (int i = 0; i < count; i++)
                {
                    // Copy the bytes to unmanaged memory
                    Marshal.Copy(byteArray, i * elementSize, unmanagedMemory, elementSize);

                    // Convert unmanaged memory to structure
                    structureArray[i] = Marshal.PtrToStructure<T>(unmanagedMemory);
                }
            }
            finally
            {
                // Release the unmanaged memory
                Marshal.FreeHGlobal(unmanagedMemory);
            }

            return structureArray;
        }

        /// <summary>
        /// Maps a CPI step index to its config id: 0, 1 and 2 give the three standard steps, and
        /// anything else gives None, which SetCpiSwitchVolatileConfig treats as failure.
        /// </summary>
        internal static HardwareConfigId ToHardwareValueId(byte cpiIndex)
        {
            return cpiIndex switch
            {
                0 => HardwareConfigId.StandardCpiStep1,
                1 => HardwareConfigId.StandardCpiStep2,
                2 => HardwareConfigId.StandardCpiStep3,
                _ => HardwareConfigId.None,
            };
        }
    }
}
