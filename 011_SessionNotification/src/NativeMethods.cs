/*
 * Declares the Win32 constants, message numbers and P/Invoke entry points that SessionPowerEvent
 * uses to subscribe a window handle to session-change and suspend/resume notifications. The
 * WtsApi32 pair turns WM_WTSSESSION_CHANGE delivery on and off for the current session. The user32
 * pair does the same for WM_POWERBROADCAST suspend/resume messages. The two enums name the wParam
 * codes those messages carry.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace SessionNotification
{
    internal class NativeMethods
    {
        /// <summary>
        /// Flag passed to WTSRegisterSessionNotification so that only changes in the caller's own
        /// session are delivered.
        /// </summary>
        public const int NOTIFY_FOR_THIS_SESSION = 0;
        public const int WM_WTSSESSION_CHANGE = 0x02B1;
        public const int WM_QUERYENDSESSION = 0x11;
        /// <summary>
        /// Bit in the WM_QUERYENDSESSION lParam that marks a logoff rather than a shutdown; it is
        /// tested with a bitwise AND.
        /// </summary>
        public const uint ENDSESSION_LOGOFF = 0x80000000;
        public const int WM_POWERBROADCAST = 0x0218;
        /// <summary>
        /// Tells RegisterSuspendResumeNotification that the recipient is a window handle, so
        /// notifications arrive as window messages.
        /// </summary>
        public const uint DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;

        [DllImport("WtsApi32.dll")]
        public static extern bool WTSRegisterSessionNotification(
            IntPtr hwnd,
            [MarshalAs(UnmanagedType.U4)] int dwFlags);

        [DllImport("WtsApi32.dll")]
        public static extern bool WTSUnRegisterSessionNotification(IntPtr hwnd);

        /// <summary>
        /// The returned handle must be kept for UnregisterSuspendResumeNotification; IntPtr.Zero
        /// means registration failed.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr RegisterSuspendResumeNotification(IntPtr hRecipient, uint Flags);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UnregisterSuspendResumeNotification(IntPtr RegistrationHandle);

        public enum PowerBroadcastType : uint
        {
            PBT_APMQUERYSUSPEND = 0x0000,
            PBT_APMQUERYSTANDBY = 0x0001,
            PBT_APMQUERYSUSPENDFAILED = 0x0002,
            PBT_APMQUERYSTANDBYFAILED = 0x0003,
            PBT_APMSUSPEND = 0x0004,
            PBT_APMSTANDBY = 0x0005,
            PBT_APMRESUMECRITICAL = 0x0006,
            PBT_APMRESUMESUSPEND = 0x0007,
            PBT_APMRESUMESTANDBY = 0x0008,
            PBT_APMBATTERYLOW = 0x0009,
            PBT_APMPOWERSTATUSCHANGE = 0x000A,
            PBT_APMOEMEVENT = 0x000B,
            PBT_APMRESUMEAUTOMATIC = 0x0012,
            PBT_POWERSETTINGCHANGE = 0x8013,
        }

        public enum WTSSession : uint
        {
            WTS_CONSOLE_CONNECT = 0x1,
            WTS_CONSOLE_DISCONNECT = 0x2,
            WTS_REMOTE_CONNECT = 0x3,
            WTS_REMOTE_DISCONNECT = 0x4,
            WTS_SESSION_LOGON = 0x5,
            WTS_SESSION_LOGOFF = 0x6,
            WTS_SESSION_LOCK = 0x7,
            WTS_SESSION_UNLOCK = 0x8,
            WTS_SESSION_REMOTE_CONTROL = 0x9,
            WTS_SESSION_CREATE = 0xA,
            WTS_SESSION_TERMINATE = 0xB,
        }
    }
}
