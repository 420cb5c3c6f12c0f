/*
 * Starts and stops a receiver's read monitoring through the driver API and tracks whether
 * monitoring is running, along with two separate pause reasons. One is an explicit pause set by
 * PauseIfActive and cleared by ResumeIfNeeded. The other is a counted, nestable pause from
 * CreatePauseScope, which ends when the last scope is disposed. Monitoring restarts only when no
 * scope is open, no explicit pause is pending and the hardware state is not Invalid. Every start,
 * including each resume, first runs the optional before-start action through a re-entry guard, and
 * a refused guard cancels that start. StartMonitoring and StopMonitoring reset all pause
 * bookkeeping.
 */
using Sytemex.ErrorCollector;
using PlusSeriesHardwareService.Models.M_ER10;

namespace DeviceControl.HW.Plus.M_ER10;

internal sealed class ReadMonitoringCoordinator
{
    /// <summary>
    /// Dispose releases the count only once, even if called repeatedly or from several threads,
    /// because Interlocked.Exchange gives the owner to the first caller only.
    /// </summary>
    private sealed class PauseScope : IDisposable
    {
        public static IDisposable Noop { get; } = new NoopScope();

        private ReadMonitoringCoordinator? _owner;

        public PauseScope(ReadMonitoringCoordinator owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            var owner = Interlocked.Exchange(ref _owner, null);
            owner?.ReleasePauseScope();
        }

        private sealed class NoopScope : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }

    /// <summary>
    /// The delegates are called on every use, so the current driver API, hardware state and
    /// instance path apply rather than values captured at construction.
    /// </summary>
    private readonly Func<IBridgeEDriverApi> _getBridgeEDriverApi;
    private readonly Func<HwState> _getState;
    private readonly Func<string> _getDeviceInstancePath;
    private readonly IErrorLogger _log;
    private readonly Action? _beforeStartMonitoringAction;
    /// <summary>
    /// Stored as 1/0 ints so they can be used with Volatile and Interlocked.
    /// </summary>
    private int _isReadMonitoringActive;
    private int _isExplicitlyPaused;
    private readonly object _pauseScopeLock = new();
    /// <summary>
    /// Number of open scopes; changed only under _pauseScopeLock.
    /// </summary>
    private int _pauseScopeCount;
    private int _isReadMonitoringPausedByScope;
    /// <summary>
    /// Set while any thread runs the before-start action; the AsyncLocal below marks the flow that
    /// is inside the action, to catch re-entry from the action itself.
    /// </summary>
    private int _isExecuteBeforeStartMonitoringAction;
    private readonly AsyncLocal<bool> _isInBeforeStartMonitoringAction = new();

    public ReadMonitoringCoordinator(
        Func<IBridgeEDriverApi> getBridgeEDriverApi,
        Func<HwState> getState,
        Func<string> getDeviceInstancePath,
        IErrorLogger log,
        Action? beforeStartMonitoringAction = null)
    {
        _getBridgeEDriverApi = getBridgeEDriverApi;
        _getState = getState;
        _getDeviceInstancePath = getDeviceInstancePath;
        _log = log;
        _beforeStartMonitoringAction = beforeStartMonitoringAction;
    }

    /// <summary>
    /// Returns false without running the action if another caller is already running it or if
    /// called from inside the action on the same async flow. It returns true when no action was
    /// supplied. The finally block clears both flags even if the action throws, and the exception
    /// still reaches the caller.
    /// </summary>
    private bool ExecuteBeforeStartMonitoringActionSafely()
    {
        if (_isInBeforeStartMonitoringAction.Value ||
            Interlocked.CompareExchange(ref _isExecuteBeforeStartMonitoringAction, 1, 0) != 0)
        {
            return false;
        }

        _isInBeforeStartMonitoringAction.Value = true;
        try
        {
            _beforeStartMonitoringAction?.Invoke();
        }
        finally
        {
            _isInBeforeStartMonitoringAction.Value = false;
            Interlocked.Exchange(ref _isExecuteBeforeStartMonitoringAction, 0);
        }

        return true;
    }

