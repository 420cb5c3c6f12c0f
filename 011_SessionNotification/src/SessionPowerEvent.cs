/*
 * Turns Windows session and power messages arriving at a message-only window into plain .NET
 * events. EnableSessionChangeWatch hooks OnSessionChangeProcedure into the window and registers
 * the window's handle for session-change and suspend/resume notifications, and
 * DisableSessionChangeWatch undoes both. The hook decodes WM_QUERYENDSESSION, WM_WTSSESSION_CHANGE
 * and WM_POWERBROADCAST, logs each recognised case and raises the matching event. The window needs
 * a non-zero handle before either method runs, and the suspend/resume registration handle is kept
 * in a field between the two calls.
 */
using System;
using System.Windows.Interop;
using Sytemex.ErrorCollector;
using WindowHandle;
using static SessionNotification.NativeMethods;

namespace SessionNotification
{
    public class SessionPowerEvent
    {
        private readonly IErrorLogger log;
        private readonly IMessageOnlyWindow message;
        /// <summary>
        /// Stays IntPtr.Zero while standby registration is absent or has been undone, which lets
        /// DisableSessionChangeWatch skip unregistering.
        /// </summary>
        private IntPtr modernStandbyHandle = IntPtr.Zero;

        public SessionPowerEvent(IMessageOnlyWindow messageWindow, IErrorLogger logger)
        {
            this.log = logger;
            this.message = messageWindow;
        }

        /// <summary>
        /// Handlers take no arguments, so subscribers learn only which transition happened, not
        /// session IDs or power data.
        /// </summary>
        public delegate void EventHandler();

        public event EventHandler? Lock;
        public event EventHandler? UnLock;
        public event EventHandler? ConsoleConnect;
        public event EventHandler? ConsoleDisconnect;
        public event EventHandler? Logon;
        public event EventHandler? Logoff;
        public event EventHandler? Sleep;
        public event EventHandler? WakeUp;

        public void EnableSessionChangeWatch()
        {
            // Without a window handle there is nothing to hook or register, so the method logs and
            // returns without changing any state.
            if (message.Handle == IntPtr.Zero)
            {
                this.log.LogError($"[SystemLockEvent] Failed.", nameof(EnableSessionChangeWatch));
                return;
            }

            message.AddHook(OnSessionChangeProcedure);
            WTSRegisterSessionNotification(message.Handle, NOTIFY_FOR_THIS_SESSION);

            // Register for Modern Standby (S0ix) power events
            modernStandbyHandle = RegisterSuspendResumeNotification(message.Handle, DEVICE_NOTIFY_WINDOW_HANDLE);
            // A failed standby registration is logged only as a warning and does not undo the hook
            // or the session registration.
            if (modernStandbyHandle == IntPtr.Zero)
            {
                this.log.LogWarning("[SessionPowerEvent] RegisterSuspendResumeNotification failed. Modern Standby events may not be detected.", nameof(EnableSessionChangeWatch));
            }
            else
            {
                this.log.LogInformation("[SessionPowerEvent] Modern Standby notification registered successfully.", nameof(EnableSessionChangeWatch));
            }
        }

        public bool DisableSessionChangeWatch()
        {
            if (message.Handle == IntPtr.Zero)
            {
                this.log.LogError($"[SessionPowerEvent] MessageWindow is not initialized.", nameof(DisableSessionChangeWatch));
                return false;
            }

            // Both unregister steps are attempted even if the first fails; result becomes false if
            // either one fails.
            bool result = true;

            // Unregister Modern Standby notification
            if (modernStandbyHandle != IntPtr.Zero)
            {
                if (UnregisterSuspendResumeNotification(modernStandbyHandle))
                {
                    // Clearing the field makes a later call skip this block instead of passing a
                    // handle that is no longer registered.
                    modernStandbyHandle = IntPtr.Zero;
                }
                else
                {
                    this.log.LogError($"[SessionPowerEvent] Failed to unregister Modern Standby notification.", nameof(DisableSessionChangeWatch));
                    result = false;
                }
            }

            if (!WTSUnRegisterSessionNotification(message.Handle))
            {
                this.log.LogError($"[SessionPowerEvent] Unknown error occurred.", nameof(DisableSessionChangeWatch));
                result = false;
            }
            else
            {
                // The hook is removed only after WTS unregistration succeeds, so a failed call
                // leaves the window still dispatching to this object.
                message.RemoveHook(OnSessionChangeProcedure);
            }

            return result;
        }

