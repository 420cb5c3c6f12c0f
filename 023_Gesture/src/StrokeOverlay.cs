/*
 * The UI-thread side of one gesture: a timer that samples the cursor and, when the stroke is
 * shown, a transparent, click-through, topmost window over the whole desktop, built in code. It
 * draws the trail and lists the entries (arrows and explain text) beside the start point, the
 * entry whose directions equal the stroke so far in bold, in the light or dark theme.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using ReferenceSource;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace Gesture
{
    internal sealed class StrokeOverlay
    {
        private readonly IReadOnlyList<RegistrationGesture> entries;
        private readonly bool showStroke;
        private readonly AppTheme theme;
        private readonly Func<IReadOnlyList<(int X, int Y)>?> sample;
        private readonly List<TextBlock> lines = new();
        private DispatcherTimer? timer;
        private Window? window;
        private Polyline? trail;
        private StackPanel? panel;

        internal StrokeOverlay(IReadOnlyList<RegistrationGesture> entries, bool showStroke, AppTheme theme,
            Func<IReadOnlyList<(int X, int Y)>?> sample)
        {
            this.entries = entries;
            this.showStroke = showStroke;
            this.theme = theme;
            this.sample = sample;
        }

        internal void Open()
        {
            if (showStroke)
            {
                Show();
            }
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(10) };
            timer.Tick += (_, _) => Draw(sample());
            timer.Start();
            Draw(sample());
        }

        internal void Close()
        {
            timer?.Stop();
            window?.Close();
        }

        private void Show()
        {
            var dark = (theme == AppTheme.system ? ThemeReader.GetSystemTheme() : theme) == AppTheme.dark;
            var text = new SolidColorBrush(dark ? Colors.White : Colors.Black);
            trail = new Polyline
            {
                Stroke = new SolidColorBrush(dark ? Color.FromRgb(0x4F, 0xC3, 0xF7) : Color.FromRgb(0x00, 0x78, 0xD7)),
                StrokeThickness = 4,
                StrokeLineJoin = PenLineJoin.Round,
            };
            panel = new StackPanel
            {
                Background = new SolidColorBrush(dark ? Color.FromArgb(0xCC, 0x20, 0x20, 0x20) : Color.FromArgb(0xCC, 0xF3, 0xF3, 0xF3)),
            };
            foreach (var entry in entries)
            {
                var line = new TextBlock
                {
                    Text = string.Concat(entry.Direction.Select(Arrow)) + "  " + entry.Explain,
                    Foreground = text,
                    FontSize = 14,
                    Margin = new Thickness(8, 2, 8, 2),
                };
                lines.Add(line);
                panel.Children.Add(line);
            }
            var canvas = new Canvas();
            canvas.Children.Add(trail);
            if (lines.Count > 0)
            {
                canvas.Children.Add(panel);
            }
            window = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                Topmost = true,
                ShowInTaskbar = false,
                ShowActivated = false,
                IsHitTestVisible = false,
                Left = SystemParameters.VirtualScreenLeft,
                Top = SystemParameters.VirtualScreenTop,
                Width = SystemParameters.VirtualScreenWidth,
                Height = SystemParameters.VirtualScreenHeight,
                Content = canvas,
            };
            // Clicks pass through to the windows below, and the overlay never takes focus.
            window.SourceInitialized += (_, _) =>
            {
                var handle = new WindowInteropHelper(window).Handle;
                NativeMethods.SetWindowLong(handle, NativeMethods.GWL_EXSTYLE, NativeMethods.GetWindowLong(handle, NativeMethods.GWL_EXSTYLE)
                    | NativeMethods.WS_EX_TRANSPARENT | NativeMethods.WS_EX_TOOLWINDOW | NativeMethods.WS_EX_NOACTIVATE);
            };
            window.Show();
        }

        /// <summary>
        /// Adds the points not drawn yet to the trail and marks the entry the stroke matches.
        /// </summary>
        private void Draw(IReadOnlyList<(int X, int Y)>? stroke)
        {
            if (stroke == null || window == null)
            {
                return;
            }
            for (int i = trail!.Points.Count; i < stroke.Count; i++)
            {
                trail.Points.Add(window.PointFromScreen(new Point(stroke[i].X, stroke[i].Y)));
            }
            if (trail.Points.Count > 0)
            {
                Canvas.SetLeft(panel, trail.Points[0].X + 16);
                Canvas.SetTop(panel, trail.Points[0].Y + 16);
            }
            var directions = StrokeDirection.FromPoints(stroke);
            for (int i = 0; i < lines.Count; i++)
            {
                lines[i].FontWeight = entries[i].Direction.SequenceEqual(directions) ? FontWeights.Bold : FontWeights.Normal;
            }
        }

        private static string Arrow(string direction) => direction switch
        {
            "up" => "↑",
            "down" => "↓",
            "left" => "←",
            "right" => "→",
            _ => direction,
        };
    }
}
