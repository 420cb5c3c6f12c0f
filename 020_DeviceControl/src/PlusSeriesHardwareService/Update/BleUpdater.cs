/*
 * Updates firmware and reads device or file versions over Bluetooth LE by packing the device
 * address and GATT UUIDs into a native WinBleDeviceInfo block and passing its pointer to the
 * native link layer. Every public method follows the same order: build the info, copy it into
 * freshly allocated unmanaged memory, open a link with InitializeLink, run one or two UpdateApi
 * calls on that link, then destroy the link and free the memory in a finally block. Failures are
 * logged through the injected logger and reported as false rather than thrown.
 */
using System.IO;
using System.Runtime.InteropServices;
using Sytemex.ErrorCollector;

namespace PlusSeriesHardwareService.Update;

/// <summary>
///     Bluetooth LE firmware update allows you to update device firmware via Bluetooth LE connections.
///     The flow and API usage mirror USB/HID updates (UpdateApi + NativeApiUpdate), but transports through the
///     Bluetooth LE native bridge.
/// </summary>
public sealed class BleUpdater
{
    /// <summary>
    /// Created with the same logger as this class.
    /// </summary>
    private readonly UpdateApi updateApi;
    private readonly INativeApi nativeApi;
    private IErrorLogger el;

    /// <summary>
    ///     Fixed-size (37) wchar buffers for UUID strings
    ///     (format xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx + terminator).
    /// </summary>
    private const int WChar37Size = 37;

    public BleUpdater(IErrorLogger logger)
    {
        el = logger;
        updateApi = new UpdateApi(el);
        // Taken from the static NativeApiUpdate.Delegate.Instance rather than created per updater.
        nativeApi = NativeApiUpdate.Delegate.Instance;
    }

    /// <summary>
    ///     Parameters for Bluetooth LE firmware update.
    ///     Bluetooth address is 48-bit (6 bytes), GATT service/characteristic UUIDs are 128-bit.
    /// </summary>
    public class BleUpdateParameters
    {
        /// <summary>Device display string (for logging only)</summary>
        public string DeviceDisplay { get; set; } = string.Empty;

        /// <summary>Bluetooth address (48-bit)</summary>
        public ulong BluetoothAddress { get; set; }

        /// <summary>Firmware file path</summary>
        public string FirmwarePath { get; set; } = string.Empty;

        /// <summary>Product code</summary>
        public ushort ProductCode { get; set; }

        /// <summary>GATT service UUID (128-bit)</summary>
        public Guid ServiceUuid { get; set; }

        /// <summary>Write characteristic UUID (128-bit)</summary>
        public Guid WriteCharacteristicUuid { get; set; }

        /// <summary>Read characteristic UUID (128-bit)</summary>
        public Guid ReadCharacteristicUuid { get; set; }

        /// <summary>Notify characteristic UUID (128-bit)</summary>
        public Guid NotifyCharacteristicUuid { get; set; }
    }

    /// <summary>
    ///     Converts a string to a fixed-length wchar buffer of 37 chars, null-terminated.
    /// </summary>
    private static char[] ToFixedWChar37(string? value)
    {
        // Always returns exactly 37 chars so the marshalled struct field has a fixed size; at most
        // 36 characters are copied and the next slot holds the terminator. A 36-character UUID
        // string in D format therefore fills indices 0 to 35 and puts the terminator at 36, while
        // longer input is cut to its first 36 characters.
        var buf = new char[WChar37Size];
        if (string.IsNullOrEmpty(value))
        {
            // Null or empty input leaves the terminator in the first slot, so the field holds an
            // empty null-terminated string.
            buf[0] = '\0';
            return buf;
        }

        int len = Math.Min(value.Length, WChar37Size - 1);
        value.CopyTo(0, buf, 0, len);
        buf[len] = '\0';
        return buf;
    }

    /// <summary>Converts a UUID to a fixed-length wchar array (e.g. "123e4567-e89b-12d3-a456-426614174000").</summary>
    private static char[] GuidToFixed37(Guid guid)
    {
        // An empty Guid is sent as an empty string instead of its formatted text, so an unset UUID
        // in BleUpdateParameters reaches the native block as blank.
        return guid == Guid.Empty ? ToFixedWChar37(string.Empty) : ToFixedWChar37(guid.ToString("D"));
    }

    /// <summary>
    ///     Fills bluetoothInformation with GATT and device info (address, service/characteristic UUIDs, timeout).
    ///     The address is stored with its most significant byte first.
    /// </summary>
    private static NativeApiUpdate.WinBleDeviceInfo BuildBleDeviceInfo(
        ulong bluetoothAddress,
        Guid serviceUuid,
        Guid writeCharUuid,
        Guid readCharUuid,
        Guid notifyCharUuid,
        uint timeoutMs = 10000)
    {
        // The connect timeout is whatever timeoutMs holds; every caller in this class relies on
        // the default of 10000 ms.
        var info = new NativeApiUpdate.WinBleDeviceInfo
        {
            address = new byte[6],
            serviceUuid = GuidToFixed37(serviceUuid),
            writeCharacteristicUuid = GuidToFixed37(writeCharUuid),
            readCharacteristicUuid = GuidToFixed37(readCharUuid),
            notifyCharacteristicUuid = GuidToFixed37(notifyCharUuid),
            connectTimeoutMs = timeoutMs
        };
        // Writes the low 48 bits of the address with the most significant byte at index 0. For
        // 0x112233445566, i = 0 puts 0x66 into address[5] and i = 5 puts 0x11 into address[0],
        // giving 11 22 33 44 55 66. Any bits above 48 are dropped.
        for (int i = 0; i < 6; i++)
            info.address[5 - i] = (byte)((bluetoothAddress >> (i * 8)) & 0xFF);
        return info;
    }

