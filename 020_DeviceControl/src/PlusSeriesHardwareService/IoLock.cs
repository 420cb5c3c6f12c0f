/*
 * Runs a caller-supplied delegate while holding the read or write side of a shared
 * ReaderWriterLockSlim, waiting at most LockTimeout milliseconds to get it. When the lock cannot
 * be taken, the caller's fallback value is returned and the delegate is not run. That happens when
 * the wait times out, the lock refuses a recursive entry or the lock has been disposed. Exceptions
 * thrown by the delegate itself still propagate after the lock is released.
 */
using System;
using System.Threading;

namespace PlusSeriesHardwareService
{
    public class IoLock
    {
        public ReaderWriterLockSlim IoLockSlim;
        /// <summary>
        /// -1 makes TryEnter wait without limit, so the fallback then comes only from the two
        /// caught exceptions.
        /// </summary>
        public int LockTimeout = -1;
        public delegate TResult LockAction<out TResult>();

        public IoLock(ReaderWriterLockSlim ioLockSlim)
        {
            IoLockSlim = ioLockSlim;
        }

        public TResult ReadAction<TResult>(TResult exResult, LockAction<TResult> action)
        {
            try
            {
                if (!IoLockSlim.TryEnterReadLock(LockTimeout)) return exResult;
            }
            catch (Exception ex) when (ex is LockRecursionException or ObjectDisposedException)
            {
                return exResult;
            }

            try
            {
                return action.Invoke();
            }
            finally
            {
                if (IoLockSlim.IsReadLockHeld) IoLockSlim.ExitReadLock();
            }
        }

        public TResult WriteAction<TResult>(TResult exResult, LockAction<TResult> action)
        {
            try
            {
                if (!IoLockSlim.TryEnterWriteLock(LockTimeout)) return exResult;
            }
            catch (Exception ex) when (ex is LockRecursionException or ObjectDisposedException)
            {
                return exResult;
            }

            try
            {
                return action.Invoke();
            }
            finally
            {
                if (IoLockSlim.IsWriteLockHeld) IoLockSlim.ExitWriteLock();
            }
        }
    }
}
