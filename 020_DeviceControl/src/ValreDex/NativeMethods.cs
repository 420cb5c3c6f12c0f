/*
 * Declares kernel32 calls for loading a native DLL at run time, finding its exported functions by
 * name and unloading it, plus reading the machine's processor architecture. The handle from
 * LoadLibrary is what GetProcAddress and FreeLibrary take, and zero means failure.
 */
using System;
using System.Runtime.InteropServices;

namespace ValreDex
{
    public static class NativeMethods
    {
        [DllImport("kernel32.dll")]
        internal static extern nint LoadLibrary(string dllFilePath);
        [DllImport("kernel32.dll")]
        internal static extern nint GetProcAddress(nint module, string functionName);
        [DllImport("kernel32.dll")]
        internal static extern bool FreeLibrary(nint module);

        /// <summary>
        /// Unlike GetSystemInfo, this reports the real machine architecture even when a 32-bit
        /// process runs under WOW64.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);

        /// <summary>
        /// Values are compared against SYSTEM_INFO.wProcessorArchitecture.
        /// </summary>
        internal enum ProcessorArchitecture : ushort
        {
            PROCESSOR_ARCHITECTURE_INTEL = 0,
            PROCESSOR_ARCHITECTURE_ARM = 5,
            PROCESSOR_ARCHITECTURE_IA64 = 6,
            PROCESSOR_ARCHITECTURE_AMD64 = 9,
            PROCESSOR_ARCHITECTURE_ARM64 = 12,
            PROCESSOR_ARCHITECTURE_UNKNOWN = 0xffff
        }
        /// <summary>
        /// Field order and types must follow the Win32 SYSTEM_INFO layout because Windows fills it
        /// by ref.
        /// </summary>
        internal struct SYSTEM_INFO
        {
            public ushort wProcessorArchitecture;
            public ushort wReserved;
            public uint dwPageSize;
            public nint lpMinimumApplicationAddress;
            public nint lpMaximumApplicationAddress;
            public nint dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public ushort wProcessorLevel;
            public ushort wProcessorRevision;
        }
    }
}
