/*
 * Runs asynchronous operations under one shared CancellationTokenSource, so a single Cancel aborts
 * every call started since the last Renew. Execute blocks the caller until the result is ready;
 * ExecuteFireAndForget runs on the thread pool and only logs the outcome. Both log cancellation as
 * a warning and other exceptions as errors, with the tag and context string. A canceled source
 * stays canceled until Renew replaces it, so calls made in between are canceled at once.
 */
using Sytemex.ErrorCollector;

namespace DeviceControl.HW.Plus.M_ER10.Helper;

internal class CancelableOperationExecutor : IDisposable
{
    private readonly IErrorLogger _log;
    private readonly Func<string> _contextProvider;
    private readonly string _logTag;
    private bool _disposed;
    private readonly object _lock = new();
    private CancellationTokenSource _cts = new();

    public CancelableOperationExecutor(
        IErrorLogger log,
        Func<string> contextProvider,
        string logTag = "CancelableOperationExecutor")
    {
        _log = log;
        _contextProvider = contextProvider;
        _logTag = logTag;
    }

    /// <summary>
    /// Cancels the current source, which ends any wait on it, before disposing and replacing it.
    /// Unlike Cancel, it throws after Dispose.
    /// </summary>
    public void Renew()
    {
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_cts.IsCancellationRequested)
            {
                _cts.Cancel();
            }
            _cts.Dispose();
            _cts = new CancellationTokenSource();
        }
    }

    public void Cancel()
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }
            if (!_cts.IsCancellationRequested)
            {
                _cts.Cancel();
            }
        }
    }

    public bool Execute(Func<Task<bool>> operation, string operationName)
    {
        CancellationToken token;
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The token is captured under the lock; a later Renew cancels it before disposing its
            // source.
            token = _cts.Token;
        }

        try
        {
            // The token only prevents the start and ends the wait; the operation delegate does not
            // receive it, so after cancellation false is returned while the operation may still be
            // running. GetResult rethrows the inner exception instead of an AggregateException.
            return Task.Run(operation, token).WaitAsync(token).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            _log.LogWarning(
                $"[{_logTag}] Operation canceled. {_contextProvider()} Operation:{operationName}",
                nameof(Execute));
            return false;
        }
        catch (Exception ex)
        {
            _log.LogError(
                $"[{_logTag}] Operation failed. {_contextProvider()} Operation:{operationName} Error:{ex.Message}",
                nameof(Execute));
            return false;
        }
    }

    public void ExecuteFireAndForget(Func<Task> operation, string operationName)
    {
        CancellationToken token;
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }
            token = _cts.Token;
        }

        // If the token is already canceled, Task.Run never starts the lambda, so nothing is
        // logged. Otherwise all exceptions are caught inside, so the discarded task does not
        // fault.
        _ = Task.Run(async () =>
        {
            try
            {
                await operation().WaitAsync(token);
            }
            catch (OperationCanceledException)
            {
                _log.LogWarning(
                    $"[{_logTag}] Operation canceled. {_contextProvider()} Operation:{operationName}",
                    nameof(ExecuteFireAndForget));
            }
            catch (Exception ex)
            {
                _log.LogError(
                    $"[{_logTag}] Operation failed. {_contextProvider()} Operation:{operationName} Error:{ex.Message}",
                    nameof(ExecuteFireAndForget));
            }
        }, token);
    }

    /// <summary>
    /// After this, Execute and Renew throw ObjectDisposedException, while Cancel and
    /// ExecuteFireAndForget return without doing anything.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _cts.Dispose();
        }
    }
}
