/*
 * Wraps Windows Bluetooth LE GATT access: the provider hands out new GattAccess objects, each
 * holding at most one device, one service and one characteristic. Callers connect by 64-bit
 * address, then select a service by UUID, which stores a characteristic and its read and write
 * flags. Read and Write then act on that stored characteristic. Disconnect or Dispose releases the
 * service and device and clears the flags, so the same object can connect again.
 */
using System;
using System.Text;
using System.Threading.Tasks;

using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;

namespace BluetoothLE
{
    public class GattAccessProvider : IGattAccessProvider
    {
        public IGattAccess CreateInstance()
        {
            return new GattAccess();
        }
    }

    class GattAccess : IGattAccess
    {
        BluetoothLEDevice leDevice;
        GattDeviceService gattService;
        GattCharacteristic characteristic;
        BluetoothConnectionStatus isConnected;

        public bool CanRead { get; private set; }
        public bool CanWrite { get; private set; }

        public GattAccess()
        {
            leDevice = null;
            gattService = null;
            characteristic = null;
            isConnected = BluetoothConnectionStatus.Disconnected;
        }

        /// <summary>
        /// Returns true at once if the last recorded status was Connected. Otherwise it blocks the
        /// calling thread for up to 5000 ms on the device lookup, so the task it returns is already
        /// complete. A timeout or any other exception yields false, including a lookup that returns
        /// no device, since reading its status then throws.
        /// </summary>
        public Task<bool> Connect(ulong bluetoothAddress)
        {
            if (isConnected == BluetoothConnectionStatus.Connected)
            {
                return Task.FromResult(true);
            }

            isConnected = BluetoothConnectionStatus.Disconnected;

            try
            {
                var t = BluetoothLEDevice.FromBluetoothAddressAsync(bluetoothAddress).AsTask();
                if (!t.Wait(5000)) {
                    // A lookup that completes after the timeout still has its device disposed by
                    // this continuation.
                    t.ContinueWith(p => p.Result?.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
                    throw new TimeoutException();
                }

                // Any device from an earlier attempt is released before it is replaced.
                leDevice?.Dispose();
                leDevice = t.Result;
                // The status is read only once, here; only Disconnect changes it later.
                isConnected = leDevice.ConnectionStatus;

                return Task.FromResult(isConnected == BluetoothConnectionStatus.Connected);
            }
            catch (Exception)
            { }

            return Task.FromResult(false);
        }

        public bool Disconnect()
        {
            // The characteristic field is cleared along with the service it belongs to.
            characteristic = null;
            gattService?.Dispose();
            gattService = null;

            leDevice?.Dispose();
            leDevice = null;

            CanRead = false;
            CanWrite = false;
            isConnected = BluetoothConnectionStatus.Disconnected;

            return true;
        }

        /// <summary>
        /// Returns false when no device is held or the service query fails. If no service matches
        /// the UUID, it also returns false and leaves any earlier selection untouched.
        /// </summary>
        public async Task<bool> SelectService(Guid serviceUuid)
        {
            if (leDevice == null)
            {
                return false;
            }

            var result = await leDevice.GetGattServicesAsync().AsTask();
            if (result.Status != GattCommunicationStatus.Success)
            {
                return false;
            }

            bool status = false;
            bool found = false;

            foreach (GattDeviceService service in result.Services)
            {
                // Only the first service with a matching identifier is used; the others from the
                // result are disposed.
                if (!found && service.Uuid == serviceUuid)
                {
                    found = true;
                    gattService?.Dispose();
                    characteristic = null;
                    CanRead = false;
                    CanWrite = false;
                    gattService = service;
                    // The result of this call becomes the method's result.
                    status = await StoreCharacteristics(service);
                }
                else
                {
                    service.Dispose();
                }
            }

            return status;
        }

        /// <summary>
        /// Example on a little-endian machine: 0x0000AABBCCDDEEFF gives bytes FF EE DD CC BB AA 00
        /// 00. Reversing them and skipping the two leading zero bytes gives "AABBCCDDEEFF".
        /// </summary>
        private static string ToStringReverse(ulong macAddress)
        {
            var buffer = BitConverter.GetBytes(macAddress);
            Array.Reverse(buffer);
            return BitConverter.ToString(buffer, 2).Replace("-", "");
        }

        private async Task<bool> StoreCharacteristics(GattDeviceService service)
        {
            var result = await service.GetCharacteristicsAsync();
            if (result.Status != GattCommunicationStatus.Success)
            {
                return false;
            }

            // Each pass overwrites the stored characteristic and flags, so the last one listed
            // wins. With no characteristics, the field stays null and both flags stay false, yet
            // true is still returned.
            foreach (var characteristics in result.Characteristics)
            {
                var defaultProperty = characteristics.CharacteristicProperties;
                this.characteristic = characteristics;
                // Only the Read and Write flags are tested; WriteWithoutResponse alone leaves
                // CanWrite false.
                CanRead = defaultProperty.HasFlag(GattCharacteristicProperties.Read);
                CanWrite = defaultProperty.HasFlag(GattCharacteristicProperties.Write);
            };

            return true;
        }

        public async Task<byte[]> Read()
        {
            // With no characteristic selected, an empty array is returned.
            if (characteristic == null)
            {
                return Array.Empty<byte>();
            }

            var result = await characteristic.ReadValueAsync();
            if (result.Status != GattCommunicationStatus.Success)
            {
                return Array.Empty<byte>();
            }

            var reader = DataReader.FromBuffer(result.Value);
            // The array is sized to the whole unread buffer, so the complete value is copied.
            var buffer = new byte[reader.UnconsumedBufferLength];
            reader.ReadBytes(buffer);
            return buffer;
        }

        /// <summary>
        /// Sends exactly one byte. With no characteristic, it reports Unreachable without any I/O.
        /// </summary>
        public async Task<GattCommunicationStatus> Write(byte buffer)
        {
            if (characteristic == null)
            {
                return GattCommunicationStatus.Unreachable;
            }

            var writer = new DataWriter();
            writer.WriteByte(buffer);
            return await characteristic.WriteValueAsync(writer.DetachBuffer());
        }

        /// <summary>
        /// Disposing goes through Disconnect, so repeated calls are harmless.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }
    }

    public interface IGattAccessProvider
    {
        IGattAccess CreateInstance();
    }

    public interface IGattAccess : IDisposable
    {
        Task<bool> Connect(ulong bluetoothAddress);
        Task<bool> SelectService(Guid serviceUuid);
        Task<byte[]> Read();
        bool Disconnect();
    }
}
