/*
 * Receives the app-function reports the filter driver sends on its vendor collection when a button
 * assigned to an app function is pressed or released. The collection's usage page is registered
 * for Raw Input on a message-only window, also while the program is in the background, and each
 * report of a WM_INPUT message raises VendorInputUpdate; handlers run on the thread that pumps that
 * window. The interface path is given in the spelling the configuration manager lists it under,
 * the one DeviceEnumeration and HidConnectionEvent use.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using ConfigurationManager;
using Sytemex.ErrorCollector;
using WindowHandle;
using static HidInput.NativeMethods;

namespace HidInput
{
    public class VendorInputEvent
    {
        private readonly IErrorLogger log;
        private readonly IMessageOnlyWindow message;
        private bool isEnabled = false;

        public VendorInputEvent(IMessageOnlyWindow messageWindow, IErrorLogger logger)
        {
            this.log = logger;
            this.message = messageWindow;
        }

        public delegate void EventHandler(VendorInputEventArgs e);

        public event EventHandler? VendorInputUpdate;

        /// <summary>
        /// The hook is added first: it creates the window handle the registration needs.
        /// </summary>
        public void EnableInputEvent()
        {
            if (isEnabled)
            {
                return;
            }

            message.AddHook(OnInputProcedure);
            if (!Register(RIDEV_PAGEONLY | RIDEV_INPUTSINK, message.Handle))
            {
                this.log.LogError($"[VendorInputEvent] RegisterRawInputDevices failed: {Marshal.GetLastWin32Error()}", nameof(EnableInputEvent));
                message.RemoveHook(OnInputProcedure);
                return;
            }

            isEnabled = true;
        }

        public void DisableInputEvent()
        {
            if (!isEnabled)
            {
                return;
            }

            // RIDEV_REMOVE takes no target window.
            if (!Register(RIDEV_REMOVE, IntPtr.Zero))
            {
                this.log.LogError($"[VendorInputEvent] RegisterRawInputDevices failed: {Marshal.GetLastWin32Error()}", nameof(DisableInputEvent));
            }

            message.RemoveHook(OnInputProcedure);
            isEnabled = false;
        }

        private static bool Register(uint flags, IntPtr target)
        {
            var device = new RAWINPUTDEVICE() { usUsagePage = VendorUsagePage, usUsage = 0, dwFlags = flags, hwndTarget = target };
            return RegisterRawInputDevices([device], 1, (uint)Marshal.SizeOf<RAWINPUTDEVICE>());
        }

        /// <summary>
        /// handled stays false so the default procedure still frees the input.
        /// </summary>
        private IntPtr OnInputProcedure(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg != WM_INPUT)
            {
                return IntPtr.Zero;
            }

            var headerSize = (uint)Marshal.SizeOf<RAWINPUTHEADER>();
            uint size = 0;
            GetRawInputData(lParam, RID_INPUT, null, ref size, headerSize);
            var input = new byte[size];
            if (size <= headerSize || GetRawInputData(lParam, RID_INPUT, input, ref size, headerSize) != input.Length)
            {
                this.log.LogWarning("[VendorInputEvent] GetRawInputData failed.", nameof(OnInputProcedure));
                return IntPtr.Zero;
            }

            var header = MemoryMarshal.Read<RAWINPUTHEADER>(input);
            if (header.dwType != RIM_TYPEHID)
            {
                return IntPtr.Zero;
            }

            var path = GetInterfacePath(header.hDevice);
            foreach (var e in VendorInputReport.Parse(path, input.AsSpan((int)headerSize)))
            {
                VendorInputUpdate?.Invoke(e);
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// The device name Raw Input gives, in the spelling of the present HID interface it names;
        /// "" when the name cannot be read.
        /// </summary>
        private static string GetInterfacePath(IntPtr device)
        {
            uint length = 0;
            GetRawInputDeviceInfo(device, RIDI_DEVICENAME, null, ref length);
            var buffer = new char[length];
            if (length == 0 || GetRawInputDeviceInfo(device, RIDI_DEVICENAME, buffer, ref length) == uint.MaxValue)
            {
                return string.Empty;
            }

            var name = new string(buffer).TrimEnd('\0');
            Guid hidClass = default;
            ConfigurationManager.NativeMethods.HidD_GetHidGuid(ref hidClass);
            return CmWrapper.GetDeviceInterfaceList(hidClass, "")
                .FirstOrDefault(p => string.Equals(p, name, StringComparison.OrdinalIgnoreCase)) ?? name;
        }
    }
}
