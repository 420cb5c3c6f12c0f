/*
 * Tracks whether the primary mouse button is swapped to the right. It reads the SwapMouseButtons
 * string under Control Panel\Mouse at construction and again whenever that key changes. A
 * background loop started by Start re-arms a registry notification on each pass and blocks until
 * either the event or the cancel handle is signalled. It raises OnChanged from its own thread when
 * the flag flips.
 */
using Sytemex.ErrorCollector;
using Microsoft.Win32;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RegistryWatcher
{
    public interface ISwapMouseButtonsWatcher
    {
        /// <summary>
        /// 常に最新に保たれた値
        /// </summary>
        bool IsPrimaryClickRight { get; }

        /// <summary>
        /// 値が変わったら発火（UIスレッドではない可能性あり）
        /// </summary>
        event EventHandler OnChanged;

        void Start();
        void Stop();
    }

    public class SwapMouseButtonsWatcher : ISwapMouseButtonsWatcher
    {
        private readonly IErrorLogger logger;
        private readonly RegistryKey rootKey = Registry.CurrentUser;
        private readonly string keyPath = @"Control Panel\Mouse";
        private const string VALUE_NAME = "SwapMouseButtons";

        private CancellationTokenSource cts;
        public bool IsPrimaryClickRight { get; private set; }
        public event EventHandler OnChanged;

        public SwapMouseButtonsWatcher(IErrorLogger errorLogger)
        {
            logger = errorLogger;
            // Initial read, so IsPrimaryClickRight is valid before Start and after a failed open.
            IsPrimaryClickRight = GetPrimaryClickButton();
        }

        public void Start()
        {
            if (cts != null)
            {
                logger.LogWarning("[SwapMouseButtonsWatcher] Already started");
                return;
            }

            var source = new CancellationTokenSource();
            cts = source;
            // Task.Run puts the blocking loop on a thread-pool thread so Start returns at once;
            // the source is disposed once a stopped loop has ended.
            _ = Task.Run(() => WatchLoop(source.Token)).ContinueWith(t =>
            {
                if (source.IsCancellationRequested) source.Dispose();
            });
        }

        public void Stop()
        {
            cts?.Cancel();
            // Cancelling before clearing the field signals the running loop's token; calling Stop
            // without Start does nothing.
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
                logger.LogError($"[SwapMouseButtonsWatcher]: RegOpenKeyEx failed: {r}");
                return Task.CompletedTask;
            }
            try
            {
                // An AutoResetEvent clears itself when WaitAny consumes its signal, so each pass
                // starts unsignalled and waits for the next notification rather than returning at
                // once.
                using (var evt = new AutoResetEvent(false))
                {
                    var handles = new WaitHandle[] { evt, token.WaitHandle };

                    while (!token.IsCancellationRequested)
                    {
                        r = NativeMethods.RegNotifyChangeKeyValue(
                            hKey,
                            true,
                            NativeMethods.REG_NOTIFY_CHANGE.LAST_SET,
                            evt.SafeWaitHandle,
                            true
                        );
                        if (r != NativeMethods.ERROR_SUCCESS)
                        {
                            logger.LogError($"[SwapMouseButtonsWatcher]: RegNotifyChangeKeyValue failed: {r}");
                            break;
                        }

                        int index;
                        try
                        {
                            index = WaitHandle.WaitAny(handles);
                        }
                        catch (Exception ex)
                        {
                            logger.LogError($"[SwapMouseButtonsWatcher]: WaitAny failed: {ex}");
                            break;
                        }

                        if (index == 1) break; // token.WaitHandle が使われるのでキャンセル時は抜ける

                        // 値を取得
                        bool newValue = GetPrimaryClickButton();

                        // Other values under Control Panel\Mouse also wake the loop; comparing
                        // here limits OnChanged to actual flips of this flag.
                        if (IsPrimaryClickRight != newValue)
                        {
                            IsPrimaryClickRight = newValue;
                            // 受け手が UI スレッドで処理するようにする
                            OnChanged?.Invoke(this, EventArgs.Empty);
                        }
                    }
                }
            }
            finally
            {
                // Closes the handle from RegOpenKeyEx; a failure here is logged and not rethrown.
                int c = NativeMethods.RegCloseKey(hKey);
                if (c != NativeMethods.ERROR_SUCCESS)
                {
                    logger.LogError($"[SwapMouseButtonsWatcher]: RegCloseKey failed: {c}");
                }
            }
            return Task.CompletedTask;
        }

        private bool GetPrimaryClickButton()
        {
            try
            {
                using (var key = rootKey.OpenSubKey(keyPath))
                {
                    // Because of the as string cast, only a string value is read; a DWORD stored
                    // under this name yields null, skips the check, and the method returns false.
                    string value = key?.GetValue(VALUE_NAME) as string;

                    // Exact match: "1" gives true, while "0" or any other text gives false.
                    if (value != null)
                        return value == "1";
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"{ex}");
            }

            return false;
        }

    }
}
