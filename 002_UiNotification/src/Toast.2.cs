/*
 * Queues toast notifications in one static list shared by every instance and shows them one at a
 * time; the head of the list is the toast on screen. AddToastStack filters by per-type enabled
 * flags and drops queued items with the same group and tag, firing the head's timer at once if the
 * head matches. It then appends the new item and starts display when that item is the only one.
 * ShowSimpleToast posts to the UI context captured in the constructor, shows the head item and
 * arms a 3-second timer. DismissToast, run by that timer, removes the head and shows the next,
 * while a user or system dismissal fires the head's timer early.
 */
using Sytemex.ErrorCollector;
using I18n;
using ReferenceSource;
using System.Collections.Generic;
using System.Threading;

namespace UiNotification
{
    public class Toast : IToast
    {
        private LanguageSelector GLanguageSelector;
        private IErrorLogger mLogger;
        // トーストを乱立するのを防ぐために管理するリスト。
        // ライトスレッドが未来永劫に1個とは限らない、リストを参照するのもアドリストを書き換えるのも
        // ライトスレッド1個とは限らないことに留意する。
        private static readonly List<ToastManagementItem> ToastManagementList = new List<ToastManagementItem>();
        /// <summary>
        /// The default ReaderWriterLockSlim rejects recursion, so a thread already holding it gets
        /// LockRecursionException; each entry point below catches that, logs it and gives up.
        /// </summary>
        private static readonly System.Threading.ReaderWriterLockSlim ToastManagementListLockObj = new();

        /// <summary>
        /// Captured on the constructing thread; if that thread had no SynchronizationContext this
        /// is null, ShowSimpleToast posts nothing and no toast is shown.
        /// </summary>
        private readonly SynchronizationContext? uiContext;

        // The notice most recently handled by DismissToast, so a repeated timer callback for it is ignored.
        private static object? lastDismissedToast;

        /// <summary>
        /// Per instance, unlike the static queue; every NotificationType starts enabled, and
        /// UpdateNotificationEnable never changes None.
        /// </summary>
        private readonly Dictionary<NotificationType, bool> notificationEnabledDictionary;

        public Toast(LanguageSelector languageSelector, IErrorLogger logger)
        {
            GLanguageSelector = languageSelector;
            mLogger = logger;
            uiContext = SynchronizationContext.Current;
            notificationEnabledDictionary = new Dictionary<NotificationType, bool>
            {
                { NotificationType.None, true},
                { NotificationType.DeviceAdded, true},
                { NotificationType.ModeChange_Main, true },
                { NotificationType.ModeChange_Sub, true },
                { NotificationType.ProfileChange, true },
            };
        }

        /// <summary>
        /// The single settings flag mode_changed drives both ModeChange_Main and ModeChange_Sub.
        /// </summary>
        public void UpdateNotificationEnable(NotificationsSettings notificationSetting)
        {
            notificationEnabledDictionary[NotificationType.DeviceAdded] = notificationSetting.device_added;
            notificationEnabledDictionary[NotificationType.ProfileChange] = notificationSetting.profile_changed;
            notificationEnabledDictionary[NotificationType.ModeChange_Main] = notificationSetting.mode_changed;
            notificationEnabledDictionary[NotificationType.ModeChange_Sub] = notificationSetting.mode_changed;
        }

        /// <summary>
        /// Formats the text in the current thread's language and queues it with an empty title; for
        /// example DeviceAdded with one argument formats notification_device_added with that
        /// argument.
        /// </summary>
        public void AddToastStack(string group, NotificationType notificationType, params string[] args)
        {
            string toastText = GetToastText(notificationType, args);
            AddToastStack(string.Empty, toastText, group, notificationType);
        }