    public bool StartMonitoring()
    {
        if (!ExecuteBeforeStartMonitoringActionSafely())
        {
            return false;
        }

        // On failure none of the flags change, so the coordinator stays in its previous state.
        if (!_getBridgeEDriverApi().StartReadMonitoring(_getDeviceInstancePath()))
        {
            _log.LogError(
                $"[ER10DeviceControl] Failed to start read monitoring or setup connection event callback. Device:{_getDeviceInstancePath()}",
                nameof(StartMonitoring));
            return false;
        }

        // Any scope still open when this runs finds the count at zero on Dispose and does nothing.
        Volatile.Write(ref _isReadMonitoringActive, 1);
        Volatile.Write(ref _isExplicitlyPaused, 0);
        Volatile.Write(ref _isReadMonitoringPausedByScope, 0);
        // Recovery path: if a scope state was not cleared correctly, restart logical pause scope counting.
        Volatile.Write(ref _pauseScopeCount, 0);
        return true;
    }

    public void StopMonitoring()
    {
        // The driver is told to stop only if monitoring is believed to be running, but the flags
        // are reset even when the driver call fails.
        if (Volatile.Read(in _isReadMonitoringActive) == 1)
        {
            if (!_getBridgeEDriverApi().StopReadMonitoring(_getDeviceInstancePath()))
            {
                _log.LogError(
                    $"[ER10DeviceControl] Failed to stop read monitoring. Device:{_getDeviceInstancePath()}",
                    nameof(StopMonitoring));
            }
        }

        Volatile.Write(ref _isReadMonitoringActive, 0);
        Volatile.Write(ref _isExplicitlyPaused, 0);
        Volatile.Write(ref _isReadMonitoringPausedByScope, 0);
        // Recovery path: explicit stop must force a clean pause-scope state.
        Volatile.Write(ref _pauseScopeCount, 0);
    }

    /// <summary>
    /// When monitoring is inactive, only the explicit flag is recorded, which stops a later scope
    /// release from starting monitoring. If the driver stop fails, it returns false with the flag
    /// cleared and monitoring still marked active.
    /// </summary>
    public bool PauseIfActive()
    {
        if (Volatile.Read(in _isReadMonitoringActive) == 0)
        {
            Volatile.Write(ref _isExplicitlyPaused, 1);
            return true;
        }

        if (!_getBridgeEDriverApi().StopReadMonitoring(_getDeviceInstancePath()))
        {
            _log.LogError(
                $"[ER10DeviceControl] Failed to stop read monitoring before explicit pause. Device:{_getDeviceInstancePath()}",
                nameof(PauseIfActive));
            Volatile.Write(ref _isExplicitlyPaused, 0);
            return false;
        }

        Volatile.Write(ref _isReadMonitoringActive, 0);
        Volatile.Write(ref _isExplicitlyPaused, 1);

        return true;
    }

    public IDisposable CreatePauseScope()
    {
        lock (_pauseScopeLock)
        {
            _pauseScopeCount++;
            // Nested scope: the outermost scope already dealt with the driver, so only the count
            // changes.
            if (_pauseScopeCount > 1)
            {
                return new PauseScope(this);
            }

            // Nothing to stop, but when this outermost scope is released, the release path starts
            // monitoring if it is inactive, the hardware state allows it and no explicit pause is
            // pending.
            if (Volatile.Read(in _isReadMonitoringActive) == 0)
            {
                Volatile.Write(ref _isReadMonitoringPausedByScope, 0);
                return new PauseScope(this);
            }

            // On failure the increment is undone and null is returned instead of a scope.
            if (!_getBridgeEDriverApi().StopReadMonitoring(_getDeviceInstancePath()))
            {
                _pauseScopeCount--;
                _log.LogError(
                    $"[ER10DeviceControl] Failed to stop read monitoring for scoped pause. Device:{_getDeviceInstancePath()}",
                    nameof(CreatePauseScope));
                return null!;
            }

            Volatile.Write(ref _isReadMonitoringActive, 0);
            Volatile.Write(ref _isReadMonitoringPausedByScope, 1);
            return new PauseScope(this);
        }
    }

