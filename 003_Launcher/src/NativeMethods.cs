/*
 * Declares the user32 functions and constants used to restore and focus a window and to read and
 * write the foreground lock timeout.
 */
using System;
using System.Runtime.InteropServices;

namespace Launcher
{
    internal class NativeMethods
    {
        internal const int SW_RESTORE = 9;
        internal const uint SPI_GETFOREGROUNDLOCKTIMEOUT = 0x2000;
        internal const uint SPI_SETFOREGROUNDLOCKTIMEOUT = 0x2001;
        internal const int SPIF_SENDCHANGE = 2;

        [DllImport("user32.dll")]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        internal static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// pvParam is an IntPtr because the get action needs a buffer address and the set action
        /// takes the timeout value itself.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool SystemParametersInfo(
            uint uiAction,
            uint uiParam,
            IntPtr pvParam,
            uint fWinIni);
    }
}