        private IntPtr OnSessionChangeProcedure(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref Boolean handled)
        {
            if (msg == WM_QUERYENDSESSION)
            {
                // ENDSESSION_LOGOFF widens to the long 0x80000000, so the AND is either 0 or
                // 2147483648. For example, lParam 0x80000000 raises Logoff, while lParam 0 (a
                // shutdown) raises nothing.
                if ((lParam.ToInt64() & ENDSESSION_LOGOFF) > 0)
                {
                    this.log.LogInformation("[SessionPowerEvent] WM_QUERYENDSESSION - User logoff requested", nameof(OnSessionChangeProcedure));
                    Logoff?.Invoke();
                }
                // A non-zero return tells Windows that this window does not object to the session
                // ending.
                return new IntPtr(1);
            }
            else
            if (msg == WM_WTSSESSION_CHANGE)
            {
                // wParam carries the WTS_* change code; codes without a case, such as remote
                // connect or session create, are ignored.
                switch ((NativeMethods.WTSSession)wParam.ToInt32())
                {
                    case NativeMethods.WTSSession.WTS_CONSOLE_CONNECT:
                        this.log.LogInformation("[SessionPowerEvent] WTS_SESSION_CONSOLE_CONNECT", nameof(OnSessionChangeProcedure));
                        ConsoleConnect?.Invoke();
                        break;
                    case NativeMethods.WTSSession.WTS_CONSOLE_DISCONNECT:
                        this.log.LogInformation("[SessionPowerEvent] WTS_CONSOLE_DISCONNECT", nameof(OnSessionChangeProcedure));
                        ConsoleDisconnect?.Invoke();
                        break;
                    case NativeMethods.WTSSession.WTS_SESSION_LOGON:
                        this.log.LogInformation("[SessionPowerEvent] WTS_SESSION_LOGON", nameof(OnSessionChangeProcedure));
                        Logon?.Invoke();
                        break;
                    case NativeMethods.WTSSession.WTS_SESSION_LOCK:
                        this.log.LogInformation("[SessionPowerEvent] WTS_SESSION_LOCK", nameof(OnSessionChangeProcedure));
                        Lock?.Invoke();
                        break;
                    case NativeMethods.WTSSession.WTS_SESSION_UNLOCK:
                        this.log.LogInformation("[SessionPowerEvent] WTS_SESSION_UNLOCK", nameof(OnSessionChangeProcedure));
                        UnLock?.Invoke();
                        break;
                }

                return IntPtr.Zero;
            }
            else
            if (msg == WM_POWERBROADCAST)
            {
                // wParam holds the PBT_* code. For example, 0x4 (PBT_APMSUSPEND) raises Sleep and
                // 0x12 (PBT_APMRESUMEAUTOMATIC) raises WakeUp, while other power events are
                // ignored.
                switch ((uint)wParam)
                {
                    case (uint)NativeMethods.PowerBroadcastType.PBT_APMSUSPEND:
                        this.log.LogInformation("[SessionPowerEvent] PBT_APMSUSPEND (Sleep/Modern Standby)", nameof(OnSessionChangeProcedure));
                        Sleep?.Invoke();
                        break;
                    case (uint)NativeMethods.PowerBroadcastType.PBT_APMRESUMEAUTOMATIC:
                        this.log.LogInformation("[SessionPowerEvent] PBT_APMRESUMEAUTOMATIC (Wake up from sleep/Modern Standby)", nameof(OnSessionChangeProcedure));
                        WakeUp?.Invoke();
                        break;
                }

                return IntPtr.Zero;
            }

            // Any other message returns zero without raising an event.
            return IntPtr.Zero;
        }
    }
}
