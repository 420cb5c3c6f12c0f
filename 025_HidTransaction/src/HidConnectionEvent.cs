/*
 * Watches one device interface class on a message-only window and turns WM_DEVICECHANGE arrival and
 * remove-complete broadcasts into Arrival and Removal events; handlers run on the thread that pumps
 * that window. The interface path is given in the spelling the configuration manager lists it
 * under, the one DeviceEnumeration keeps: the present interfaces are read when watching starts and
 * again on every arrival, and a removed path is looked up among those read.
 */
using System;
using System.Runtime.InteropServices;
using ConfigurationManager;
using Sytemex.ErrorCollector;
using WindowHandle;
using static HidTransaction.NativeMethods;

namespace HidTransaction
{
    public class HidConnectionEvent
    {
        private readonly IErrorLogger log;
        private readonly IMessageOnlyWindow message;
        private readonly InterfacePathTable paths = new InterfacePathTable();
        private IntPtr notificationHandle = IntPtr.Zero;
        private Guid watchedClass;

        public HidConnectionEvent(IMessageOnlyWindow messageWindow, IErrorLogger logger)
        {
            this.log = logger;
            this.message = messageWindow;
        }

        public delegate void EventHandler(HidConnectionEventArgs e);

        public event EventHandler? Arrival;
        public event EventHandler? Removal;

        /// <summary>
        /// Watching an already watched window is refused, as SessionPowerEvent does. The hook is
        /// added first: it creates the window handle the registration needs.
        /// </summary>
        public void EnableDeviceChangeWatch(Guid classGuid)
        {
            if (notificationHandle != IntPtr.Zero)
            {
                this.log.LogError("[HidConnectionEvent] Already watching.", nameof(EnableDeviceChangeWatch));
                return;
            }

            watchedClass = classGuid;
            paths.Add(CmWrapper.GetDeviceInterfaceList(classGuid, ""));
            message.AddHook(OnDeviceChangeProcedure);

            var filter = new DEV_BROADCAST_DEVICEINTERFACE()
            {
                dbcc_size = Marshal.SizeOf<DEV_BROADCAST_DEVICEINTERFACE>(),
                dbcc_devicetype = DeviceBroadcast.DBT_DEVTYP_DEVICEINTERFACE,
                dbcc_classguid = classGuid,
            };
            notificationHandle = RegisterDeviceNotification(message.Handle, ref filter, DEVICE_NOTIFY_WINDOW_HANDLE);
            if (notificationHandle == IntPtr.Zero)
            {
                this.log.LogError($"[HidConnectionEvent] RegisterDeviceNotification failed: {Marshal.GetLastWin32Error()}", nameof(EnableDeviceChangeWatch));
                message.RemoveHook(OnDeviceChangeProcedure);
            }
        }

        public void DisableDeviceChangeWatch()
        {
            if (notificationHandle == IntPtr.Zero)
            {
                return;
            }

            if (!UnregisterDeviceNotification(notificationHandle))
            {
                this.log.LogError($"[HidConnectionEvent] UnregisterDeviceNotification failed: {Marshal.GetLastWin32Error()}", nameof(DisableDeviceChangeWatch));
            }

            notificationHandle = IntPtr.Zero;
            message.RemoveHook(OnDeviceChangeProcedure);
        }

        private IntPtr OnDeviceChangeProcedure(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            var change = (int)wParam.ToInt64();
            if (msg != WM_DEVICECHANGE || lParam == IntPtr.Zero || (change != DBT_DEVICEARRIVAL && change != DBT_DEVICEREMOVECOMPLETE))
            {
                return IntPtr.Zero;
            }

            // dbcc_size, the first field, is the size of the whole broadcast.
            var broadcast = new byte[Marshal.ReadInt32(lParam)];
            Marshal.Copy(lParam, broadcast, 0, broadcast.Length);
            var e = DeviceBroadcast.Parse(broadcast);
            if (e == null || e.ClassGuid != watchedClass)
            {
                return IntPtr.Zero;
            }

            if (change == DBT_DEVICEARRIVAL)
            {
                paths.Add(CmWrapper.GetDeviceInterfaceList(watchedClass, ""));
                Arrival?.Invoke(new HidConnectionEventArgs(paths.Find(e.InstancePath), e.ClassGuid));
            }
            else
            {
                Removal?.Invoke(new HidConnectionEventArgs(paths.Remove(e.InstancePath), e.ClassGuid));
            }

            return IntPtr.Zero;
        }
    }
}
