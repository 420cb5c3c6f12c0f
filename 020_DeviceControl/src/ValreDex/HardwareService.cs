/*
 * Wraps native ApiFunction calls for a connected device and its dongle behind methods that return
 * bool. These cover link setup and teardown, device and pairing queries, temporary and stored
 * settings, firmware update, and the macro, button, CPI, polling-rate, profile-selector and
 * connector tables. Every native call runs in a lambda passed to IoLock.WriteAction, which is
 * built over the caller's ReaderWriterLockSlim, and exceptions are logged through IErrorLogger and
 * returned as false. Initialize yields the transmissionId that most other methods take, and table
 * readers follow a size call, a caller-allocated buffer, a fill call and then parsing or
 * marshaling. Composite edits such as EditButtonSetting read profiles and macros first and then
 * write, each step in its own WriteAction call.
 */
using Sytemex.ErrorCollector;
using ValreDex.V1;
using System.Runtime.InteropServices;
using System.Text;
using static ValreDex.StructDefinition;

namespace ValreDex
{
    /// <summary>
    /// One instance serves all three interfaces it implements, so its single IoLock and logger are
    /// shared by every call made through any of them.
    /// </summary>
    public class HardwareService : ISTProSeries.IISTProHardwareService, ISTProSeries.IG1000HardwareService, IGenericHardwareService
    {
        /// <summary>
        /// Written as the fourth byte of the expected firmware version in UpdateFw, so an update
        /// verifies only when the device afterwards reports this same value in that position.
        /// </summary>
        private const byte CHANGE_HISTORY_NUM = 0;

        /// <summary>
        /// Public, and every ApiFunction call in this class is made inside a lambda handed to one
        /// of its WriteAction overloads, including the calls made by composite methods.
        /// </summary>
        public IoLock IoLock;

        private readonly IErrorLogger log;

        /// <summary>
        /// The lock object may be shared with other code; this class only wraps it in IoLock and
        /// never disposes it.
        /// </summary>
        public HardwareService(ReaderWriterLockSlim lockSlim, IErrorLogger logger)
        {
            IoLock = new(lockSlim);
            log = logger;
        }

        public bool Initialize(string deviceInstancePath, byte reportId, byte linkNo, out ulong transmissionId)
        {
            // An out parameter must be assigned before it can be passed by ref, so it is preset to
            // 0; the lambda overwrites it only after a bind with a usable transmission type.
            transmissionId = 0;
            return IoLock.WriteAction(false, ref transmissionId, (ref ulong transmissionId) =>
            {
                try
                {
                    BindInformation result = ApiFunction.g_initialize_link(deviceInstancePath, reportId, linkNo);

                    // A None transmission type marks the bind as unusable, so the id is not copied
                    // out and false is returned without logging.
                    if (result.transmissionType == TransmissionType.None)
                    {
                        // 無効値
                        return false;
                    }

                    // 接続されているUSB-IDに紐づいた管理用Idを取得
                    transmissionId = result.transmissionId;
                    log.LogInformation($"[HardwareService] Initialize Success." +
                        $" Device:{deviceInstancePath} Id:{transmissionId}");

                    return true;
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Device:{deviceInstancePath}");
                    return false;
                }
            });
        }

        /// <summary>
        /// Second setup step for a device path and an id from Initialize; result starts false, so a
        /// thrown exception is reported as false after logging.
        /// </summary>
        public bool InitializeDeviceIo(string deviceInstancePath, ulong transmissionId)
        {
            return IoLock.WriteAction(false, () =>
            {
                bool result = false;
                try
                {
                    // UsbID+使用したポートからトランザクションIDを取得
                    result = ApiFunction.db_initialize(deviceInstancePath, transmissionId);


                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Device:{deviceInstancePath}");
                }

                return result;
            });
        }

        /// <summary>
        /// Releases the link for the id; an exception is logged and turned into false.
        /// </summary>
        public bool Destroy(ulong transmissionId)
        {
            return IoLock.WriteAction(false, () =>
            {
                bool result = false;
                try
                {
                    result = ApiFunction.g_destroy_link(transmissionId);
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Id:{transmissionId}");
                    result = false;
                }

                return result;
            });
        }

        /// <summary>
        /// Counterpart of InitializeDeviceIo for the same id, with the same false-on-exception
        /// handling.
        /// </summary>
        public bool DestroyDeviceIo(ulong transmissionId)
        {
            return IoLock.WriteAction(false, () =>
            {
                bool result = false;
                try
                {
                    result = ApiFunction.db_destroy(transmissionId);
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Id:{transmissionId}");
                    result = false;
                }

                return result;
            });
        }

        /// <summary>
        /// Needs no transmission id, only the path, report and link numbers; the native call fills
        /// result through its own out parameter.
        /// </summary>
        public bool GetDeviceInformation(string deviceInstancePath, byte reportId, byte linkNo, out SytemexDeviceInformation result)
        {
            result = default;
            return IoLock.WriteAction(false, ref result, (ref SytemexDeviceInformation result) =>
            {
                bool res = false;
                try
                {
                    res = ApiFunction.get_device_information(deviceInstancePath, reportId, linkNo, out result);
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Device:{deviceInstancePath}");
                }

                return res;
            });
        }

