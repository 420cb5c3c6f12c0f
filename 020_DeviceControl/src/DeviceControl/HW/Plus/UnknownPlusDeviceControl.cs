/*
 * Wraps one Plus-series device behind the IHwDeviceControl contract. A setup step reads the
 * device's binding and identity, and a control step runs a firmware update. Initialize must
 * succeed first, because it fills DeviceInfo, TransmissionId and State, which Control and Read
 * rely on. A firmware request must first pass a serial-number check. It then goes to the bridge
 * updater, or, for Bluetooth, to a BLE updater after a keep-alive broadcast. Both updaters report
 * fractional progress, which is rounded, clamped into a 0–100 byte and raised through
 * DeviceStateUpdate together with DeviceInfo.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using Sytemex.ErrorCollector;
using Sytemex.LogProvider;
using static ReferenceSource.HardwareConstant;
using PlusSeriesHardwareService;
using PlusSeriesHardwareService.Update;
using PlusSeriesHardwareService.Update.BridgeEUpdater;
using static PlusSeriesHardwareService.NativeApiFunction;
using static PlusSeriesHardwareService.NativeApiUpdate;
using PlusSeriesHardwareService.Models.Generic;
using PlusSeriesHardwareService.Models.Third;
using PlusSeriesHardwareService.ThirdParty.Telink;
using ReferenceSource;
using DeviceControl.HW;


namespace DeviceControl.HW.Plus
{
    internal class UnknownPlusDeviceControl : IHwDeviceControl
    {
        /// <summary>
        /// Two product codes of different enum types: this one is passed to the hardware service in
        /// Initialize, while the next one is cast to ushort for the updaters.
        /// </summary>
        private readonly PlusSeriesHardwareService.NativeApiFunction.ProductCode productCode;
        private readonly PlusSeriesHardwareService.NativeApiUpdate.ProductCode updateProductCode;
        private readonly ulong _bluetoothAddress;
        private readonly bool _isBridgeChildMode;
        private readonly byte _bridgeAddrType;
        /// <summary>
        /// Holds either an exact copy of a six-byte MAC or an empty array, never null, so the
        /// update parameters always receive an array.
        /// </summary>
        private readonly byte[] _bridgeMacAddress = Array.Empty<byte>();
        private readonly IUnknownPlusHardwareService hardwareService;
        /// <summary>
        /// Driver used by both firmware paths; at update time it is cast to the capability
        /// interface that the connection type needs.
        /// </summary>
        private IDriverApi _driverApi;
        private readonly IErrorLogger log;

        public HwDeviceInformation DeviceInfo { get; private set; }
        public string DeviceInstancePath { get; }
        public byte ReportId { get; }
        public uint TransmissionId { get; private set; }
        public HwState State { get; private set; }
        public event EventHandler DeviceStateUpdate;

        public string UsbCompositeOrBtHidInstancePath { get; }
        private ReferenceSource.ConnectType ConnectType { get; }

        /// <summary>
        /// The two overloads differ in their event arguments: this one carries state notifications
        /// such as update progress, and the next one broadcasts a control request such as
        /// keep-alive, so listeners tell them apart by the event-args type.
        /// </summary>
        private void OnDeviceStateUpdate(
            DeviceStateNotificationType notificationType,
            object data
        ) => DeviceStateUpdate?.Invoke(
            this,
            new DeviceStateChangedEventArgs(notificationType, data));

        private void OnDeviceStateUpdate(
            ControlProperty notificationType,
            object data
        ) => DeviceStateUpdate?.Invoke(
            this,
            new DeviceStateBroadcastEventArgs(notificationType, data));


        /// <summary>
        /// Hardware-service constructor; bluetoothAddress defaults to 0 and is read only by the BLE
        /// update path.
        /// </summary>
        public UnknownPlusDeviceControl(
            string deviceInstancePath,
            byte reportId,
            IUnknownPlusHardwareService hardwareService,
            string usbCompositeOrBtHidInstancePath,
            ReferenceSource.ConnectType connectType,
            PlusSeriesHardwareService.NativeApiFunction.ProductCode productCode,
            PlusSeriesHardwareService.NativeApiUpdate.ProductCode updateProductCode,
            IErrorLogger logger,
            ulong bluetoothAddress = 0
        )
        {
            this.hardwareService = hardwareService;
            DeviceInstancePath = deviceInstancePath;
            ReportId = reportId;
            UsbCompositeOrBtHidInstancePath = usbCompositeOrBtHidInstancePath;
            ConnectType = connectType;
            log = logger;
            _isBridgeChildMode = false;
            _bluetoothAddress = bluetoothAddress;

            this.productCode = productCode;

            this.updateProductCode = updateProductCode;
        }

        /// <summary>
        /// Bridge-child constructor: there is no hardware service, the report ID is fixed at 0x06
        /// and the connect type is forced to BridgeE, so Control always takes the bridge branch.
        /// </summary>
        public UnknownPlusDeviceControl(
           string deviceInstancePath,
           IDriverApi driverApi,
           string usbCompositeOrBtHidInstancePath,
           PlusSeriesHardwareService.NativeApiFunction.ProductCode productCode,
           PlusSeriesHardwareService.NativeApiUpdate.ProductCode updateProductCode,
           IErrorLogger logger,
           byte bridgeAddrType = 0,
           byte[] bridgeMacAddress = null
       )
        {
            hardwareService = null;
            _driverApi = driverApi;
            DeviceInstancePath = deviceInstancePath;
            ReportId = (byte)0x06;
            UsbCompositeOrBtHidInstancePath = usbCompositeOrBtHidInstancePath;
            ConnectType = ReferenceSource.ConnectType.BridgeE;
            log = logger;
            _isBridgeChildMode = true;
            _bridgeAddrType = bridgeAddrType;
            // Example: a 6-byte array is cloned, so later changes by the caller never reach the
            // updater; a 5-byte array or null gives an empty array.
            _bridgeMacAddress = bridgeMacAddress is { Length: 6 } ? (byte[])bridgeMacAddress.Clone() : Array.Empty<byte>();
            _bluetoothAddress = 0;

            this.productCode = productCode;

            this.updateProductCode = updateProductCode;
        }

        /// <summary>
        /// Like the first constructor but without the composite path; the bridge fields and the
        /// Bluetooth address keep their defaults (false, 0, empty array, 0).
        /// </summary>
        public UnknownPlusDeviceControl(
            string deviceInstancePath,
            byte reportId,
            IUnknownPlusHardwareService hardwareService,
            ReferenceSource.ConnectType connectType,
            PlusSeriesHardwareService.NativeApiFunction.ProductCode productCode,
            PlusSeriesHardwareService.NativeApiUpdate.ProductCode updateProductCode,
            IErrorLogger logger
        )
        {
            this.hardwareService = hardwareService;
            DeviceInstancePath = deviceInstancePath;
            ReportId = reportId;
            ConnectType = connectType;

            this.productCode = productCode;

            this.updateProductCode = updateProductCode;
            log = logger;
        }

        public bool Initialize() {
            PlusSeriesHardwareService.ShortBindInformation shortBindInformation;
            PlusSeriesHardwareService.SytemexPlusDeviceInformation deviceInfo;

            PlusSeriesHardwareService.NativeApiFunction.ProductCode useProductCode = productCode;

            // A bridge child has no hardware service and no binding of its own: its identity is
            // read through the Bridge-E child overload of the driver it was given, and
            // TransmissionId stays 0.
            if (_isBridgeChildMode)
            {
                if (!((DriverApi)_driverApi).GetDeviceInformation(DeviceInstancePath, _bridgeAddrType, _bridgeMacAddress, out deviceInfo)
                    || deviceInfo.vendorId == 0 || deviceInfo.productId == 0)
                {
                    return false;
                }
                this.DeviceInfo = new HwDeviceInformation(deviceInfo, ConnectType);
                this.State = HwState.Initialized;
                return true;
            }
            
            // The binding call, the identity call and the driver lookup run in order and
            // short-circuit, so the identity read is skipped when binding fails. A device reporting
            // vendor or product ID 0 also counts as failure, and no property changes on any false
            // return except the driver, which the BLE update path uses.
            if(!(this.hardwareService as IHidPlusHardwareService).Initialize(DeviceInstancePath, ReportId, productCode, out shortBindInformation) 
                || !(this.hardwareService as IHidPlusHardwareService).GetDeviceInformation(DeviceInstancePath, ReportId, useProductCode, out deviceInfo)
                || deviceInfo.vendorId == 0 || deviceInfo.productId == 0
                || !hardwareService.TryGetPlusFunctionService(shortBindInformation.transmissionId, out _driverApi))
            {
                return false;
            }

            this.DeviceInfo = new HwDeviceInformation(deviceInfo, ConnectType);
            this.TransmissionId = shortBindInformation.transmissionId;
            // This is the only place State becomes Initialized; until then Control logs an error
            // and refuses every request.
            this.State = HwState.Initialized;
            return true;
        }

        public bool Destroy()
        {
            // Releases the binding by the transmission ID obtained in Initialize; before
            // Initialize succeeds that ID is still 0.
            return hardwareService?.Destroy(TransmissionId) ?? true;
        }

        public bool Control(ControlProperty property, object value = null)
        {
            if (State == HwState.Unknown)
            {
                log.LogError($"[GenericHwDeviceControl] This instance is not initialized. " +
                       $"Device:{DeviceInstancePath} Property:{property}");
                return false;
            }

            // The value must be a two-item tuple. Its first item must be a byte array equal,
            // element by element, to the device's serial number, and its second item must be
            // non-null. For example, (serial, info) carrying another device's serial returns false
            // without logging.
            if (value is not ITuple { Length: 2 } tuple || tuple[0] is not byte[] serialNumber
                    || tuple[1] == null || !serialNumber.SequenceEqual(DeviceInfo.SerialNumber))
            {
                return false;
            }

            // Only the firmware update property is handled; every other property falls through to
            // the final false.
            if (property == ControlProperty.Hw_UpdateFW)
            {
                // Checks that the update code is a named member of its enum, since a value cast
                // from an integer can hold any number.
                if (!Enum.IsDefined(typeof(PlusSeriesHardwareService.NativeApiUpdate.ProductCode), updateProductCode))
                {
                    log.LogError($"[ISTPlusDeviceControl] Invalid product code. Device:{DeviceInstancePath}, ProductCode:{productCode}");
                    return false;
                }

                 if (tuple[1] is not ReferenceSource.FwUpdateInfo updateInfo)
                {
                    log.LogError($"[ISTPlusDeviceControl] Invalid FW update info. Device:{DeviceInstancePath}, Property:{property}");
                    return false;
                }

                try
                {
                    // Built before the branch but used only by the bridge path; the BLE path
                    // builds its own parameters.
                    var updateParameters = new BridgeEUpdater.UpdateParameters
                    {
                        DeviceId = DeviceInstancePath,
                        FirmwarePath = updateInfo.path,
                        ReportId = ReportId,
                        ProductCode = (ushort)updateProductCode,
                        AddrType = _bridgeAddrType,
                        MacAddress = _bridgeMacAddress
                    };

                    switch (ConnectType)
                    {
                        case ReferenceSource.ConnectType.BridgeE:
                            var updatableDriver = (IBridgeEChildFwUpdatable)_driverApi;

                            // GetAwaiter().GetResult() blocks the caller until the update task
                            // completes. It rethrows the task's exception directly, and the catch
                            // below turns that into a logged false.
                            return updatableDriver
                                    .UpdateFw(updateParameters, (progress) =>
                                    {
                                        // Example: 99.6 rounds to 100; 104.2 becomes 104 and is
                                        // clamped to 100; -3 becomes 0. Math.Round rounds
                                        // midpoints to even, so 2.5 gives 2.
                                        var percent = (byte)Math.Clamp((int)Math.Round(progress), 0, 100);
                                        OnDeviceStateUpdate(DeviceStateNotificationType.FwUpdateState, (DeviceInfo, percent));
                                    })
                                    .GetAwaiter()
                                    .GetResult();

                        case ReferenceSource.ConnectType.Bluetooth:
                            // Exceptions thrown on the BLE path also land in the catch below.
                            return UpdateFirmwareWithKeepAlive(updateInfo);

                        case ReferenceSource.ConnectType.Unknown:
                        default:
                            return false;
                    }
                }
                catch (Exception ex)
                {
                    log.LogError($"[ISTPlusDeviceControl] FW update failed. Device:{DeviceInstancePath}, Property:{property}, Error:{ex.Message}");
                    return false;
                }
            }

            return false;
        }

        public object Read(ReadProperty property, object value = null)
        {
            if (property == ReadProperty.Hw_Information)
            {
                // DeviceInfo stays null until Initialize succeeds.
                return DeviceInfo;
            }
            // Any other property returns a fresh empty object rather than null.
            return new object();
        }

        public bool Write(WriteProperty property, object value = null)
        {
            // No write property is supported, so every call returns false.
            return false;
        }

        private bool UpdateFirmwareWithKeepAlive(ReferenceSource.FwUpdateInfo updateInfo)
        {
            // The keep-alive request is broadcast before the update starts, so listeners receive
            // it first; the value 30000 is passed unchanged alongside DeviceInfo.
            OnDeviceStateUpdate(ControlProperty.RequestKeepAlive, (DeviceInfo, 30000));

            // The BLE target is identified by _bluetoothAddress, which is 0 unless the first
            // constructor was given one. The service and characteristic UUIDs come from
            // HardwareConstant.
            var bleParameters = new BleUpdater.BleUpdateParameters
            {
                BluetoothAddress = _bluetoothAddress,
                DeviceDisplay = DeviceInstancePath,
                FirmwarePath = updateInfo.path,
                ProductCode = (ushort)updateProductCode,
                ServiceUuid = ReferenceSource.HardwareConstant.TelinkSppServiceUuid,
                WriteCharacteristicUuid = ReferenceSource.HardwareConstant.TelinkSppWriteCharacteristicUuid,
                ReadCharacteristicUuid = ReferenceSource.HardwareConstant.TelinkSppReadCharacteristicUuid,
                NotifyCharacteristicUuid = ReferenceSource.HardwareConstant.TelinkSppNotifyCharacteristicUuid
            };

            return ((IBleFwUpdatable)_driverApi)
                    .UpdateFw(bleParameters, (progress) =>
                    {
                        var percent = (byte)Math.Clamp((int)Math.Round(progress), 0, 100);
                        OnDeviceStateUpdate(DeviceStateNotificationType.FwUpdateState, (DeviceInfo, percent));
                    })
                    .GetAwaiter()
                    .GetResult();
        }
    }
}
