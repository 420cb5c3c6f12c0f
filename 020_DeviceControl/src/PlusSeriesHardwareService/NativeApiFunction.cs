/*
 * The function side of the Plus series native layer: the product codes a link is opened for, the
 * operate_cmd function codes of the Bridge-E dongle and of the EAHP pass-through, the structures
 * those commands fill, and Delegate, the INativeApi bound to SytemexAgentService.dll. g_destroy_link
 * is called through MappDriver's own import of it; g_initialize_link and operate_cmd are imported
 * here because the device argument is a pointer (a UTF-16 path or a device structure), and the
 * results are this namespace's ShortBindInformation and ElApiErrorCode.
 */
using System.Runtime.InteropServices;

namespace PlusSeriesHardwareService;

public static class NativeApiFunction
{
    /// <summary>
    /// Product codes a link is opened for; the device settings carry them as numbers.
    /// HardwareService keys the Bridge-E factories by the value 1.
    /// </summary>
    public enum ProductCode : ushort
    {
        Telink_M_ER_10 = 0x0001,
        Bridge_E_Dongle = 0x0002,
    }

    /// <summary>
    /// operate_cmd function codes. BridgeEApiBase passes 0x3006 (register the protocol-event
    /// callback) and 0x300E (paired device by index) as raw numbers, and HardwareService reads the
    /// dongle MAC with a raw 0x300C. Eahp carries one EAHP request frame (EahpCommandExecutor).
    /// </summary>
    public enum Function : ushort
    {
        Eahp = 0x1000,
        DongleStartScan = 0x3000,
        DongleStopScan = 0x3001,
        DonglePair = 0x3002,
        DongleUnpair = 0x3003,
        DongleGetPinCode = 0x3004,
        StartReadMonitoring = 0x3007,
        StopReadMonitoring = 0x3008,
        GetReadMonitoringStatus = 0x3009,
        DongleGetDongleMacAddress = 0x300C,
        DongleGetPairedDeviceCount = 0x300D,
        DongleGetDeviceStatus = 0x300F,
    }

    /// <summary>
    /// One paired device of the dongle. Without Pack the struct is 12 bytes, so the reply of
    /// 0x300E, an index byte followed by 2 + 2 + 6 + 1 bytes, fills the 12-byte buffer exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TelinkPairedDeviceInfo
    {
        public ushort vid;
        public ushort pid;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] mac_address;
        public byte addr_type;
    }

    /// <summary>
    /// The device argument of g_initialize_link for a BLE device.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct WinBleEahpDeviceInfo
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] address;
    }

    /// <summary>
    /// The INativeApi of SytemexAgentService.dll. NativeApiUpdate.Delegate is the same binding.
    /// </summary>
    public class Delegate : INativeApi
    {
        [DllImport("SytemexAgentService.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "g_initialize_link")]
        private static extern ShortBindInformation g_initialize_link(IntPtr device, byte reportId, ushort productCode);

        [DllImport("SytemexAgentService.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "operate_cmd")]
        private static extern ElApiErrorCode operate_cmd(IntPtr device, uint transmissionId, uint function, IntPtr data, uint length);

        public ShortBindInformation InitializeLink(IntPtr device, byte reportId, ushort productCode)
            => g_initialize_link(device, reportId, productCode);

        public ElApiErrorCode OperateCmd(IntPtr device, uint transmissionId, ushort function, IntPtr data, uint length)
            => operate_cmd(device, transmissionId, function, data, length);

        public bool DestroyLink(uint transmissionId) => MappDriver.NativeMethods.SytemexAgentDestroy(transmissionId);
    }
}
