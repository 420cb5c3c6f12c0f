/*
 * Contract for switching notification types on or off from settings and for queuing localized
 * toasts by group and type.
 */
using ReferenceSource;

namespace UiNotification
{
    public interface IToast
    {
        void UpdateNotificationEnable(NotificationsSettings notificationSetting);
        void AddToastStack(string group, NotificationType notificationType, params string[] args);
    }
}
