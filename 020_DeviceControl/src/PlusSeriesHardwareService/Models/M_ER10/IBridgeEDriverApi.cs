/*
 * Interfaces of the Bridge-E dongle layer: IBridgeEApiBase is the dongle commands the pairing state
 * machine issues, IBridgeEBaseHardwareService the HID service of the dongle itself with its own
 * firmware update, and IBridgeEDriverApi the dongle driver that BridgeEDriver implements: pairing
 * and its events, child connect and disconnect events, read monitoring, the paired-device list,
 * child device information and child firmware update.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PlusSeriesHardwareService.Models.Generic;
using PlusSeriesHardwareService.Models.M_ER10.Pairing;
using static PlusSeriesHardwareService.NativeApiFunction;

namespace PlusSeriesHardwareService.Models.M_ER10
{
    public interface IBridgeEApiBase
    {
        bool DongleStartScan(string deviceInstancePath, uint transmissionId);

        bool DongleStopScan(string deviceInstancePath, uint transmissionId);

        bool DonglePair(string deviceInstancePath, uint transmissionId, byte[] macAddress);

        bool DongleUnpair(string deviceInstancePath, uint transmissionId, byte[]? data);

        bool DongleGetPinCode(string deviceInstancePath, uint transmissionId, byte addrType, byte[] macAddress, out uint pinCode);
    }

    public interface IBridgeEBaseHardwareService : IHidPlusHardwareService, IHidFwUpdatable
    {
    }

    public interface IBridgeEDriverApi : IBridgeEBaseHardwareService, IBridgeEChildFwUpdatable, IDisposable
    {
        event Action<string>? LogMessage;
        event Action<List<DetectedDevice>>? DevicesDetected;
        event Action<PairingEventType, object>? PairingUpdate;
        event Action<string>? StatusChanged;
        event Action<string>? ErrorOccurred;
        event Action<byte[]>? DeviceConnected;
        event Action<byte[]>? DeviceDisconnected;

        bool StartReadMonitoring(string deviceInstancePath);

        bool StopReadMonitoring(string deviceInstancePath);

        bool GetPairedDeviceCount(string deviceInstancePath, out byte count);

        bool GetPairedDeviceInfo(string deviceInstancePath, int deviceIndex, out TelinkPairedDeviceInfo deviceInfo);

        bool GetDeviceStatus(string deviceInstancePath, byte addressType, byte[] macAddress, out PowerSourceConnectionState connectionState);

        bool GetChildDeviceInformation(byte[] macAddress, byte addressType, out SytemexPlusDeviceInformation deviceInfo);

        IDriverApi GetDriverApi(byte addressType, byte[] macAddress);

        bool UnpairChildDevice(string deviceInstancePath, byte addrType, byte[] macAddress);

        Task<bool> StartPairingAsync(string devicePath, ProductCode productCode);

        Task StopPairingAsync(ProductCode productCode);

        Task<bool> PairWithDeviceAsync(string macAddressString, ProductCode productCode, PairingDeviceType deviceType);
    }
}
