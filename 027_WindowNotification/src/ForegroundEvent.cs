/*
 * Reports every change of the foreground window with the image path of its process and its window
 * class, through an out-of-context WinEvent hook. The hook calls back on the thread that enabled
 * it, which must pump messages (the UI thread). DesktopAppPath and DeskTopClassName name the
 * desktop, so callers can tell it from an application.
 */
using System;
using System.Collections.Generic;
using System.Text;
using static WindowNotification.NativeMethods;

namespace WindowNotification
{
    public static class ForegroundEvent
    {
        public delegate void ForegroundEventHandler(string appPath, string className);

        public static event ForegroundEventHandler? UpdateForeground;

        /// <summary>
        /// The process that owns the desktop windows.
        /// </summary>
        public static string DesktopAppPath { get; } = ReferenceSource.AppSwitcher.APP_PATH;

        /// <summary>
        /// Window classes of the desktop: the icon view, and the window that holds it once the
        /// wallpaper has changed.
        /// </summary>
        public static IReadOnlySet<string> DeskTopClassName { get; } = new HashSet<string> { "Progman", "WorkerW" };

        /// <summary>
        /// Kept in a field so the collector does not free the callback the hook calls.
        /// </summary>
        private static readonly WinEventProc callback = OnWinEvent;

        private static IntPtr hook = IntPtr.Zero;

        public static void EnableEvent()
        {
            if (hook != IntPtr.Zero)
            {
                return;
            }

            hook = SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, IntPtr.Zero, callback, 0, 0, WINEVENT_OUTOFCONTEXT);
        }

        public static void DisableEvent()
        {
            if (hook == IntPtr.Zero)
            {
                return;
            }

            UnhookWinEvent(hook);
            hook = IntPtr.Zero;
        }

        private static void OnWinEvent(IntPtr hWinEventHook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint idEventThread, uint dwmsEventTime)
        {
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            var className = new StringBuilder(256);
            GetClassName(hwnd, className, className.Capacity);
            GetWindowThreadProcessId(hwnd, out var processId);
            UpdateForeground?.Invoke(GetProcessPath(processId), className.ToString());
        }

        /// <summary>
        /// "" when the process cannot be opened or read, such as the system's own processes.
        /// </summary>
        private static string GetProcessPath(uint processId)
        {
            var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
            if (process == IntPtr.Zero)
            {
                return string.Empty;
            }

            try
            {
                var path = new StringBuilder(1024);
                uint size = (uint)path.Capacity;
                return QueryFullProcessImageName(process, 0, path, ref size) ? path.ToString() : string.Empty;
            }
            finally
            {
                CloseHandle(process);
            }
        }
    }
}
