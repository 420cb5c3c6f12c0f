/*
 * Declares the contract for Bluetooth LE access together with a factory that creates instances, so
 * callers can depend on interfaces instead of the Windows-specific class.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BluetoothLE
{
    public interface IGattAccess : IDisposable
    {
        Task<bool> Connect(ulong bluetoothAddress, int timeoutMs = 5000);

        /// <summary>
        /// Returns the GATT services of a device together with their
        /// characteristics. Returns an empty list if the device is unreachable.
        /// </summary>
        Task<IReadOnlyList<GattServiceSnapshot>> GetGattServicesAsync(ulong bluetoothAddress, int timeoutMs = 5000);

        Task<bool> ScanService(Guid serviceUuid, int timeoutMs = 5000);

        Task<bool> SelectService(Guid serviceUuid);

        /// <summary>
        /// An empty array covers both the case where nothing is selected and the case where the
        /// read failed.
        /// </summary>
        Task<byte[]> Read();

        bool Disconnect();
    }

    public interface IGattAccessProvider
    {
        IGattAccess CreateInstance();
    }
}
