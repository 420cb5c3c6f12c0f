/*
 * Drives one mouse, picked out by its serial number, through a hardware service session that
 * Initialize opens and Destroy closes. Initialize reads and caches the device information and
 * keeps the transmission id that every later service call passes. A second, device-IO stage is
 * opened only the first time Read or Write needs it, and State records which stages are open so
 * Destroy can close both. Control, Read and Write each require a (serial bytes, payload) tuple
 * that matches the cached serial and a firmware version inside the supported range before they
 * dispatch on the property. Profile edits first make the target profile active, and the private
 * helpers at the end build and parse the temporary-CPI macro command.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace DeviceControl.HW.Pro.ISTProSeries
{
    /// <summary>
    /// Lifecycle is Invalid → Initialized (Initialize) → HwIoInitialized (the first Read or Write
    /// that needs device IO) → Invalid (Destroy). Every public entry point checks State first.
    /// </summary>
    internal class ISTProDeviceControl: ITargetG1000Device, IHwDeviceControl
    {
        /// <summary>
        /// Hardware config id for CPI. It is written as a 16-bit value into the set-temporary and
        /// revert steps of the temporary-CPI macro command.
        /// </summary>
        private readonly byte HW_CONFIG_ID_CPI = 0x01;
        /// <summary>
        /// Id of the macro that the hold-style temporary-CPI command executes between setting and
        /// reverting the CPI value.
        /// </summary>
        private readonly byte MACRO_ID_BASIC_NONE = 0x01;
        /// <summary>
        /// Macro command opcodes. Each is the first byte of a step in the byte arrays that
        /// CreateCpiTempCommand builds. The value 10 as the first byte also marks a hold-style
        /// command when GetCpiTempOperationType parses one.
        /// </summary>
        private readonly byte MACRO_COMMAND_ID_EXECUTE_MACRO = 3;
        private readonly byte MACRO_COMMAND_ID_HW_CONFIG_SET_TMP_VALUE = 10;
        private readonly byte MACRO_COMMAND_ID_HW_CONFIG_REVERT = 11;
        private readonly byte MACRO_COMMAND_ID_HW_CONFIG_SET_TMP_VALUE_TOGGLE = 12;
        /// <summary>
        /// Terminator byte that closes both command layouts.
        /// </summary>
        private readonly byte MACRO_COMMAND_ID_END = 0;
        /// <summary>
        /// Byte counts of the two layouts CreateCpiTempCommand emits: hold is 5+4+3+1 = 13 bytes
        /// and toggle is 6+1 = 7 bytes. GetCpiTempOperationType uses them to tell the layouts
        /// apart.
        /// </summary>
        private readonly int CpiTempHoldCommandLength = 13;
        private readonly int CpiTempToggleCommandLength = 7;

        /// <summary>
        /// Despite its name, this is only the base of the report-rate conversion: rate = 31.25 ×
        /// 2^(code−1). So code 6 gives 31.25 × 32 = 1000, and code 3 gives 125.
        /// </summary>
        private const double CPI_COEFFICIENT = 31.25;
        /// <summary>
        /// Connection state captured once in Initialize. Hw_ConnectId uses it to pick the active
        /// connector, so a later change on the device is not seen until the instance is initialized
        /// again.
        /// </summary>
        private StructDefinition.DeviceConnectionState connectionState;
        public HwDeviceInformation DeviceInfo { get; private set; }
        public string DeviceInstancePath { get; }
        public byte LinkNo { get; }
        public byte ReportId { get; }
        public Version SupportedFwVer { get; }
        /// <summary>
        /// Session handle returned by the service's Initialize. It is valid only while State is not
        /// Invalid.
        /// </summary>
        public ulong TransmissionId { get; private set; }
        public HwState State { get; private set; }

        public event EventHandler DeviceStateUpdate;
        /// <summary>
        /// Raises DeviceStateUpdate with broadcast args that carry a control property. Control uses
        /// it to announce a mode change.
        /// </summary>
        protected void OnDeviceStateUpdate(ControlProperty controlProperty, object data)
        => DeviceStateUpdate?.Invoke(
            this,
            new DeviceStateBroadcastEventArgs(controlProperty, data));

        /// <summary>
        /// Raises DeviceStateUpdate with changed args that carry a notification type. Control uses
        /// it to report firmware-update progress.
        /// </summary>
        private void OnDeviceStateUpdate(DeviceStateNotificationType notificationType, object data)
        => DeviceStateUpdate?.Invoke(
            this,
            new DeviceStateChangedEventArgs(notificationType, data));

        public string UsbCompositeOrBtHidInstancePath { get; }
        public byte DriverInterfaceNum { get; }

        private readonly DeviceControl.ISTPro.IISTProHardwareService hardwareService;
        private readonly Sytemex.ErrorCollector.IErrorLogger logger;

        /// <summary>
        /// Only stores its arguments and opens no device session, so Initialize must be called
        /// before any other member does work. new Version throws if supportedFwVer is not a valid
        /// version string such as "2.1". The enum linkNo is kept as its byte value.
        /// </summary>
        public ISTProDeviceControl(
            string deviceInstancePath,
            StructDefinition.LinkNo linkNo,
            byte reportId,
            string supportedFwVer,
            DeviceControl.ISTPro.IISTProHardwareService hardwareService,
            string usbCompositeOrBtHidInstancePath,
            Sytemex.ErrorCollector.IErrorLogger logger,
            byte driverInterfaceNum = 0)
        {
            this.hardwareService = hardwareService;
            this.logger = logger;
            this.DeviceInstancePath = deviceInstancePath;
            this.LinkNo = (byte)linkNo;
            this.ReportId = reportId;
            this.SupportedFwVer = new Version(supportedFwVer);
            this.DriverInterfaceNum = driverInterfaceNum;
            this.UsbCompositeOrBtHidInstancePath = usbCompositeOrBtHidInstancePath;
        }

        public bool Initialize()
        {
            // Initialize may run only from Invalid. A successful Destroy sets Invalid again, so an
            // instance can be initialized again after it is destroyed.
            if (this.State != HwState.Invalid)
            {
                logger.LogWarning($@"[ISTProDeviceControl] This instance has already initialized. Device:{DeviceInstancePath}");
                return false;
            }

            ulong transmissionId;
            if (!hardwareService.Initialize(DeviceInstancePath, ReportId, LinkNo, out transmissionId))
            {
                logger.LogError($@"[ISTProDeviceControl] Fail Initialize Func. Device:{DeviceInstancePath}");
                return false;
            }

            // Device information is read through the report id and link number, not through the
            // new transmission id. A zero vendor or product id is treated the same as a failed
            // read.
            StructDefinition.SytemexDeviceInformation devInfo;
            if (!hardwareService.GetDeviceInformation(DeviceInstancePath, ReportId, LinkNo, out devInfo)
                || devInfo.vendorId == 0 || devInfo.productId == 0)
            {
                logger.LogError($@"[ISTProDeviceControl] Fail Get DeviceInformation. Device:{DeviceInstancePath}");
                hardwareService.Destroy(transmissionId);
                return false;
            }
            this.DeviceInfo = new HwDeviceInformation(devInfo);
            this.connectionState = devInfo.connection;

            this.TransmissionId = transmissionId;

            // Worked example of the version gate with supported version 2.1: device 2.0 fails
            // because CompareTo is greater than 0, device 3.0 fails because the majors differ, and
            // device 2.5 passes. Because || short-circuits, SetAllowExternalChanges is called only
            // when the version passes.
            if (this.SupportedFwVer.CompareTo(this.DeviceInfo.FwVersion) > 0
                || this.SupportedFwVer.Major != this.DeviceInfo.FwVersion.Major
                || !hardwareService.SetAllowExternalChanges(DeviceInstancePath, TransmissionId, true))
            {
                // A version mismatch or refused external changes is only logged. Initialization
                // still succeeds, and the same version gate in Control, Read and Write later turns
                // the calls down.
                logger.LogError($@"[ISTProDeviceControl] External Changes not allowed. Device:{DeviceInstancePath}");
            }

            this.State = HwState.Initialized;
            return true;
        }

        /// <summary>
        /// Closes the stages in reverse order of opening. With device IO open, DestroyDeviceIo runs
        /// first, and &amp;&amp; skips the session Destroy if that fails. From Invalid, nothing is
        /// called and false is returned.
        /// </summary>
        public bool Destroy()
        {
            var result = false;
            switch (this.State)
            {
                case HwState.Initialized:
                    result = hardwareService.Destroy(this.TransmissionId);
                    break;
                case HwState.HwIoInitialized:
                    result = hardwareService.DestroyDeviceIo(this.TransmissionId)
                        && hardwareService.Destroy(this.TransmissionId);
                    break;
            }
            // State falls back to Invalid only on full success. After a failed teardown, State is
            // unchanged and Destroy can be tried again.
            if (result)
            {
                this.State = HwState.Invalid;
            }
            return result;
        }

        /// <summary>
        /// The value must be a two-element tuple whose first item is the device serial as byte[]
        /// and whose second item is a non-null payload. Any other shape, or a serial that differs
        /// from the cached one, returns false without logging.
        /// </summary>
        public bool Control(ControlProperty property, object value = null)
        {
            if (this.State == HwState.Invalid)
            {
                logger.LogError($@"[ISTProDeviceControl] This instance is not initialized. Device:{DeviceInstancePath}, Property:{property}");
                return false;
            }

            byte[] serialNumber;
            object data;
            // ITuple matches both ValueTuple and System.Tuple instances. SequenceEqual compares
            // the serials byte by byte, so the arrays must have the same length and content.
            if (!(value is ITuple valueTuple)
                || valueTuple.Length != 2
                || (serialNumber = valueTuple[0] as byte[]) == null
                || (data = valueTuple[1]) == null
                || !serialNumber.SequenceEqual(this.DeviceInfo.SerialNumber))
            {
                return false;
            }

            // Firmware update is handled before the version gate, so it is the only control that
            // still runs on a device whose firmware is outside the supported range.
            if (property == ControlProperty.Hw_UpdateFW)
            {
                var fwInfo = data as ReferenceSource.FwUpdateInfo;
                if (fwInfo == null)
                {
                    logger.LogError($@"[G1000DeviceControl] Invalid FW update info. Device:{DeviceInstancePath}, Property:{property}");
                    return false;
                }
                // Progress is reported through the callback as a FwUpdateState notification whose
                // data is the tuple (DeviceInfo, percentage). The method's return value is the
                // service's result.
                return this.hardwareService.UpdateFw(
                    DeviceInstancePath,
                    this.TransmissionId,
                    fwInfo.path,
                    (percentage) =>
                    {
                        this.OnDeviceStateUpdate(
                            DeviceStateNotificationType.FwUpdateState,
                            (DeviceInfo, percentage));
                    });
            }

            // Same gate as in Initialize: the device firmware must be at least the supported
            // version and have the same major number.
            if (this.SupportedFwVer.CompareTo(this.DeviceInfo.FwVersion) > 0
                || this.SupportedFwVer.Major != this.DeviceInfo.FwVersion.Major)
            {
                logger.LogWarning($@"[ISTProDeviceControl] Unsupported FW version. Device:{DeviceInstancePath}, Property:{property}");
                return false;
            }

            switch (property)
            {
                case ControlProperty.Hw_FactoryReset:
                    // The payload must be a FactoryResetCategory array. Any other type returns
                    // false before the service is called.
                    var categories = data as ReferenceSource.FactoryResetCategory[];
                    if (categories == null)
                    {
                        return false;
                    }
                    return this.hardwareService.FactoryReset(this.DeviceInstancePath, TransmissionId, categories);

                case ControlProperty.Hw_Reboot:
                    return this.hardwareService.RunReboot(this.DeviceInstancePath, this.TransmissionId);

                // The payload must be a bool. The mode notification below is raised only after the
                // service accepts the change, so a failed switch sends no event.
                case ControlProperty.Hw_ChangeHwControlMode:
                    if (data is bool enabled)
                    {
                        if (!this.hardwareService.SetMouseMode(
                            this.DeviceInstancePath,
                            this.TransmissionId,
                            enabled))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }

                    // true announces StartFilterDriver and false announces StopFilterDriver. The
                    // payload describes this device so receivers can find its USB composite or
                    // Bluetooth HID interface.
                    var updateProperty = enabled
                        ? ControlProperty.StartFilterDriver
                        : ControlProperty.StopFilterDriver;
                    var mouseNotification = new ProSeriesDongleChildDeviceInfo(DeviceInfo.VendorId, DeviceInfo.ProductId, DeviceInfo.Revision, DeviceInfo.SerialNumber, this.UsbCompositeOrBtHidInstancePath, this.DriverInterfaceNum);
                    this.OnDeviceStateUpdate(updateProperty, mouseNotification);

                    return true;

                case ControlProperty.Hw_SetMaModeCpi:
                    // Passes the whole ushort array of CPI values to the volatile CPI-switch
                    // config. A payload of any other type gives false through the && short
                    // circuit.
                    var cpiVal = data as ushort[];
                    return cpiVal != null && this.hardwareService.SetCpiSwitchVolatileConfig(this.DeviceInstancePath, this.TransmissionId, cpiVal);

                case ControlProperty.Hw_SetMaModeCpiTempVal:
                    // Sets only the volatile current-CPI value. The payload must be a boxed
                    // ushort; an int payload fails this pattern and returns false.
                    if (data is ushort cpiTmpVal)
                    {
                        return this.hardwareService.SetCurrentCpiVolatileConfig(
                            this.DeviceInstancePath,
                            this.TransmissionId,
                            cpiTmpVal);
                    }
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Returns true for exactly the six properties that Control acts on.
        /// </summary>
        public bool IsConnectionConfirmation(ControlProperty property)
        {
            return property == ControlProperty.Hw_UpdateFW
                || property == ControlProperty.Hw_FactoryReset
                || property == ControlProperty.Hw_Reboot
                || property == ControlProperty.Hw_ChangeHwControlMode
                || property == ControlProperty.Hw_SetMaModeCpi
                || property == ControlProperty.Hw_SetMaModeCpiTempVal;
        }

        /// <summary>
        /// On failure this returns a new bare object instead of null, except that the version gate
        /// returns a boxed false. Callers must check the result's type.
        /// </summary>
        public object Read(ReadProperty property, object value = null)
        {
            if (this.State == HwState.Invalid)
            {
                logger.LogError($@"[ISTProDeviceControl] This instance is not initialized. Device:{DeviceInstancePath}, Property:{property}");
                return new object();
            }

            // Device information is served from the cache without the tuple check, the version
            // gate or device-IO initialization.
            if (property == ReadProperty.Hw_Information)
            {
                return this.DeviceInfo;
            }

            // Device IO is opened on the first read that needs it, and State moves to
            // HwIoInitialized so that later reads and Destroy know it is open. This happens before
            // the tuple is validated, so even a call with a mismatched serial can open it.
            if (this.State == HwState.Initialized && IsRequireDeviceIoInitialization(property))
            {
                if (!hardwareService.InitializeDeviceIo(DeviceInstancePath, this.TransmissionId))
                {
                    logger.LogError($@"[ISTProDeviceControl] Fail Database initialize. Device:{DeviceInstancePath}, Property:{property}");
                    return new object();
                }
                this.State = HwState.HwIoInitialized;
            }

            byte[] serialNumber;
            // Unlike Control, only the presence of the second tuple item is checked; its value is
            // not used by any read.
            if (!(value is ITuple valueTuple)
                || valueTuple.Length != 2
                || (serialNumber = valueTuple[0] as byte[]) == null
                || valueTuple[1] == null
                || !serialNumber.SequenceEqual(this.DeviceInfo.SerialNumber))
            {
                return new object();
            }

            if (this.SupportedFwVer.CompareTo(this.DeviceInfo.FwVersion) > 0
                || this.SupportedFwVer.Major != this.DeviceInfo.FwVersion.Major)
            {
                logger.LogWarning($@"[ISTProDeviceControl] Unsupported FW version. Device:{DeviceInstancePath}, Property:{property}");
                return false;
            }

            switch (property)
            {
                case ReadProperty.BatteryLevel:
                    {
                        // Battery level comes from a fresh device-information read, not from the
                        // DeviceInfo cached at Initialize.
                        StructDefinition.SytemexDeviceInformation devInfo;
                        if (!this.hardwareService.GetDeviceInformation(this.DeviceInstancePath, this.ReportId, this.LinkNo, out devInfo))
                        {
                            break;
                        }
                        return devInfo.powerState.batteryChargeLevel;
                    }
                case ReadProperty.Hw_TableSpace:
                    {
                        DeviceControl.V1.UsageMetrics metrics;
                        if (!this.hardwareService.GetUserTableSpace(this.DeviceInstancePath, this.TransmissionId, out metrics))
                        {
                            break;
                        }
                        // Both limits are strict. For example, used 90, warning 80 and critical 95
                        // gives (isWarning: true, isCritical: false), and used exactly 80 does not
                        // warn.
                        return (isWarning: metrics.usedLength > metrics.warningLength,
                            isCritical: metrics.usedLength > metrics.criticalLength);
                    }
                case ReadProperty.Hw_PresetMacro:
                    {
                        StructDefinition.SytemexMacro presetMacro;
                        ushort macroLength;
                        if (!this.hardwareService.GetMacro(this.TransmissionId, DeviceControl.V1.MacroCategory.Preset, out presetMacro, out macroLength))
                        {
                            break;
                        }
                        // Keeps only the function numbers of the preset macro, in device order,
                        // and drops each function's command bytes.
                        var cmds = new List<DeviceControl.V1.MacroFunction>();
                        foreach (var item in presetMacro.function)
                        {
                            cmds.Add(item.functionNo);
                        }
                        return cmds.ToArray();
                    }
                case ReadProperty.Hw_ReportRate:
                    {
                        StructDefinition.SytemexPollingRate pollingRate;
                        // An empty rate list falls through to the bare-object failure result. Only
                        // the first value is converted.
                        if (!this.hardwareService.GetReportRate(TransmissionId, out pollingRate) || pollingRate.valueCount < 1)
                        {
                            break;
                        }
                        // Converts the device code to hertz: code 4 gives 31.25 × 2^3 = 250. The
                        // cast to ushort truncates, so code 1 gives 31.
                        return (ushort)(CPI_COEFFICIENT * Math.Pow(2, pollingRate.values[0] - 1));
                    }
                case ReadProperty.Hw_Connection:
                    {
                        StructDefinition.HardwareConnectorNameAlias[] hwNameAlias;
                        if (!this.hardwareService.GetConnectionSetting(TransmissionId, out hwNameAlias))
                        {
                            break;
                        }
                        // Returns the connector of each slot as a HwConnectionType array. Write's
                        // Hw_EditConnection compares against this same array when it decides which
                        // slots to rewrite.
                        return ProSeriesHwDefinitionConverter.ToHwConnectionTypeArray(hwNameAlias);
                    }
                case ReadProperty.Hw_Profile:
                    // May return an empty dictionary when the profile reads fail. Profiles that
                    // fail individually are left out.
                    return GetProfileSettingDictionary();

                case ReadProperty.Hw_ConnectId:
                    {
                        StructDefinition.HardwareConnectorNameAlias[] hwNameAlias;
                        if (!this.hardwareService.GetConnectionSetting(TransmissionId, out hwNameAlias))

                        {
                            break;
                        }
                        // Combines the connector aliases with the connection state cached at
                        // Initialize.
                        return ProSeriesHwDefinitionConverter.GetConnectId(hwNameAlias, this.connectionState);
                    }
            }
            return new object();
        }

        /// <summary>
        /// Covers every read that goes through the device; Hw_Information is not included because
        /// it is answered from the cache.
        /// </summary>
        public bool IsConnectionConfirmation(ReadProperty property)
        {
            return property == ReadProperty.BatteryLevel
                || property == ReadProperty.Hw_TableSpace
                || property == ReadProperty.Hw_PresetMacro
                || property == ReadProperty.Hw_ReportRate
                || property == ReadProperty.Hw_Connection
                || property == ReadProperty.Hw_Profile
                || property == ReadProperty.Hw_ConnectId;
        }

        /// <summary>
        /// Same set as the read confirmations above. Every one of these reads needs the device-IO
        /// stage opened before the service can answer it.
        /// </summary>
        private bool IsRequireDeviceIoInitialization(ReadProperty property)
        {
            return property == ReadProperty.BatteryLevel
                || property == ReadProperty.Hw_TableSpace
                || property == ReadProperty.Hw_PresetMacro
                || property == ReadProperty.Hw_ReportRate
                || property == ReadProperty.Hw_Connection
                || property == ReadProperty.Hw_Profile
                || property == ReadProperty.Hw_ConnectId;
        }

        /// <summary>
        /// The payload must be a HwSetting. Its tgt strings carry the target, with tgt[0] holding
        /// the profile id as text, and val carries the new value whose type depends on the
        /// property.
        /// </summary>
        public bool Write(WriteProperty property, object value = null)
        {
            if (this.State == HwState.Invalid)
            {
                logger.LogError($@"[ISTProDeviceControl] This instance is not initialized. Device:{DeviceInstancePath}, Property:{property}");
                return false;
            }

            // Every Write property handled below is in the device-IO set, so the first accepted
            // write opens device IO just as Read does.
            if (this.State == HwState.Initialized && IsRequireDeviceIoInitialization(property))
            {
                if (!hardwareService.InitializeDeviceIo(DeviceInstancePath, this.TransmissionId))
                {
                    logger.LogError($@"[ISTProDeviceControl] Fail Database initialize. Device:{DeviceInstancePath}, Property:{property}");
                    return false;
                }
                this.State = HwState.HwIoInitialized;
            }

            byte[] serialNumber;
            ReferenceSource.HwSetting hwSetting;
            if (!(value is ITuple valueTuple)
                || valueTuple.Length != 2
                || (serialNumber = valueTuple[0] as byte[]) == null
                || (hwSetting = valueTuple[1] as ReferenceSource.HwSetting) == null
                || !serialNumber.SequenceEqual(this.DeviceInfo.SerialNumber))
            {
                return false;
            }

            if (this.SupportedFwVer.CompareTo(this.DeviceInfo.FwVersion) > 0
                || this.SupportedFwVer.Major != this.DeviceInfo.FwVersion.Major)
            {
                logger.LogWarning($@"[ISTProDeviceControl] Unsupported FW version. Device:{DeviceInstancePath}, Property:{property}");
                return false;
            }

            switch (property)
            {
                case WriteProperty.Hw_EditReportRate:
                    {
                        // Reverses the read conversion: 1000 Hz gives 1000 / 31.25 = 32, log2 = 5,
                        // plus 1 gives code 6. Rates that are not 31.25 × 2^n are truncated down;
                        // for example, 300 Hz gives 4.26, so code 4, which reads back as 250 Hz.
                        if (hwSetting.val is ushort hz)
                        {
                            return this.hardwareService.EditReportRate(
                                this.DeviceInstancePath,
                                this.TransmissionId,
                                (ushort)(Math.Log2(hz / CPI_COEFFICIENT) + 1));
                        }
                        break;
                    }
                case WriteProperty.Hw_EditConnection:
                    {
                        // The new connector list must have the same length as the device's current
                        // list. Otherwise nothing is written and the result is false.
                        var connectTypes = hwSetting.val as ReferenceSource.HwConnectionType[];
                        StructDefinition.HardwareConnectorNameAlias[] oldAlias;
                        if (connectTypes != null
                            &&this.hardwareService.GetConnectionSetting(TransmissionId, out oldAlias))
                        {
                            var oldTypes = ProSeriesHwDefinitionConverter.ToHwConnectionTypeArray(oldAlias);
                            if (oldTypes.Length == connectTypes.Length)
                            {
                                var result = true;
                                // Only slots whose type changed are written, and each slot number
                                // is the 1-based position i + 1. For example, old [wired, bluetooth,
                                // bluetooth] and new [wired, bluetooth, wireless] writes only slot 3, as
                                // WirelessDongle5.
                                for (int i = 0; i < oldTypes.Length; i++)
                                {
                                    if (oldTypes[i] != connectTypes[i])
                                    {
                                        var hardwareNameAlias = ToHardwareConnectorNameAlias(connectTypes[i], i + 1);
                                        // &= keeps going after a failed slot, so the other changed
                                        // slots are still written and the overall result is false
                                        // if any one failed.
                                        result &= this.hardwareService.EditConnectionSetting(this.DeviceInstancePath, TransmissionId, (byte)(i + 1), hardwareNameAlias);
                                    }
                                }
                                return result;
                            }
                        }
                        break;
                    }
                case WriteProperty.Hw_EditCpi:
                    {
                        byte profileId;
                        // tgt[0] must parse as a byte profile id and val must be a ushort array.
                        // The profile is made active before its CPI values are written.
                        if (hwSetting.tgt.Length >= 1
                            && byte.TryParse(hwSetting.tgt[0], out profileId))
                        {
                            var cpis = hwSetting.val as ushort[];
                            if (cpis != null)
                            {
                                this.UpdateActiveProfile(profileId);
                                return this.hardwareService.EditCpi(
                                this.DeviceInstancePath,
                                this.TransmissionId,
                                    profileId,
                                cpis);
                            }
                        }
                        break;
                    }
                case WriteProperty.Hw_EditCpiTempAction:
                    {
                        byte profileId;
                        OperationType type;
                        // val is parsed through ToString as an OperationType, ignoring case, so
                        // both the enum value and a string such as "Toggle" are accepted.
                        if (hwSetting.tgt.Length >= 1
                            && byte.TryParse(hwSetting.tgt[0], out profileId)
                            && Enum.TryParse(hwSetting.val.ToString(), true, out type))
                        {
                            this.UpdateActiveProfile(profileId);
                            // The current temporary-CPI command is read so its CPI value can be
                            // kept. A profile without a ProfileCpiTemp command makes this write
                            // fail.
                            var macroCmd = GetProfileMacroCmd(profileId, DeviceControl.V1.MacroFunction.ProfileCpiTemp);
                            if (macroCmd.Length == 0)
                            {
                                return false;
                            }

                            // Only the operation type changes. For example, a hold command that
                            // stores 16 is rebuilt as a toggle command that still carries 1600.
                            var cpiVal = GetCpiTempVal(macroCmd);

                            var macroCategory = ProSeriesHwDefinitionConverter.ToMacroCategory(profileId);
                            // The command bytes are written first. The macro behavior for the new
                            // type is written only if that write succeeds, because of &&.
                            return this.hardwareService.EditCustomMacroCmd(
                                    this.DeviceInstancePath,
                                    this.TransmissionId,
                                    macroCategory,
                                    DeviceControl.V1.MacroFunction.ProfileCpiTemp,
                                    CreateCpiTempCommand((uint)cpiVal, type))
                                && this.hardwareService.EditCustomMacroAction(
                                    this.DeviceInstancePath,
                                    this.TransmissionId,
                                    macroCategory,
                                    DeviceControl.V1.MacroFunction.ProfileCpiTemp,
                                    ProSeriesHwDefinitionConverter.ToCpiTempMacroBehavior(type));
                        }
                        break;
                    }
                case WriteProperty.Hw_EditCpiTempVal:
                    {
                        byte profileId;
                        if (hwSetting.tgt.Length >= 1
                            && byte.TryParse(hwSetting.tgt[0], out profileId)
                            && hwSetting.val is ushort tmpVal)
                        {
                            this.UpdateActiveProfile(profileId);
                            // Mirrors Hw_EditCpiTempAction the other way round: the existing
                            // operation type is kept and only the CPI value changes. Just the
                            // command bytes are written, not the macro behavior.
                            var macroCmd = GetProfileMacroCmd(profileId, DeviceControl.V1.MacroFunction.ProfileCpiTemp);
                            if (macroCmd.Length == 0)
                            {
                                return false;
                            }

                            var operationType = GetCpiTempOperationType(macroCmd);

                            return this.hardwareService.EditCustomMacroCmd(
                                this.DeviceInstancePath,
                                this.TransmissionId,
                                ProSeriesHwDefinitionConverter.ToMacroCategory(profileId),
                                DeviceControl.V1.MacroFunction.ProfileCpiTemp,
                                CreateCpiTempCommand(tmpVal, operationType));
                        }
                        break;
                    }
                case WriteProperty.Hw_EditButtonFunc:
                    {
                        byte profileId;
                        // tgt[1] names the hardware button and is parsed ignoring case. val must
                        // already be a MacroFunction value, not a string.
                        if (hwSetting.tgt.Length >= 2
                            && byte.TryParse(hwSetting.tgt[0], out profileId)
                            && Enum.TryParse<StructDefinition.HardwareButtonNameAlias>(hwSetting.tgt[1], true, out var button)
                            && hwSetting.val is DeviceControl.V1.MacroFunction macroFunction)
                        {
                            this.UpdateActiveProfile(profileId);
                            return this.hardwareService.EditButtonSetting(
                                this.DeviceInstancePath,
                                this.TransmissionId,
                                profileId,
                                button,
                                macroFunction);
                        }
                        break;
                    }
                case WriteProperty.Hw_EditMacroCmd:
                    {
                        byte profileId;
                        // tgt[1] is parsed as a ButtonType with case-sensitive matching. val is
                        // sent unchanged to the device as the raw command bytes of that button's
                        // custom macro.
                        if (hwSetting.tgt.Length >= 2
                            && byte.TryParse(hwSetting.tgt[0], out profileId)
                            && Enum.TryParse<ReferenceSource.ButtonType>(hwSetting.tgt[1], out var buttonType)
                            && hwSetting.val is byte[] commands)
                        {
                            this.UpdateActiveProfile(profileId);
                            return this.hardwareService.EditCustomMacroCmd(
                                this.DeviceInstancePath,
                                this.TransmissionId,
                                ProSeriesHwDefinitionConverter.ToMacroCategory(profileId),
                                ProSeriesHwDefinitionConverter.GetCustomMacroDefinition(buttonType),
                                commands);
                        }
                        break;
                    }
                case WriteProperty.Hw_EditMacroAction:
                    {
                        byte profileId;
                        // The category and behavior are checked against None before the profile
                        // is activated, so an id or action that cannot be mapped changes nothing
                        // on the device.
                        if (hwSetting.tgt.Length >= 2
                            && byte.TryParse(hwSetting.tgt[0], out profileId)
                            && Enum.TryParse<ReferenceSource.ButtonType>(hwSetting.tgt[1], out var buttonType)
                            && Enum.TryParse<HwFuncActionType>(hwSetting.val.ToString(), out var actionType))
                        {
                            var category = ProSeriesHwDefinitionConverter.ToMacroCategory(profileId);
                            var function = ProSeriesHwDefinitionConverter.GetCustomMacroDefinition(buttonType);
                            var behavior = ProSeriesHwDefinitionConverter.ToMacroBehavior(actionType);
                            if (category != DeviceControl.V1.MacroCategory.None
                                && behavior != DeviceControl.V1.MacroBehavior.None)
                            {
                                this.UpdateActiveProfile(profileId);
                                return this.hardwareService.EditCustomMacroAction(
                                    this.DeviceInstancePath,
                                    this.TransmissionId,
                                    category,
                                    function,
                                    behavior);
                            }
                        }
                        break;
                    }
                case WriteProperty.Hw_EditProfileName:
                    {
                        byte profileId;
                        // Renames the profile in place. Unlike the other profile edits, this one
                        // does not make the profile active.
                        if (hwSetting.tgt.Length >= 1
                            && byte.TryParse(hwSetting.tgt[0], out profileId)
                            && hwSetting.val is string name)
                        {
                            return this.hardwareService.EditProfileName(
                                this.DeviceInstancePath,
                                this.TransmissionId,
                                profileId,
                                name);
                        }
                        break;
                    }
                case WriteProperty.Hw_RemoveProfile:
                    {
                        // val must be a boxed byte. Every occurrence of that id is filtered out of
                        // the active list and the rest is written back, so an id that was not
                        // active leaves the list as it was. Only the active list is changed here.
                        if (hwSetting.val is byte removeId
                            && this.hardwareService.GetActiveProfile(this.TransmissionId, out var activeProfiles))
                        {
                            activeProfiles = activeProfiles.Where(value => value != removeId).ToArray();
                            return this.hardwareService.EditActiveProfile(
                                this.DeviceInstancePath,
                                this.TransmissionId,
                                activeProfiles);
                        }
                        break;
                    }
            }

            return false;
        }

        /// <summary>
        /// Covers a subset of the device-IO writes: Hw_EditMacroAction, Hw_EditProfileName and
        /// Hw_EditCpiTempVal need device IO but are not listed here.
        /// </summary>
        public bool IsConnectionConfirmation(WriteProperty property)
        {
            return property == WriteProperty.Hw_EditReportRate
                || property == WriteProperty.Hw_EditConnection
                || property == WriteProperty.Hw_EditCpi
                || property == WriteProperty.Hw_EditCpiTempAction
                || property == WriteProperty.Hw_EditButtonFunc
                || property == WriteProperty.Hw_EditMacroCmd
                || property == WriteProperty.Hw_RemoveProfile;
        }

        /// <summary>
        /// Lists every property that Write's switch handles, so the device-IO stage is open before
        /// any write reaches the service.
        /// </summary>
        private bool IsRequireDeviceIoInitialization(WriteProperty property)
        {
            return property == WriteProperty.Hw_EditReportRate
                || property == WriteProperty.Hw_EditConnection
                || property == WriteProperty.Hw_EditCpi
                || property == WriteProperty.Hw_EditCpiTempAction
                || property == WriteProperty.Hw_EditButtonFunc
                || property == WriteProperty.Hw_EditMacroCmd
                || property == WriteProperty.Hw_RemoveProfile
                || property == WriteProperty.Hw_EditMacroAction
                || property == WriteProperty.Hw_EditProfileName
                || property == WriteProperty.Hw_EditCpiTempVal;
        }

        /// <summary>
        /// Adds the profile to the device's active list if it is missing. For example, active [1,
        /// 3] with id 2 becomes [1, 2, 3], sorted ascending. Read failures return silently, the
        /// write's result is ignored, and callers go on with their edit whatever happens here.
        /// </summary>
        private void UpdateActiveProfile(byte profileId)
        {
            byte[] activeProfile;
            StructDefinition.SytemexProfileSelector[] profileList;
            if (!this.hardwareService.GetActiveProfile(this.TransmissionId, out activeProfile) ||
                !this.hardwareService.GetProfileList(this.TransmissionId, out profileList))
            {
                return;
            }

            if (activeProfile.Contains(profileId))
            {
                return;
            }

            var activeProfileList = new List<byte>(activeProfile){profileId};
            activeProfileList.Sort();
            this.hardwareService.EditActiveProfile(
                this.DeviceInstancePath,
                this.TransmissionId,
                activeProfileList.ToArray());
        }

        /// <summary>
        /// Builds one entry for each active profile, keyed by the profile id. A profile id is a
        /// 1-based index into the profile list, which gives the button-set id and CPI-group id to
        /// read.
        /// </summary>
        private ReadOnlyDictionary<ushort, HwProfileSetting> GetProfileSettingDictionary()
        {
            var result = new Dictionary<ushort, HwProfileSetting>();
            byte[] activeProfile;
            StructDefinition.SytemexProfileSelector[] profileList;
            if (!this.hardwareService.GetActiveProfile(this.TransmissionId, out activeProfile) ||
                !this.hardwareService.GetProfileList(this.TransmissionId, out profileList))
            {
                return result.AsReadOnly();
            }

            foreach (var profileId in activeProfile)
            {
                StructDefinition.SytemexButton button;
                StructDefinition.SytemexCpi cpi;
                StructDefinition.SytemexMacro macro;
                string name;
                ushort[] cpiValues;
                ushort cpiTempValue;
                var buttonDic = new Dictionary<ReferenceSource.ButtonType, DeviceControl.V1.MacroFunction>();
                var macroCmdDic = new Dictionary<ReferenceSource.ButtonType, byte[]>();

                OperationType operationType;
                // Ids of 0 or above the list length are skipped before indexing. For example, with
                // three profiles and active [1, 4], only profile 1 appears. A failed button, CPI
                // or macro read skips that profile without logging.
                if (profileList.Length < profileId || profileId < 1
                    || !this.hardwareService.GetButtonSetting(TransmissionId, profileList[profileId - 1].buttonId, out button)
                    || !this.hardwareService.GetCpi(TransmissionId, profileList[profileId - 1].cpiGroupId, out cpi)
                    || !this.hardwareService.GetMacro(TransmissionId, ProSeriesHwDefinitionConverter.ToMacroCategory(profileId), out macro, out var _))
                {
                    continue;
                }

                name = profileList[profileId - 1].name;
                // Copies only the first valueCount CPI entries, in device order.
                cpiValues = new ushort[cpi.valueCount];
                for (int i = 0; i < cpi.valueCount; i++)
                {
                    cpiValues[i] = cpi.values[i].value;
                }

                // Long-press and invalid button categories, and buttons with no ButtonType
                // mapping, are left out. If two functions map to the same button, the later one
                // overwrites the earlier.
                foreach (var buttonFunction in button.function)
                {
                    var hwButtonAlias = ProSeriesHwDefinitionConverter.ToHwButtonNameAlHardwareButtonNameAlias(buttonFunction.name);
                    if (hwButtonAlias != ReferenceSource.ButtonType.None
                        && buttonFunction.category != StructDefinition.HardwareButtonCategory.MouseLongPress
                        && buttonFunction.category != StructDefinition.HardwareButtonCategory.Invalid)
                    {
                        if (this.hardwareService.GetMacroFunction(TransmissionId, buttonFunction.macro.macroId, out var macroFunction))
                        {
                            buttonDic[hwButtonAlias] = macroFunction.functionNo;
                            macroCmdDic[hwButtonAlias] = macroFunction.command;
                        }
                    }
                }

                // Profiles without a ProfileCpiTemp macro report 0 and hold. If the macro appears
                // more than once, the last one wins.
                cpiTempValue = 0;
                operationType = OperationType.hold;
                foreach (var item in macro.function)
                {
                    if (item.functionNo == DeviceControl.V1.MacroFunction.ProfileCpiTemp)
                    {
                        cpiTempValue = this.GetCpiTempVal(item.command);
                        operationType = this.GetCpiTempOperationType(item.command);
                    }
                }

                result.Add((ushort)profileId, new HwProfileSetting(name, cpiValues, buttonDic, macroCmdDic, cpiTempValue, operationType));
            }
            return result.AsReadOnly();
        }

        /// <summary>
        /// The CPI value is stored in units of 100 and truncated: 1650 is written as 16.
        /// BitConverter uses the machine's byte order, which is little-endian on the usual .NET
        /// targets. The hold layout sets the temporary value, runs the basic macro and reverts. The
        /// toggle layout is a single toggle-set step; the 1 after the config id is part of that
        /// step.
        /// </summary>
        private byte[] CreateCpiTempCommand(uint cpiVal, OperationType operationType)
        {
            byte[] cpiBytes = BitConverter.GetBytes((ushort)(cpiVal / 100));
            byte[] idBytes = BitConverter.GetBytes((ushort)HW_CONFIG_ID_CPI);

            switch (operationType)
            {
                case OperationType.hold:
                    byte[] macroBytes = BitConverter.GetBytes((ushort)MACRO_ID_BASIC_NONE);
                    return [
                            MACRO_COMMAND_ID_HW_CONFIG_SET_TMP_VALUE, idBytes[0], idBytes[1], cpiBytes[0], cpiBytes[1],
                            MACRO_COMMAND_ID_EXECUTE_MACRO, 1, macroBytes[0], macroBytes[1],
                            MACRO_COMMAND_ID_HW_CONFIG_REVERT, idBytes[0], idBytes[1],
                            MACRO_COMMAND_ID_END,
                        ];

                case OperationType.toggle:
                    return [
                            MACRO_COMMAND_ID_HW_CONFIG_SET_TMP_VALUE_TOGGLE, idBytes[0], idBytes[1], 1, cpiBytes[0], cpiBytes[1],
                            MACRO_COMMAND_ID_END,
                        ];
            }
            // An operation type with no layout gives an empty command.
            return [];
        }

        /// <summary>
        /// Returns the command bytes of the first function in the profile's macro that matches
        /// macroFunction. An empty array means the profile list, the macro or the function could
        /// not be found, and the Write callers treat that as failure.
        /// </summary>
        private byte[] GetProfileMacroCmd(byte profileId, DeviceControl.V1.MacroFunction macroFunction)
        {
            StructDefinition.SytemexProfileSelector[] profileList;
            StructDefinition.SytemexMacro macro;
            ushort macroLength;
            if (!this.hardwareService.GetProfileList(this.TransmissionId, out profileList)
                    || profileList.Length < profileId
                    || !this.hardwareService.GetMacro(
                        TransmissionId,
                        ProSeriesHwDefinitionConverter.ToMacroCategory(profileId),
                        out macro,
                        out macroLength))
            {
                return [];
            }
            foreach (var function in macro.function)
            {
                if (function.functionNo == macroFunction)
                {
                    return function.command;
                }
            }
            return [];
        }

        /// <summary>
        /// Reverses CreateCpiTempCommand: the value sits at offset 3 in the hold layout and at
        /// offset 4 in the toggle layout, and is multiplied by 100. For example, bytes 16, 0 read
        /// back as 1600. A value written as 1650 therefore reads back as 1600.
        /// </summary>
        private ushort GetCpiTempVal(byte[] command)
        {
            switch (GetCpiTempOperationType(command))
            {
                case OperationType.hold:
                    return (ushort)(BitConverter.ToUInt16(command.AsSpan(3, 2).ToArray()) * 100);
                case OperationType.toggle:
                    return (ushort)(BitConverter.ToUInt16(command.AsSpan(4, 2).ToArray()) * 100);
            }
            return 0;
        }

        /// <summary>
        /// A command is treated as hold if it is 13 bytes long or starts with opcode 10, and as
        /// toggle if it is 7 bytes long or starts with opcode 12. Anything else also counts as
        /// hold. The Write callers reject empty commands before calling this.
        /// </summary>
        private OperationType GetCpiTempOperationType(byte[] command)
        {
            if (command.Length == CpiTempHoldCommandLength || command[0] == MACRO_COMMAND_ID_HW_CONFIG_SET_TMP_VALUE)
            {
                return OperationType.hold;
            }
            else if (command.Length == CpiTempToggleCommandLength || command[0] == MACRO_COMMAND_ID_HW_CONFIG_SET_TMP_VALUE_TOGGLE)
            {
                return OperationType.toggle;
            }
            return OperationType.hold;
        }

        /// <summary>
        /// Maps a connector type and its 1-based slot position to the slot-specific connector
        /// alias. USB has the same alias in every position, and positions without a case give
        /// Invalid.
        /// </summary>
        private static StructDefinition.HardwareConnectorNameAlias ToHardwareConnectorNameAlias(ReferenceSource.HwConnectionType connectType, int switchPos)
        {
            switch (connectType)
            {
                case ReferenceSource.HwConnectionType.wired:
                    return StructDefinition.HardwareConnectorNameAlias.Usb;

                case ReferenceSource.HwConnectionType.wireless:
                    switch (switchPos)
                    {
                        case 1:
                            return StructDefinition.HardwareConnectorNameAlias.WirelessDongle2;
                        case 3:
                            return StructDefinition.HardwareConnectorNameAlias.WirelessDongle5;
                        case 4:
                            return StructDefinition.HardwareConnectorNameAlias.WirelessDongle6;
                        case 5:
                            return StructDefinition.HardwareConnectorNameAlias.WirelessDongle3;
                        case 6:
                            return StructDefinition.HardwareConnectorNameAlias.WirelessDongle4;
                        default:
                            return StructDefinition.HardwareConnectorNameAlias.Invalid;
                    }
                case ReferenceSource.HwConnectionType.bluetooth:
                    switch (switchPos)
                    {
                        case 1:
                            return StructDefinition.HardwareConnectorNameAlias.Bluetooth2;
                        case 2:
                            return StructDefinition.HardwareConnectorNameAlias.Bluetooth1;
                        case 3:
                            return StructDefinition.HardwareConnectorNameAlias.Bluetooth5;
                        case 4:
                            return StructDefinition.HardwareConnectorNameAlias.Bluetooth6;
                        case 5:
                            return StructDefinition.HardwareConnectorNameAlias.Bluetooth3;
                        case 6:
                            return StructDefinition.HardwareConnectorNameAlias.Bluetooth4;
                        default:
                            return StructDefinition.HardwareConnectorNameAlias.Invalid;
                    }
                default:
                    return StructDefinition.HardwareConnectorNameAlias.Invalid;
            }
        }
    }
}
