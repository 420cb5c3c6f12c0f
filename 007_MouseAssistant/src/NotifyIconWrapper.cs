/*
 * Wraps a Windows Forms tray icon and its context menu behind INotifyIconWrapper, with the icon
 * held in a static field. Every member checks that the icon exists before use and otherwise does
 * nothing or returns a default. The constructor creates the icon hidden, chooses its image and
 * hooks two menu handlers that give focus to the desktop window when Alt is pressed or when the
 * menu closes while the icon's hidden window is in front. Dispose unhooks those handlers, then
 * hides and disposes the icon.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace MouseAssistant
{
    /// <summary>
    /// This class must be used in the UI thread.
    /// </summary>
    public interface INotifyIconWrapper : IDisposable
    {
        event EventHandler DoubleClick;

        bool Visible { get; set; }

        string Text { get; set; }

        void AddAction(string text, EventHandler onclick);

        void ClearAction();
    }

    /// <summary>
    /// This class must be used in the UI thread.
    /// </summary>
    internal sealed class NotifyIconWrapper : INotifyIconWrapper
    {
        private static NotifyIcon? _notifyIcon = null;

        private bool disposedValue;

        /// <summary>
        /// Subscriptions are forwarded to the underlying icon; when no icon exists they are dropped
        /// without error.
        /// </summary>
        public event EventHandler DoubleClick
        {
            add
            {
                if (_notifyIcon != null)
                {
                    _notifyIcon.DoubleClick += value;
                }
            }

            remove
            {
                if (_notifyIcon != null)
                {
                    _notifyIcon.DoubleClick -= value;
                }
            }
        }

        public bool Visible
        {
            get => _notifyIcon?.Visible ?? false;

            set
            {
                if (_notifyIcon != null)
                {
                    _notifyIcon.Visible = value;
                }
            }
        }

        public string Text
        {
            get => _notifyIcon?.Text ?? string.Empty;

            set
            {
                if (_notifyIcon != null)
                {
                    _notifyIcon.Text = value;
                }
            }
        }

        public NotifyIconWrapper(string iconPath = "")
        {
            _notifyIcon = new NotifyIcon
            {
                Visible = false,
                ContextMenuStrip = new ContextMenuStrip()
            };
            // Uses the given file when it exists; otherwise it falls back to the icon associated
            // with the running executable.
            _notifyIcon.Icon = File.Exists(iconPath) ? new Icon(iconPath) : Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            _notifyIcon.ContextMenuStrip.PreviewKeyDown += OnAltKeyDown;
            _notifyIcon.ContextMenuStrip.Closing += OnClosingMenu;
        }

        /// <summary>
        /// Appends an item with no image, so items appear in the order they were added.
        /// </summary>
        public void AddAction(string text, EventHandler onclick)
        {
            var item = _notifyIcon?.ContextMenuStrip?.Items.Add(text, null, onclick);
            if (item != null)
            {
                item.Name = text;
            }
        }

        public void RemoveAction(string text)
        {
            _notifyIcon?.ContextMenuStrip?.Items.RemoveByKey(text);
        }

        public void ClearAction()
        {
            _notifyIcon?.ContextMenuStrip?.Items.Clear();
        }

        /// <summary>
        /// On the first call this unhooks the menu handlers, and only on explicit disposal does it
        /// also hide and dispose the icon; disposedValue makes later calls do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (_notifyIcon?.ContextMenuStrip != null)
                {
                    _notifyIcon.ContextMenuStrip.Closing -= OnClosingMenu;
                    _notifyIcon.ContextMenuStrip.PreviewKeyDown -= OnAltKeyDown;
                }

                if (disposing)
                {
                    if (_notifyIcon != null)
                    {
                        _notifyIcon.Visible = false;
                        _notifyIcon.Dispose();
                    }
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// Pressing Alt while the menu is open hands focus to the desktop window.
        /// </summary>
        private void OnAltKeyDown(object? s, PreviewKeyDownEventArgs e)
        {
            if (e.Alt)
            {
                NativeMethods.SetForegroundWindow(NativeMethods.GetDesktopWindow());
            }
        }

        /// <summary>
        /// Reads NotifyIcon's non-public _window field by reflection to reach its hidden message
        /// window, and returns if that field is absent. Focus moves to the desktop only when that
        /// hidden window is the foreground window as the menu closes.
        /// </summary>
        private void OnClosingMenu(object? s, ToolStripDropDownClosingEventArgs e)
        {
            var field = typeof(NotifyIcon).GetField("_window", BindingFlags.NonPublic | BindingFlags.Instance);
            if (field == null)
            {
                return;
            }

            var window = field.GetValue(_notifyIcon) as System.Windows.Forms.NativeWindow;
            var hWnd = NativeMethods.GetForegroundWindow();

            if (window != null && hWnd == window.Handle)
            {
                NativeMethods.SetForegroundWindow(NativeMethods.GetDesktopWindow());
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
