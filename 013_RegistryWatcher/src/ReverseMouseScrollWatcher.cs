/*
 * Mirrors the current user's reversed wheel scrolling setting in IsReverseScrollEnabled, reading
 * it once at construction and again on each registry change notification. Start runs the blocking
 * watch loop on a thread-pool thread. Stop cancels its token, which wakes the wait and ends the
 * loop, after which the key handle is closed.
 */
using Sytemex.ErrorCollector;
using Microsoft.Win32;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RegistryWatcher
{
    public interface IReverseMouseScrollWatcher
    {
        /// <summary>
        /// 常に最新に保たれた値
        /// </summary>
        bool IsReverseScrollEnabled { get; }

        /// <summary>
        /// 値が変わったら発火（UIスレッドではない可能性あり）
        /// </summary>
        event EventHandler OnChanged;

        void Start();
        void Stop();
    }

    public class ReverseMouseScrollWatcher : IReverseMouseScrollWatcher
    {
        private readonly IErrorLogger logger;
        private readonly RegistryKey rootKey = Registry.CurrentUser;
        /// <summary>
        /// SwapMouseButtonsWatcher watches this same key, so any value change there, including the
        /// button swap, wakes this loop; the comparison before OnChanged filters out those wakes.
        /// </summary>
        private readonly string keyPath = @"Control Panel\Mouse";
        private const string VALUE_NAME = "ReverseMouseWheelDirection";

        private CancellationTokenSource cts;
        public bool IsReverseScrollEnabled { get; private set; }
        public event EventHandler OnChanged;

        public ReverseMouseScrollWatcher(IErrorLogger errorLogger)
        {
            logger = errorLogger;
            IsReverseScrollEnabled = GetReverseScrollEnabled();
        }

        public void Start()
        {
            if (cts != null)
            {
                logger.LogWarning("[ReverseMouseScrollWatcher] Already started");
                return;
            }

            var source = new CancellationTokenSource();
            cts = source;
            _ = Task.Run(() => WatchLoop(source.Token)).ContinueWith(t =>
            {
                if (source.IsCancellationRequested) source.Dispose();
            });
        }

        public void Stop()
        {
            cts?.Cancel();
            cts = null;
        }

        private Task WatchLoop(CancellationToken token)
        {
            int r;
            r = NativeMethods.RegOpenKeyEx(
            NativeMethods.HKEY_CURRENT_USER,
            keyPath,
            0,
            NativeMethods.KEY_READ,
            out var hKey
            );
            if (r != NativeMethods.ERROR_SUCCESS)
            {
                logger.LogError($"[ReverseMouseScrollWatcher]: RegOpenKeyEx failed: {r}");
                return Task.CompletedTask;
            }
            try
            {
                using (var evt = new AutoResetEvent(false))
                {
                    // Index 0 is the registry event and index 1 the cancellation handle; the index
                    // check after WaitAny depends on this order.
                    var handles = new WaitHandle[] { evt, token.WaitHandle };

                    while (!token.IsCancellationRequested)
                    {
                        // LAST_SET reports values being added, changed or deleted under the key
                        // and, with the subtree flag, under its subkeys.
                        r = NativeMethods.RegNotifyChangeKeyValue(
                            hKey,
                            true,
                            NativeMethods.REG_NOTIFY_CHANGE.LAST_SET,
                            evt.SafeWaitHandle,
                            true
                        );
                        // A failed re-arm ends the loop and closes the key; the property then
                        // stays at its last value until Stop and Start run again.
                        if (r != NativeMethods.ERROR_SUCCESS)
                        {
                            logger.LogError($"[ReverseMouseScrollWatcher]: RegNotifyChangeKeyValue failed: {r}");
                            break;
                        }

                        int index;
                        try
                        {
                            // No timeout is given, so the thread-pool thread stays blocked until a
                            // change or a cancellation arrives.
                            index = WaitHandle.WaitAny(handles);
                        }
                        catch (Exception ex)
                        {
                            logger.LogError($"[ReverseMouseScrollWatcher]: WaitAny failed: {ex}");
                            break;
                        }

                        if (index == 1) break; // token.WaitHandle が使われるのでキャンセル時は抜ける

                        // 値を取得
                        bool newValue = GetReverseScrollEnabled();

                        if (IsReverseScrollEnabled != newValue)
                        {
                            IsReverseScrollEnabled = newValue;
                            // 受け手が UI スレッドで処理するようにする
                            OnChanged?.Invoke(this, EventArgs.Empty);
                        }
                    }
                }
            }
            finally
            {
                int c = NativeMethods.RegCloseKey(hKey);
                if (c != NativeMethods.ERROR_SUCCESS)
                {
                    logger.LogError($"[ReverseMouseScrollWatcher]: RegCloseKey failed: {c}");
                }
            }
            return Task.CompletedTask;
        }

        private bool GetReverseScrollEnabled()
        {
            try
            {
                using (var key = rootKey.OpenSubKey(keyPath))
                {
                    object value = key?.GetValue(VALUE_NAME);

                    // Only a DWORD of exactly 1 counts as reversed: 0 or 2 give false, and a
                    // missing key, a missing value or a string value all fall through to false.
                    if (value is int dw)
                        return dw == 1;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged rather than thrown, so the constructor and the loop keep
                // running with false.
                logger.LogError($"{ex}");
            }

            return false;
        }
    }
}
