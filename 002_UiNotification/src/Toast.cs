/*
 * Keeps a process-wide queue of pending toasts and shows them one at a time on the UI thread.
 * AddToastStack checks the per-type enabled flag, replaces any waiting entry with the same group
 * and tag, and appends the new one; when the queue was empty it calls ShowSimpleToast.
 * ShowSimpleToast posts to the captured UI context, shows the head entry and starts a 3-second
 * one-shot timer on it. That timer, or an early dismissal that fires it at once, runs
 * DismissToast, which removes the toast, drops the head and shows the next one. Every change to
 * the queue happens under the static write lock.
 */
using Sytemex.ErrorCollector;
using I18n;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Collections.Generic;
using System.Threading;
using Windows.UI.Notifications;

namespace UiNotification
{
    /// <summary>
    /// トーストクラス
    /// </summary>
    public class Toast : IToast
    {
        #region Constructor

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="languageSelector"></param>
        /// <param name="logger">ロガー</param>
        public Toast(LanguageSelector languageSelector, IErrorLogger logger)
        {
            this.languageSelector = languageSelector;
            this.logger = logger;

            // Captured here because toasts are built on the UI thread; if the constructor runs on
            // a thread with no context, this is null and ShowSimpleToast posts nothing.
            uiContext = SynchronizationContext.Current;

            // Every type starts enabled; UpdateNotificationEnable never touches None, so None
            // stays enabled.
            notificationEnabledDictionary = new Dictionary<NotificationType, bool>
            {
                { NotificationType.None, true },
                { NotificationType.DeviceAdded, true },
                { NotificationType.ModeChange_Main, true },
                { NotificationType.ModeChange_Sub, true },
                { NotificationType.ProfileChange, true },
            };
        }

        #endregion

        #region Field

        private LanguageSelector languageSelector;
        private IErrorLogger logger;
        private readonly SynchronizationContext uiContext;
        private readonly Dictionary<NotificationType, bool> notificationEnabledDictionary;

        /// <summary>
        /// Static, so all Toast instances share one queue; index 0 is the toast on screen, and the
        /// rest wait in arrival order.
        /// </summary>
        static readonly List<ToastManagementItem> ToastManagementList = new List<ToastManagementItem>();
        /// <summary>
        /// Built without recursion support, so entering it again on a thread that already holds it
        /// throws LockRecursionException, which each caller catches and logs.
        /// </summary>
        static readonly ReaderWriterLockSlim ToastManagementListLockObj = new ReaderWriterLockSlim();  // Listロック用オブジェクト
        /// <summary>
        /// The toast currently shown for the head entry; guarded by the write lock.
        /// </summary>
        static ToastNotification ShownToast;
        #endregion Field

        #region Method
        /// <summary>
        /// One mode_changed setting drives both main and sub mode toasts; the flags are checked
        /// only when a toast is added, so entries already queued still show.
        /// </summary>
        public void UpdateNotificationEnable(ReferenceSource.NotificationsSettings notificationSetting)
        {
            notificationEnabledDictionary[NotificationType.DeviceAdded] = notificationSetting.device_added;
            notificationEnabledDictionary[NotificationType.ProfileChange] = notificationSetting.profile_changed;
            notificationEnabledDictionary[NotificationType.ModeChange_Main] = notificationSetting.mode_changed;
            notificationEnabledDictionary[NotificationType.ModeChange_Sub] = notificationSetting.mode_changed;
        }

        /// <summary>
        /// トーストスタックにトーストを追加する
        /// </summary>
        /// <param name="group">グループ</param>
        /// <param name="notificationType">表示する通知のタイプ</param>
        /// <param name="args">通知文の引数</param>
        public void AddToastStack(string group, NotificationType notificationType, params string[] args)
        {
            // Builds the localized text from the type and arguments, then queues it with an empty
            // title.
            var text = GetToastText(notificationType, args);
            AddToastStack("", text, group, notificationType);
        }

