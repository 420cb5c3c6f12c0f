/*
 * Runs caller-supplied delegates while holding the read or write side of a ReaderWriterLockSlim
 * that is passed in and may be shared by several IoLock instances. Each ReadAction and WriteAction
 * overload first tries to take the lock within LockTimeout. On timeout, recursion or disposal it
 * returns the given fallback value without running the delegate. Otherwise it returns the
 * delegate's result and releases the lock in a finally block, so exceptions from the delegate
 * still propagate after the lock is released.
 */
using System;
using System.Threading;

namespace ValreDex
{
    public class IoLock
    {
        public ReaderWriterLockSlim IoLockSlim;

        /// <summary>
        /// Milliseconds passed to TryEnterReadLock and TryEnterWriteLock. A value of -1 waits
        /// without limit and 0 makes a single attempt. Values below -1 throw
        /// ArgumentOutOfRangeException, which the catch filters do not handle.
        /// </summary>
        public int LockTimeout = -1;

        public IoLock(ReaderWriterLockSlim ioLockSlim)
        {
            IoLockSlim = ioLockSlim;
        }

        public delegate TResult LockAction<out TResult>();

        public delegate TResult LockAction<out TResult, T>(ref T result);

        public delegate TResult LockAction<out TResult, T1, T2>(ref T1 result1, ref T2 result2);

        public TResult ReadAction<TResult>(TResult exResult, LockAction<TResult> action)
        {
            try
            {
                if (!IoLockSlim.TryEnterReadLock(LockTimeout))
                {
                    return exResult;
                }
            }
            catch (Exception ex) when (
                ex is LockRecursionException || ex is ObjectDisposedException)
            {
                return exResult;
            }

            try
            {
                return action();
            }
            finally
            {
                // The lock is released only if this thread still holds it, so a delegate that
                // exited the lock itself does not cause SynchronizationLockException here.
                if (IoLockSlim.IsReadLockHeld)
                {
                    IoLockSlim.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// The ref parameter lets the delegate write through to the caller's variable. When the
        /// lock is not taken, exResult is returned and arg is left untouched.
        /// </summary>
        public TResult ReadAction<TResult, T>(TResult exResult, ref T arg, LockAction<TResult, T> action)
        {
            try
            {
                if (!IoLockSlim.TryEnterReadLock(LockTimeout))
                {
                    return exResult;
                }
            }
            catch (Exception ex) when (
                ex is LockRecursionException || ex is ObjectDisposedException)
            {
                return exResult;
            }

            try
            {
                return action(ref arg);
            }
            finally
            {
                if (IoLockSlim.IsReadLockHeld)
                {
                    IoLockSlim.ExitReadLock();
                }
            }
        }

        public TResult WriteAction<TResult>(TResult exResult, LockAction<TResult> action)
        {
            try
            {
                if (!IoLockSlim.TryEnterWriteLock(LockTimeout))
                {
                    return exResult;
                }
            }
            catch (Exception ex) when (
                ex is LockRecursionException || ex is ObjectDisposedException)
            {
                // A WriteAction called from inside a ReadAction delegate on the same thread ends
                // up here. ReaderWriterLockSlim throws LockRecursionException when a read-lock
                // holder asks for the write lock, so the caller gets exResult.
                return exResult;
            }

            try
            {
                return action();
            }
            finally
            {
                if (IoLockSlim.IsWriteLockHeld)
                {
                    IoLockSlim.ExitWriteLock();
                }
            }
        }

        public TResult WriteAction<TResult, T>(TResult exResult, ref T arg, LockAction<TResult, T> action)
        {
            try
            {
                if (!IoLockSlim.TryEnterWriteLock(LockTimeout))
                {
                    return exResult;
                }
            }
            catch (Exception ex) when (
                ex is LockRecursionException || ex is ObjectDisposedException)
            {
                return exResult;
            }

            try
            {
                return action(ref arg);
            }
            finally
            {
                if (IoLockSlim.IsWriteLockHeld)
                {
                    IoLockSlim.ExitWriteLock();
                }
            }
        }
    }
}
