/*
 * Declares the toast API that callers use and the notification kinds, whose names become toast
 * tags.
 */
namespace UiNotification
{
    /// <summary>
    /// Toast 通知のインターフェース
    /// </summary>
    public interface IToast
    {
        public void UpdateNotificationEnable(ReferenceSource.NotificationsSettings notificationSetting);
        public void AddToastStack(string group, NotificationType notificationType, params string[] args);
    }

    /// <summary>
    /// Toast 通知のタイプ
    /// デバイス追加、モード変更、プロファイル変更通知は
    /// 同じグループの通知は上書きする
    /// </summary>
    public enum NotificationType
    {
        /// <summary>
        /// Always enabled in Toast, and GetToastText gives it empty text.
        /// </summary>
        None,
        DeviceAdded,
        ModeChange_Main,
        ModeChange_Sub,
        ProfileChange,
    }
}
