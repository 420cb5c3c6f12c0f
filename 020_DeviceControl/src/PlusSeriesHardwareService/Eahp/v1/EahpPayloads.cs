/*
 * The fixed-layout EAHP reply payloads EahpApi decodes with its BytesToStruct: byte-packed,
 * little-endian records whose marshalled size is also the reply size EahpApi asks for. EahpCsFIdInfo
 * is the decoded form of a function-info reply (header, data, UTF-16 name), and EahpStepRange one
 * start/step/count record of the available DPI list.
 */
#nullable enable
using System.Runtime.InteropServices;

namespace PlusSeriesHardwareService.Eahp.v1
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EahpCsCPortDeviceIdentifier
    {
        public ushort VendorId;
        public ushort ProductId;
        public ushort Revision;
        public byte FwVersionMajor;
        public byte FwVersionMinor;
        public byte FwVersionPatch;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] MacAddress;
        public byte ConnectionNo;
    }

    /// <summary>
    /// ConnectionState is the packed power word PowerStateHelper unpacks.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EahpCsCPortPowerStatus
    {
        public ushort ConnectionState;
        public byte BatteryLevel;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EahpCsPListPairedState
    {
        public byte WiredMax;
        public byte WirelessMax;
        public byte BluetoothMax;
        public byte WiredBitMask;
        public byte WirelessBitMask;
        public byte BluetoothBitMask;
    }

    /// <summary>
    /// Size is the number of valid entries of List, Index the selected one; the write form of
    /// the same record is built by EahpApi.SetRecordTargetReadWrite.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EahpCsCSetRecordTarget
    {
        public byte Size;
        public byte Index;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] List;
    }

    /// <summary>
    /// Count followed by eight enable flags, as EahpApi.SetWiredPriority writes it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EahpCsCSetWiredPriority
    {
        public byte Count;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] Enable;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EahpCsHStorageInfo
    {
        public uint TotalSize;
        public uint UsedSize;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EahpCsFCustomIdStorageInfo
    {
        public ushort MaxBlocks;
        public ushort UsedBlocks;
        public ushort MaxMacroSize;
        public ushort MaxNameSize;
    }

    /// <summary>
    /// Head of a function-info reply; DataSize bytes of data and NameSize bytes of name follow.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EahpCsFIdInfoHeader
    {
        public ushort FunctionId;
        public ushort DataSize;
        public ushort NameSize;
    }

    public struct EahpCsFIdInfo
    {
        public ushort FunctionId;
        public string Name;
        public byte[] Data;
    }

    /// <summary>
    /// One event-operation record, the 7-byte form EahpApi.SetEventOperation writes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EahpCsFpEventOperation
    {
        public byte PhysicalInputId;
        public byte ButtonType;
        public ushort BitId;
        public byte ExecuteMethod;
        public ushort FunctionId;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EahpCmScrollByCursor
    {
        public ushort Up;
        public ushort Down;
        public ushort Left;
        public ushort Right;
    }

    /// <summary>
    /// The DPI setting of a profile: the selected index and the selection list, in the count plus
    /// ten values form of EahpApi.SetDpiSettings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EahpCmFpDoDpi
    {
        public byte Index;
        public byte Count;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public ushort[] List;
    }

    public struct EahpStepRange
    {
        public ushort Start;
        public ushort Step;
        public ushort Count;

        /// <summary>
        /// The Count values of the range: Start, Start + Step, and so on.
        /// </summary>
        public readonly object[] ToObjectArray()
        {
            var values = new object[Count];
            for (int i = 0; i < Count; i++)
            {
                values[i] = Start + (i * Step);
            }
            return values;
        }
    }
}
