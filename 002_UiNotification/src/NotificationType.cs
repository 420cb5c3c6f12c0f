/*
 * Kinds of toast; each name becomes a toast's tag and selects its enabled flag.
 */
namespace UiNotification
{
    public enum NotificationType
    {
        None,
        DeviceAdded,
        ModeChange_Main,
        ModeChange_Sub,
        ProfileChange,
    }
}
