/*
 * The native link layer of the Plus series: INativeApi opens a link for a device pointer and a
 * product code, sends one command with a data buffer on that link, and closes it again. It is the
 * g_initialize_link / operate_cmd / g_destroy_link trio of SytemexAgentService.dll, so the bind
 * result and the error codes have the same layout and numbering as in 010 MappDriver/NativeMethods:
 * ShortBindInformation is an int type plus a uint id, a zeroed result reads as Unknown (no such
 * device), and ElApiErrorCode counts up from Success = 0. NativeApiFunction.Delegate and
 * NativeApiUpdate.Delegate are the implementations bound to the DLL.
 */
using System.Runtime.InteropServices;

namespace PlusSeriesHardwareService;

public interface INativeApi
{
    ShortBindInformation InitializeLink(IntPtr device, byte reportId, ushort productCode);

    ElApiErrorCode OperateCmd(IntPtr device, uint transmissionId, ushort function, IntPtr data, uint length);

    bool DestroyLink(uint transmissionId);
}

/// <summary>
/// The value g_initialize_link returns: 4 + 4 = 8 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ShortBindInformation
{
    public TransmissionType transmissionType;
    public uint transmissionId;
}

/// <summary>
/// The kind of link the driver opened. Invalid and Unknown carry MappDriver's values; every kind
/// of a usable device link is positive.
/// </summary>
public enum TransmissionType : int
{
    Invalid = -1,
    Unknown = 0x00,
    Hid = 0x01,
    BleDevice = 0x02,
    BridgeEHidDevice = 0x03,
    BridgeEBleDevice = 0x04,
}

/// <summary>
/// The driver's error numbers, in MappDriver's order: Success is 0 and the rest count up from it.
/// </summary>
public enum ElApiErrorCode : int
{
    Success = 0,
    InvalidStatus,
    BufferShortage,
    TransmissionIdNotAvailable,
    ProfileIdNotAvailable,
    ThreadLockTimeout,
    InitializeFailed,
    InvalidId,
    OtaDataUncomplete,
    OtaSaveFailed,
    InvalidParameter,
    MacroSendFailed,
    DestroyFailed,
    OpenDevice,
    CloseDevice,
    CtlSendFailed,
    InternalProcess,
}
