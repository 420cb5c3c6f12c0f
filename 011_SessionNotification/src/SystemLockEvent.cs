/*
 * Turns Windows session-change messages into .NET events. The caller supplies a message-only
 * window and a logger. EnableSessionChangeWatch hooks the window's message procedure and registers
 * that window for session notifications, and DisableSessionChangeWatch unregisters it and removes
 * the hook. While registered, OnSessionChangeProcedure decodes each session-change message and
 * raises Lock, UnLock, ConsoleConnect or ConsoleDisconnect, logging each one.
 */
using System;
using System.Windows.Interop;
using Sytemex.ErrorCollector;
using WindowHandle;

namespace SessionNotification;

public class SystemLockEvent
{
    public delegate void EventHandler();

    private readonly IErrorLogger log;
    private readonly IMessageOnlyWindow message;

    public SystemLockEvent(IMessageOnlyWindow messageWindow, IErrorLogger logger)
    {
        log = logger;
        message = messageWindow;
    }

    public event EventHandler Lock;
    public event EventHandler UnLock;
    public event EventHandler ConsoleConnect;
    public event EventHandler ConsoleDisconnect;

    public void EnableSessionChangeWatch()
    {
        // A zero handle is treated as a window that isn't ready, so nothing is hooked or
        // registered and the caller only sees the logged error.
        if (message.Handle == IntPtr.Zero)
        {
            log.LogError("[SystemLockEvent] Failed.", nameof(EnableSessionChangeWatch), 69);
            return;
        }

        // The hook is attached before registering, so notifications that arrive right after
        // registration already reach the procedure.
        message.AddHook(OnSessionChangeProcedure);
        NativeMethods.WTSRegisterSessionNotification(message.Handle, 0);
        log.LogInformation("[SystemLockEvent] Success.", nameof(EnableSessionChangeWatch), 80);
    }

    public bool DisableSessionChangeWatch()
    {
        if (message.Handle == IntPtr.Zero)
        {
            log.LogError("[SystemLockEvent] MessageWindow is not initialized.", nameof(DisableSessionChangeWatch), 91);
            return false;
        }

        // The hook is removed only when unregistration succeeds. On failure the hook stays
        // attached and false is returned.
        if (NativeMethods.WTSUnRegisterSessionNotification(message.Handle))
        {
            message.RemoveHook(OnSessionChangeProcedure);
            log.LogInformation("[SystemLockEvent] Unregister success.", nameof(DisableSessionChangeWatch), 98);
            return true;
        }
        log.LogError("[SystemLockEvent] Unknown error occurred.", nameof(DisableSessionChangeWatch), 102);
        return false;
    }

    private IntPtr OnSessionChangeProcedure(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Other messages return zero with handled left false, so normal processing continues.
        if (msg != NativeMethods.WM_WTSSESSION_CHANGE) return IntPtr.Zero;
        // Reason codes outside the four cases below fall through the switch and raise no event.
        var sessionNotification = (NativeMethods.WTSSession)wParam.ToInt32();
        switch (sessionNotification)
        {
            case NativeMethods.WTSSession.WTS_CONSOLE_CONNECT:
                log.LogInformation("[SystemLockEvent] WTS_SESSION_CONSOLE_CONNECT", nameof(OnSessionChangeProcedure), 126);
                ConsoleConnect?.Invoke();
                break;
            case NativeMethods.WTSSession.WTS_CONSOLE_DISCONNECT:
                log.LogInformation("[SystemLockEvent] WTS_CONSOLE_DISCONNECT", nameof(OnSessionChangeProcedure), 130);
                ConsoleDisconnect?.Invoke();
                break;
            case NativeMethods.WTSSession.WTS_SESSION_LOCK:
                log.LogInformation("[SystemLockEvent] WTS_SESSION_LOCK", nameof(OnSessionChangeProcedure), 134);
                Lock?.Invoke();
                break;
            case NativeMethods.WTSSession.WTS_SESSION_UNLOCK:
                log.LogInformation("[SystemLockEvent] WTS_SESSION_UNLOCK", nameof(OnSessionChangeProcedure), 138);
                UnLock?.Invoke();
                break;
        }

        return IntPtr.Zero;
    }
}
