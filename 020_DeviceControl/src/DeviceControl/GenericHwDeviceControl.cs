/*
 * Controls one hardware device through an IGenericHardwareService. Initialize must succeed first:
 * it opens a transmission, reads the device information and marks the instance Initialized, and
 * Control refuses to run while State is NotInitialized. Each Control request carries the target
 * serial number and is dropped unless that serial matches the one read at initialization. Firmware
 * update progress goes out through DeviceStateUpdate, and writes and connection confirmation are
 * not supported.
 */
using Sytemex.ErrorCollector;
using ValreDex;
using ValreDex.StructDefinition;
using ReferenceSource;
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DeviceControl
{
    internal class GenericHwDeviceControl : IControlledTargetG1000Device, IControlledHwDevice
    {
        public SytemexDeviceInformation DeviceInfo { get; private set; }

        public string DeviceInstancePath { get; }

        public byte LinkNo { get; }

        public byte ReportId { get; }

        public int SupportedFwMajor { get; }

        public ulong TransmissionId { get; private set; }

        public HwState State { get; private set; }

        public event EventHandler? DeviceStateUpdate;

        private readonly IGenericHardwareService hardwareService;

        private readonly IErrorLogger log;

        /// <summary>
        /// Invokes DeviceStateUpdate with this instance as sender; nothing happens when there are
        /// no subscribers.
        /// </summary>
        private void OnDeviceStateUpdate(DeviceStateNotificationType notificationType, object? data)
        {
            DeviceStateUpdate?.Invoke(this, new DeviceStateChangedEventArgs(notificationType, data));
        }

        public GenericHwDeviceControl(string deviceInstancePath, LinkNo linkNo, byte reportId, IGenericHardwareService hardwareService,IErrorLogger logger)
        {
            this.hardwareService = hardwareService;
            DeviceInstancePath = deviceInstancePath;
            LinkNo = (byte)linkNo;
            ReportId = reportId;
            log = logger;
        }

        /// <summary>
        /// If the information read fails, or the vendor or product id is zero, the transmission
        /// just opened is destroyed and the method returns false; DeviceInfo, TransmissionId and
        /// State change only when both steps succeed.
        /// </summary>
        public bool Initialize()
        {
            ulong transmissionId;
            bool ret = hardwareService.Initialize(DeviceInstancePath, ReportId, LinkNo, out transmissionId);
            if (!ret)
                return false;

            SytemexDeviceInformation info;
            ret = hardwareService.GetDeviceInformation(DeviceInstancePath, ReportId, LinkNo, out info);
            if (!ret || (info.vendorId == 0) || (info.productId == 0))
            {
                hardwareService.Destroy(transmissionId);
                return false;
            }

            DeviceInfo = info;
            TransmissionId = transmissionId;
            this.State = HwState.Initialized;
            return true;
        }

        public bool Destroy()
        {
            bool ret = hardwareService.Destroy(LinkNo);
            return ret;
        }

        /// <summary>
        /// value must be a two-element tuple of (serial bytes, payload), e.g. (serial,
        /// fwUpdateInfo) for Hw_UpdateFW; a wrong shape, a null payload or another device's serial
        /// returns false without logging.
        /// </summary>
        public bool Control(ControlProperty property, object? value = null)
        {
            if (this.State == HwState.NotInitialized)
            {
                log.LogError($"[GenericHwDeviceControl] This instance is not initialized. " +
                    $"Device:{DeviceInstancePath} Property:{property}");
                return false;
            }

            if (value is not ITuple tuple || tuple.Length is not 2)
                return false;

            if (tuple[0] is not byte[] serial)
                return false;

            // Hw_Reboot ignores the payload but still needs it to be non-null.
            if (tuple[1] == null)
                return false;

            if (!serial.SequenceEqual(DeviceInfo.serialNumber))
                return false;

            switch (property)
            {
                case ControlProperty.Hw_UpdateFW:
                    if (tuple[1] is not FwUpdateInfo fwUpdateInfo)
                        return false;

                    // Each progress percentage is forwarded as a FwUpdateState notification
                    // carrying (DeviceInfo, percentage); the result is the service's success flag.
                    bool success = hardwareService.UpdateFw(DeviceInstancePath, TransmissionId,fwUpdateInfo.path,
                        (byte percentage) =>
                        {
                            OnDeviceStateUpdate(DeviceStateNotificationType.FwUpdateState,
                                (DeviceInfo, percentage));
                        });

                    return success;
                case ControlProperty.Hw_Reboot:
                    bool ret = hardwareService.RunReboot(DeviceInstancePath, TransmissionId);
                    return ret;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only Hw_Information returns data; any other property yields a new empty object.
        /// </summary>
        public object Read(ReadProperty property, object? value = null)
        {
            switch (property)
            {
                case ReadProperty.Hw_Information:
                    return DeviceInfo;
                default:
                    return new object();
            }
        }

        /// <summary>
        /// Nothing is writable, so this always returns false.
        /// </summary>
        public bool Write(WriteProperty property, object? value = null)
        {
            return false;
        }

        /// <summary>
        /// None of the three overloads asks for connection confirmation; each returns false.
        /// </summary>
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
