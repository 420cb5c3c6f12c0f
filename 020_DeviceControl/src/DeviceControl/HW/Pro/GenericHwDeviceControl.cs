/*
 * Wraps a hardware service for one peripheral, addressed by its instance path, link number and
 * report id. Initialize must succeed first: it opens the link, obtains a transmission id, reads
 * the identity, and only then marks the state Initialized. Control then requires a (serial number,
 * payload) tuple whose serial matches the stored identity before it dispatches a firmware update
 * or reboot, both using the transmission id from initialization. Firmware progress is raised as
 * DeviceStateUpdate events carrying the identity and the percentage. Read returns only the
 * identity, and writes and connection confirmations always report false.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using DeviceSettingReader;
using Sytemex.ErrorCollector;
using DeviceControlPropertyCollector;
using static StructDefinition;

namespace DeviceControl.HW.Pro
{
    internal class GenericHwDeviceControl : ITargetG1000Device, IHwDeviceControl
    {
        private readonly IGenericHardwareService hardwareService;
        private readonly IErrorLogger log;

        /// <summary>
        /// Null until Initialize succeeds, and Read returns it as it stands, so reading before
        /// initialization yields null.
        /// </summary>
        public HwDeviceInformation DeviceInfo { get; private set; } = null;
        public string DeviceInstancePath { get; }
        public byte LinkNo { get; }
        public byte ReportId { get; }
        /// <summary>
        /// Set by Initialize and passed to both the firmware update and the reboot call.
        /// </summary>
        public UInt64 TransmissionId { get; private set; }
        public HwState State { get; private set; } = HwState.Invalid;

        public event EventHandler DeviceStateUpdate;
        private void OnDeviceStateUpdate(DeviceStateNotificationType notificationType, object data)
        {
            this.DeviceStateUpdate?.Invoke(this,
                                           new DeviceStateChangedEventArgs(notificationType, data));
        }

        public GenericHwDeviceControl(string deviceInstancePath, StructDefinition.LinkNo linkNo, byte reportId, IGenericHardwareService hardwareService, IErrorLogger logger)
        {
            this.hardwareService = hardwareService;
            this.DeviceInstancePath = deviceInstancePath;
            this.LinkNo = (byte)linkNo;
            this.ReportId = reportId;
            this.log = logger;
        }

        public bool Initialize()
        {
            // If the link fails to open, nothing is stored and State stays None, so Control keeps
            // refusing commands.
            if (!this.hardwareService.Initialize(this.DeviceInstancePath, this.ReportId, this.LinkNo, out var transmissionId))
            {
                return false;
            }

            // A zero vendor or product id rejects the device just as a failed read does, leaving
            // DeviceInfo and TransmissionId unset.
            if (!this.hardwareService.GetDeviceInformation(this.DeviceInstancePath, this.ReportId, this.LinkNo, out var hwDeviceInfo)
                || hwDeviceInfo.vendorId == 0
                || hwDeviceInfo.productId == 0)
            {
                this.hardwareService.Destroy(transmissionId);
                return false;
            }
            this.DeviceInfo = new HwDeviceInformation(hwDeviceInfo);
            this.TransmissionId = transmissionId;

            // State is set last, so Control never sees Initialized while DeviceInfo is still null.
            State = HwState.Initialized;
            return true;
        }

        public bool Destroy()
        {
            // Teardown uses the link number alone, and the service's result is returned unchanged.
            if (!this.hardwareService.Destroy(this.LinkNo))
            {
                return false;
            }
            return true;
        }

        public bool Control(ControlProperty property, object value = null)
        {
            if (State == HwState.Invalid)
            {
                log.LogError(
                        $"[GenericHwDeviceControl] This instance is not initialized. " +
                        $"Device:{this.DeviceInstancePath} Property:{property}"
                    );
                return false;
            }

            // For example, (serialBytes, fwInfo) passes only if serialBytes equals
            // DeviceInfo.SerialNumber element by element, while a bare byte[] or a three-item
            // tuple returns false. The second item must be non-null even for a reboot, which
            // ignores it.
            if (value is not ITuple tuple
                || tuple.Length != 2
                || tuple[0] is not byte[] serialNo
                || tuple[1] is null
                || !serialNo.SequenceEqual(this.DeviceInfo.SerialNumber))
            {
                return false;
            }

            switch (property)
            {
                case ControlProperty.Hw_UpdateFW:
                    if (tuple[1] is not ReferenceSource.FwUpdateInfo info)
                    {
                        return false;
                    }
                    // The service reports each percentage, and each one becomes a FwUpdateState
                    // event whose data is (DeviceInfo, percentage), so listeners can tell which
                    // device it concerns.
                    return this.hardwareService.UpdateFw(this.DeviceInstancePath, this.TransmissionId, info.path, (percentage) => OnDeviceStateUpdate(DeviceStateNotificationType.FwUpdateState, (this.DeviceInfo, percentage)));
                case ControlProperty.Hw_Reboot:
                    return this.hardwareService.RunReboot(this.DeviceInstancePath, this.TransmissionId);
            }

            // Any other property returns false, even when the serial number matches.
            return false;
        }

        public object Read(ReadProperty property, object value = null)
        {
            switch (property)
            {
                case ReadProperty.Hw_Information:
                    return this.DeviceInfo;
            }

            // An unknown property yields a fresh plain object rather than null.
            return new();
        }

        public bool Write(WriteProperty property, object value = null)
        {
            // Writing is not supported for this device.
            return false;
        }

        public bool IsConnectionConfirmation(ControlProperty property)
        {
            return false;
        }

        public bool IsConnectionConfirmation(ReadProperty property)
        {
            return false;
        }

        public bool IsConnectionConfirmation(WriteProperty property)
        {
            return false;
        }
    }
}
