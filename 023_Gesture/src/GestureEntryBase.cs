/*
 * Runs one mouse gesture at a time, keyed by the device that started it. The start records the
 * cursor position and, on the WPF UI thread, starts a timer that keeps sampling the cursor and
 * shows the stroke overlay when asked. The end, for the same key only, takes a last sample, turns
 * the points into directions and closes the timer and overlay on the UI thread. Callers are device
 * threads; nothing here waits for the UI thread.
 */
using System.Runtime.CompilerServices;
using ReferenceSource;

namespace Gesture
{
    public class GestureEntryBase : IGestureEntryBase
    {
        private readonly object sync = new();
        private readonly List<(int X, int Y)> points = new();
        /// <summary>
        /// Key of the device whose gesture runs; null when none runs.
        /// </summary>
        private string? runningKey;
        private StrokeOverlay? overlay;

        /// <summary>
        /// Theme of the stroke overlay; system follows the Windows setting.
        /// </summary>
        public AppTheme CurrentTheme { get; set; }

        /// <summary>
        /// Captures a stroke for the settings app: no entries and no overlay.
        /// </summary>
        public bool StartGesture(string deviceKey)
        {
            return StartGesture(Array.Empty<RegistrationGesture>(), false, deviceKey);
        }

        public bool StartGesture(IReadOnlyList<RegistrationGesture> entries, bool showStroke, string deviceKey)
        {
            StrokeOverlay opening;
            lock (sync)
            {
                if (runningKey != null)
                {
                    return false;
                }
                runningKey = deviceKey;
                points.Clear();
                SampleCursor();
                opening = overlay = new StrokeOverlay(entries, showStroke, CurrentTheme, TakeSample);
            }
            OnUiThread(opening.Open);
            return true;
        }

        public IReadOnlyList<string> EndGesture(string deviceKey)
        {
            StrokeOverlay closing;
            List<string> directions;
            lock (sync)
            {
                if (runningKey == null || runningKey != deviceKey)
                {
                    return Array.Empty<string>();
                }
                SampleCursor();
                directions = StrokeDirection.FromPoints(points);
                runningKey = null;
                closing = overlay!;
                overlay = null;
            }
            OnUiThread(closing.Close);
            return directions;
        }

        /// <summary>
        /// Timer tick: adds the cursor position and returns the stroke so far, or null once ended.
        /// </summary>
        private IReadOnlyList<(int X, int Y)>? TakeSample()
        {
            lock (sync)
            {
                if (runningKey == null)
                {
                    return null;
                }
                SampleCursor();
                return points.ToArray();
            }
        }

        private void SampleCursor()
        {
            NativeMethods.GetCursorPos(out var point);
            if (points.Count == 0 || points[^1] != (point.X, point.Y))
            {
                points.Add((point.X, point.Y));
            }
        }

        /// <summary>
        /// Queues the action on the WPF application's dispatcher (in call order), or runs it here
        /// when there is no application. Kept apart so that no WPF type is loaded before a gesture runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OnUiThread(Action action)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                action();
                return;
            }
            dispatcher.BeginInvoke(action);
        }
    }
}
