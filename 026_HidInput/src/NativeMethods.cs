/*
 * user32 Raw Input calls and structures for the vendor collection: registering it for a window,
 * reading a WM_INPUT message and the interface path of the device that sent it.
 */
using System;
using System.Runtime.InteropServices;

namespace HidInput
{
    internal static class NativeMethods
    {
        internal const int WM_INPUT = 0x00FF;
        internal const uint RID_INPUT = 0x10000003;
        internal const uint RIDI_DEVICENAME = 0x20000007;
        internal const uint RIM_TYPEHID = 2;
        internal const uint RIDEV_REMOVE = 0x00000001;
        internal const uint RIDEV_PAGEONLY = 0x00000020;
        internal const uint RIDEV_INPUTSINK = 0x00000100;

        /// <summary>
        /// Usage page of the filter driver's vendor collection, one of the HardwareFeature pages
        /// ReferenceSource.DeviceUsage lists, taken whole (usage 0 with RIDEV_PAGEONLY).
        /// </summary>
        internal const ushort VendorUsagePage = 0xFFEF;

        [StructLayout(LayoutKind.Sequential)]
        internal struct RAWINPUTDEVICE
        {
            public ushort usUsagePage;
            public ushort usUsage;
            public uint dwFlags;
            public IntPtr hwndTarget;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct RAWINPUTHEADER
        {
            public uint dwType;
            public uint dwSize;
            public IntPtr hDevice;
            public IntPtr wParam;
        }

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] rawInputDevices, uint numDevices, uint size);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern uint GetRawInputData(IntPtr hRawInput, uint command, byte[]? data, ref uint size, uint sizeHeader);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern uint GetRawInputDeviceInfo(IntPtr hDevice, uint command, char[]? data, ref uint size);
    }
}
