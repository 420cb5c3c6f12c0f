/*
 * Keeps a cached flag for whether the touchpad turns off while a mouse is connected. The
 * constructor reads it once, Start launches a background loop and Stop cancels that loop. The loop
 * holds a raw handle to the PrecisionTouchPad key, arms a one-shot change notification on an
 * event, and waits on that event or the cancellation handle. Each wake re-reads both values and
 * raises OnChanged only if the computed flag differs.
 */
using Sytemex.ErrorCollector;
using Microsoft.Win32;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RegistryWatcher
{
    public interface ILeaveOnWithMouseWatcher
    {
        /// <summary>
        /// 常に最新に保たれた値
        /// </summary>
        bool TurnOffTouchpadOnMouse { get; }

        /// <summary>
        /// 値が変わったら発火（UIスレッドではない可能性あり）
        /// </summary>
        event EventHandler OnChanged;

        void Start();
        void Stop();
    }

    public class LeaveOnWithMouseWatcher : ILeaveOnWithMouseWatcher
    {
        private readonly IErrorLogger logger;
        private readonly RegistryKey rootKey = Registry.CurrentUser;
        private readonly string keyPath = @"Software\Microsoft\Windows\CurrentVersion\PrecisionTouchPad";
        private readonly string statusKeyPath = @"Software\Microsoft\Windows\CurrentVersion\PrecisionTouchPad\Status";
        private const string VALUE_NAME = "LeaveOnWithMouse";
        private const string STATUS_ENABLED_VALUE_NAME = "Enabled";

        private CancellationTokenSource cts;
        public bool TurnOffTouchpadOnMouse { get; private set; }
        public event EventHandler OnChanged;

        public LeaveOnWithMouseWatcher(IErrorLogger errorLogger)
        {
            logger = errorLogger;
            // Read synchronously so the property is meaningful before Start, and also if the loop
            // never runs.
            TurnOffTouchpadOnMouse = GetTurnOffTouchpadOnMouse();
        }

        public void Start()
        {
            // A non-null source means a loop was started and not stopped; Stop clears it, so Stop
            // followed by Start begins a fresh loop.
            if (cts != null)
            {
                logger.LogWarning("[LeaveOnWithMouseWatcher] Already started");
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
            // If the open fails, no loop runs and the property keeps its constructor value, yet
            // cts stays set, so later Start calls only warn until Stop is called.
            if (r != NativeMethods.ERROR_SUCCESS)
            {
                logger.LogError($"[LeaveOnWithMouseWatcher]: RegOpenKeyEx failed: {r}");
                return Task.CompletedTask;
            }
            try
            {
                using (var evt = new AutoResetEvent(false))
                {
                    var handles = new WaitHandle[] { evt, token.WaitHandle };

                    while (!token.IsCancellationRequested)
                    {
                        // A registration fires once, so it is re-armed on every pass. Passing true
                        // for asynchronous makes the call return at once and signal evt later, and
                        // passing true for watchSubtree means a change to Status under keyPath
                        // also wakes the loop.
                        r = NativeMethods.RegNotifyChangeKeyValue(
                            hKey,
                            true,
                            NativeMethods.REG_NOTIFY_CHANGE.LAST_SET,
                            evt.SafeWaitHandle,
                            true
                        );
                        if (r != NativeMethods.ERROR_SUCCESS)
                        {
                            logger.LogError($"[LeaveOnWithMouseWatcher]: RegNotifyChangeKeyValue failed: {r}");
                            break;
                        }

                        int index;
                        try
                        {
                            // WaitAny returns the lowest index among signalled handles, so if a
                            // change and cancellation arrive together index 0 is returned and the
                            // while condition then ends the loop.
                            index = WaitHandle.WaitAny(handles);
                        }
                        catch (Exception ex)
                        {
                            logger.LogError($"[LeaveOnWithMouseWatcher]: WaitAny failed: {ex}");
                            break;
                        }

                        if (index == 1) break; // token.WaitHandle が使われるのでキャンセル時は抜ける

                        // 値を取得
                        bool newValue = GetTurnOffTouchpadOnMouse();

                        if (TurnOffTouchpadOnMouse != newValue)
                        {
                            TurnOffTouchpadOnMouse = newValue;
                            // 受け手が UI スレッドで処理するようにする
                            OnChanged?.Invoke(this, EventArgs.Empty);
                        }
                    }
                }
            }
            finally
            {
                // Reached on every exit after a successful open, including each break, so the key
                // handle is always released.
                int c = NativeMethods.RegCloseKey(hKey);
                if (c != NativeMethods.ERROR_SUCCESS)
                {
                    logger.LogError($"[LeaveOnWithMouseWatcher]: RegCloseKey failed: {c}");
                }
            }
            return Task.CompletedTask;
        }

        private bool GetTurnOffTouchpadOnMouse()
        {
            try
            {
                using (var statusKey = rootKey.OpenSubKey(statusKeyPath))
                {
                    object status = statusKey?.GetValue(STATUS_ENABLED_VALUE_NAME);

                    // A missing Status key or Enabled value yields null and therefore false here.
                    if (!ToBool(status))
                        return false; // Statusの値がFalseなら無効化

                    using (var key = rootKey.OpenSubKey(keyPath))
                    {
                        object value = key?.GetValue(VALUE_NAME);

                        // The stored value is inverted: with Enabled=1, LeaveOnWithMouse=0 gives
                        // true and 1 gives false, while a missing value makes ToBool return false,
                        // so the result is true.
                        return !ToBool(value); //取得値は反転させる
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"{ex}");
            }

            return false;
        }

        private static bool ToBool(object value)
        {
            // An int or a numeric string counts as true when nonzero, so 1 and "1" are true; null,
            // non-numeric text and other types such as long give false.
            switch (value)
            {
                case int i:
                    return i != 0;
                case string s when int.TryParse(s, out int n):
                    return n != 0;
                default:
                    return false;
            }
        }
    }
}