        // 指定がNotificationTypeまで必要あるのか不明だが、スタックのキャンセル、判断等をする想定なので入れている。
        public void AddToastStack(string title, string text, string group, NotificationType notificationType)
        {
            // The indexer throws KeyNotFoundException for a value cast outside the five defined
            // members; disabled types are logged and dropped before any locking.
            if(!notificationEnabledDictionary[notificationType])
            {
                mLogger.LogWarning($"[Toast]: {notificationType} is disabled.", nameof(AddToastStack));
                return;
            }
            // The tag is the enum name, for example "DeviceAdded"; together with the group it
            // forms the duplicate key.
            string tag = notificationType.ToString();

            try
            {
                ToastManagementListLockObj.EnterWriteLock();
            }
            catch (System.Exception exception) when (
                exception is System.Threading.LockRecursionException ||
                exception is System.ObjectDisposedException)
            {
                this.mLogger.LogError(exception.ToString(), nameof(this.AddToastStack));
                return;
            }
            try
            {
                // ライトスレッドのトーストの発行がリクエストされたらとりあえずトーストの乱立を防ぐためtag, groupをみて
                // 同じtag, groupのペアがすでにあったら現在表示中のトーストならキャンセル、それ以外はリストから削除しておく。
                for (int i = 0; i < ToastManagementList.Count; i++)
                {
                    // Example: the list holds [A(g1, DeviceAdded) on screen, B(g1, ProfileChange)]
                    // and a new ProfileChange for g1 arrives; B is removed and the new item
                    // appended, giving [A, new], which is shown after A.
                    if (ToastManagementList[i].Group == group && ToastManagementList[i].Tag == tag)
                    {
                        if (i == 0)
                        {
                            // The head is on screen, so its timer is fired at once instead of
                            // removing it here; DismissToast then waits for this write lock,
                            // removes the head and shows the next item.
                            ToastManagementList[0].Timer?.Change(0, Timeout.Infinite);
                        }
                        else
                        {
                            ToastManagementList.RemoveAt(i);
                        }
                    }
                }

                ToastManagementItem newItem = new(title, text, group, tag);

                // 表示終了と重畳を避けるためにリスト末尾に追加する。これはリスト追加直後にリストの先頭(表示終了する方)に位置するかもしれない。
                // その場合はすぐに消えるようにしている。
                ToastManagementList.Add(newItem);

                // A count of 1 means nothing was displaying, so display starts now; otherwise the
                // item waits until DismissToast reaches it.
                if (ToastManagementList.Count == 1)
                {
                    ShowSimpleToast();
                }
            }
            finally
            {
                // Exit only when this thread holds the lock, since ExitWriteLock throws otherwise.
                if (ToastManagementListLockObj.IsWriteLockHeld)
                {
                    ToastManagementListLockObj.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Post queues the work rather than running it inline, so the callback cannot rely on the
        /// caller's lock and takes its own write lock on the UI thread.
        /// </summary>
        private void ShowSimpleToast()
        {
            TimerCallback createTimerDelegate = this.DismissToast;
            this.uiContext?.Post(_ =>
            {
                try
                {
                    ToastManagementListLockObj.EnterWriteLock();
                }
                catch (System.Exception exception) when (
                    exception is System.Threading.LockRecursionException ||
                    exception is System.ObjectDisposedException)
                {
                    this.mLogger.LogError(exception.ToString(), nameof(this.ShowSimpleToast));
                    return;
                }
                try
                {
                    if(ToastManagementList.Count < 1)//Listから削除するケースがあることを考慮する
                    {
                        return;
                    }
                    // Shows the current head with its title and text as two lines, an activation
                    // argument and short duration.
                    new Microsoft.Toolkit.Uwp.Notifications.ToastContentBuilder()
                        .AddArgument("action", "viewModeChange")
                        .AddText(ToastManagementList[0].Title)
                        .AddText(ToastManagementList[0].Text)
                        .SetToastDuration(Microsoft.Toolkit.Uwp.Notifications.ToastDuration.Short)
                        .Show(toast =>
                        {
                            // The Dismissed hook lets a user or system dismissal end the wait
                            // early; the timer below dismisses after 3000 ms, before the 5-second
                            // expiration, and passes the toast to DismissToast as state.
                            toast.Dismissed += this.OnDismissedToast;
                            toast.Group = ToastManagementList[0].Group;
                            toast.Tag = ToastManagementList[0].Tag;
                            toast.ExpirationTime = System.DateTime.Now.AddSeconds(5); // 5秒で通知を消す。
                                                                                      // 機能削減になるが遅延時間は5秒に設定に依存せずに固定とする。元のロジックは非常に
                                                                                      // 複雑になる上に通知を消す処理が必要になる。
                            ToastManagementList[0].Timer = new System.Threading.Timer(createTimerDelegate, toast, 3000, Timeout.Infinite);
                        });
                }
                finally
                {
                    if (ToastManagementListLockObj.IsWriteLockHeld)
                    {
                        ToastManagementListLockObj.ExitWriteLock();
                    }
                }
            }, null);
        }

        /// <summary>
        /// A read lock suffices because this only reads the head; firing its timer hands the actual
        /// removal to DismissToast on a timer thread.
        /// </summary>
        private void OnDismissedToast(Windows.UI.Notifications.ToastNotification sender, Windows.UI.Notifications.ToastDismissedEventArgs args)
        {
            try
            {
                ToastManagementListLockObj.EnterReadLock();
            }
            catch (System.Exception exception) when (
                exception is System.Threading.LockRecursionException ||
                exception is System.ObjectDisposedException)
            {
                this.mLogger.LogError(exception.ToString(), nameof(this.OnDismissedToast));
                return;
            }
            try
            {
                if (ToastManagementList.Count > 0)
                {
                    // リスト先頭のトーストが消えたときは、タイマーを即時に発火させてリストの項目を消す。
                    ToastManagementList[0].Timer?.Change(0, Timeout.Infinite);
                }
                // 消すべきトーストが無いならそれも正常なのでメッセージ出力は不要。
            }
            finally
            {
                if (ToastManagementListLockObj.IsReadLockHeld)
                {
                    ToastManagementListLockObj.ExitReadLock();
                }
            }

        }

        /// <summary>
        /// Timer callback with the shown ToastNotification as state; it removes the toast from
        /// history, unhooks the Dismissed handler, then drops the head item and starts the next.
        /// </summary>
        private void DismissToast(object? state)
        {
            if (state is not Windows.UI.Notifications.ToastNotification toast)
            {
                mLogger.LogError("[Toast]: state is not ToastNotification.", nameof(DismissToast));
                return;
            }
            // Exchange stores this toast and returns the previous one, so if two callbacks arrive
            // for the same toast, for example one from the 3000 ms due time and one from Change(0,
            // Infinite), only the first proceeds.
            if (ReferenceEquals(Interlocked.Exchange(ref lastDismissedToast, toast), toast))
            {
                return;
            }
            // Removing by tag and group clears the toast from the Windows notification history
            // before its 5-second expiration.
            Microsoft.Toolkit.Uwp.Notifications.ToastNotificationManagerCompat.History.Remove(toast.Tag, toast.Group);
            toast.Dismissed -= this.OnDismissedToast;

            try
            {
                ToastManagementListLockObj.EnterWriteLock();
            }
            catch (System.Exception exception) when (
                exception is System.Threading.LockRecursionException ||
                exception is System.ObjectDisposedException)
            {
                this.mLogger.LogError(exception.ToString(), nameof(this.DismissToast));
                return;
            }
            try
            {
                if (ToastManagementList.Count > 0)
                {
                    // Disposing stops further scheduled callbacks of this item's timer before the
                    // item leaves the list.
                    ToastManagementList[0].Timer?.Dispose();
                    ToastManagementList.RemoveAt(0);
                    if (ToastManagementList.Count > 0)
                    {
                        // Posts display of the new head; the posted callback blocks on the write
                        // lock until the finally below releases it.
                        ShowSimpleToast();
                    }
                    // 消すべきトーストが無いならそれも正常なのでメッセージ出力は不要。
                }
                // 現在は先頭のもの(消したがっているもの)を消すだけなので仕様としてはこれで良い。
            }
            finally
            {
                if (ToastManagementListLockObj.IsWriteLockHeld)
                {
                    ToastManagementListLockObj.ExitWriteLock();
                }
            }

        }

        // ライトスレッドにはUIスレッドのCultureInfoが反映されていないため、
        // 表示文を取得する前に現在のスレッドの言語を設定している。
        private string GetToastText(NotificationType type, params string[] args)
        {
            GLanguageSelector.SetCurrentThreadLang();

            // Each supported type needs exactly one argument; any other count, or None, yields an
            // empty string, which AddToastStack still queues as the toast text.
            switch (type)
            {
                case NotificationType.DeviceAdded:
                    if (args.Length == 1)
                    {
                        return string.Format(I18n.I18nResources.notification_device_added, args[0]);
                    }
                    break;
                case NotificationType.ModeChange_Main:
                    if (args.Length == 1)
                    {
                        return string.Format(I18n.I18nResources.notification_main_mode, args[0]);
                    }
                    break;
                case NotificationType.ModeChange_Sub:
                    if (args.Length == 1)
                    {
                        return string.Format(I18n.I18nResources.notification_sub_mode, args[0]);
                    }
                    break;
                case NotificationType.ProfileChange:
                    if (args.Length == 1)
                    {
                        return string.Format(I18n.I18nResources.notification_main_mode, args[0]);
                    }
                    break;
                default:
                    return string.Empty;
            }
            return string.Empty;
        }
    }
}
