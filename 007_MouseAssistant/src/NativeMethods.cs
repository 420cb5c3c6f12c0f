/*
 * user32 calls the tray icon uses to hand the focus to the desktop when its menu closes.
 */
using System;
using System.Runtime.InteropServices;

namespace MouseAssistant
{
    internal static class NativeMethods
    {
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetDesktopWindow();

        [DllImport("user32.dll")]
        internal static extern IntPtr GetForegroundWindow();
    }
}