        /// <summary>
        /// トーストスタックにトーストを追加する
        /// </summary>
        /// <param name="title">表示する通知のタイトル</param>
        /// <param name="text">表示する通知の内容</param>
        /// <param name="group">グループ</param>
        /// <param name="notificationType">表示する通知のタイプ</param>
        public void AddToastStack(string title, string text, string group, NotificationType notificationType)
        {
            // 通知設定が無効であれば実行しない
            if (notificationEnabledDictionary[notificationType] == false)
            {
                logger.LogWarning($"[Toast]: {notificationType} is disabled.");
                return;
            }

            // The type name, such as "DeviceAdded", is the tag; it finds same-kind entries for
            // replacement and is later the key passed to History.Remove.
            string tag = notificationType.ToString();

            // 通知一覧にアクセス
            try
            {
                // If the lock cannot be taken, the toast is logged and dropped without being
                // queued.
                ToastManagementListLockObj.EnterWriteLock();
            }
            catch (System.Exception exception) when (exception is LockRecursionException || exception is System.ObjectDisposedException)
            {
                logger.LogError(exception.ToString());
                return;
            }

            try
            {
                // Example: the queue is [DeviceAdded g1 (showing), ModeChange_Main g1] and a new
                // ModeChange_Main g1 arrives; index 1 matches and is removed, then the new entry
                // is appended. If the match is at index 0, it stays in the list here; its timer is
                // fired now so DismissToast removes it and moves the queue on.
                for (int i = 0; i < ToastManagementList.Count; i++)
                {
                    //トーストリストにグループ・タグが同一のトーストが登録されている場合
                    if (ToastManagementList[i].Group == group && ToastManagementList[i].Tag == tag)
                    {
                        // 表示されているトーストの場合
                        if (i == 0)
                        {
                            // 通知表示をスキップするタイミングを前にしてトーストを閉じる
                            ToastManagementList[0].Timer?.Change(0, Timeout.Infinite);
                        }
                        // 表示されていないトーストの場合
                        else
                        {
                            // 新しい情報に書き換えるため通知トーストリストから削除する
                            ToastManagementList.RemoveAt(i);
                        }
                    }
                }

                // トーストリストに新アイテムを登録
                var toast = new ToastManagementItem(title, text, group, tag);
                // Always appended at the end, so a replacement moves behind entries that were
                // queued before it.
                ToastManagementList.Add(toast);

                // 先頭に登録される場合通知を表示する
                if (ToastManagementList.Count == 1)
                {
                    // Count is 1 only when the queue was empty, which means nothing is on screen;
                    // otherwise the running timer chain reaches this entry later. The posted
                    // callback takes its own write lock.
                    ShowSimpleToast();
                }
            }
            catch (System.Exception exception)
            {
                logger.LogError(exception.ToString());
            }
            finally
            {
                // ロック解除
                if (ToastManagementListLockObj.IsWriteLockHeld)
                {
                    // Checked before exit because the catch path also reaches here, and exiting a
                    // lock that is not held would throw SynchronizationLockException.
                    ToastManagementListLockObj.ExitWriteLock();
                }
            }
        }

        // トースト通知を表示する
        private void ShowSimpleToast()
        {
            // アクセスロック解除時にハンドラから呼ばれる Dismiss() メソッド内で使用するだけのデリゲートを作成しておく
            var timerDelegate = new TimerCallback(DismissToast);

            // UIスレッドの上である必要がある
            uiContext?.Post(_ =>
            {
                // Runs on the UI thread, where the queue may have emptied since the post; that is
                // why the count is checked before reading the head.
                try
                {
                    ToastManagementListLockObj.EnterWriteLock();
                }
                catch (System.Exception exception) when (exception is LockRecursionException || exception is System.ObjectDisposedException)
                {
                    logger.LogError(exception.ToString());
                    return;
                }

                try
                {
                    if (ToastManagementList.Count < 1)
                    {
                        return;
                    }

                    ToastContentBuilder builder = new ToastContentBuilder();
                    // The same activation argument is attached to every toast, whatever its type.
                    builder.AddArgument("action", "viewModeChange");
                    builder.AddText(ToastManagementList[0].Title);

                    builder.AddText(ToastManagementList[0].Text);
                    builder.SetToastDuration(ToastDuration.Short);

                    // The callback gets the ToastNotification before it is shown, so the Dismissed
                    // handler, group, tag and expiry are set on the instance that appears.
                    builder.Show(toast =>
                    {
                        toast.Dismissed += OnDismissedToast;

                        toast.Group = ToastManagementList[0].Group;
                        toast.Tag = ToastManagementList[0].Tag;
                        ShownToast = toast;
                        // After 5 seconds the toast expires from the notification history; the
                        // 3000 ms timer below normally removes it sooner.
                        toast.ExpirationTime = System.DateTime.Now.AddSeconds(5);
                        // One-shot timer: 3000 ms due time and Timeout.Infinite period, with the
                        // toast as state for DismissToast. It is stored on the head entry so
                        // AddToastStack and OnDismissedToast can fire it early.
                        ToastManagementList[0].Timer = new System.Threading.Timer(timerDelegate, toast, 3000, Timeout.Infinite);
                    }
                    );
                }
                catch (System.Exception exception)
                {
                    logger.LogError(exception.ToString());
                    return;
                }
                finally
                {
                    // ロック解除
                    if (ToastManagementListLockObj.IsWriteLockHeld)
                    {
                        ToastManagementListLockObj.ExitWriteLock();
                    }
                }
            }, null);
        }