    /// <summary>
    /// The count check ignores releases of scopes that outlived a Start or Stop reset. Driver calls
    /// happen after the lock is left, so they do not block other scope creation.
    /// </summary>
    private void ReleasePauseScope()
    {
        lock (_pauseScopeLock)
        {
            if (_pauseScopeCount <= 0)
            {
                return;
            }

            _pauseScopeCount--;
            if (_pauseScopeCount > 0)
            {
                return;
            }
        }

        Volatile.Write(ref _isReadMonitoringPausedByScope, 0);
        // The restart is left to ResumeIfNeeded when an explicit pause is pending.
        if (_getState() == HwState.Invalid ||
            Volatile.Read(in _isExplicitlyPaused) == 1)
        {
            return;
        }

        if (Volatile.Read(in _isReadMonitoringActive) == 1)
        {
            return;
        }

        if (!ExecuteBeforeStartMonitoringActionSafely())
        {
            return;
        }

        if (!_getBridgeEDriverApi().StartReadMonitoring(_getDeviceInstancePath()))
        {
            _log.LogError(
                $"[ER10DeviceControl] Failed to resume read monitoring after scoped pause. Device:{_getDeviceInstancePath()}",
                nameof(ReleasePauseScope));
            return;
        }

        Volatile.Write(ref _isReadMonitoringActive, 1);
    }

    /// <summary>
    /// Stops monitoring only if it was running, runs the callback, then restarts only what it
    /// stopped; the scope count and the explicit flag are not touched. Returns false if the stop
    /// fails (the callback is then not run) or if the resume fails. Exceptions from the callback
    /// propagate after the resume attempt in finally.
    /// </summary>
    public bool ExecuteWithMonitoringPaused(Action callback)
    {
        ArgumentNullException.ThrowIfNull(callback);

        var wasMonitoringActive = Volatile.Read(in _isReadMonitoringActive) == 1;
        if (wasMonitoringActive && !_getBridgeEDriverApi().StopReadMonitoring(_getDeviceInstancePath()))
        {
            _log.LogError(
                $"[ER10DeviceControl] Failed to stop read monitoring before callback execution. Device:{_getDeviceInstancePath()}",
                nameof(ExecuteWithMonitoringPaused));
            return false;
        }

        if (wasMonitoringActive)
        {
            Volatile.Write(ref _isReadMonitoringActive, 0);
        }

        var resumeSucceeded = true;

        try
        {
            callback();
        }
        finally
        {
            // If the hardware became Invalid during the callback, monitoring stays stopped and the
            // method still returns true.
            if (wasMonitoringActive && _getState() != HwState.Invalid)
            {
                if (!ExecuteBeforeStartMonitoringActionSafely())
                {
                    resumeSucceeded = false;
                }
                else if (!_getBridgeEDriverApi().StartReadMonitoring(_getDeviceInstancePath()))
                {
                    _log.LogError(
                        $"[ER10DeviceControl] Failed to resume read monitoring after callback execution. Device:{_getDeviceInstancePath()}",
                        nameof(ExecuteWithMonitoringPaused));
                    resumeSucceeded = false;
                }
                else
                {
                    Volatile.Write(ref _isReadMonitoringActive, 1);
                }
            }
        }

        return resumeSucceeded;
    }

    public void ResumeIfNeeded()
    {
        // Returns early unless there is an explicit pause to clear and monitoring is inactive.
        if (Volatile.Read(in _isExplicitlyPaused) == 0 ||
            Volatile.Read(in _isReadMonitoringActive) == 1)
        {
            return;
        }

        // The flag is cleared before the checks below, so when an open scope defers the restart,
        // that scope's release can start monitoring later.
        Volatile.Write(ref _isExplicitlyPaused, 0);
        if (_getState() == HwState.Invalid ||
            Volatile.Read(in _pauseScopeCount) > 0)
        {
            return;
        }

        if (!ExecuteBeforeStartMonitoringActionSafely())
        {
            return;
        }

        if (!_getBridgeEDriverApi().StartReadMonitoring(_getDeviceInstancePath()))
        {
            _log.LogError(
                $"[ER10DeviceControl] Failed to resume read monitoring after explicit pause. Device:{_getDeviceInstancePath()}",
                nameof(ResumeIfNeeded));
            return;
        }

        Volatile.Write(ref _isReadMonitoringActive, 1);
    }
}
