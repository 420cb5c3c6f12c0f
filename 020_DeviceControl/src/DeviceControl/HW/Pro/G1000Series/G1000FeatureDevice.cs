/*
 * Manages a wireless dongle and the devices paired to its ports. A one-second timer, started by
 * Initialize only when the dongle firmware is new enough, polls which ports are connected. Each
 * poll drops entries for ports that went dark, wraps newly connected ports in a generic control,
 * and reports a pairing timeout when a pairing run ends without changing the port's paired
 * address. Read, Write and Control take a (serial, signature) tuple, pick the dongle or the paired
 * device whose serial matches, check the port's connection if that device asks for it, and then
 * forward the call. The dongle and every per-port control are built on the one lock passed to the
 * constructor.
 */
using Sytemex.ErrorCollector;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using DeviceControlPropertyCollector;
using static StructDefinition;

namespace DeviceControl.HW.Pro.G1000Series
{
    internal sealed class G1000FeatureDevice
        : IReadOnlyControlledDevice
        , IReadOnlyControlledDeviceInfo
    {
        /// <summary>
        /// Sentinel port index meaning no pairing port is selected; InitPairingTemp's default and
        /// the ToPortIndex result for anything that is not a paired-device link.
        /// </summary>
        private const byte DISABLE_DONGLE_PORT_INDEX = 0xFF;

        private readonly IErrorLogger log;
        /// <summary>
        /// Handed to every HardwareService this class creates, so the dongle control and all
        /// per-port controls use the same lock.
        /// </summary>
        private readonly ReaderWriterLockSlim _dongleLockSlim;
        public ushort VendorId { get; }
        public ushort ProductId { get; }
        public ushort Revision { get; }
        public ushort RevisionUi { get; }
        public string UsbCompositeOrBtHidInstancePath { get; }
        public string DeviceInstancePath { get; }
        public ReferenceSource.DeviceType DeviceType { get; }
        public event EventHandler? DeviceStateUpdate;
        /// <summary>
        /// Stays Invalid until Initialize succeeds; Read, Write and Control refuse to work while it
        /// is Invalid.
        /// </summary>
        public State CurrentState { get; private set; } = State.Invalid;
        /// <summary>
        /// Paired-port controls keyed by link. The timer callback and the public methods both touch
        /// it, which is why it is a ConcurrentDictionary.
        /// </summary>
        private ConcurrentDictionary<LinkNo, ITargetG1000Device> PairingDeviceMap { get; set; }
        private LinkNo LinkNo { get; } = LinkNo.Dongle;

        public ITargetG1000Device HwDevice { get; private set; }

        public HardwareConfig HardwareConfig { get; }
        /// <summary>
        /// Set once a start-pairing request for a real port index succeeds. UpdatePortStatus only checks for
        /// a timeout while this is true.
        /// </summary>
        private bool IsPairingInProgress { get; set; } = false;
        /// <summary>
        /// Paired address of PairingPortIndex read just before pairing started. If the address is
        /// the same once pairing ends, nothing new was bonded.
        /// </summary>
        private uint PrePairingAddress { get; set; } = 0;
        private byte PairingPortIndex { get; set; } = DISABLE_DONGLE_PORT_INDEX;
        private readonly object _portConnectionCheckLockObj = new();
        public System.Threading.Timer PortConnectionCheckTimer { get; }

        /// <summary>
        /// Re-entry guard for UpdatePortStatus, read and written only under
        /// _portConnectionCheckLockObj.
        /// </summary>
        private bool IsRunPortConnectionCheck { get; set; } = false;

        /// <summary>
        /// Only stores settings and builds the dongle control. The timer is created stopped, with
        /// both times Infinite, and polling starts only in Initialize.
        /// </summary>
        public G1000FeatureDevice(
            DeviceControlProperty setting
            , ReaderWriterLockSlim dongleLockSlim
            , IErrorLogger logger)
        {
            DeviceInstancePath = setting.DeviceInstancePath;
            UsbCompositeOrBtHidInstancePath = setting.UsbCompositeOrBtHidInstancePath;
            VendorId = setting.VendorId;
            ProductId = setting.ProductId;
            Revision = setting.Revision;
            RevisionUi = setting.RevisionUi;
            DeviceType = setting.DeviceType;
            HwDevice = new G1000DeviceControl(setting.DeviceInstancePath, LinkNo.Dongle, setting.HardwareConfig, new HardwareService(dongleLockSlim, logger), logger);
            HardwareConfig = setting.HardwareConfig;
            _dongleLockSlim = dongleLockSlim;
            log = logger;
            PairingDeviceMap = new();
            PortConnectionCheckTimer = new(UpdatePortStatus, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Raises a notification-type event with this instance as sender.
        /// </summary>
        private void OnDeviceStateUpdate(DeviceStateNotificationType notificationType, object data)
        {
            DeviceStateUpdate?.Invoke(
                this
                , new DeviceStateChangedEventArgs(notificationType, data));
        }

        /// <summary>
        /// Raises a broadcast event that carries a ControlProperty and its data.
        /// </summary>
        private void OnDeviceStateUpdate(ControlProperty controlProperty, object data)
        {
            DeviceStateUpdate?.Invoke(
                this
                , new DeviceStateBroadcastEventArgs(controlProperty, data));
        }

        /// <summary>
        /// Wrapper method for the recurring polling timer callback.
        /// </summary>
        /// <param name="o">Unused.</param>
        /// <remarks>Can only be executed once at a time.</remarks>
        private void UpdatePortStatus(object? o)
        {
            // Set on each path below that reaches the timeout check. True means there is no
            // finished pairing run to evaluate.
            bool isRunningPairingState;
            lock (_portConnectionCheckLockObj)
            {
                // A timer tick that fires while an earlier poll is still running returns here, so
                // two polls never overlap.
                if (IsRunPortConnectionCheck)
                {
                    return;
                }

                IsRunPortConnectionCheck = true;
            }

            try
            {
                HwDeviceInformation? hwInfo = HwDevice.Read(ReadProperty.Hw_Information) as HwDeviceInformation;
                if (hwInfo == null)
                {
                    return;
                }

                // The dongle expects a (serial, signature) tuple for per-port reads. The result
                // holds one connected flag per port, with array index 0 for port 1.
                bool[]? states = HwDevice.Read(ReadProperty.Hw_IsPortConnect, (hwInfo.SerialNumber, new object())) as bool[];
                if (states == null)
                {
                    return;
                }

                // Removals are handled in a separate pass before arrivals, so a port whose entry
                // was just dropped can be picked up again in the pass below.
                for (byte index = 0; index < states.Length; index++)
                {
                    // Array index is 0-based while ToLinkNo takes 1-based port numbers. For
                    // example, index 0 maps to DonglePairedDevice1.
                    LinkNo linkNo = ToLinkNo((byte)(index + 1));
                    if (!states[index])
                    {
                        RemovePortDevice(linkNo);
                    }
                }

                for (byte index = 0; index < states.Length; index++)
                {
                    LinkNo linkNo = ToLinkNo((byte)(index + 1));
                    // Only connected ports with no map entry get a new control, so a device that
                    // is already known is not announced again on each tick.
                    if (states[index] && !PairingDeviceMap.ContainsKey(linkNo))
                    {
                        try
                        {
                            GenericHwDeviceControl hwDeviceControl = new(
                                DeviceInstancePath
                                , linkNo
                                , this.HardwareConfig.Feature.ReportID
                                , new HardwareService(_dongleLockSlim, log)
                                , log
                            );

                            HwDeviceInformation? pairingInfo;
                            // If initialisation or the information read fails, nothing is added to
                            // the map, so the port is tried again on the next tick.
                            if (hwDeviceControl.Initialize())
                            {
                                pairingInfo = hwDeviceControl.Read(ReadProperty.Hw_Information) as HwDeviceInformation;
                                if (pairingInfo == null)
                                {
                                    hwDeviceControl.Destroy();
                                    continue;
                                }

                            }
                            else
                            {
                                continue;
                            }

                            // On success, reports the arrival with the child's identity and its
                            // interface number, which is the port number counted from 1.
                            if (PairingDeviceMap.TryAdd(linkNo, hwDeviceControl))
                            {
                                ProSeriesDongleChildDeviceInfo controlledDeviceID = new ProSeriesDongleChildDeviceInfo
                                (
                                    pairingInfo.VendorId
                                    , pairingInfo.ProductId
                                    , pairingInfo.Revision
                                    , pairingInfo.SerialNumber
                                    , UsbCompositeOrBtHidInstancePath
                                    , ToInterfaceNumber(linkNo)
                                );
                                OnDeviceStateUpdate(DeviceStateNotificationType.OnArrivalDonglePortDevice, controlledDeviceID);
                            }
                            else
                            {
                                continue;
                            }
                        }
                        catch (Exception e)
                        {
                            // An exception on one port is logged and the loop goes on to the other
                            // ports.
                            log.LogError(e.ToString());
                            continue;
                        }
                    }
                }

                // The timeout check runs only after a start-pairing request has succeeded and
                // the dongle now says it is no longer pairing. When no run is active,
                // isRunningPairingState is forced to true and the poll ends here.
                if (IsPairingInProgress)
                {
                    if (HwDevice.Read(ReadProperty.Hw_IsPairing, (hwInfo.SerialNumber, new object())) is not bool isPairing)
                    {
                        return;
                    }

                    isRunningPairingState = isPairing;
                }
                else
                {
                    isRunningPairingState = true;
                }

                if (isRunningPairingState)
                {
                    return;
                }

                // Cleared before the address check, so each pairing run produces at most one
                // timeout report.
                IsPairingInProgress = false;

                GR10_PortConnectState[]? portInfos = HwDevice.Read(ReadProperty.GR10_PortPairedState, (hwInfo.SerialNumber, new object())) as GR10_PortConnectState[];
                if (portInfos == null)
                {
                    return;
                }

                // A timeout means the port's paired address is still the one saved before pairing.
                // For example, if port 1 held address 500 before and still holds 500, both events
                // are raised. A different address means a new device was bonded. The length check
                // also covers the sentinel index 0xFF.
                if (portInfos.Length <= PairingPortIndex || portInfos[PairingPortIndex].address != PrePairingAddress)
                {
                    return;
                }

                OnDeviceStateUpdate(DeviceStateNotificationType.OnPairingTimeout, new object());
                OnDeviceStateUpdate(DeviceStateNotificationType.OnDonglePortDeviceConnectionChanged, new object());
            }
            finally
            {
                // Released in finally so that an early return or an exception does not block later
                // polls.
                lock (_portConnectionCheckLockObj)
                {
                    IsRunPortConnectionCheck = false;
                    Monitor.PulseAll(_portConnectionCheckLockObj);
                }
            }
        }

        /// <summary>
        /// Reports the removal of the device on a link and disposes of it. Returns false if the
        /// link is not in the map or if its information cannot be read. In that second case the
        /// entry stays, so a later poll tries again.
        /// </summary>
        private bool RemovePortDevice(LinkNo linkNo)
        {
            if (PairingDeviceMap.ContainsKey(linkNo))
            {
                if (PairingDeviceMap[linkNo].Read(ReadProperty.Hw_Information) is not HwDeviceInformation pairingInfo)
                {
                    return false;
                }

                ProSeriesDongleChildDeviceInfo controlledDeviceID = new(
                    pairingInfo.VendorId
                    , pairingInfo.ProductId
                    , pairingInfo.Revision
                    , pairingInfo.SerialNumber
                    , UsbCompositeOrBtHidInstancePath
                    , ToInterfaceNumber(linkNo));

                // Both events are raised while the child can still be queried, before it is
                // destroyed and removed.
                OnDeviceStateUpdate(
                    ControlProperty.DisconnectedChildDevice
                    , controlledDeviceID
                );
                OnDeviceStateUpdate(DeviceStateNotificationType.OnRemovalDonglePortDevice, pairingInfo);
                PairingDeviceMap[linkNo].Destroy();
                // Unsubscribes before removal so the discarded control cannot raise events through
                // this instance.
                PairingDeviceMap[linkNo].DeviceStateUpdate -= OnDeviceStateUpdate;
                PairingDeviceMap.Remove(linkNo, out _);
                OnDeviceStateUpdate(DeviceStateNotificationType.OnDonglePortDeviceConnectionChanged, new object());
                return true;
            }

            return false;
        }

        /// <summary>
        /// Forwards events from the dongle and child controls, with this instance as the sender in
        /// place of theirs.
        /// </summary>
        private void OnDeviceStateUpdate(object? sender, EventArgs e)
        {
            DeviceStateUpdate?.Invoke(this, e);
        }

        /// <summary>
        /// Returns false, and leaves the state Invalid, if the dongle control fails to initialise.
        /// </summary>
        public bool Initialize()
        {
            if (!HwDevice.Initialize())
            {
                return false;
            }

            this.CurrentState = State.Initialized;

            HwDevice.DeviceStateUpdate += OnDeviceStateUpdate;
            lock (_portConnectionCheckLockObj)
            {
                IsRunPortConnectionCheck = false;
            }

            // The firmware must be at least the configured minimum and share its major version.
            // With minimum 2.1, firmware 2.3 starts polling while 1.9 and 3.0 do not. If the
            // information read fails, polling is also not started, but Initialize still returns
            // true.
            Version minSupportedFwVter = new(HardwareConfig.DongleSettingSpecific.min_supported_fw_ver);
            if (HwDevice.Read(ReadProperty.Hw_Information, null) is HwDeviceInformation hwInfo
                && minSupportedFwVter.CompareTo(hwInfo.FwVersion) <= 0
                && minSupportedFwVter.Major == hwInfo.FwVersion.Major)
            {
                // First poll after one second, then every second after that.
                PortConnectionCheckTimer.Change(1000, 1000);
            }

            return true;
        }

        public bool Destroy()
        {
            // Stops the timer first so no new poll is scheduled against controls that are being
            // destroyed.
            PortConnectionCheckTimer.Change(Timeout.Infinite, Timeout.Infinite);
            // A poll already running is waited for, and none starts until Initialize again.
            lock (_portConnectionCheckLockObj)
            {
                while (IsRunPortConnectionCheck)
                {
                    Monitor.Wait(_portConnectionCheckLockObj);
                }
                IsRunPortConnectionCheck = true;
            }
            bool result = HwDevice.Destroy();
            foreach (ITargetG1000Device pairedDevice in PairingDeviceMap.Values)
            {
                // Every paired control gets a Destroy call even after a failure, and result is
                // true only if all of them succeed.
                result &= pairedDevice.Destroy();
            }

            // The state is reset, and the dongle handler detached, only when every Destroy
            // succeeded.
            if (result)
            {
                HwDevice.DeviceStateUpdate -= OnDeviceStateUpdate;
                this.CurrentState = State.Invalid;
            }

            return result;
        }

        public object? Read(ReadProperty property, object? value = null)
        {
            // Returns -1 rather than null when not initialised.
            if (CurrentState == State.Invalid)
            {
                log.LogError(
                    $"[G1000FeatureDevice] This instance is not initialized. "
                    + $"Device:{DeviceInstancePath}, Property:{property}"
                );
                return -1;
            }

            // Check ReadableValue with signature
            if (value is ITuple { Length: 2 } t
                && (t[0] is byte[] serial)
                && (t[1] is not null and var signature))
            {
                (LinkNo linkNo, ITargetG1000Device? targetDevice) = GetControlledHwDevice(serial);

                // Check the port connection if required
                if (linkNo != LinkNo.Dongle
                    && targetDevice != null
                    && targetDevice.IsConnectionConfirmation(property))
                {
                    // Reads the dongle's own serial to query the connected flags. A missing or
                    // disconnected port, or a failed read, returns false.
                    if (HwDevice.Read(ReadProperty.Hw_Information) is not HwDeviceInformation HardwareInfo
                        || HwDevice.Read(ReadProperty.Hw_IsPortConnect, (HardwareInfo.SerialNumber, new object())) is not bool[] portStates)
                    {
                        log.LogError(
                            $"[G1000FeatureDevice] Failed to read port connection state."
                            + $" Device:{DeviceInstancePath}, Property:{property}"
                        );
                        return false;
                    }

                    int portIndex = ToPortIndex(linkNo);
                    if (portStates.Length <= portIndex || !portStates[portIndex])
                    {
                        return false;
                    }
                }
                // No serial match gives an empty object. Otherwise the serial and signature are
                // passed on as a new tuple.
                return targetDevice != null ? targetDevice.Read(property, (serial, signature)) : new object();
            }

            // Process Hid
            switch (property)
            {
                // Calls with no serial tuple are handled here for the dongle alone. Any property
                // other than these two returns an empty object.
                case ReadProperty.Hw_Information:
                    return HwDevice.Read(property);
                case ReadProperty.Hw_PortDeviceInfoMap:
                    // Keys are 0-based port indexes. Ports with no entry, or whose information
                    // read fails, are left out, so the map can have fewer than port_num items.
                    Dictionary<byte, HwDeviceInformation> infoMap = new(HardwareConfig.DongleSettingSpecific.port_num);
                    for (byte i = 0; i < HardwareConfig.DongleSettingSpecific.port_num; i++)
                    {
                        LinkNo linkNo = ToLinkNo((byte)(i + 1));
                        if (PairingDeviceMap.ContainsKey(linkNo))
                        {
                            if (PairingDeviceMap[linkNo].Read(ReadProperty.Hw_Information) is HwDeviceInformation pairingInfo)
                            {
                                infoMap[i] = pairingInfo;
                            }
                        }
                    }
                    return infoMap.AsReadOnly();
                default:
                    return new object();
            }
        }

        public bool Control(ControlProperty property, object? value)
        {
            // All control requests need the (serial, signature) tuple. A null or malformed value
            // returns false without being forwarded.
            if (CurrentState == State.Invalid)
            {
                log.LogError(
                    $"[G1000FeatureDevice] This instance is not initialized."
                    + $" Device:{DeviceInstancePath}, Property:{property}"
                );
                return false;
            }

            // Check WriteableValue with signature and serial
            if (value is not ITuple { Length: 2 } t
                || t[0] is not byte[] serial
                || t[1] is not { } signature)
            {
                return false;
            }

            // The paired address is saved here, before the request reaches the dongle. That saved
            // value is what the poller later compares against to spot a timeout. The request then
            // goes on through the normal routing below.
            if (property == ControlProperty.Hw_StartDonglePairing && signature is byte pairingPortIndex)
            {
                InitPairingTemp(pairingPortIndex);
            }

            // Signature must be an (IDeviceIdentifier, ControlledDeviceArgs) tuple. This branch
            // finds the paired entry by serial and sets it up fully, and it returns without
            // reaching the routing below.
            if (property == ControlProperty.Hw_UpdatePortDevice)
            {
                var convertedValue = signature as ITuple;
                if (convertedValue == null || convertedValue.Length != 2
                    || convertedValue[0] is not DeviceControlPropertyCollector.IDeviceIdentifier hidDeviceInfomation
                    || convertedValue[1] is not ControlledDeviceArgs ControlledDeivceArgs)
                {
                    log.LogError(
                        $"[G1000FeatureDevice] Invalid data format for property."
                        + $" Device:{DeviceInstancePath}, Property:{property}"
                    );
                    return false;
                }

                foreach (LinkNo pairedLinkNo in PairingDeviceMap.Keys)
                {
                    if (PairingDeviceMap[pairedLinkNo].Read(ReadProperty.Hw_Information) is HwDeviceInformation hwDeviceInfo
                        && serial.SequenceEqual(hwDeviceInfo.SerialNumber))
                    {
                        // Initialize the pairing device.
                        try
                        {
                            // For the Dongle class type the generic control is replaced by a
                            // restricted control using the child's minimum firmware version. Any
                            // other type keeps the existing control. If construction throws, the
                            // error is logged and the existing control is kept.
                            ITargetG1000Device previousDevice = this.PairingDeviceMap[pairedLinkNo];
                            this.PairingDeviceMap[pairedLinkNo] 
                                = hidDeviceInfomation.DeviceClassType == DeviceControlPropertyCollector.DeviceClassType.IstProFeature
                                    ? new DeviceControl.HW.Pro.ISTProSeries.ISTProRestrictedDeviceControl(
                                        DeviceInstancePath, pairedLinkNo, HardwareConfig.Feature.ReportID
                                        , hidDeviceInfomation.HardwareConfig.DeviceSettingSpecific.hw_device.min_supported_fw_ver
                                        , new HardwareService(_dongleLockSlim, log), UsbCompositeOrBtHidInstancePath
                                        , log, ToInterfaceNumber(pairedLinkNo))
                                    :  this.PairingDeviceMap[pairedLinkNo];
                            if (!ReferenceEquals(previousDevice, this.PairingDeviceMap[pairedLinkNo]))
                            {
                                previousDevice.DeviceStateUpdate -= OnDeviceStateUpdate;
                                previousDevice.Destroy();
                            }
                        }
                        catch (Exception e)
                        {
                            log.LogError($"{e} Device:{DeviceInstancePath}, Property:{property}");
                        }

                        // Subscribes before Initialize so events raised during initialisation are
                        // forwarded. If Initialize fails, the entry is unsubscribed, destroyed and
                        // removed, and the next poll rebuilds it as a new arrival.
                        PairingDeviceMap[pairedLinkNo].DeviceStateUpdate += OnDeviceStateUpdate;
                        if (!PairingDeviceMap[pairedLinkNo].Initialize())
                        {
                            PairingDeviceMap[pairedLinkNo].DeviceStateUpdate -= OnDeviceStateUpdate;
                            PairingDeviceMap[pairedLinkNo].Destroy();
                            PairingDeviceMap.Remove(pairedLinkNo, out _);
                            return false;
                        }

                        ProSeriesDongleChildDeviceInfo controlledDeviceID = new ProSeriesDongleChildDeviceInfo
                        (
                            hwDeviceInfo.VendorId
                            , hwDeviceInfo.ProductId
                            , hwDeviceInfo.Revision
                            , hwDeviceInfo.SerialNumber
                            , UsbCompositeOrBtHidInstancePath
                            , ToInterfaceNumber(pairedLinkNo)
                        );

                        // The connected-child broadcast carries the request's
                        // ControlledDeviceArgs, and the two notifications that follow carry the
                        // device information.
                        OnDeviceStateUpdate(
                            ControlProperty.ConnectedChildDevice,
                            (controlledDeviceID, ControlledDeivceArgs)
                        );
                        OnDeviceStateUpdate(DeviceStateNotificationType.OnInitDonglePortDevice, hwDeviceInfo);
                        OnDeviceStateUpdate(DeviceStateNotificationType.OnDonglePortDeviceConnectionChanged, new object());

                        return true;
                    }
                }
                // No paired device has this serial.
                return false;
            }

            (LinkNo linkNo, ITargetG1000Device? targetDevice) = GetControlledHwDevice(serial);

            // Check the port connection if required
            if (linkNo != LinkNo.Dongle
                && targetDevice != null
                && targetDevice.IsConnectionConfirmation(property))
            {
                if (HwDevice.Read(ReadProperty.Hw_Information) is not HwDeviceInformation HardwareInfo
                    || HwDevice.Read(ReadProperty.Hw_IsPortConnect, (HardwareInfo.SerialNumber, new object())) is not bool[] portStates)
                {
                    return false;
                }

                int portIndex = ToPortIndex(linkNo);
                if (portStates.Length <= portIndex || !portStates[portIndex])
                {
                    return false;
                }
            }

            // A serial that matches nothing gives a null target and so false.
            bool result = targetDevice?.Control(property, value) ?? false;
            if (result)
            {
                switch (property)
                {
                    case ControlProperty.Hw_FactoryReset:
                        // A factory reset aimed at the dongle itself stops the timer, so no
                        // further polls run until Initialize starts it again.
                        if (HwDevice == targetDevice)
                        {
                            PortConnectionCheckTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        }
                        break;
                    case ControlProperty.Hw_StartDonglePairing:
                        if (signature is byte)
                        {
                            IsPairingInProgress = PairingPortIndex != DISABLE_DONGLE_PORT_INDEX;
                        }
                        break;
                    case ControlProperty.Hw_StopDonglePairing:
                        // Clears the pairing state, so a pairing run stopped on request is never
                        // reported as a timeout.
                        InitPairingTemp();
                        break;
                    default:
                        break;
                }
            }
            return result;
        }

        public bool Write(WriteProperty property, object? value)
        {
            if (CurrentState == State.Invalid)
            {
                log.LogError(
                    $"[G1000FeatureDevice] This instance is not initialized."
                    + $" Device:{DeviceInstancePath}, Property:{property}"
                );
                return false;
            }

            // Unlike Control, every rejection in Write is logged before false is returned.
            if (value is not ITuple { Length: 2 } t
                || t[0] is not byte[] serial
                || t[1] == null)
            {
                log.LogError(
                    $"[G1000FeatureDevice] Invalid value format."
                    + $" Device:{DeviceInstancePath}, Property:{property}"
                );
                return false;
            }

            (LinkNo linkNo, ITargetG1000Device? targetDevice) = GetControlledHwDevice(serial);
            if (linkNo != LinkNo.Dongle
                && targetDevice != null
                && targetDevice.IsConnectionConfirmation(property))
            {
                if (HwDevice.Read(ReadProperty.Hw_Information) is not HwDeviceInformation HardwareInfo
                    || HwDevice.Read(ReadProperty.Hw_IsPortConnect, (HardwareInfo.SerialNumber, new object())) is not bool[] portStates)
                {
                    log.LogError(
                        $"[G1000FeatureDevice] Failed to read port connection state."
                        + $" Device:{DeviceInstancePath}, Property:{property}"
                    );
                    return false;
                }

                int portIndex = ToPortIndex(linkNo);
                if (portStates.Length <= portIndex || !portStates[portIndex])
                {
                    log.LogError(
                        $"[G1000FeatureDevice] Port is not connected."
                        + $" Device:{DeviceInstancePath}, Property:{property}"
                    );
                    return false;
                }
            }

            // The original value tuple is forwarded unchanged to the chosen target.
            bool suc = targetDevice?.Write(property, value) ?? false;
            if (!suc)
            {
                log.LogError(
                    $"[G1000FeatureDevice] Failed to write property."
                    + $" Device:{DeviceInstancePath}, Property:{property}"
                );
            }
            return suc;
        }

        /// <summary>
        /// Called with no argument, it clears pairing tracking: the index is set to the sentinel.
        /// With a port index, it selects that port and saves its current paired address. Either
        /// way IsPairingInProgress is false until a start-pairing request succeeds. If the dongle
        /// reads fail or the index is out of range, the saved address becomes 0.
        /// </summary>
        private void InitPairingTemp(byte portIndex = DISABLE_DONGLE_PORT_INDEX)
        {
            PairingPortIndex = portIndex;
            IsPairingInProgress = false;
            if (!(HwDevice.Read(ReadProperty.Hw_Information) is HwDeviceInformation hwInfo)
                || HwDevice.Read(ReadProperty.GR10_PortPairedState, (hwInfo.SerialNumber, new object()))
                    is not GR10_PortConnectState[] portInfos
                || portInfos.Length <= portIndex)
            {
                PrePairingAddress = 0;
                return;
            }

            PrePairingAddress = portInfos[PairingPortIndex].address;
        }

        /// <summary>
        /// Port numbers are 1-based. Any value outside 1 to 3 gives LinkNo.None.
        /// </summary>
        private static LinkNo ToLinkNo(byte portNum) => portNum switch
        {
            1 => LinkNo.DonglePairedDevice1,
            2 => LinkNo.DonglePairedDevice2,
            3 => LinkNo.DonglePairedDevice3,
            _ => LinkNo.None
        };

        /// <summary>
        /// Inverse of ToLinkNo for array indexing. DonglePairedDevice2 gives 1, and the dongle or
        /// None gives the sentinel 0xFF, which fails every length check.
        /// </summary>
        private static byte ToPortIndex(LinkNo linkNo) => linkNo switch
        {
            LinkNo.DonglePairedDevice1 => 0,
            LinkNo.DonglePairedDevice2 => 1,
            LinkNo.DonglePairedDevice3 => 2,
            _ => DISABLE_DONGLE_PORT_INDEX
        };

        /// <summary>
        /// Interface numbers match the port numbers from 1 to 3, and the dongle itself is 0. For
        /// example, DonglePairedDevice3 gives interface 3.
        /// </summary>
        private static byte ToInterfaceNumber(LinkNo linkNo) => linkNo switch
        {
            LinkNo.DonglePairedDevice1 => 1,
            LinkNo.DonglePairedDevice2 => 2,
            LinkNo.DonglePairedDevice3 => 3,
            _ => 0
        };

        /// <summary>
        /// The dongle's own serial is checked first, then each paired entry in the dictionary's
        /// enumeration order. The first match wins, and each comparison calls Read for the device
        /// information.
        /// </summary>
        private (LinkNo linkNo, ITargetG1000Device? device) GetControlledHwDevice(byte[] serial)
        {
            if (HwDevice.Read(ReadProperty.Hw_Information) is HwDeviceInformation hardwareInfo
                && serial.SequenceEqual(hardwareInfo.SerialNumber))
            {
                return (LinkNo, HwDevice);
            }

            foreach (LinkNo deviceKey in PairingDeviceMap.Keys)
            {
                if (PairingDeviceMap[deviceKey].Read(ReadProperty.Hw_Information) is HwDeviceInformation pairingInfo
                    && serial.SequenceEqual(pairingInfo.SerialNumber))
                {
                    return (deviceKey, PairingDeviceMap[deviceKey]);
                }
            }

            // No match returns a null device, so callers skip the port check and return false.
            return ((LinkNo)DISABLE_DONGLE_PORT_INDEX, null);
        }
    }
}