        /// <summary>
        /// トーストが閉じた際のイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void OnDismissedToast(ToastNotification sender, ToastDismissedEventArgs args)
        {
            try
            {
                // A read lock is enough here, since only the head's timer is touched and the list
                // itself is not changed.
                ToastManagementListLockObj.EnterReadLock();
            }
            catch (System.Exception exception) when (exception is LockRecursionException || exception is System.ObjectDisposedException)
            {
                logger.LogError(exception.ToString());
                return;
            }

            try
            {
                if (ToastManagementList.Count > 0)
                {
                    // 既に発火している可能性もあり得るので
                    // 高速で消えない可能性もある(ないかも)
                    var timer = ToastManagementList[0].Timer;
                    // Change(0, Infinite) runs the timer callback now instead of after the rest of
                    // the 3 seconds, so the next toast follows without a gap.
                    timer?.Change(0, Timeout.Infinite);
                }
            }
            finally
            {
                // ロック解除
                if (ToastManagementListLockObj.IsReadLockHeld)
                {
                    ToastManagementListLockObj.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// トーストを消す
        /// </summary>
        /// <param name="state"></param>
        private void DismissToast(object state)
        {
            // Runs on a thread-pool timer thread, with the toast that ShowSimpleToast passed as
            // state.
            if (state is not ToastNotification)
            {
                logger.LogError("[Toast]: state is not ToastNotification.");
                return;
            }

            var toast = state as ToastNotification;

            // トーストを消す
            ToastNotificationManagerCompat.History.Remove(toast.Tag, toast.Group);
            // Unhooked so that later dismissal events from this toast do not fire the timer of the
            // next head entry.
            toast.Dismissed -= OnDismissedToast;

            // アクセスロック
            try
            {
                ToastManagementListLockObj.EnterWriteLock();
            }
            catch (System.Exception exception) when (exception is LockRecursionException || exception is System.ObjectDisposedException)
            {
                logger.LogError(exception.ToString());
                return;
            }

            try
            {
                if (ToastManagementList.Count > 0 && ReferenceEquals(ShownToast, toast))
                {
                    ShownToast = null;
                    // 解放
                    ToastManagementList[0].Timer?.Dispose();
                    // The head is the entry that owns the fired timer, because only the head gets
                    // a timer and AddToastStack never removes index 0.
                    ToastManagementList.RemoveAt(0);

                    //トーストリストの中身があるかチェック
                    if (ToastManagementList.Count > 0)
                    {
                        // This chain goes on until the queue is empty; a later AddToastStack on an
                        // empty queue starts it again.
                        ShowSimpleToast();
                    }
                }
            }
            finally
            {
                // アクセスロックを解除
                if (ToastManagementListLockObj.IsWriteLockHeld)
                {
                    ToastManagementListLockObj.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// notificationType から Toast の文章を取得する
        /// </summary>
        /// <param name="type">トーストのタイプ</param>
        /// <param name="args">通知文の引数</param>
        /// <returns>返却する通知文。該当しなければ空文字</returns>
        string GetToastText(NotificationType type, params string[] args)
        {
            // Sets the thread language before reading I18nResources so the formatted text follows
            // the selected language.
            languageSelector.SetCurrentThreadLang();

            switch (type)
            {
                case NotificationType.DeviceAdded when args.Length == 1:
                    return string.Format(I18nResources.notification_device_added, args[0]);

                case NotificationType.ModeChange_Main when args.Length == 1:
                    return string.Format(I18nResources.notification_main_mode, args[0]);

                case NotificationType.ModeChange_Sub when args.Length == 1:
                    return string.Format(I18nResources.notification_sub_mode, args[0]);

                case NotificationType.ProfileChange when args.Length == 1:
                    return string.Format(I18nResources.notification_main_mode, args[0]);

                default:
                    // Unknown types, including None, and calls without exactly one argument get
                    // empty text, which AddToastStack still queues.
                    return string.Empty;
            }
        }
        #endregion Method
    }
}
