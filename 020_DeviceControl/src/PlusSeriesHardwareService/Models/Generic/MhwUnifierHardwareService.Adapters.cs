/*
 * Two sealed adapters expose one HardwareService through the HID and BLE hardware-service
 * interfaces, forwarding every call unchanged to the owner given in the constructor. The HID
 * adapter addresses devices by instance path and report ID, the BLE adapter by a device-info
 * struct. Both share Destroy and the two UpdateFw overloads of IHidFwUpdatable and IBleFwUpdatable,
 * which C# picks at compile time by parameter type. Neither keeps any state besides the owner.
 */
using System;
using System.Threading.Tasks;
using static PlusSeriesHardwareService.Update.BleUpdater;
using static PlusSeriesHardwareService.Update.HidUpdater;

namespace PlusSeriesHardwareService.Models.Generic
{
    /// <summary>Delegates <see cref="IHidPlusHardwareService"/> to <see cref="HardwareService"/>.</summary>
    internal sealed class DriverHidHardwareServiceAdapter : IHidPlusHardwareService, IHidFwUpdatable, IBleFwUpdatable
    {
        /// <summary>
        /// Not null-checked; a null owner fails only when the first call is made.
        /// </summary>
        private readonly HardwareService owner;

        public DriverHidHardwareServiceAdapter(HardwareService owner) => this.owner = owner;

        /// <summary>
        /// Binds to the owner's path-based Initialize overload; the bind information comes back
        /// through the out parameter as is.
        /// </summary>
        public bool Initialize(
            string deviceInstancePath,
            byte reportId,
            NativeApiFunction.ProductCode productCode,
            out ShortBindInformation bindInfo) =>
            owner.Initialize(deviceInstancePath, reportId, productCode, out bindInfo);

        public bool GetDeviceInformation(
            string deviceInstancePath,
            byte reportId,
            NativeApiFunction.ProductCode productCode,
            out SytemexPlusDeviceInformation result) =>
            owner.GetDeviceInformation(deviceInstancePath, reportId, productCode, out result);

        /// <summary>
        /// Destroy is keyed by transmission ID alone, so it looks the same in both adapters.
        /// </summary>
        public bool Destroy(uint transmissionId) => owner.Destroy(transmissionId);

        /// <summary>
        /// The BLE parameter overload is reachable through the HID interface too, with no check of
        /// the transport.
        /// </summary>
        public Task<bool> UpdateFw(BleUpdateParameters parameters, Action<double> callback) =>
            owner.UpdateFw(parameters, callback);

        public Task<bool> UpdateFw(UpdateParameters parameters, Action<double> callback) =>
            owner.UpdateFw(parameters, callback);
    }

    /// <summary>Delegates <see cref="IBlePlusHardwareService"/> to <see cref="HardwareService"/>.</summary>
    internal sealed class DriverBleHardwareServiceAdapter : IBlePlusHardwareService, IHidFwUpdatable, IBleFwUpdatable
    {
        private readonly HardwareService owner;

        public DriverBleHardwareServiceAdapter(HardwareService owner) => this.owner = owner;

        /// <summary>
        /// The BLE Initialize takes no report ID, unlike the HID one.
        /// </summary>
        public bool Initialize(
            NativeApiFunction.WinBleEahpDeviceInfo deviceInfo,
            NativeApiFunction.ProductCode productCode,
            out ShortBindInformation bindInfo) =>
            owner.Initialize(deviceInfo, productCode, out bindInfo);

        /// <summary>
        /// GetDeviceInformation does take a report ID alongside the device-info struct.
        /// </summary>
        public bool GetDeviceInformation(
            NativeApiFunction.WinBleEahpDeviceInfo deviceInfo,
            byte reportId,
            NativeApiFunction.ProductCode productCode,
            out SytemexPlusDeviceInformation result) =>
            owner.GetDeviceInformation(deviceInfo, reportId, productCode, out result);

        public bool Destroy(uint transmissionId) => owner.Destroy(transmissionId);

        public Task<bool> UpdateFw(BleUpdateParameters parameters, Action<double> callback) =>
            owner.UpdateFw(parameters, callback);

        /// <summary>
        /// Forwards to the owner's UpdateParameters overload, chosen by the static parameter type.
        /// </summary>
        public Task<bool> UpdateFw(UpdateParameters parameters, Action<double> callback) =>
            owner.UpdateFw(parameters, callback);
    }
}
