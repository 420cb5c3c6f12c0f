/*
 * Translates generic HwSetting read and write requests into EAHP API calls for one device port,
 * and wraps the replies back into HwSetting values. Every public entry point first calls
 * EnsureSession, which opens a session on the shared EahpApi object or reuses the one it already
 * holds. ExecuteRead and ExecuteWrite dispatch by command to private readers and writers. Readers
 * return an EahpHwSettingVal wrapper, or a bare object when the device call fails; writers check
 * tgt and val before they call the device. Profiles are 1-based in HwSetting targets and 0-based
 * on the device, and ToProfilePos and the ±1 in profile select convert between the two. Failures
 * are logged together with the device instance path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PlusSeriesHardwareService.Eahp.v1;
using static PlusSeriesHardwareService.Eahp.v1.EahpDataParsers;
using PlusSeriesHardwareService.Models.Generic;
using ReferenceSource;

namespace DeviceControl.HW.Plus
{
    /// <summary>
    /// Class for executing EAHP commands.
    /// </summary>
    internal class EahpCommandHandler
    {
        /// <summary>
        /// API object taken from the driver at construction; its SessionId is the state that
        /// EnsureSession checks and sets.
        /// </summary>
        private readonly EahpApi _eahpApi;
        private readonly Sytemex.ErrorCollector.IErrorLogger _logger;
        /// <summary>
        /// Used only to identify the device in log messages.
        /// </summary>
        private readonly string _deviceInstancePath;
        /// <summary>
        /// Port passed to the per-port commands; some queries below pass 0 instead of this field.
        /// </summary>
        private readonly byte _targetPort;

        /// <summary>
        /// The port defaults to 0 when the caller gives none.
        /// </summary>
        public EahpCommandHandler(IDriverApi driverApi, Sytemex.ErrorCollector.IErrorLogger logger, string deviceInstancePath, byte targetPort = 0)
        {
            _eahpApi = driverApi.GetEahpApi();
            _logger = logger;
            _deviceInstancePath = deviceInstancePath;
            _targetPort = targetPort;
        }

        /// <summary>
        /// Executes a command to read the setting from the device.
        /// </summary>
        /// <param name="command">EAHP command.</param>
        /// <param name="setting">Setting data.</param>
        /// <returns>Value read from the device.</returns>
        public HwSetting[] ExecuteRead(EahpCommand command, HwSetting setting)
        {
            // Filled only by the two per-profile branches below; every other command returns a
            // single-element array.
            List<HwSetting> results = new List<HwSetting>();
            // Without a session no read is tried, and the caller gets an empty array instead of an
            // entry holding an empty object.
            if (!EnsureSession())
            {
                return Array.Empty<HwSetting>();
            }
            object value;
            // Profile names are read for every profile the device reports, and the incoming tgt is
            // ignored. A profile whose read fails is skipped, so the result can be shorter than
            // the profile count and its targets can have gaps, e.g. "1","3".
            if (command == EahpCommand.FPProfileName)
            {
                byte profileCount = ReadProfileCount();
                for (byte i = 0; i < profileCount; i++)
                {
                    (EahpCommandResult profileResult, string profileName) = _eahpApi.GetProfileName(_targetPort, i);
                    if (profileResult.IsSuccess)
                    {
                        // tgt is the 1-based profile number: loop index 0 becomes "1".
                        results.Add(new HwSetting
                        {
                            tgt = new[] { (i + 1).ToString() },
                            type = setting.type,
                            act = setting.act,
                            val = EahpHwSettingVal<string>.Create(profileName ?? string.Empty),
                        });
                    }
                }
                return results.ToArray();
            }
            // An empty tgt asks for the DPI lists of all profiles. A non-empty tgt falls through
            // to the switch, where ReadDpiList reads one profile.
            if (command == EahpCommand.CmDoDpiList && setting.tgt.Length == 0)
            {
                byte profileCount = ReadProfileCount();
                for (byte i = 0; i < profileCount; i++)
                {
                    (EahpCommandResult result, ushort[] dpiList) = _eahpApi.GetDpiSettingList(_targetPort, i);
                    if (result.IsSuccess)
                    {
                        // In this all-profiles form, index is always 0 rather than the profile
                        // position that ReadDpiList reports.
                        results.Add(new HwSetting
                        {
                            tgt = new[] { (i + 1).ToString() },
                            type = setting.type,
                            act = setting.act,
                            val = new EahpHwSettingVal<object>(new { index = 0, list = dpiList }),
                        });
                    }
                }
                return results.ToArray();
            }
            // Each reader returns either a wrapped value or a bare new object() on failure.
            switch (command)
            {
                case EahpCommand.GetAvailableCommands:
                    value = ReadAvailableCommands();
                    break;
                case EahpCommand.GetSetRecordTarget:
                    value = ReadRecordTarget();
                    break;
                case EahpCommand.GetAvailableRecordId:
                    value = ReadAvailableRecordIds();
                    break;
                case EahpCommand.CsPortPairedState:
                    value = ReadPairedStateList();
                    break;
                case EahpCommand.GetSetDeviceName:
                    value = ReadDeviceName();
                    break;
                case EahpCommand.GetSetRecordTargetReadWrite:
                    value = ReadRecordTargetReadWrite();
                    break;
                case EahpCommand.GetSetWiredPriority:
                    value = ReadWiredPriority();
                    break;
                case EahpCommand.GetSetDedicatedDonglePos:
                    value = ReadDedicatedDonglePos();
                    break;
                case EahpCommand.GetPhysicalInput:
                    value = ReadPhysicalInputList();
                    break;
                case EahpCommand.FId:
                    value = ReadFunctionIdList();
                    break;
                case EahpCommand.FIdInfo:
                    value = ReadFunctionIdInfo(setting);
                    break;
                case EahpCommand.FCustomIdStorageInfo:
                    value = ReadCustomIdStorageInfo();
                    break;
                case EahpCommand.FMacroId:
                    value = ReadMacroIdList();
                    break;
                case EahpCommand.ExecuteMethodId:
                    value = ReadExecuteMethodIdList();
                    break;
                case EahpCommand.FPEventOperation:
                    value = ReadAllEventOperationList();
                    break;
                case EahpCommand.FPEventOperationMax:
                    value = ReadEventOperationMax();
                    break;
                case EahpCommand.CmButtonToGeneral:
                    value = ReadButtonToGeneral();
                    break;
                case EahpCommand.CmScrollByCursor:
                    value = ReadScrollByCursor();
                    break;
                case EahpCommand.CmReportRate:
                    value = ReadReportRate();
                    break;
                case EahpCommand.CmAvailableDpiList:
                    value = ReadAvailableDpiList();
                    break;
                case EahpCommand.CmDpiDram:
                    value = ReadDpiDram();
                    break;
                case EahpCommand.CmProfileSelect:
                    value = ReadProfileSelect();
                    break;
                case EahpCommand.CmDoDpiList:
                    value = ReadDpiList(setting);
                    break;
                // Unsupported commands give the same bare object that readers return on failure,
                // so the two cases look alike to the caller.
                default:
                    value = new object();
                    break;
            }
            // The single result copies tgt, type and act from the request, so the caller can match
            // the reply to what it asked for.
            return new[]
            {
                new HwSetting()
                {
                    // The same tgt array instance as the request is reused; it is not copied.
                    tgt = setting.tgt,
                    type = setting.type,
                    act = setting.act,
                    val = value,
                }
            };
        }

        /// <summary>
        /// Executes a command to write the setting to the device.
        /// </summary>
        /// <param name="command">EAHP command.</param>
        /// <param name="setting">Setting data.</param>
        /// <returns>True if succeeded, otherwise false.</returns>
        public bool ExecuteWrite(EahpCommand command, HwSetting setting)
        {
            // Returns false before any validation when no session can be opened.
            if (!EnsureSession())
            {
                return false;
            }
            // Commands with no writer here return false and log nothing.
            return command switch
            {
                EahpCommand.GetSetWiredPriority => WriteWiredPriority(setting),
                EahpCommand.GetSetDedicatedDonglePos => WriteDedicatedDonglePos(setting),
                EahpCommand.ResetData => WriteResetData(),
                EahpCommand.FCustomId => WriteAddCustomId(setting),
                EahpCommand.FCustomIdChange => WriteEditCustomId(setting),
                EahpCommand.FCustomIdDelete => WriteRemoveCustomId(setting),
                EahpCommand.FPEventOperationChange => WriteSetEventOperation(setting),
                EahpCommand.FPEventOperationReset => WriteResetEventOperation(setting),
                EahpCommand.FPProfileName => WriteProfileName(setting),
                EahpCommand.CmProfileSelect => WriteProfileSelect(setting),
                EahpCommand.CmDoDpi => WriteDpiSettingIndex(setting),
                EahpCommand.CmDoDpiList => WriteDpiSettings(setting),
                _ => false,
            };
        }

        /// <summary>
        /// Controls HW mode.
        /// </summary>
        /// <param name="isEnableMaMode">True if enabling maMode, otherwise false.</param>
        /// <returns>True if succeeded, otherwise false.</returns>
        public bool ChangeHwControlMode(bool isEnableMaMode)
        {
            if (!EnsureSession())
            {
                return false;
            }

            // maMode on is sent as 1 and off as 0; ReadButtonToGeneral reads it back as true only
            // when the byte is exactly 1.
            var value = (byte)(isEnableMaMode ? 1 : 0);
            var result = _eahpApi.SetButtonToGeneral(_targetPort, value);
            if (!result.IsSuccess)
            {
                LogCommandError("set button to general", result);
            }
            return result.IsSuccess;
        }

        /// <summary>
        /// Sets maMode CPI DRAM value.
        /// </summary>
        /// <param name="dpiValue">DPI value.</param>
        /// <returns>True if succeeded, otherwise false.</returns>
        public bool SetMaModeCpiTempVal(ushort dpiValue)
        {
            if (!EnsureSession())
            {
                return false;
            }
            // Writes the DPI into the device's DRAM value, which ReadDpiDram reads back through
            // the CmCSetDpi command.
            var result = _eahpApi.SetDpiDram(_targetPort, dpiValue);
            if (!result.IsSuccess)
            {
                LogCommandError("set DPI", result);
            }
            return result.IsSuccess;
        }

        /// <summary>
        /// Sets DPI list temporary value.
        /// </summary>
        /// <param name="dpiList">DPI list.</param>
        /// <returns>True if succeeded, otherwise false.</returns>
        public bool SetDpiListTempVal(ushort[] dpiList)
        {
            if (!EnsureSession())
            {
                return false;
            }
            // The whole array goes to the device in one call; its length and values are not
            // checked here.
            var result = _eahpApi.SetDpiList(_targetPort, dpiList);
            if (!result.IsSuccess)
            {
                LogCommandError("set DPI List", result);
            }
            return result.IsSuccess;
        }

        /// <summary>
        /// Sets Hat Gesture Threshold.
        /// </summary>
        /// <param name="threshold">Threshold value.</param>
        /// <returns>True if succeeded, otherwise false.</returns>
        public bool SetHatGestureThreshold(ushort threshold)
        {
            if (!EnsureSession())
            {
                return false;
            }
            var result = _eahpApi.SetHatGestureThreshold(_targetPort, threshold);
            if (!result.IsSuccess)
            {
                LogCommandError("set Hat Gesture Threshold", result);
            }
            return result.IsSuccess;
        }

        /// <summary>
        /// Resets the device settings of the given categories.
        /// </summary>
        /// <param name="categories">Categories to reset.</param>
        /// <returns>True if succeeded, otherwise false.</returns>
        public bool ResetSetting(FactoryResetCategory[] categories)
        {
            // Only setting has an effect here, and every other category is ignored. An empty
            // array returns true without contacting the device. A repeated setting resets the
            // data again each time.
            foreach (var category in categories)
            {
                // Stops at the first failed reset, so later categories are not processed.
                if (category == FactoryResetCategory.setting && !WriteResetData())
                {
                    _logger.LogError("Failed to reset data", nameof(ResetSetting));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// This query and most of the ones below pass port 0 to the API, not _targetPort.
        /// </summary>
        private object ReadAvailableCommands()
        {
            (EahpCommandResult result, ushort[] data) = _eahpApi.GetAvailableCommands(0);
            if (!result.IsSuccess)
            {
                return new object();
            }
            return new EahpHwSettingVal<ushort[]>(data ?? Array.Empty<ushort>());
        }

        private object ReadRecordTarget()
        {
            (EahpCommandResult result, EahpCsCSetRecordTarget? recordTarget) = _eahpApi.GetRecordTarget(0);
            if (!result.IsSuccess)
            {
                return new object();
            }
            // A null record target becomes the struct's default value, so List is null and Index
            // is zero in that case.
            var recordTargetValue = recordTarget.GetValueOrDefault();
            // Truncates to Size entries. The size reported below is the real length after
            // truncation, so a 3-byte List with Size 5 gives size 3.
            var intArray = ToIntArray(recordTargetValue.List ?? Array.Empty<byte>()).Take((int)recordTargetValue.Size).ToArray();
            return new EahpHwSettingVal<object>(
                new
                {
                    size = intArray.Length,
                    index = recordTargetValue.Index,
                    list = intArray,
                });
        }

        private object ReadAvailableRecordIds()
        {
            (EahpCommandResult result, byte[] data) = _eahpApi.GetAvailableRecordIds(0);
            if (!result.IsSuccess)
            {
                return new object();
            }
            return new EahpHwSettingVal<int[]>(ToIntArray(data ?? Array.Empty<byte>()));
        }

        /// <summary>
        /// Only the raw OutputPayload bytes are returned, widened to ints; the parsed definitions
        /// are not used here.
        /// </summary>
        private object ReadPhysicalInputList()
        {
            (EahpCommandResult result, List<PhysicalInputDefinition> physicalInputDefinitions) inputListResult = _eahpApi.GetPhysicalInputList(0);
            if (!inputListResult.result.IsSuccess)
            {
                return new object();
            }
            return new EahpHwSettingVal<int[]>(ToIntArray(inputListResult.result.OutputPayload ?? Array.Empty<byte>()));
        }

        private object ReadPairedStateList()
        {
            (EahpCommandResult result, EahpCsPListPairedState? pairedState) = _eahpApi.GetPairedStateList(0);
            if (!result.IsSuccess)
            {
                return new object();
            }
            // Any field missing because pairedState is null is reported as 0. The bit masks are
            // passed through unchanged.
            return EahpHwSettingVal<object>.Create(
                new
                {
                    wiredMax = pairedState?.WiredMax ?? 0,
                    dongleMax = pairedState?.WirelessMax ?? 0,
                    btMax = pairedState?.BluetoothMax ?? 0,
                    wiredState = pairedState?.WiredBitMask ?? 0,
                    dongleState = pairedState?.WirelessBitMask ?? 0,
                    btState = pairedState?.BluetoothBitMask ?? 0,
                });
        }

        private object ReadDeviceName()
        {
            (EahpCommandResult result, string data) = _eahpApi.GetDeviceName(0);
            if (!result.IsSuccess)
            {
                return new object();
            }
            return new EahpHwSettingVal<string>(data ?? string.Empty);
        }

        private object ReadRecordTargetReadWrite()
        {
            (EahpCommandResult result, EahpCsCSetRecordTarget? recordTarget) = _eahpApi.GetRecordTarget(0);
            if (!result.IsSuccess)
            {
                return new object();
            }
            // Returns the raw response payload, not the parsed recordTarget struct.
            return new EahpHwSettingVal<int[]>(ToIntArray(result.OutputPayload ?? Array.Empty<byte>()));
        }

        private object ReadWiredPriority()
        {
            (EahpCommandResult result, EahpCsCSetWiredPriority? wiredPriority) = _eahpApi.GetWiredPriority(0);
            if (!result.IsSuccess)
            {
                return new object();
            }
            return new EahpHwSettingVal<int[]>(ToIntArray(result.OutputPayload ?? Array.Empty<byte>()));
        }

        private object ReadDedicatedDonglePos()
        {
            (EahpCommandResult result, byte? position) = _eahpApi.GetDedicatedDonglePos(0);
            if (!result.IsSuccess)
            {
                return new object();
            }
            // A null position is reported as 0.
            return new EahpHwSettingVal<byte>(position.GetValueOrDefault());
        }

        private object ReadFunctionIdList()
        {
            // Builds the macro names that every profile needs: one name per input index, written
            // as lowercase hex, plus one "-z" name. With 2 profiles and 3 inputs:
            // "0-0","0-1","0-2","0-z","1-0","1-1","1-2","1-z".
            List<string> GenerateMacroNameList(byte profileCount, int inputCount)
            {
                var macroNameList = new List<string>();
                for (int targetProfile = 0; targetProfile < profileCount; targetProfile++)
                {
                    for (int inputIndex = 0; inputIndex < inputCount; inputIndex++)
                    {
                        // The index uses hex format, so with 12 inputs index 10 gives "0-a";
                        // profile numbers stay decimal and 0-based.
                        macroNameList.Add($"{targetProfile}-{inputIndex:x}");
                    }
                    macroNameList.Add($"{targetProfile}-z");
                }
                return macroNameList;
            }
            // Matches existing macro IDs to the required names by reading each macro's info. It
            // then creates every required name that was not found.
            List<EahpMacroData> EnsureMacroData(List<string> requiredNames, List<ushort> existingMacroIds)
            {
                var results = new List<EahpMacroData>();
                var missingMacroName = new List<string>(requiredNames);
                foreach (var id in existingMacroIds)
                {
                    (EahpCommandResult info, EahpCsFIdInfo? infoValue) = _eahpApi.GetFunctionIdInfo(_targetPort, id);
                    // A single failed info read discards everything and returns an empty list.
                    if (!info.IsSuccess)
                    {
                        return new List<EahpMacroData>();
                    }
                    var existingName = infoValue?.Name ?? string.Empty;
                    // Names outside the required set are left untouched and do not appear in the
                    // result. If two IDs share a required name, both are added to results.
                    if (requiredNames.Contains(existingName))
                    {
                        missingMacroName.Remove(existingName);
                        results.Add(new EahpMacroData(id, existingName, infoValue?.Data ?? Array.Empty<byte>()));
                    }
                }

                // If creating any missing macro fails, the whole result is an empty list. Macros
                // created here are added to the returned list.
                foreach (var missingName in missingMacroName)
                {
                    var missingMacro = AddMissingMacros(missingName);
                    if (missingMacro == null)
                    {
                        return new List<EahpMacroData>();
                    }
                    results.Add(missingMacro);
                }
                return results;
            }

            (EahpCommandResult inputResult, List<PhysicalInputDefinition> inputs) = _eahpApi.GetPhysicalInputList(0);
            // Continues past a failed input-list read as long as inputs is not null.
            if (!inputResult.IsSuccess && inputs == null)
            {
                return new object();
            }
            // The button count sets how many per-input macro names each profile needs.
            var buttonCount = CalcButtonCount(inputs);
            var requiredMacroNames = GenerateMacroNameList(ReadProfileCount(), buttonCount);
            (EahpCommandResult functionIdResult, ushort[] functionIds) = _eahpApi.GetFunctionIdList(0);
            if (!functionIdResult.IsSuccess)
            {
                LogCommandError("function ID list", functionIdResult);
                return new object();
            }
            // Only IDs at or above 0x8001 are treated as existing macros. A null list is treated
            // as empty by GetAvailableMacroIds.
            var existingIds = GetAvailableMacroIds(functionIds);
            // This call can create macros on the device as a side effect of a read command.
            var existingMacroData = EnsureMacroData(requiredMacroNames, existingIds);

            return EahpHwSettingVal<object>.Create(new
            {
                funcList = functionIds ?? Array.Empty<ushort>(),
                macroData = existingMacroData,
            });
        }

        private object ReadFunctionIdInfo(HwSetting setting)
        {
            // tgt[0] must parse as a ushort function ID, e.g. "32769"; a hex string such as
            // "0x8001" fails the parse and is logged.
            if (setting.tgt.Length < 1 || !ushort.TryParse(setting.tgt[0], out ushort targetId))
            {
                LogInvalidParameter("function ID info");
                return new object();
            }
            (EahpCommandResult result, EahpCsFIdInfo? funcIdInfo) = _eahpApi.GetFunctionIdInfo(_targetPort, targetId);
            if (!result.IsSuccess)
            {
                LogCommandError("function ID info", result);
                return new object();
            }
            return EahpHwSettingVal<object>.Create(new
            {
                macro = funcIdInfo?.Data ?? Array.Empty<byte>(),
                Name = funcIdInfo?.Name ?? string.Empty,
            });
        }

        /// <summary>
        /// Each size is cast to uint, and a null info reports 0 for every field.
        /// </summary>
        private object ReadCustomIdStorageInfo()
        {
            (EahpCommandResult result, EahpCsFCustomIdStorageInfo? info) = _eahpApi.GetCustomIdStorageInfo(0);
            if (!result.IsSuccess)
            {
                return new object();
            }
            return EahpHwSettingVal<object>.Create(new
            {
                macroMax = (uint)(info?.MaxMacroSize ?? 0),
                nameMax = (uint)(info?.MaxNameSize ?? 0),
                usedBlock = (uint)(info?.UsedBlocks ?? 0),
                blockMax = (uint)(info?.MaxBlocks ?? 0),
            });
        }

        private object ReadMacroIdList()
        {
            (EahpCommandResult result, byte[] ids) = _eahpApi.GetMacroIdList(0);
            if (!result.IsSuccess)
            {
                return new object();
            }
            return new EahpHwSettingVal<int[]>(ToIntArray(ids ?? Array.Empty<byte>()));
        }

        private object ReadExecuteMethodIdList()
        {
            (EahpCommandResult result, byte[] ids) = _eahpApi.GetExecuteMethodIdList(0);
            if (!result.IsSuccess)
            {
                return new object();
            }
            return new EahpHwSettingVal<int[]>(ToIntArray(ids ?? Array.Empty<byte>()));
        }

        private object ReadAllEventOperationList()
        {
            (EahpCommandResult result, EahpCsFpEventOperation[] eosets) = _eahpApi.GetAllEventOperationList(_targetPort);
            if (!result.IsSuccess)
            {
                return new object();
            }
            return new EahpHwSettingVal<int[]>(ToIntArray(result.OutputPayload ?? Array.Empty<byte>()));
        }

        private object ReadEventOperationMax()
        {
            (EahpCommandResult result, byte? value) = _eahpApi.GetEventOperationMax(0);
            if (!result.IsSuccess)
            {
                return new object();
            }
            return new EahpHwSettingVal<int>(value.GetValueOrDefault());
        }

        /// <summary>
        /// Reads the profile count through GetEventOperationMax. Failure or a null value gives 0,
        /// which makes the per-profile loops in ExecuteRead and the macro-name generation produce
        /// nothing.
        /// </summary>
        private byte ReadProfileCount()
        {
            (EahpCommandResult result, byte? value) = _eahpApi.GetEventOperationMax(0);
            if (!result.IsSuccess || !value.HasValue)
            {
                return 0;
            }
            return value.Value;
        }

        private object ReadButtonToGeneral()
        {
            (EahpCommandResult result, byte? enabled) = _eahpApi.GetButtonToGeneral(_targetPort);
            if (!result.IsSuccess)
            {
                return new object();
            }
            // A null reply compares unequal to 1, so it reads as false, as does any value other
            // than 1.
            return EahpHwSettingVal<bool>.Create(enabled == 0b0000_0001);
        }

        private object ReadScrollByCursor()
        {
            (EahpCommandResult result, EahpCmScrollByCursor? data) = _eahpApi.GetScrollByCursor(_targetPort);
            if (!result.IsSuccess)
            {
                return new object();
            }
            return EahpHwSettingVal<int[]>.Create(ToIntArray(result.OutputPayload ?? Array.Empty<byte>()));
        }

        /// <summary>
        /// Reads the available record IDs and takes the first ID in each group of eight as a
        /// connection. It then asks for that connection's report rates.
        /// </summary>
        private object ReadReportRate()
        {
            (EahpCommandResult supportedRateResult, byte[] ids) = _eahpApi.GetAvailableRecordIds(0);
            if (!supportedRateResult.IsSuccess || ids == null)
            {
                return new object();
            }

            // (id - 1) / 8 maps IDs 1–8 to wired, 9–16 to wireless, 17–24 to bluetooth and 25–32
            // to the dedicated dongle. FirstOrDefault gives 0 when no ID is in the group. For
            // example, ids {2, 10} give wired 2, wireless 10, and 0 for the other two.
            var wiredId = ids.FirstOrDefault(id => (id - 1) / 8 == 0);
            var wirelessId = ids.FirstOrDefault(id => (id - 1) / 8 == 1);
            var bluetoothId = ids.FirstOrDefault(id => (id - 1) / 8 == 2);
            var dedicatedDongleId = ids.FirstOrDefault(id => (id - 1) / 8 == 3);

            // A zero ID means the group is absent, and its rates are an empty array without any
            // device call.
            var wiredRates = wiredId > 0 ? GetReportRateArray(wiredId) : Array.Empty<int>();
            var wirelessRates = wirelessId > 0 ? GetReportRateArray(wirelessId) : Array.Empty<int>();
            var bluetoothRates = bluetoothId > 0 ? GetReportRateArray(bluetoothId) : Array.Empty<int>();
            var dedicatedDongleRates = dedicatedDongleId > 0 ? GetReportRateArray(dedicatedDongleId) : Array.Empty<int>();

            return new EahpHwSettingVal<object>(new
            {
                wired = wiredRates,
                wireless = wirelessRates,
                bluetooth = bluetoothRates,
                dedicated_dongle = dedicatedDongleRates,
            });
        }

        /// <summary>
        /// A failed call or null rates gives an empty array. The ushort rates are widened to int.
        /// </summary>
        private int[] GetReportRateArray(byte connectionNo)
        {
            (EahpCommandResult result, ushort[] rates) = _eahpApi.GetReportRate(_targetPort, connectionNo);
            if (!result.IsSuccess || rates == null)
            {
                return Array.Empty<int>();
            }
            return rates.Select(r => (int)r).ToArray();
        }

        /// <summary>
        /// Items from each range's ToObjectArray are converted with Convert.ToInt32 and appended in
        /// range order, so the result is a single flat list.
        /// </summary>
        private object ReadAvailableDpiList()
        {
            (EahpCommandResult result, EahpStepRange[] steps) = _eahpApi.GetAvailableDpiList(0);
            if (!result.IsSuccess)
            {
                return new object();
            }
            var dpiList = new List<int>();
            foreach (EahpStepRange stepRange in steps)
            {
                // Duplicates across ranges are kept.
                dpiList.AddRange(stepRange.ToObjectArray().Select(Convert.ToInt32));
            }
            return EahpHwSettingVal<int[]>.Create(dpiList.ToArray());
        }

        private object ReadDpiDram()
        {
            (EahpCommandResult result, ushort? dpiValue) = _eahpApi.GetDpiDram(_targetPort);
            if (!result.IsSuccess || !dpiValue.HasValue)
            {
                return new object();
            }
            return EahpHwSettingVal<ushort>.Create(dpiValue.Value);
        }

        private object ReadProfileSelect()
        {
            (EahpCommandResult result, byte? profile) = _eahpApi.GetProfileSelect(0);
            if (!result.IsSuccess || !profile.HasValue)
            {
                return new object();
            }
            // The device's 0-based profile becomes 1-based for the caller: device 0 reads as 1.
            // WriteProfileSelect reverses this.
            return EahpHwSettingVal<int>.Create(profile.Value+1);
        }

        private object ReadDpiList(HwSetting setting)
        {
            if (setting.tgt.Length < 1 || !byte.TryParse(setting.tgt[0], out byte profileId))
            {
                LogInvalidParameter("function ID info");
                return new object();
            }
            // tgt is a 1-based profile number; "2" reads device profile 1, and index reports that
            // 0-based position.
            var profileNo = ToProfilePos(profileId);
            (EahpCommandResult result, ushort[] dpiList) = _eahpApi.GetDpiSettingList(0, profileNo);
            if (!result.IsSuccess)
            {
                return new object();
            }
            return EahpHwSettingVal<object>.Create(new
            {
                index = profileNo,
                list = dpiList,
            });
        }

        private bool WriteWiredPriority(HwSetting setting)
        {
            // val must hold a byte array; its length is sent as the count, so more than 255
            // entries would wrap in the byte cast.
            if (!setting.val.TryGetPayloadAs(out byte[]? bytesValue) || bytesValue == null)
            {
                LogInvalidParameter("wired priority");
                return false;
            }
            // The same array is passed both as its length and as its data.
            var result = _eahpApi.SetWiredPriority(_targetPort, (byte)bytesValue.Length, bytesValue);
            if (!result.IsSuccess)
            {
                LogCommandError("set wired priority", result);
            }
            return result.IsSuccess;
        }

        private bool WriteDedicatedDonglePos(HwSetting setting)
        {
            if (!setting.val.TryGetPayloadAs(out byte byteValue))
            {
                LogInvalidParameter("dedicated dongle position");
                return false;
            }
            var result = _eahpApi.SetDedicatedDonglePos(_targetPort, byteValue);
            if (!result.IsSuccess)
            {
                LogCommandError("set dedicated dongle position", result);
            }
            return result.IsSuccess;
        }

        /// <summary>
        /// Always resets the UserData type on port 0; it is also the reset that ResetSetting uses.
        /// </summary>
        private bool WriteResetData()
        {
            var result = _eahpApi.ResetData(0, EahpResetType.UserData);
            if (!result.IsSuccess)
            {
                LogCommandError("reset data", result);
            }
            return result.IsSuccess;
        }

        private bool WriteAddCustomId(HwSetting setting)
        {
            if (!setting.val.TryGetPayloadAs(out byte[]? convertVal) || convertVal == null)
            {
                LogInvalidParameter("custom ID");
                return false;
            }
            (EahpCommandResult result, ushort? newId) = _eahpApi.AddCustomId(_targetPort, convertVal);
            // The new ID from the device is discarded; callers learn only whether the add
            // succeeded.
            if (!result.IsSuccess)
            {
                LogCommandError("add custom ID", result);
            }
            return result.IsSuccess;
        }

        private bool WriteEditCustomId(HwSetting setting)
        {
            // tgt[0] is the ushort ID of the custom entry to edit, and val holds its new data
            // bytes.
            if (setting.tgt.Length < 1 || !ushort.TryParse(setting.tgt[0], out ushort targetId)
                || !setting.val.TryGetPayloadAs(out byte[]? convertVal) || convertVal == null)
            {
                LogInvalidParameter("custom ID edit");
                return false;
            }
            var result = _eahpApi.EditCustomId(_targetPort, targetId, convertVal);
            if (!result.IsSuccess)
            {
                LogCommandError("edit custom ID", result);
            }
            return result.IsSuccess;
        }

        private bool WriteRemoveCustomId(HwSetting setting)
        {
            if (setting.tgt.Length < 1 || !ushort.TryParse(setting.tgt[0], out ushort targetId))
            {
                LogInvalidParameter("custom ID remove");
                return false;
            }
            var result = _eahpApi.RemoveCustomId(_targetPort, targetId);
            if (!result.IsSuccess)
            {
                LogCommandError("remove custom ID", result);
            }
            return result.IsSuccess;
        }

        private bool WriteSetEventOperation(HwSetting setting)
        {
            // tgt[0] is the 1-based profile, and val is a packed byte array of 4-byte records.
            if(setting.tgt.Length < 1 || !byte.TryParse(setting.tgt[0], out var tgtValue)
                || !setting.val.TryGetPayloadAs(out byte[]? eventOperation) || eventOperation == null)
            {
                LogInvalidParameter("event operation");
                return false;
            }
            var result = true;
            var targetProfile = ToProfilePos(tgtValue);
            // Each record is [button, combo count, macro low byte, macro high byte]. For example,
            // 03 01 05 80 sets button 3, combo 1, macro 0x8005.
            for (int index = 0; index < eventOperation.Length; index+=4)
            {
                // A trailing fragment shorter than 4 bytes returns false. Records before it have
                // already been written, so a 6-byte array still applies its first record.
                if (eventOperation.Length - index < 4)
                {
                    LogInvalidParameter("event operation");
                    return false;
                }
                var buttonId = eventOperation[index];
                var comboCount = eventOperation[index + 1];
                // The little-endian pair becomes one ushort: (0x80 << 8) | 0x05 = 0x8005.
                var macroId = (ushort)(eventOperation[index + 3] << 8
                    | (eventOperation[index + 2] & 0xff));
                // A failed record does not stop the loop; every record is tried, and the result is
                // the AND of all of them. Failures on this path are not logged.
                result &= _eahpApi.SetEventOperation(_targetPort, targetProfile, buttonId, comboCount, macroId).IsSuccess;
            }
            return result;
        }

        private bool WriteResetEventOperation(HwSetting setting)
        {
            if (setting.tgt.Length < 1 || !byte.TryParse(setting.tgt[0], out var tgtValue))
            {
                LogInvalidParameter("event operation reset");
                return false;
            }
            var targetProfile = ToProfilePos(tgtValue);
            EahpCommandResult result;
            // When val holds a byte, it is passed as an extra argument. Otherwise the two-argument
            // overload is called for the profile.
            if (setting.val.TryGetPayloadAs(out byte byteValue))
            {
                result = _eahpApi.ResetEventOperation(_targetPort, targetProfile, byteValue);
            }
            else
            {
                result = _eahpApi.ResetEventOperation(_targetPort, targetProfile);
            }
            if (!result.IsSuccess)
            {
                LogCommandError("reset event operation", result);
            }
            return result.IsSuccess;
        }

        private bool WriteProfileName(HwSetting setting)
        {
            if (setting.tgt.Length < 1 || !byte.TryParse(setting.tgt[0], out var tgtValue)
                || !setting.val.TryGetPayloadAs(out string? nameValue) || nameValue == null)
            {
                LogInvalidParameter("event operation reset");
                return false;
            }
            // Profile "1" becomes device position 0; a target of "0" wraps to 255 in ToProfilePos.
            var targetProfile = ToProfilePos(tgtValue);
            var result = _eahpApi.SetProfileName(_targetPort, targetProfile, nameValue);
            return result.IsSuccess;
        }

        private bool WriteProfileSelect(HwSetting setting)
        {
            if (!setting.val.TryGetPayloadAs(out byte byteValue))
            {
                LogInvalidParameter("profile select");
                return false;
            }
            // Converts the 1-based value back to the device's 0-based one: 1 becomes 0, and 0
            // wraps to 255 in the byte cast.
            var convertValue = (byte)(byteValue - 1);
            var result = _eahpApi.SetProfileSelect(_targetPort, convertValue);
            if (!result.IsSuccess)
            {
                LogCommandError("set profile select", result);
            }
            return result.IsSuccess;
        }

        private bool WriteDpiSettingIndex(HwSetting setting)
        {
            if (setting.tgt.Length < 1 || !byte.TryParse(setting.tgt[0], out var tgtValue)
                || !setting.val.TryGetPayloadAs(out byte byteValue))
            {
                LogInvalidParameter("DPI setting index");
                return false;
            }
            var targetProfile = ToProfilePos(tgtValue);
            var result = _eahpApi.SetDpiSetting(_targetPort, targetProfile, byteValue);
            if (!result.IsSuccess)
            {
                LogCommandError("set DPI setting index", result);
            }
            return result.IsSuccess;
        }

        private bool WriteDpiSettings(HwSetting setting)
        {
            if (setting.tgt.Length < 1 || !byte.TryParse(setting.tgt[0], out var tgtValue)
                || !setting.val.TryGetPayloadAs(out ushort[]? ushortArrayValue) || ushortArrayValue == null)
            {
                LogInvalidParameter("do DPI set");
                return false;
            }
            // The whole ushort array is sent to the device for the profile in one call.
            var targetProfile = ToProfilePos(tgtValue);
            var result = _eahpApi.SetDpiSettings(_targetPort, targetProfile, ushortArrayValue);
            if (!result.IsSuccess)
            {
                LogCommandError("do DPI set", result);
            }
            return result.IsSuccess;
        }

        /// <summary>
        /// Opens a session once and reuses it. A non-zero SessionId on the shared EahpApi means a
        /// session exists, so every public call after the first skips the handshake.
        /// </summary>
        private bool EnsureSession()
        {
            // Zero is the "no session" marker, which is why the generated ID below is never 0.
            if (_eahpApi.SessionId != 0)
            {
                return true;
            }
            // Random.Next(1, int.MaxValue) yields 1 to int.MaxValue - 1, so the ID is always
            // positive and never zero.
            var sessionId = (uint)new Random().Next(1, int.MaxValue); // Generate random session ID
            var sessionResult = _eahpApi.SetSession(sessionId);
            // Success requires both a successful reply and the API now holding exactly the ID that
            // was sent.
            if (sessionResult.IsSuccess && _eahpApi.SessionId == sessionId)
            {
                _logger.LogInformation($"Session set: 0x{sessionId:X8}", nameof(EnsureSession));
                return true;
            }
            else
            {
                _logger.LogWarning($"Failed to set session: {sessionResult.ErrorMessage}", nameof(EnsureSession));
                return false;
            }
        }

        /// <summary>
        /// Used for bad tgt or val input, before any device call is made.
        /// </summary>
        private void LogInvalidParameter(string parameterName)
        {
            _logger.LogError($"[EahpCommandHandler] Invalid {parameterName}. Device:{_deviceInstancePath}", nameof(LogInvalidParameter));
        }

        /// <summary>
        /// Includes the device path, the error code and the error message from the command result.
        /// </summary>
        private void LogCommandError(string commandName, EahpCommandResult result)
        {
            _logger.LogError($"[EahpCommandHandler] Failed to {commandName}. " +
                $"Device:{_deviceInstancePath} " +
                $"ErrorCode:{result.ErrorCode} {result.ErrorMessage}", nameof(LogCommandError));
        }

        /// <summary>
        /// Converts byte array to int array.
        /// </summary>
        /// <param name="bytes">byte array.</param>
        /// <returns>Converted int array.</returns>
        private static int[] ToIntArray(byte[] bytes)
        {
            // Each byte is widened to int with no sign change, so 0xFF becomes 255.
            var array = new int[bytes.Length];
            for (int i = 0; i < bytes.Length; i++)
            {
                array[i] = bytes[i];
            }
            return array;
        }

        /// <summary>
        /// Converts a 1-based profile number to the device's 0-based position. Input 0 wraps to 255
        /// because of the byte cast.
        /// </summary>
        private byte ToProfilePos(byte profileId)
        {
            return (byte)(profileId - 1);
        }

        /// <summary>
        /// Counts the assignable inputs that decide how many per-input macro names each profile
        /// needs. A null list gives 0. Example: a generic button with data {0x1F} counts 5, and a
        /// wheel with data {0x0C} counts 2, for a total of 7.
        /// </summary>
        internal static int CalcButtonCount(List<PhysicalInputDefinition> definitions)
        {
            if (definitions == null)
            {
                return 0;
            }
            int buttonCount = 0;
            foreach (var definition in definitions)
            {
                // Only definitions whose DefinitionType byte is 0 are counted; all others are
                // skipped.
                if ((byte)definition.DefinitionType != 0)
                {
                    continue;
                }
                // Generic buttons count one per set bit across all data bytes.
                if (definition != null && definition.Type == PhysicalInputType.Button
                    && definition.Usage == PhysicalInputUsage.Generic)
                {
                    foreach (byte value in definition.Data)
                    {
                        buttonCount += BitCount(value);
                    }
                }
                else if (definition != null && definition.Type == PhysicalInputType.Button
                    && definition.Usage == PhysicalInputUsage.Tilt)
                {
                    // Tilt buttons look only at bits 0x01 and 0x02 of the first byte, and each set
                    // bit adds one.
                    if (definition.Data.Length >= sizeof(byte))
                    {
                        if ((definition.Data[0] & 0x01) != 0)
                        {
                            buttonCount += 1;
                        }
                        if ((definition.Data[0] & 0x02) != 0)
                        {
                            buttonCount += 1;
                        }
                    }
                }
                else if (definition != null && definition.Type == PhysicalInputType.RotaryEncoder
                    && definition.Usage == PhysicalInputUsage.Wheel)
                {
                    // Wheel encoders look only at bits 0x04 and 0x08 of the first byte, adding one
                    // for each.
                    if (definition.Data.Length >= sizeof(byte))
                    {
                        if ((definition.Data[0] & 0x04) != 0)
                        {
                            buttonCount += 1;
                        }
                        if ((definition.Data[0] & 0x08) != 0)
                        {
                            buttonCount += 1;
                        }
                    }
                }
                else if (definition != null && definition.Type == PhysicalInputType.OpticalSensor
                    && definition.Usage == PhysicalInputUsage.Pointer)
                {
                    // A pointer sensor with at least one data byte always adds a fixed 4, whatever
                    // the byte holds.
                    if (definition.Data.Length >= sizeof(byte))
                    {
                        buttonCount += 4;
                    }
                }
                else if (definition.Type == PhysicalInputType.Button || definition.Type == PhysicalInputType.Switch)
                {
                    // Any other button or switch counts one per set bit, the same way as generic
                    // buttons.
                    foreach (byte value in definition.Data)
                    {
                        buttonCount += BitCount(value);
                    }
                }
            }
            return buttonCount;
        }

        /// <summary>
        /// Counts set bits by shifting right until the byte is zero, so it runs at most eight
        /// times. Example: 0xB5 (10110101) gives 5.
        /// </summary>
        internal static int BitCount(byte b)
        {
            var count = 0;
            while (b != 0)
            {
                count += b & 1;
                b >>= 1;
            }
            return count;
        }

        /// <summary>
        /// Keeps IDs at or above 0x8001 in their original order. A null array gives an empty list.
        /// </summary>
        internal static List<ushort> GetAvailableMacroIds(ushort[] functionIds)
        {
            var macroIds = new List<ushort>();
            foreach (ushort id in functionIds ?? Array.Empty<ushort>())
            {
                if (id >= 0x8001)
                {
                    macroIds.Add(id);
                }
            }
            return macroIds;
        }

        /// <summary>
        /// True for names such as "0-z": at least three characters and ending in "-z". "-z" alone
        /// is too short.
        /// </summary>
        internal static bool IsExecutionExpected(string name)
            => name.Length >= 3 && name.EndsWith("-z");

        /// <summary>
        /// Creates one missing macro on the device under the given name, then reads it back. Null
        /// means the add, the read-back or the API call failed.
        /// </summary>
        private EahpMacroData AddMissingMacros(string name)
        {
            // "-z" names get a fixed 4-byte payload, and all other names are created with no data.
            var data = IsExecutionExpected(name) ? new byte[] { 0x79, 0xF4, 0x01, 0x00 } : Array.Empty<byte>();
            (EahpCommandResult addResult, ushort? newId) = _eahpApi.AddCustomId(_targetPort, data, name);
            // A success without an ID is also treated as a failure and logged.
            if (!addResult.IsSuccess || !newId.HasValue)
            {
                LogCommandError("add custom ID", addResult);
                return null;
            }

            try
            {
                // The stored data comes from the device's read-back, not from the payload that was
                // sent.
                ushort macroId = newId.Value;
                (EahpCommandResult infoResult, EahpCsFIdInfo? funcIdInfo) = _eahpApi.GetFunctionIdInfo(_targetPort, macroId);
                if (!infoResult.IsSuccess)
                {
                    return null;
                }
                return new EahpMacroData(macroId, name, funcIdInfo?.Data ?? Array.Empty<byte>());
            }
            catch (InvalidOperationException ioe)
            {
                // Only InvalidOperationException is caught here; any other exception propagates to
                // the caller.
                _logger.LogError("Invalid operation exception: {0}", ioe.Message);
                return null;
            }
        }

    }
}