    /// <summary>
    ///     Executes Bluetooth LE firmware update.
    ///     Uses UpdateApi (OtaGetFirmwareInfo, OtaUpdateSend) over WinBleDeviceInfo (Bluetooth address, GATT service/characteristics).
    /// </summary>
    public async Task<bool> ExecuteUpdate(BleUpdateParameters parameters,
        Action<double> progressCallback = null)
    {
        try
        {
            // An address of 0 is the only device check; the UUIDs are not validated here.
            if (parameters.BluetoothAddress == 0)
            {
                el.LogError("Error: No device selected");
                return false;
            }

            // The file is checked before any unmanaged memory is allocated, so these early returns
            // need no cleanup.
            if (string.IsNullOrEmpty(parameters.FirmwarePath) || !File.Exists(parameters.FirmwarePath))
            {
                el.LogError("Error: Firmware file not found");
                return false;
            }

            el.LogInformation($"Using Product Code: 0x{parameters.ProductCode:X4}");
            el.LogInformation($"Starting Bluetooth LE firmware update for device: {parameters.DeviceDisplay}");
            el.LogInformation($"Bluetooth Address: 0x{parameters.BluetoothAddress:X12}");
            el.LogInformation($"Firmware file: {parameters.FirmwarePath}");

            var bleInfo = BuildBleDeviceInfo(
                parameters.BluetoothAddress,
                parameters.ServiceUuid,
                parameters.WriteCharacteristicUuid,
                parameters.ReadCharacteristicUuid,
                parameters.NotifyCharacteristicUuid);

            // The unmanaged block is sized to the marshalled struct. It is freed only after
            // DestroyLink in the finally block, since the link and every UpdateApi call receive
            // this pointer.
            var devicePtr = Marshal.AllocHGlobal(Marshal.SizeOf<NativeApiUpdate.WinBleDeviceInfo>());
            // Assigned before the try so the finally block can inspect it even when marshalling or
            // InitializeLink throws.
            var bindInfo = new ShortBindInformation();

            try
            {
                // fDeleteOld is false because the block is freshly allocated and holds no earlier
                // structure to release.
                Marshal.StructureToPtr(bleInfo, devicePtr, false);

                el.LogInformation("Initializing Bluetooth LE connection...");
                // The report id is fixed at 0 for every Bluetooth LE call in this class; only the
                // product code comes from the caller.
                bindInfo = nativeApi.InitializeLink(devicePtr,
                    reportId: 0,
                    productCode: parameters.ProductCode);

                // An Invalid or Hid transmission type, or a zero id, counts as a failed Bluetooth
                // LE link. A Hid link with a nonzero id is still destroyed by the finally block,
                // because that check excludes only Invalid and zero.
                if (bindInfo.transmissionType == TransmissionType.Invalid ||
                    bindInfo.transmissionType == TransmissionType.Hid ||
                    bindInfo.transmissionId == 0)
                {
                    el.LogError("Failed to initialize Bluetooth LE connection");
                    return false;
                }

                el.LogInformation(
                    $"Bluetooth LE connected. Transmission Type: {bindInfo.transmissionType}, ID: {bindInfo.transmissionId:X8}");

                // Firmware info is read over the open link first, and a failure here ends the
                // update before OtaUpdateSend is attempted.
                if (!await updateApi.OtaGetFirmwareInfo(
                        devicePtr,
                        bindInfo.transmissionId,
                        parameters.FirmwarePath,
                        out _))
                {
                    el.LogError("Failed to get firmware info");
                    return false;
                }

                // Progress from the send is forwarded to progressCallback, which may be null.
                if (!await updateApi.OtaUpdateSend(
                        devicePtr,
                        bindInfo.transmissionId,
                        parameters.FirmwarePath,
                        progressCallback))
                {
                    el.LogError("Firmware update failed");
                    return false;
                }

                el.LogInformation("Bluetooth LE firmware update completed successfully");
                return true;
            }
            finally
            {
                // Runs on every exit path, including early returns and exceptions, so the link is
                // closed before the memory it was opened from is freed.
                if (bindInfo.transmissionType != TransmissionType.Invalid && bindInfo.transmissionId != 0)
                {
                    var destroyResult = nativeApi.DestroyLink(bindInfo.transmissionId);
                    el.LogInformation($"Bluetooth LE connection destroyed: {destroyResult}");
                }

                Marshal.FreeHGlobal(devicePtr);
            }
        }
        catch (Exception ex)
        {
            // Any exception, including one from marshalling or the awaited UpdateApi calls,
            // becomes a logged false. The inner finally block has already released the link and
            // memory by then.
            el.LogError($"Error during Bluetooth LE firmware update: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    ///     Gets device firmware version via Bluetooth LE connection.
    /// </summary>
    public async Task<bool> GetDeviceVersion(ulong bluetoothAddress,
        ushort productCode,
        Guid serviceUuid,
        Guid writeCharUuid,
        Guid readCharUuid,
        Guid notifyCharUuid)
    {
        try
        {
            // Unlike ExecuteUpdate, no address or UUID check is made, so a zero address is passed
            // on to InitializeLink as is.
            el.LogInformation($"Get Device Version: Product=0x{productCode:X4}, BLE Address=0x{bluetoothAddress:X12}");

            var bleInfo = BuildBleDeviceInfo(
                bluetoothAddress,
                serviceUuid,
                writeCharUuid,
                readCharUuid,
                notifyCharUuid);

            var devicePtr = Marshal.AllocHGlobal(Marshal.SizeOf<NativeApiUpdate.WinBleDeviceInfo>());
            var bindInfo = new ShortBindInformation();

            try
            {
                Marshal.StructureToPtr(bleInfo, devicePtr, false);

                bindInfo = nativeApi.InitializeLink(devicePtr,
                    reportId: 0,
                    productCode: productCode);

                if (bindInfo.transmissionType == TransmissionType.Invalid ||
                    bindInfo.transmissionType == TransmissionType.Hid ||
                    bindInfo.transmissionId == 0)
                {
                    el.LogError("Failed to initialize BLE link");
                    return false;
                }

                el.LogInformation(
                    $"BLE Link established (Type={bindInfo.transmissionType}, ID=0x{bindInfo.transmissionId:X8})");

                // Only the success flag of OtaGetVersion is returned and its out value is
                // discarded. Awaiting inside the try keeps the link and memory alive until the
                // read completes.
                return await updateApi.OtaGetVersion(devicePtr,
                    bindInfo.transmissionId,
                    out _);
            }
            finally
            {
                if (bindInfo.transmissionType != TransmissionType.Invalid && bindInfo.transmissionId != 0)
                {
                    var destroyResult = nativeApi.DestroyLink(bindInfo.transmissionId);
                    el.LogInformation($"BLE Link destroyed: {destroyResult}");
                }

                Marshal.FreeHGlobal(devicePtr);
            }
        }
        catch (Exception ex)
        {
            el.LogError($"Get Device Version error: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    ///     Gets firmware file version information via Bluetooth LE connection.
    /// </summary>
    public async Task<bool> GetFileVersion(ulong bluetoothAddress,
        string firmwarePath,
        ushort productCode,
        Guid serviceUuid,
        Guid writeCharUuid,
        Guid readCharUuid,
        Guid notifyCharUuid)
    {
        try
        {
            // Whitespace-only paths are rejected as well as empty ones, and this check comes
            // before any unmanaged allocation.
            if (string.IsNullOrWhiteSpace(firmwarePath) || !File.Exists(firmwarePath))
            {
                el.LogError("Firmware file not found");
                return false;
            }

            el.LogInformation($"Get File Version: Product=0x{productCode:X4}, BLE Address=0x{bluetoothAddress:X12}");

            var bleInfo = BuildBleDeviceInfo(
                bluetoothAddress,
                serviceUuid,
                writeCharUuid,
                readCharUuid,
                notifyCharUuid);

            var devicePtr = Marshal.AllocHGlobal(Marshal.SizeOf<NativeApiUpdate.WinBleDeviceInfo>());
            var bindInfo = new ShortBindInformation();

            try
            {
                Marshal.StructureToPtr(bleInfo, devicePtr, false);

                bindInfo = nativeApi.InitializeLink(devicePtr,
                    reportId: 0,
                    productCode: productCode);

                if (bindInfo.transmissionType == TransmissionType.Invalid ||
                    bindInfo.transmissionType == TransmissionType.Hid ||
                    bindInfo.transmissionId == 0)
                {
                    el.LogError("Failed to initialize BLE link");
                    return false;
                }

                el.LogInformation(
                    $"BLE Link established (Type={bindInfo.transmissionType}, ID=0x{bindInfo.transmissionId:X8})");

                // Returns OtaGetFirmwareInfo's success flag; the firmware information itself is
                // discarded here.
                return await updateApi.OtaGetFirmwareInfo(devicePtr,
                    bindInfo.transmissionId,
                    firmwarePath,
                    out _);
            }
            finally
            {
                if (bindInfo.transmissionType != TransmissionType.Invalid && bindInfo.transmissionId != 0)
                {
                    var destroyResult = nativeApi.DestroyLink(bindInfo.transmissionId);
                    el.LogInformation($"BLE Link destroyed: {destroyResult}");
                }

                Marshal.FreeHGlobal(devicePtr);
            }
        }
        catch (Exception ex)
        {
            el.LogError($"Get File Version error: {ex.Message}");
            return false;
        }
    }
}
