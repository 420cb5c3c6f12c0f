/*
 * Holds what a toast notification needs: its type, the device name and text arguments. When no
 * extra arguments are passed, TextArgs is an empty array rather than null.
 */
namespace DeviceControl
{
    internal class ToastDisplay
    {
        public UiNotification.NotificationType NotificationType { get; }

        public string DeviceName { get; }

        public string[] TextArgs { get; }

        public ToastDisplay(UiNotification.NotificationType notificationType, string deviceName, params string[] args)
        {
            NotificationType = notificationType;
            DeviceName = deviceName;
            TextArgs = args;
        }
    }
}
