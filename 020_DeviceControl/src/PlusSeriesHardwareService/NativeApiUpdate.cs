/*
 * The firmware-update side of the Plus series native layer: the product codes of update links, the
 * structures of the update commands (0x2000 device information, 0x2001 firmware file information,
 * 0x2002 upload with a progress callback) and the device structures of a BLE or Bridge-E child
 * update link. Its Delegate is the same SytemexAgentService.dll binding as NativeApiFunction's,
 * shared through Instance.
 */
using System.Runtime.InteropServices;

namespace PlusSeriesHardwareService;

public static class NativeApiUpdate
{
    /// <summary>
    /// Product codes of update links, as the device settings carry them (bt_update, bridgeE_update).
    /// </summary>
    public enum ProductCode : ushort
    {
        Telink_M_ER_10 = 0x0001,
        Bridge_E_Dongle = 0x0002,
    }

    public class Delegate : NativeApiFunction.Delegate
    {
        public static Delegate Instance { get; } = new();
    }

    /// <summary>
    /// Filled by command 0x2000; the name field carries the firmware version text.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SytemexDeviceInformation
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
        public byte[] name;
    }

    /// <summary>
    /// Command 0x2001: the ANSI path of the file in, its size and 9-byte version text out.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SytemexOtaFirmwareInfo
    {
        public IntPtr filePath;
        public uint size;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        public byte[] version;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void FirmwareUpdateStatusCallback(byte percentage);

    /// <summary>
    /// Command 0x2002: the ANSI path of the file and a FirmwareUpdateStatusCallback pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SytemexOtaUpdate
    {
        public IntPtr filePath;
        public IntPtr callback;
    }

    /// <summary>
    /// The device argument of an update link to a child behind a Bridge-E dongle: the dongle's
    /// UTF-16 path, the child's address type and MAC.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BridgeEDeviceInfo
    {
        public IntPtr hid_interface_handle;
        public byte addr_type;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] mac_addr;
    }

    /// <summary>
    /// The device argument of a BLE update link: the address, most significant byte first, the
    /// GATT UUIDs as 37-wchar texts and the connect timeout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WinBleDeviceInfo
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] address;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 37, ArraySubType = UnmanagedType.U2)]
        public char[] serviceUuid;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 37, ArraySubType = UnmanagedType.U2)]
        public char[] writeCharacteristicUuid;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 37, ArraySubType = UnmanagedType.U2)]
        public char[] readCharacteristicUuid;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 37, ArraySubType = UnmanagedType.U2)]
        public char[] notifyCharacteristicUuid;
        public uint connectTimeoutMs;
    }
}