        /// <summary>
        /// Decodes the dongle connection bitmap into resultSize flags. Only the low byte of the
        /// native return is kept, and flag k is taken from bit k+1, so bit 0 is never read.
        /// </summary>
        public bool GetDeviceConnection(string deviceInstancePath, byte reportId, out bool[] result, int resultSize)
        {
            // Allocated before the lock call, so all resultSize entries start false.
            result = new bool[resultSize];
            return IoLock.WriteAction(false, ref result, (ref bool[] result) =>
            {
                try
                {
                    // A negative return is an error code and is logged with it; zero or positive
                    // values are bitmaps.
                    int res = ApiFunction.get_dongle_device_connection_state(deviceInstancePath, reportId);
                    if (res < 0)
                    {
                        // ApiFunction members expose Method, so they are delegate values; the
                        // delegate's method name identifies the failing call in the log.
                        log.LogError($"{ApiFunction.get_dongle_device_connection_state.Method.Name} failed. " +
                            $"ErrorCode:{res} Device:{deviceInstancePath}");
                        return false;
                    }

                    // Example: a return of 0x0106 keeps 0x06, binary 110; with resultSize 3 the
                    // flags become true, true, false.
                    byte byteRes = (byte)(res & 0x00FF);
                    // i runs from 1 to resultSize so entry i-1 tests bit i. When resultSize is
                    // above 7, the extra entries test bits past the kept byte and are always
                    // false.
                    for (int i = 1; i < resultSize + 1; ++i)
                    {
                        result[i - 1] = (byteRes & (1 << i)) != 0;
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Device:{deviceInstancePath}");
                }

                return false;
            });
        }

        /// <summary>
        /// Reads usage metrics for the device; the native call fills result through its out
        /// parameter, and a thrown exception returns false.
        /// </summary>
        public bool GetUserTableSpace(string deviceInstancePath, ulong transmissionId, out UsageMetrics result)
        {
            result = default;
            return IoLock.WriteAction(false, ref result, (ref UsageMetrics result) =>
            {
                bool ans = false;
                try
                {
                    ans = ApiFunction.get_user_tablespace(deviceInstancePath, transmissionId, out result);
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Device:{deviceInstancePath}");
                }

                return ans;
            });
        }

        /// <summary>
        /// Reads the ExternalChangeConfig flag first and writes only when it differs, so a matching
        /// value returns true with no device write, and a failed read returns false without
        /// writing.
        /// </summary>
        public bool SetAllowExternalChanges(string deviceInstancePath, ulong transmissionId, bool isAllow)
        {
            return IoLock.WriteAction(false, () =>
            {
                bool result = false;
                try
                {
                    // The flag is stored on the device as a byte, 1 when allowed and 0 when not,
                    // and compared in that form.
                    byte isAllowByte = isAllow ? (byte)1 : (byte)0;

                    byte b;
                    if (!ApiFunction.get_device_flagged_config(deviceInstancePath, transmissionId,
                        UserPropertyFlags.ExternalChangeConfig, out b))
                    {
                        return false;
                    }

                    // 現在の設定値と同じなら、処理を行わない。
                    if (b == isAllowByte)
                    {
                        // Skipping the write here means no set call is issued when the device
                        // already holds the requested value.
                        return true;
                    }

                    result = ApiFunction.set_device_flagged_config(deviceInstancePath, transmissionId, UserPropertyFlags.ExternalChangeConfig, isAllowByte);
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Device:{deviceInstancePath}");
                    result = false;
                }

                return result;
            });
        }

        /// <summary>
        /// The enum's numeric value, cast to byte, is what the device receives as its mode.
        /// </summary>
        public bool SetMouseMode(string deviceInstancePath, ulong transmissionId, MouseMode mode)
        {
            return IoLock.WriteAction(false, () =>
            {
                bool result = false;
                try
                {
                    result = ApiFunction.set_device_mode(deviceInstancePath, transmissionId, (byte)mode);
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Device:{deviceInstancePath}");
                    result = false;
                }

                return result;
            });
        }

        /// <summary>
        /// Writes each entry of value to its CPI step as a temporary setting. Values are divided by
        /// 100 with integer truncation, so 1650 is sent as 16.
        /// </summary>
        public bool SetCpiSwitchVolatileConfig(string deviceInstancePath, ulong transmissionId, ushort[] value)
        {
            //CPIの値を一時的に更新処理
            //EEPROMには保存しない
            return IoLock.WriteAction(false, () =>
            {
                bool result = false;
                try
                {
                    // result starts true and is ANDed with each write, so one failed step makes
                    // the method false while later steps are still sent; an empty array writes
                    // nothing and returns true.
                    result = true;
                    for (byte i = 0; i < value.Length; ++i)
                    {
                        // Only positions 0 to 2 map to a config id. A fourth entry maps to None
                        // and returns false after the first three steps have already been written.
                        HardwareConfigId targetCpiId = ToCpiAndStandardCpiStep(i);

                        if (targetCpiId == HardwareConfigId.None)
                        {
                            return false;
                        }

                        result &= ApiFunction.set_device_temp_config(deviceInstancePath, transmissionId,
                            (byte)targetCpiId, (ushort)(value[i] / 100));
                    }
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Device:{deviceInstancePath}");
                    result = false;
                }

                return result;
            });
        }

        /// <summary>
        /// Sends one temporary value to config id 1, divided by 100 the same way, so 3200 becomes
        /// 32.
        /// </summary>
        public bool SetCurrentCpiVolatileConfig(string deviceInstancePath, ulong transmissionId, ushort value)
        {
            //CPI_SWITCH_ACTIVE_VALUE + CPI_Target の値を一時的に更新処理
            //EEPROMには保存しない
            return IoLock.WriteAction(false, () =>
            {
                bool result = false;
                try
                {
                    result = ApiFunction.set_device_temp_config(deviceInstancePath, transmissionId,
                        1, (ushort)(value / 100));
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Device:{deviceInstancePath}");
                    result = false;
                }

                return result;
            });
        }

        /// <summary>
        /// Clears each listed category and then reboots only if at least one clear succeeded.
        /// Categories other than OthersCategory and Pairings are skipped, so an empty or
        /// all-skipped list returns false without a reboot.
        /// </summary>
        public bool FactoryReset(string deviceInstancePath, ulong transmissionId, ReferenceSource.FactoryResetCategory[] categories)
        {
            //再起動が必要なため、ここで処理しない
            //再起動はRunReboot
            bool result = IoLock.WriteAction(false, () =>
            {
                // ORed across categories, so a single successful clear is enough to go on to the
                // reboot.
                bool result = false;
                foreach (var category in categories)
                {
                    // Each category has its own try, so an exception from one clear is logged and
                    // the remaining categories are still processed.
                    try
                    {
                        switch (category)
                        {
                            case ReferenceSource.FactoryResetCategory.OthersCategory: // Misc
                                result |= ApiFunction.clear_user_profiles(deviceInstancePath, transmissionId);
                                break;
                            case ReferenceSource.FactoryResetCategory.Pairings: // Pairings
                                result |= ApiFunction.clear_user_pairings(deviceInstancePath, transmissionId);
                                break;
                            default:
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        log.LogError($"{ex} Device:{deviceInstancePath}");
                    }
                }

                return result;
            });

            if (result)
            {
                // The reboot runs in its own WriteAction call after the clearing call has
                // returned. A failed reboot makes the overall result false even though data was
                // cleared.
                result &= RunReboot(deviceInstancePath, transmissionId);
            }

            return result;
        }

        /// <summary>
        /// Issues only the reboot request; false means the native call failed or threw.
        /// </summary>
        public bool RunReboot(string deviceInstancePath, ulong transmissionId)
        {
            //再起動後はInitializeからのやり直しとなるため、ここで初期化系処理を行わない
            return IoLock.WriteAction(false, () =>
            {
                bool result = false;
                try
                {
                    result = ApiFunction.run_reboot(deviceInstancePath, transmissionId);
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Device:{deviceInstancePath}");
                    result = false;
                }

                return result;
            });
        }

        /// <summary>
        /// Reads pairing records for portCount ports into a buffer sized as one structure per port
        /// and marshals the bytes into an array of those structures.
        /// </summary>
        public bool GetDonglePairedState(string deviceInstancePath, ulong transmissionId, out BridgeMasterPairingInformation[] result, int portCount)
        {
            // Starts as an empty array so the out value is set even if the lambda returns false
            // before parsing.
            result = Array.Empty<BridgeMasterPairingInformation>();
            return IoLock.WriteAction(false, ref result, (ref BridgeMasterPairingInformation[] result) =>
            {
                //構造体サイズ
                int size;
                //ペアリング状態配列
                byte[] buffer;

                try
                {
                    size = Marshal.SizeOf(typeof(BridgeMasterPairingInformation));
                    //構造体サイズ * ポート数
                    size *= portCount;
                    buffer = new byte[size];

                    // This native call signals success with 0, unlike the calls here that return
                    // bool.
                    if (ApiFunction.get_wireless_usb_paired_device_state(deviceInstancePath,
                        transmissionId, buffer, size) != 0)
                    {
                        return false;
                    }

                    // The record count comes from the buffer length, so it equals portCount.
                    result = ByteArrayToStructureArray<BridgeMasterPairingInformation>(buffer);

                    return true;
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Device:{deviceInstancePath}");

                    return false;
                }
            });
        }

        /// <summary>
        /// Removes the pairing stored on the given port; an exception is logged and returned as
        /// false.
        /// </summary>
        public bool RemoveDonglePairedSetting(string deviceInstancePath, ulong transmissionId, ushort portNum)
        {
            return IoLock.WriteAction(false, () =>
            {
                bool result = false;
                try
                {
                    result = ApiFunction.remove_wireless_usb_paired_device(deviceInstancePath,
                        transmissionId, portNum);
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Device:{deviceInstancePath}");
                    result = false;
                }

                return result;
            });
        }

        /// <summary>
        /// false means either not pairing or a failed or throwing query; the two cases are not told
        /// apart.
        /// </summary>
        public bool IsPairing(string deviceInstancePath, ulong transmissionId)
        {
            return IoLock.WriteAction(false, () =>
            {
                bool result = false;
                try
                {
                    result = ApiFunction.get_wireless_usb_is_pairing(deviceInstancePath, transmissionId);
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Device:{deviceInstancePath}");
                    result = false;
                }

                return result;
            });
        }

        /// <summary>
        /// Because &amp;&amp; short-circuits, start is called only when the device is not already
        /// pairing. An ongoing pairing makes this return false without touching the port.
        /// </summary>
        public bool StartDongleParing(string deviceInstancePath, ulong transmissionId, ushort portNum)
        {
            return IoLock.WriteAction(false, () =>
            {
                bool result = false;
                try
                {
                    //すでにペアリング状態の場合はペアリング処理を行わない
                    result = !ApiFunction.get_wireless_usb_is_pairing(deviceInstancePath, transmissionId) &&
                        ApiFunction.start_wireless_usb_pairing(deviceInstancePath, transmissionId, portNum);
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Device:{deviceInstancePath}");
                    result = false;
                }

                return result;
            });
        }

        /// <summary>
        /// Cancel is called only while pairing is active. Otherwise the method returns false, the
        /// same value a failed cancel gives.
        /// </summary>
        public bool StopDongleParing(string deviceInstancePath, ulong transmissionId)
        {
            return IoLock.WriteAction(false, () =>
            {
                bool result = false;
                try
                {
                    //ペアリング状態の場合のみペアリングをキャンセルする
                    result = ApiFunction.get_wireless_usb_is_pairing(deviceInstancePath, transmissionId) &&
                        ApiFunction.cancel_wireless_usb_pairing(deviceInstancePath, transmissionId);
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Device:{deviceInstancePath}");
                    result = false;
                }

                return result;
            });
        }

        /// <summary>
        /// Updates the firmware and checks the result. Success needs the reported version to match
        /// the expected bytes and the checksum to differ from the one read before the update, so
        /// reinstalling an image with the same checksum reports false.
        /// </summary>
        public bool UpdateFw(string deviceInstancePath, ulong transmissionId, string fwFilePath, ApiDelegate.UpdateStatusCallback callback)
        {
            return IoLock.WriteAction(false, () =>
            {
                bool result = false;
                // A missing file is rejected before any device call or memory allocation.
                if (!File.Exists(fwFilePath))
                {
                    log.LogError($"{fwFilePath} is not found. Device:{deviceInstancePath}");
                    return result;
                }

                IntPtr fwFilePathPtr = IntPtr.Zero;
                try
                {
                    // ベースファイルと違うファイルが入っていたらOTAエラーになるので、後でチェックするためにバージョンを控える
                    result = ApiFunction.ota_get_version(deviceInstancePath, transmissionId,
                        out ret_fw_info_get beforeVersion, (ulong)Marshal.SizeOf(typeof(ret_fw_info_get)));
                    // The checksum read here is what the final check compares against; if this
                    // read fails, the update is not attempted.
                    if (!result)
                    {
                        log.LogError($"{ApiFunction.ota_get_version.Method.Name} failed. " +
                            $"Device:{deviceInstancePath} TransmissionId:{transmissionId}");
                        return false;
                    }

                    // FwフォルダのFilePathはNULL終端文字列ではないので、バイナリにしてC#特有のstring扱いを避ける
                    byte[] fwFilePathBinaryW = Encoding.UTF8.GetBytes(fwFilePath + '\0');
                    // The path goes to the native side as a NUL-terminated UTF-8 byte block in
                    // unmanaged memory; the finally block frees it on every exit from the try.
                    fwFilePathPtr = Marshal.AllocHGlobal(fwFilePathBinaryW.Length);
                    Marshal.Copy(fwFilePathBinaryW, 0, fwFilePathPtr, fwFilePathBinaryW.Length);


                    var sysInfo = new NativeMethods.SYSTEM_INFO();
                    // GetNativeSystemInfo reports the machine's processor architecture rather than
                    // the process's, and that architecture is what the expected version encodes.
                    NativeMethods.GetNativeSystemInfo(ref sysInfo);

                    //プロセッサアーキテクチャ取得
                    ArchitectureType archType = ArchitectureType.unknown;
                    // Architectures not listed leave archType as unknown, and that value still
                    // goes into the expected version.
                    switch (sysInfo.wProcessorArchitecture)
                    {
                        case NativeMethods.PROCESSOR_ARCHITECTURE_INTEL:
                            archType = ArchitectureType.win_x86;
                            break;
                        case NativeMethods.PROCESSOR_ARCHITECTURE_ARM:
                            archType = ArchitectureType.win_arm;
                            break;
                        case NativeMethods.PROCESSOR_ARCHITECTURE_AMD64:
                            archType = ArchitectureType.win_x64;
                            break;
                        case NativeMethods.PROCESSOR_ARCHITECTURE_ARM64:
                            archType = ArchitectureType.win_arm64;
                            break;
                    }

                    //OS Minor取得
                    byte[] osMinorVersion = BitConverter.GetBytes((ushort)ReferenceSource.VersionDefinition.CurrentOSVersion.Minor);

                    // Layout: architecture, OS minor low byte, OS minor high byte,
                    // CHANGE_HISTORY_NUM, 0. BitConverter puts the low byte first on little-endian
                    // machines, so a minor of 0x0102 gives 02 01 in positions 1 and 2.
                    byte[] expectedFirmwareVersion = {
                        //アーキテクチャ
                        (byte)archType,
                        //OSバージョン取得
                        osMinorVersion[0],
                        osMinorVersion[1],
                        //更新情報の履歴ID
                        CHANGE_HISTORY_NUM,
                        0,
                    };

                    // result is true at this point, so the AND simply takes the update's outcome.
                    result &= ApiFunction.ota_update(deviceInstancePath, transmissionId,
                        expectedFirmwareVersion, fwFilePathPtr, callback);
                    if (!result)
                    {
                        log.LogError($"{ApiFunction.ota_update.Method.Name} failed. " +
                            $"Device:{deviceInstancePath} TransmissionId:{transmissionId} " +
                            $"ExpectedVersion:{BitConverter.ToString(expectedFirmwareVersion)} ");
                        return false;
                    }

                    result &= ApiFunction.ota_get_version(deviceInstancePath, transmissionId,
                        out ret_fw_info_get afterVersion, (ulong)Marshal.SizeOf(typeof(ret_fw_info_get)));

                    // SequenceEqual also requires the reported version to be exactly 5 bytes long.
                    // An unchanged checksum is treated as the image not having been replaced.
                    if (!result || !expectedFirmwareVersion.SequenceEqual(afterVersion.version) ||
                        beforeVersion.checksum == afterVersion.checksum)
                    {
                        log.LogError($"{ApiFunction.ota_get_version.Method.Name} failed. " +
                            $"Device:{deviceInstancePath} TransmissionId:{transmissionId} " +
                            $"ExpectedVersion:{BitConverter.ToString(expectedFirmwareVersion)} " +
                            $"AfterVersion:{BitConverter.ToString(afterVersion.version)} " +
                            $"Checksum:{afterVersion.checksum}");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Device:{deviceInstancePath}");
                    result = false;
                }
                finally
                {
                    // Runs on every exit from the try, including the early returns after failed
                    // version reads.
                    Marshal.FreeHGlobal(fwFilePathPtr);
                }

                return result;
            });
        }

        /*--------------------------------------------------*/
        // MacroSetting
        /*--------------------------------------------------*/

        private bool GetMacroProfile(ulong transmissionId, out SytemexProfile[] result)
        {
            // The size call returns the buffer length in bytes and the profile count through
            // profileNum, and a negative length is an error code. The list call returns 0 on
            // success, after which ToSytemexProfile parses the records.
            result = Array.Empty<SytemexProfile>();
            return IoLock.WriteAction(false, ref result, (ref SytemexProfile[] result) =>
            {
                try
                {
                    int bufferSize = ApiFunction.db_get_macro_profile_list_size(transmissionId, out int profileNum);

                    // プロファイルの数が不正なら取得しない
                    if (bufferSize < 0)
                    {
                        log.LogError($"{ApiFunction.db_get_macro_profile_list_size.Method.Name} failed. " +
                            $"ErrorCode:{bufferSize} Id:{transmissionId}");
                        return false;
                    }

                    // This pre-sized array is what remains in result if the list call fails; on
                    // success it is replaced by the parsed one.
                    result = new SytemexProfile[profileNum];

                    byte[] buffer = new byte[bufferSize];

                    if (ApiFunction.db_get_macro_profile_list(transmissionId, buffer, bufferSize) != 0)
                    {
                        return false;
                    }

                    // Bufferから必要な情報を取り出して構造体に流し込む
                    result = ToSytemexProfile(buffer, profileNum);

                    return true;
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Id:{transmissionId}");
                    return false;
                }
            });

        }

        // プロファイルID指定で取得
        private bool GetMacro(ulong transmissionId, ushort profileId, out SytemexMacro result)
        {
            // Reads one macro profile's functions by id. The buffer holds a 4-byte function count,
            // then per function size(2), keyId(2), functionNo(2), a 128-byte UTF-16 name,
            // macroId(2), action(1), commandSize(4) and that many command bytes, read
            // little-endian through BitConverter.
            result = default;
            return IoLock.WriteAction(false, ref result, (ref SytemexMacro result) =>
            {
                try
                {
                    int bufferSize = ApiFunction.db_get_macro_function_list_size(transmissionId, profileId, out int macroNum);
                    if (bufferSize < 0)
                    {
                        log.LogError($"{ApiFunction.db_get_macro_function_list_size.Method.Name} failed. " +
                            $"ErrorCode:{bufferSize} id:{transmissionId}");
                        return false;
                    }
                    byte[] buffer = new byte[bufferSize];

                    if (ApiFunction.db_get_macro_function_list(transmissionId, profileId, buffer, bufferSize) != 0)
                    {
                        return false;
                    }

                    int index = 0;
                    result.functionCount = BitConverter.ToUInt32(buffer, index);
                    index += 4;

                    result.function = new SytemexMacroFunction[result.functionCount];

                    // Each record is 141 fixed bytes plus its command, so a function with
                    // commandSize 10 advances index by 151. The loop runs macroNum times, using
                    // the count reported by the size call.
                    for (int i = 0; i < macroNum; i++)
                    {
                        result.function[i].size = BitConverter.ToUInt16(buffer, index);
                        index += 2;
                        result.function[i].keyId = BitConverter.ToUInt16(buffer, index);
                        index += 2;
                        result.function[i].functionNo = (MacroFunction)BitConverter.ToUInt16(buffer, index);
                        index += 2;
                        // The name field is 128 bytes, up to 64 UTF-16 characters, cut at the
                        // first NUL.
                        result.function[i].functionName = GetUnicodeString(buffer, index, 128);
                        index += 128;
                        result.function[i].macroId = BitConverter.ToUInt16(buffer, index);
                        index += 2;
                        result.function[i].action = (MacroBehavior)buffer[index];
                        index++;
                        result.function[i].commandSize = BitConverter.ToUInt32(buffer, index);
                        index += 4;

                        // AsSpan throws if commandSize runs past the end of the buffer, and the
                        // catch turns the whole read into false.
                        result.function[i].command = buffer.AsSpan(index, (int)result.function[i].commandSize).ToArray();
                        index += (int)result.function[i].commandSize;
                    }
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Id:{transmissionId}");
                    return false;
                }
                return true;
            });

        }

        /// <summary>
        /// Finds the macro profile whose name equals category.ToString(); for example,
        /// MacroCategory.Preset matches a profile named "Preset". It then reads that profile's
        /// functions, and the lookup and the read are separate WriteAction calls.
        /// </summary>
        public bool GetMacro(ulong transmissionId, MacroCategory category, out SytemexMacro result, out ushort profileId)
        {
            result = default;
            profileId = 0;
            // プロファイルを取得する
            if (!GetMacroProfile(transmissionId, out SytemexProfile[] profiles))
            {
                return false;
            }

            // プロファイル名から一致するものでプロファイルIDを特定する
            profileId = profiles.Where(profile => profile.name == category.ToString()).
                Select(profile => profile.profileId).FirstOrDefault();
            // FirstOrDefault yields 0 when no name matches, so id 0 is treated as not found, and a
            // profile whose id is 0 cannot be selected this way.
            if (profileId == 0)
            {
                return false;
            }

            return GetMacro(transmissionId, profileId, out result);
        }

        /// <summary>
        /// Collects the macros of each profile whose name parses as a MacroCategory other than
        /// None. Other names and unreadable profiles are skipped, and a failed profile list gives
        /// an empty array.
        /// </summary>
        private SytemexMacro[] GetMacroAll(ulong transmissionId)
        {
            List<SytemexMacro> result = new();

            // プロファイルを取得する
            if (!GetMacroProfile(transmissionId, out SytemexProfile[] profiles))
            {
                return result.ToArray();
            }

            foreach (var profile in profiles)
            {
                if (Enum.TryParse(profile.name, out MacroCategory category))
                {
                    if (category == MacroCategory.None)
                    {
                        continue;
                    }
                    if (GetMacro(transmissionId, profile.profileId, out var macro))
                    {
                        result.Add(macro);
                    }
                }
            }

            return result.ToArray();
        }
        /// <summary>
        /// Re-reads every category macro from the device on each call and returns the first
        /// function with the given macroId, in profile order.
        /// </summary>
        public bool GetMacroFunction(ulong transmissionId, ushort macroId, out SytemexMacroFunction result)
        {
            result = default;
            var macrosArray = GetMacroAll(transmissionId);

            for (int i = 0; i < macrosArray.Length; i++)
            {
                foreach (var func in macrosArray[i].function)
                {
                    if (func.macroId == macroId)
                    {
                        result = func;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Searches the categories in the given order and returns the first function whose
        /// functionNo matches, so an earlier category wins over a later one holding the same
        /// function. Categories whose macro cannot be read are skipped.
        /// </summary>
        private bool GetMacroFunction(ulong transmissionId, MacroFunction targetMacroFunction, MacroCategory[] searchCategories, out SytemexMacroFunction result)
        {
            result = default;

            // 対象のプロファイルを取得し、プロファイルで使われているマクロ機能(のID)を取ってくる
            ushort id;
            foreach (var searchCategory in searchCategories)
            {
                if (GetMacro(transmissionId, searchCategory, out SytemexMacro macro, out id))
                {
                    foreach (var func in macro.function)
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
        /// Changes the action of the first function in the category's macro that has the requested
        /// functionNo, then copies the new action to button bindings that use its macroId. No
        /// matching function gives false.
        /// </summary>
        public bool EditCustomMacroAction(string deviceInstancePath, ulong transmissionId, MacroCategory category, MacroFunction macroFunction, MacroBehavior action)
        {
            // まずプロファイルで使われているマクロ機能(のID)を取ってくる
            if (!GetMacro(transmissionId, category, out SytemexMacro macro, out ushort macroProfileId))
            {
                return false;
            }

            foreach (var function in macro.function)
            {
                // 先ほど取得したマクロ機能の一覧から、編集したいマクロ機能を持つものを探す; マクロIDを取得
                // エディタで選択できるマクロ機能と、プロファイルに使われているマクロ機能が一致していないと機能しない
                if (function.functionNo == macroFunction)
                {
                    // A foreach variable's fields cannot be assigned, so this copy carries the new
                    // action. The macro write uses function's keyId and command, and the button
                    // update runs only if that write returned true, because && short-circuits.
                    var editValue = function;
                    editValue.action = action;

                    return IoLock.WriteAction(false, () =>
                    {
                        bool result = false;
                        try
                        {
                            result = ApiFunction.db_edit_preset_macro_function(deviceInstancePath, transmissionId,
                                macroProfileId, function.keyId, action, function.command, (ulong)function.command.Length);
                        }
                        catch (Exception ex)
                        {
                            log.LogError($"{ex} Device:{deviceInstancePath}");
                        }

                        return result;
                    }) && MatchButtonActionToMacro(deviceInstancePath, transmissionId, editValue);
                }
            }

            return false;
        }

        /// <summary>
        /// Replaces the command bytes of the first matching function while keeping its keyId and
        /// current action. Button bindings are left alone because the action does not change.
        /// </summary>
        public bool EditCustomMacroCmd(string deviceInstancePath, ulong transmissionId, MacroCategory category, MacroFunction macroFunction, byte[] command)
        {
            // まずプロファイルで使われているマクロ機能(のID)を取ってくる
            if (!GetMacro(transmissionId, category, out SytemexMacro macro, out ushort macroProfileId))
            {
                return false;
            }

            foreach (var function in macro.function)
            {
                // 先ほど取得したマクロ機能の一覧から、編集したいマクロ機能を持つものを探す; マクロIDを取得
                // エディタで選択できるマクロ機能と、プロファイルに使われているマクロ機能が一致していないと機能しない
                if (function.functionNo == macroFunction)
                {
                    return IoLock.WriteAction(false, () =>
                    {
                        bool result = false;
                        try
                        {
                            result = ApiFunction.db_edit_preset_macro_function(deviceInstancePath, transmissionId,
                                macroProfileId, function.keyId, function.action, command, (ulong)command.Length);
                        }
                        catch (Exception ex)
                        {
                            log.LogError($"{ex} Device:{deviceInstancePath}");
                        }

                        return result;
                    });
                }
            }

            return false;
        }

        /// <summary>
        /// Rewrites macroActionId on each button, in each button profile, whose macroId equals
        /// macroFunc.macroId and whose action differs. Unreadable button profiles are skipped and
        /// each edit's native result is not checked, so false comes only from a failed button
        /// profile list.
        /// </summary>
        private bool MatchButtonActionToMacro(string deviceInstancePath, ulong transmissionId, SytemexMacroFunction macroFunc)
        {
            //ボタンプロファイル全体を取得してくる
            if (!GetButtonProfile(transmissionId, out SytemexProfile[] profiles))
            {
                return false;
            }

            foreach (var profile in profiles)
            {
                if (GetButtonSetting(transmissionId, profile.profileId, out SytemexButton button))
                {
                    foreach (var bfunc in button.function)
                    {
                        // Copied because the foreach variable's fields are read-only; the lambda
                        // captures this copy and passes it by ref to db_edit_button_function.
                        var editValue = bfunc;

                        // マクロIDが一致し、動作が異なる場合は、動作を置き換える
                        if ((editValue.macro.macroId == macroFunc.macroId) && (editValue.macro.macroActionId != (byte)macroFunc.action))
                        {
                            IoLock.WriteAction(false, () =>
                            {
                                try
                                {
                                    editValue.macro.macroActionId = (byte)macroFunc.action;
                                    ApiFunction.db_edit_button_function(deviceInstancePath, transmissionId,
                                        profile.profileId, ref editValue);
                                }
                                catch (Exception ex)
                                {
                                    log.LogError($"{ex} Device:{deviceInstancePath}");
                                }
                                return true;
                            });
                        }
                    }
                }
            }

            return true;
        }

        /*--------------------------------------------------*/
        // ButtonSetting
        /*--------------------------------------------------*/

        private bool GetButtonProfile(ulong transmissionId, out SytemexProfile[] result)
        {
            // Same sequence as GetMacroProfile: size, then list, then ToSytemexProfile, applied to
            // the button profile table.
            result = Array.Empty<SytemexProfile>();
            return IoLock.WriteAction(false, ref result, (ref SytemexProfile[] result) =>
            {
                try
                {
                    int bufferSize = ApiFunction.db_get_button_profile_list_size(transmissionId, out int profileNum);

                    // プロファイルの数が不正なら取得しない
                    if (bufferSize < 0)
                    {
                        log.LogError($"{ApiFunction.db_get_button_profile_list_size.Method.Name} failed. " +
                            $"ErrorCode:{bufferSize} Id:{transmissionId}");
                        return false;
                    }

                    result = new SytemexProfile[profileNum];

                    byte[] buffer = new byte[bufferSize];

                    if (ApiFunction.db_get_button_profile_list(transmissionId, buffer, bufferSize) != 0)
                    {
                        return false;
                    }

                    //bufferから必要な情報を取り出して構造体に流し込む
                    result = ToSytemexProfile(buffer, profileNum);
                    return true;
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Id:{transmissionId}");
                    return false;
                }
            });
        }

        /// <summary>
        /// Reads one button profile. The size comes from a call that does not take profileId. The
        /// layout is a 128-byte UTF-16 name, a 4-byte function count, then fixed-size
        /// SytemexButtonFunction records.
        /// </summary>
        public bool GetButtonSetting(ulong transmissionId, ushort profileId, out SytemexButton result)
        {
            result = default;
            return IoLock.WriteAction(false, ref result, (ref SytemexButton result) =>
            {
                try
                {
                    int bufferSize = ApiFunction.db_get_button_profile_size(transmissionId);

                    // プロファイルの数が不正なら取得しない
                    if (bufferSize < 0)
                    {
                        log.LogError($"{ApiFunction.db_get_button_profile_size.Method.Name} failed. " +
                            $"ErrorCode:{bufferSize} Id:{transmissionId}");
                        return false;
                    }
                    byte[] buffer = new byte[bufferSize];

                    if (ApiFunction.db_get_button_profile(transmissionId, profileId, buffer, bufferSize) != 0)
                    {
                        return false;
                    }

                    int index = 0;
                    result.name = GetUnicodeString(buffer, index, 128);
                    index += 128;
                    result.functionCount = BitConverter.ToInt32(buffer, index);
                    index += 4;
                    // The record count follows the remaining byte length, not functionCount.
                    // Trailing bytes shorter than one record are dropped, and zero remaining bytes
                    // make ByteArrayToStructureArray throw, which returns false.
                    result.function = ByteArrayToStructureArray<SytemexButtonFunction>(
                        buffer.AsSpan(index, buffer.Length - index).ToArray());
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Id:{transmissionId}");
                    return false;
                }

                return true;
            });
        }

        /// <summary>
        /// Binds one named button in profileId to a macro function found first among the Preset
        /// macros and then in that profile's category. Only the first button whose name matches is
        /// written, and a name not in the list returns false.
        /// </summary>
        public bool EditButtonSetting(string deviceInstancePath, ulong transmissionId, ushort profileId, HardwareButtonNameAlias buttonName, MacroFunction macroFunction)
        {
            // 設定可能なマクロのプロファイル
            var searchCategories = new[] { MacroCategory.Preset, ToMacroCategory(profileId) };

            // プロファイルにあるマクロ機能を取得する
            if (!GetMacroFunction(transmissionId, macroFunction, searchCategories, out SytemexMacroFunction macroFunc)
                || !GetButtonSetting(transmissionId, profileId, out SytemexButton buttons))
            {
                return false;
            }

            // エディタに表示されるボタンの中に、編集したいボタンがある
            foreach (var button in buttons.function)
            {
                if (button.name == buttonName)
                {
                    // Copy of the button record whose macroId is replaced. Its action becomes 2
                    // for function numbers 1001 to 1012; for example, 1005 gives 2, while any
                    // other number, such as 1013, takes the macro's own action.
                    var editValue = button;

                    // 事前に取得していたマクロ機能のマクロIDと置き換える
                    editValue.macro.macroId = macroFunc.macroId;

                    // マクロ動作
                    // @note 特殊機能系で、特殊機能で選択するプロファイルに対するマクロの設定は明示的にオンアップにする。
                    editValue.macro.macroActionId = (ushort)macroFunc.functionNo switch
                    {
                        >= 1001 and <= 1012 => 2,
                        _ => (byte)macroFunc.action,
                    };

                    // The write uses the profileId passed in, with the copied record passed by
                    // ref.
                    return IoLock.WriteAction(false, () =>
                    {
                        bool result = false;
                        try
                        {
                            result = ApiFunction.db_edit_button_function(deviceInstancePath,
                                transmissionId, profileId, ref editValue);
                        }
                        catch (Exception ex)
                        {
                            log.LogError($"{ex} Device:{deviceInstancePath}");
                        }
                        return result;
                    });
                }
            }


            // 編集対象のボタンが無い場合は、エディタに表示していないボタンなので、エラーを返す
            return false;
        }

        /*--------------------------------------------------*/
        // Cpi Setting
        /*--------------------------------------------------*/
        public bool GetCpi(ulong transmissionId, ushort profileId, out SytemexCpi result)
        {
            // Reads one CPI profile. The layout is size(2), a 128-byte name, valueCount(2), then
            // CpiProperty records filling the rest. This fill call returns bool, whereas the list
            // calls return 0 on success.
            result = default;
            return IoLock.WriteAction(false, ref result, (ref SytemexCpi result) =>
            {
                try
                {
                    int bufferSize = ApiFunction.db_get_cpi_profile_size(transmissionId, profileId);

                    // プロファイルの数が不正なら取得しない
                    if (bufferSize < 0)
                    {
                        log.LogError($"{ApiFunction.db_get_cpi_profile_size.Method.Name} failed. " +
                            $"ErrorCode:{bufferSize} Id:{transmissionId}");
                        return false;
                    }

                    byte[] buffer = new byte[bufferSize];

                    if (!ApiFunction.db_get_cpi_profile(transmissionId, profileId, buffer, bufferSize))
                    {
                        return false;
                    }

                    int index = 0;
                    result.size = BitConverter.ToUInt16(buffer, index);
                    index += 2;
                    result.name = GetUnicodeString(buffer, index, 128);
                    index += 128;
                    result.valueCount = BitConverter.ToUInt16(buffer, index);
                    index += 2;
                    // The record count follows the buffer length rather than valueCount.
                    result.values = ByteArrayToStructureArray<CpiProperty>(
                        buffer.AsSpan(index, buffer.Length - index).ToArray());

                    return true;
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Id:{transmissionId}");
                    return false;
                }
            });
        }

        /// <summary>
        /// Sends the whole list with its length in bytes, two per ushort, so 5 values give 10. The
        /// byte cast keeps only the low 8 bits, so 128 values would give 0.
        /// </summary>
        public bool EditCpi(string deviceInstancePath, ulong transmissionId, ushort profileId, ushort[] newValue)
        {
            return IoLock.WriteAction(false, () =>
            {
                bool result = false;
                try
                {
                    result = ApiFunction.db_edit_cpi_value_list(deviceInstancePath,
                        transmissionId, profileId, newValue, (byte)(newValue.Length * 2));
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Device:{deviceInstancePath}");
                }

                return result;
            });
        }

        /*--------------------------------------------------*/
        // Report Rate Setting
        /*--------------------------------------------------*/
        public bool GetReportRate(ulong transmissionId, out SytemexPollingRate result)
        {
            // Reads polling-rate profile 1. The layout is a size field, a 128-byte name,
            // valueCount, then the remaining bytes read as ushort values, so 8 remaining bytes
            // give 4 rates.
            result = default;
            int profileId = 1; // プロファイルの指定はしない仕様
            return IoLock.WriteAction(false, ref result, (ref SytemexPollingRate result) =>
            {
                try
                {
                    int bufferSize = ApiFunction.db_get_polling_rate_profile_size(transmissionId, (byte)profileId);

                    // プロファイルの数が不正なら取得しない
                    if (bufferSize < 0)
                    {
                        log.LogError($"{ApiFunction.db_get_polling_rate_profile_size.Method.Name} failed. " +
                            $"ErrorCode:{bufferSize} Id:{transmissionId}");
                        return false;
                    }

                    byte[] buffer = new byte[bufferSize];

                    bool ans = ApiFunction.db_get_polling_rate_profile(transmissionId, (byte)profileId, buffer, bufferSize);
                    int index = 0;
                    result.size = BitConverter.ToUInt16(buffer, index);
                    // Index advances by Marshal.SizeOf of each field's value instead of a fixed
                    // byte count.
                    index += Marshal.SizeOf(result.size);
                    result.name = GetUnicodeString(buffer, index, 128);
                    index += 128;
                    result.valueCount = BitConverter.ToUInt16(buffer, index);
                    index += Marshal.SizeOf(result.valueCount);
                    result.values = ByteArrayToStructureArray<ushort>(
                        buffer.AsSpan(index, buffer.Length - index).ToArray());

                    return ans;
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Id:{transmissionId}");
                    return false;
                }
            });
        }

        /// <summary>
        /// Writes value to entry 1 of polling-rate profile 1; the caller chooses neither number.
        /// </summary>
        public bool EditReportRate(string deviceInstancePath, ulong transmissionId, ushort value)
        {
            return IoLock.WriteAction(false, () =>
            {
                bool result = false;
                try
                {
                    int profileId = 1; // プロファイルの指定はしない仕様
                    int index = 1;     // これは2つしかない1を使用しておく
                    result = ApiFunction.db_edit_polling_rate_value(deviceInstancePath, transmissionId,
                        (byte)profileId, (byte)index, value);
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Device:{deviceInstancePath}");
                }

                return result;
            });
        }

        /*--------------------------------------------------*/
        // Profile Selector Setting
        /*--------------------------------------------------*/

        public bool GetProfileList(ulong transmissionId, out SytemexProfileSelector[] result)
        {
            // Reads the selector list, which uses the same name-record layout as ToSytemexProfile.
            // It then fetches each listed profile by id into a fixed-size buffer and marshals it
            // into SytemexProfileSelector. A failed per-profile fetch returns false, and later
            // entries keep their defaults.
            result = Array.Empty<SytemexProfileSelector>();
            // outの値→引数のwriteActionの制約
            return IoLock.WriteAction(false, ref result, (ref SytemexProfileSelector[] result) =>
            {
                try
                {
                    // リストの容量
                    int bufferSize = ApiFunction.db_get_profile_selector_profile_list_size(
                        transmissionId, out int profileNum);

                    // プロファイルの数が不正なら取得しない
                    if (bufferSize < 0)
                    {
                        log.LogError($"{ApiFunction.db_get_profile_selector_profile_list_size.Method.Name} failed. " +
                            $"ErrorCode:{bufferSize} Id:{transmissionId}");
                        return false;
                    }

                    // リストの取得
                    byte[] buffer = new byte[bufferSize];  // リストの容量確保
                    // Sized from the count reported by the size call, so each id parsed below has
                    // a slot.
                    result = new SytemexProfileSelector[profileNum];
                    if (ApiFunction.db_get_profile_selector_profile_list(transmissionId, buffer, bufferSize) != 0)
                    {
                        return false;
                    }
                    SytemexProfile[] sytemexProfiles = new SytemexProfile[profileNum];
                    int currentIndex = 0; // 連番のリストなのでセットが楽

                    // 各プロファイルIDの取得
                    for (int i = 0; i < profileNum; i++)
                    {
                        sytemexProfiles[i].size = BitConverter.ToUInt16(buffer, currentIndex);
                        currentIndex += 2;
                        sytemexProfiles[i].profileId = BitConverter.ToUInt16(buffer, currentIndex);
                        currentIndex += 2;
                        sytemexProfiles[i].nameLength = BitConverter.ToUInt16(buffer, currentIndex);
                        currentIndex += 2;
                        // Same record layout as in ToSytemexProfile: a 6-byte header, then
                        // (nameLength + 1) * 2 bytes of UTF-16 name.
                        sytemexProfiles[i].name = GetUnicodeString(buffer, currentIndex, (sytemexProfiles[i].nameLength + 1) * 2);
                        currentIndex += (sytemexProfiles[i].nameLength + 1) * 2;
                    }

                    for (int i = 0; i < sytemexProfiles.Length; i++)
                    {
                        // The size is asked for again for each profile, and the call takes no id.
                        bufferSize = ApiFunction.db_get_profile_selector_profile_size();
                        buffer = new byte[bufferSize];

                        // プロファイルIDを使ってプロファイルの内容を取得
                        if (!ApiFunction.db_get_profile_selector_profile(transmissionId,
                            sytemexProfiles[i].profileId, buffer, bufferSize))
                        {
                            return false;
                        }

                        // Pinning keeps the garbage collector from moving buffer while
                        // PtrToStructure reads from its address; the finally block frees the
                        // handle even when marshaling throws.
                        var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                        try
                        {
                            SytemexProfileSelector tmpProfileSelector = (SytemexProfileSelector)Marshal.PtrToStructure(
                                handle.AddrOfPinnedObject(), typeof(SytemexProfileSelector));
                            result[i] = tmpProfileSelector;
                        }
                        finally
                        {
                            handle.Free();
                        }
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Id:{transmissionId}");
                    return false;
                }
            });
        }

        /// <summary>
        /// Sends the name together with string.Length, which counts UTF-16 characters, not bytes.
        /// </summary>
        public bool EditProfileName(string deviceInstancePath, ulong transmissionId,
            byte profileId, string profileName)
        {
            return IoLock.WriteAction(false, () =>
            {
                bool result = false;
                try
                {
                    result = ApiFunction.db_edit_profile_selector_profile_name(deviceInstancePath, transmissionId,
                        profileId, profileName, (ulong)profileName.Length);
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Device:{deviceInstancePath}");
                }

                return result;
            });
        }

        /// <summary>
        /// Returns the active-profile list as raw bytes sized by the size call; an exception resets
        /// result to an empty array.
        /// </summary>
        public bool GetActiveProfile(ulong transmissionId, out byte[] result)
        {
            result = Array.Empty<byte>();

            return IoLock.WriteAction(false, ref result, (ref byte[] result) =>
            {
                try
                {
                    int bufferSize = ApiFunction.db_get_profile_selector_active_list_size(transmissionId);

                    // プロファイルの数が不正なら取得しない
                    if (bufferSize < 0)
                    {
                        log.LogError($"{ApiFunction.db_get_profile_selector_active_list_size.Method.Name} failed. " +
                            $"ErrorCode:{bufferSize} Id:{transmissionId}");
                        return false;
                    }

                    result = new byte[bufferSize];
                    // The native call fills result in place, and its bool is returned as the
                    // method's result.
                    return ApiFunction.db_get_profile_selector_active_list(transmissionId, result, bufferSize);
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Id:{transmissionId}");
                    result = Array.Empty<byte>();
                    return false;
                }
            });
        }

        /// <summary>
        /// Writes the whole active list with its length cast to byte; isSuccess stays false if the
        /// call throws.
        /// </summary>
        public bool EditActiveProfile(string deviceInstancePath, ulong transmissionId, byte[] activeProfile)
        {
            bool isSuccess = false;

            return IoLock.WriteAction(false, () =>
            {
                try
                {
                    isSuccess = ApiFunction.db_edit_profile_selector_active_list(deviceInstancePath,
                        transmissionId, activeProfile, (byte)activeProfile.Length);
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Device:{deviceInstancePath}");
                }

                return isSuccess;
            });
        }

        /// <summary>
        /// Reads one byte per connector position and maps each byte to HardwareConnectorNameAlias,
        /// so a 4-byte buffer gives 4 entries.
        /// </summary>
        public bool GetConnectionSetting(ulong transmissionId, out HardwareConnectorNameAlias[] result)
        {
            result = Array.Empty<HardwareConnectorNameAlias>();

            // outの値→引数のwriteActionの制約
            return IoLock.WriteAction(false, ref result, (ref HardwareConnectorNameAlias[] result) =>
            {
                try
                {
                    int bufferSize = ApiFunction.db_get_hw_connector_rotary_size(transmissionId);

                    // プロファイルの数が不正なら取得しない
                    if (bufferSize < 0)
                    {
                        log.LogError($"{ApiFunction.db_get_hw_connector_rotary_size.Method.Name} failed. " +
                            $"ErrorCode:{bufferSize} Id:{transmissionId}");
                        return false;
                    }

                    byte[] buffer = new byte[bufferSize];
                    // Sized to the byte count, so the result has one entry per buffer byte.
                    result = new HardwareConnectorNameAlias[bufferSize];
                    if (!ApiFunction.db_get_hw_connector_rotary(transmissionId, buffer, bufferSize))
                    {
                        return false;
                    }

                    for (int i = 0; i < buffer.Length; ++i)
                    {
                        // A byte that is not a defined enum value becomes Invalid instead of an
                        // undefined enum value.
                        if (Enum.IsDefined(typeof(HardwareConnectorNameAlias), buffer[i]))
                        {
                            result[i] = (HardwareConnectorNameAlias)buffer[i];
                        }
                        else
                        {
                            // 想定しない値が来たら使えないよっていう値で対応しておく。
                            result[i] = HardwareConnectorNameAlias.Invalid;
                        }
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Id:{transmissionId}");
                    result = Array.Empty<HardwareConnectorNameAlias>();
                    return false;
                }
            });
        }

        /// <summary>
        /// Writes one connector name at one rotary position; an exception is logged and returns
        /// false.
        /// </summary>
        public bool EditConnectionSetting(string deviceInstancePath, ulong transmissionId,
            byte rotaryPos, HardwareConnectorNameAlias connectorName)
        {
            return IoLock.WriteAction(false, () =>
            {
                try
                {
                    return ApiFunction.db_edit_hw_connector_rotary(deviceInstancePath,
                        transmissionId, rotaryPos, connectorName);
                }
                catch (Exception ex)
                {
                    log.LogError($"{ex} Device:{deviceInstancePath}");
                    return false;
                }
            });
        }

        /*--------------------------------------------------*/
        // Private methods
        /*--------------------------------------------------*/

        private MacroCategory ToMacroCategory(ushort profileId)
        {
            // Maps profile ids 1, 2 and 3 to their macro categories; any other id, including 0,
            // gives None.
            return profileId switch
            {
                1 => MacroCategory.Profile1,
                2 => MacroCategory.Profile2,
                3 => MacroCategory.Profile3,
                _ => MacroCategory.None,
            };
        }

        /// <summary>
        /// バイト列からUnicode文字列を取得
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="index"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        private string GetUnicodeString(byte[] buffer, int index, int count)
        {
            // 全部（プロファイルの中身分）をUnicodeに変換したあと、\0以下は掃除する
            string tmpString = Encoding.Unicode.GetString(buffer, index, count);

            // バイト列にヌル文字があればそこまでの文字列を返す
            int firstNullIndex = tmpString.IndexOf('\0');
            // Example: 128 bytes holding "Preset" followed by zeros decode to 64 characters and
            // are cut to "Preset". With no NUL, all count/2 characters are returned.
            if (firstNullIndex >= 0)
            {
                return tmpString.Substring(0, firstNullIndex);
            }
            else
            {
                return tmpString;
            }
        }

        /// <summary>
        /// プロファイル一覧取得
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="profileNum"></param>
        private SytemexProfile[] ToSytemexProfile(byte[] buffer, int profileNum)
        {
            //bufferから必要な情報を取り出して構造体に流し込む
            SytemexProfile[] result = new SytemexProfile[profileNum];
            // Example: nameLength 7 gives 16 name bytes, so the next record starts 22 bytes after
            // this one. The stored size field is not used to advance index.
            int index = 0;
            for (int i = 0; i < profileNum; i++)
            {
                result[i].size = BitConverter.ToUInt16(buffer, index);
                index += 2;
                result[i].profileId = BitConverter.ToUInt16(buffer, index);
                index += 2;
                result[i].nameLength = BitConverter.ToUInt16(buffer, index);
                index += 2;
                result[i].name = GetUnicodeString(buffer, index, (result[i].nameLength + 1) * 2);
                index += (result[i].nameLength + 1) * 2;
            }

            return result;
        }

        /// <summary>
        /// Splits the bytes into as many whole T records as fit, copying each through one reused
        /// unmanaged block. For example, 20 bytes with an 8-byte T give 2 records, and the last 4
        /// bytes are ignored. Input shorter than one record, including an empty array, throws
        /// ArgumentException.
        /// </summary>
        private T[] ByteArrayToStructureArray<T>(byte[] byteArray) where T : struct
        {
            int structSize = Marshal.SizeOf(typeof(T));
            if (byteArray.Length < structSize)
            {
                throw new ArgumentException("Byte array length is less than structure size.");
            }

            int structCount = byteArray.Length / structSize;
            T[] structures = new T[structCount];
            // Freed in finally, so an exception from PtrToStructure does not leave the block
            // allocated.
            IntPtr ptr = Marshal.AllocHGlobal(structSize);
            try
            {
                for (int i = 0; i < structCount; i++)
                {
                    Marshal.Copy(byteArray, i * structSize, ptr, structSize);
                    structures[i] = (T)Marshal.PtrToStructure<T>(ptr);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            return structures;
        }

        /// <summary>
        /// Maps CPI array positions 0 to 2 to the three standard step ids; any other position gives
        /// None, which SetCpiSwitchVolatileConfig treats as failure.
        /// </summary>
        internal static HardwareConfigId ToCpiAndStandardCpiStep(byte cpiIndex)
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
