/*
 * Wraps one Windows Bluetooth LE device per instance. Connect opens a BluetoothLEDevice and
 * confirms it answers a service query. SelectService then picks a service and stores one
 * characteristic with its read and write flags, and Read and Write use that stored characteristic.
 * The fields form one chain of state, so calls must run in the order Connect, SelectService, then
 * Read or Write; Disconnect, which Dispose also runs, clears the whole chain. GetGattServicesAsync
 * stands apart and opens its own short-lived device to build plain snapshots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace BluetoothLE
{
    /// <summary>
    /// Holds only a Guid and an enum, so it keeps no reference to the Windows characteristic or
    /// device objects it was copied from.
    /// </summary>
    public class GattCharacteristicSnapshot
    {
        public Guid Uuid { get; init; }
        public GattCharacteristicProperties Properties { get; init; }
    }

    public class GattServiceSnapshot
    {
        public Guid Uuid { get; init; }
        /// <summary>
        /// Defaults to an empty array, so a service built without characteristics reports an empty
        /// list instead of null.
        /// </summary>
        public IReadOnlyList<GattCharacteristicSnapshot> Characteristics { get; init; } = Array.Empty<GattCharacteristicSnapshot>();
    }

    /// <summary>
    /// Returns a new, unconnected GattAccess on each call, so every caller owns separate device
    /// state.
    /// </summary>
    public class GattAccessProvider : IGattAccessProvider
    {
        public IGattAccess CreateInstance()
        {
            return new GattAccess();
        }
    }

    internal class GattAccess : IGattAccess
    {
        private BluetoothLEDevice? _leDevice = null;
        private GattDeviceService? _gattService = null;
        private GattCharacteristic? _characteristic = null;
        /// <summary>
        /// Set only at the end of a Connect whose service query succeeded, and reset by Disconnect.
        /// </summary>
        private BluetoothConnectionStatus _isConnected = BluetoothConnectionStatus.Disconnected;

        /// <summary>
        /// CanRead and CanWrite describe the characteristic currently stored in _characteristic and
        /// are false whenever none is stored.
        /// </summary>
        public bool CanRead { get; private set; } = false;
        public bool CanWrite { get; private set; } = false;

        /// <summary>
        /// Returns true only if three things hold: the device object was obtained, its service
        /// query finished with Success within timeoutMs, and the device then reports Connected. The
        /// timeout covers only the service query, not FromBluetoothAddressAsync. Any earlier
        /// device is released first. A timeout, a failed status or an exception runs Disconnect,
        /// while a null device returns false without running it again.
        /// </summary>
        public async Task<bool> Connect(ulong bluetoothAddress, int timeoutMs = 5000)
        {
            try
            {
                Disconnect();
                _leDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(bluetoothAddress);

                if (_leDevice == null)
                {
                    return false;
                }

                // GetGattServicesAsync can block indefinitely on Windows 10/11
                var serviceTask = _leDevice.GetGattServicesAsync().AsTask();
                // Task.WhenAny completes with whichever task finishes first. If the delay wins,
                // for example when 5000 ms pass before the query answers, the result is not
                // awaited and the connection is torn down.
                if (await Task.WhenAny(serviceTask, Task.Delay(timeoutMs)) != serviceTask)
                {
                    Disconnect();
                    return false;
                }

                var result = await serviceTask;
                if (result.Status != GattCommunicationStatus.Success)
                {
                    Disconnect();
                    return false;
                }

                // The status is read only after the service query has succeeded.
                _isConnected = _leDevice.ConnectionStatus;
                return _isConnected == BluetoothConnectionStatus.Connected;
            }
            catch (Exception)
            {
                Disconnect();
                return false;
            }
        }

        /// <summary>
        /// Drops the characteristic first, then disposes the service and then the device. Each step
        /// checks for null, so repeated calls do nothing extra, and the method always returns true.
        /// </summary>
        public bool Disconnect()
        {
            _characteristic = null;

            _gattService?.Dispose();
            _gattService = null;

            _leDevice?.Dispose();
            _leDevice = null;

            CanRead = false;
            CanWrite = false;
            _isConnected = BluetoothConnectionStatus.Disconnected;

            return true;
        }

        /// <summary>
        /// Only checks whether a service with the given UUID exists and stores nothing, so
        /// SelectService is still needed before Read or Write. Unlike Connect, a timeout or failure
        /// here leaves the connection in place.
        /// </summary>
        public async Task<bool> ScanService(Guid serviceUuid, int timeoutMs = 5000)
        {
            if (_leDevice == null)
            {
                return false;
            }

            try
            {
                // GetGattServicesAsync can block indefinitely on Windows 10/11
                var serviceTask = _leDevice.GetGattServicesAsync().AsTask();
                if (await Task.WhenAny(serviceTask, Task.Delay(timeoutMs)) != serviceTask)
                {
                    return false;
                }

                var result = await serviceTask;
                if (result.Status != GattCommunicationStatus.Success)
                {
                    return false;
                }

                return result.Services.Any(s => s.Uuid == serviceUuid);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Clears the stored characteristic and both flags before searching, so a failed search
        /// leaves nothing selected. _gattService is assigned as soon as a UUID matches, even if
        /// reading its characteristics then fails. In that case the loop moves on to any later
        /// service with the same UUID.
        /// </summary>
        public async Task<bool> SelectService(Guid serviceUuid)
        {
            if (_leDevice == null)
            {
                return false;
            }

            try
            {
                var result = await _leDevice.GetGattServicesAsync();

                if (result.Status != GattCommunicationStatus.Success)
                {
                    return false;
                }

                var services = result.Services;

                _characteristic = null;
                CanRead = false;
                CanWrite = false;
                _gattService?.Dispose();
                _gattService = null;

                var selected = false;
                foreach (var service in services)
                {
                    if (service.Uuid != serviceUuid)
                    {
                        continue;
                    }

                    _gattService = service;
                    if (await StoreCharacteristics(service))
                    {
                        selected = true;
                        break;
                    }

                }

                foreach (var service in services)
                {
                    if (service != _gattService)
                    {
                        service.Dispose();
                    }
                }

                return selected;
            }
            catch (Exception)
            {
                return false;
            }
        }

        static string ToStringReverse(UInt64 macAddress)
        {
            var b = BitConverter.GetBytes(macAddress);
            Array.Reverse(b);
            return BitConverter.ToString(b, 2).Replace("-", ""); // get rid of the two padding bytes.
        }

        /// <summary>
        /// Overwrites _characteristic and both flags for every characteristic, so the last one
        /// returned is the one kept. For example, A (Read) followed by B (Write) leaves B stored
        /// with CanRead false and CanWrite true. An empty list still returns true, with nothing
        /// stored and both flags still false from SelectService.
        /// </summary>
        private async Task<bool> StoreCharacteristics(GattDeviceService service)
        {
            try
            {
                var result = await service.GetCharacteristicsAsync();

                if (result.Status != GattCommunicationStatus.Success)
                {
                    return false;
                }

                foreach (var characteristic in result.Characteristics)
                {
                    var properties = characteristic.CharacteristicProperties;

                    _characteristic = characteristic;
                    // HasFlag tests a single bit, so a characteristic offering only
                    // WriteWithoutResponse leaves CanWrite false.
                    CanRead = properties.HasFlag(GattCharacteristicProperties.Read);
                    CanWrite = properties.HasFlag(GattCharacteristicProperties.Write);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns an empty array both when no characteristic is selected and when the read fails,
        /// so callers cannot tell these cases from an empty value. Exceptions from ReadValueAsync
        /// are not caught here.
        /// </summary>
        public async Task<byte[]> Read()
        {
            if (_characteristic == null)
            {
                return Array.Empty<byte>();
            }

            var result = await _characteristic.ReadValueAsync();

            if (result.Status != GattCommunicationStatus.Success)
            {
                return Array.Empty<byte>();
            }

            var reader = DataReader.FromBuffer(result.Value);
            // The array is sized from UnconsumedBufferLength before reading, so it holds exactly
            // the bytes the device returned.
            var input = new byte[reader.UnconsumedBufferLength];
            reader.ReadBytes(input);

            return input;
        }

        /// <summary>
        /// Sends exactly one byte as the whole value and does not consult CanWrite. With no
        /// selected characteristic it reports Unreachable without contacting the device.
        /// </summary>
        public async Task<GattCommunicationStatus> Write(byte buffer)
        {
            if (_characteristic == null)
            {
                return GattCommunicationStatus.Unreachable;
            }

            var writer = new DataWriter();
            writer.WriteByte(buffer);

            var status = await _characteristic.WriteValueAsync(writer.DetachBuffer());
            return status;
        }

        /// <summary>
        /// Works apart from Connect: it uses its own device instance, which is disposed when the
        /// using scope ends, and leaves every field untouched. The device lookup, the service query
        /// and each service's characteristic query each get their own timeoutMs. The worst case is
        /// therefore about (2 + services) × timeoutMs; for example, 3 services at 5000 ms can take
        /// up to 25 s.
        /// </summary>
        public async Task<IReadOnlyList<GattServiceSnapshot>> GetGattServicesAsync(ulong bluetoothAddress, int timeoutMs = 5000)
        {
            var services = new List<GattServiceSnapshot>();

            try
            {
                // BluetoothLEDevice.FromBluetoothAddressAsync can block indefinitely
                var devTask = BluetoothLEDevice.FromBluetoothAddressAsync(bluetoothAddress).AsTask();
                if (await Task.WhenAny(devTask, Task.Delay(timeoutMs)) != devTask)
                {
                    return services;
                }

                using var dev = await devTask;

                if (dev == null)
                {
                    return services;
                }

                // GetGattServicesAsync can also block indefinitely
                var svcTask = dev.GetGattServicesAsync().AsTask();
                if (await Task.WhenAny(svcTask, Task.Delay(timeoutMs)) != svcTask)
                {
                    return services;
                }

                var result = await svcTask;

                if (result.Status != GattCommunicationStatus.Success)
                {
                    return services;
                }

                foreach (var svc in result.Services)
                {
                    var characteristics = new List<GattCharacteristicSnapshot>();

                    // A timeout, failed status or exception for one service keeps that service in
                    // the list with an empty characteristic list, and the scan continues.
                    try
                    {
                        var chrTask = svc.GetCharacteristicsAsync().AsTask();
                        if (await Task.WhenAny(chrTask, Task.Delay(timeoutMs)) == chrTask)
                        {
                            var chrResult = await chrTask;
                            if (chrResult.Status == GattCommunicationStatus.Success)
                            {
                                foreach (var chr in chrResult.Characteristics)
                                {
                                    characteristics.Add(new GattCharacteristicSnapshot
                                    {
                                        Uuid = chr.Uuid,
                                        Properties = chr.CharacteristicProperties
                                    });
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Ignore characteristic query failures
                    }

                    services.Add(new GattServiceSnapshot
                    {
                        Uuid = svc.Uuid,
                        Characteristics = characteristics
                    });
                    svc.Dispose();
                }
            }
            catch (Exception)
            {
                // Device unreachable or scanning unsupported
            }

            // Any earlier exit returns the list built so far, which is empty unless the loop had
            // already added services.
            return services;
        }

        /// <summary>
        /// Only calls Disconnect, so the instance can still be connected again afterwards.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }
    }
}
