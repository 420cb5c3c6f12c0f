/*
 * Language and toasts: LanguageSelector's change event and UI culture with the I18n texts, and Toast dropping
 * the notification kinds the app setting disables.
 */
using System.Globalization;
using I18n;
using ReferenceSource;
using Sytemex.ErrorCollector;
using UiNotification;

namespace MouseAssistant.Tests;

public class I18nToastTests
{
    [Fact]
    public void LocaleUpdatedOnlyOnRealChange()
    {
        // No UI context: LanguageSelector raises LocaleUpdated at once.
        SynchronizationContext.SetSynchronizationContext(null);
        var selector = new LanguageSelector(AppLanguage.en);
        int raised = 0;
        selector.LocaleUpdated += () => raised++;
        // Setting the language that is already current raises nothing; only en to ko raises once.
        selector.CurrentLanguage = AppLanguage.en;
        Assert.Equal(0, raised);
        selector.CurrentLanguage = AppLanguage.ko;
        Assert.Equal(1, raised);
    }

    [Fact]
    public void SetCurrentThreadLangSwitchesResources()
    {
        var selector = new LanguageSelector(AppLanguage.ja);
        // Sets the thread's UI culture, which I18nResources reads; the test calls it again after
        // switching to en before it checks the English text.
        selector.SetCurrentThreadLang();
        Assert.Equal("ja-JP", CultureInfo.CurrentUICulture.Name);
        Assert.Equal("設定を開く", I18nResources.notifyicon_open_setting);
        selector.CurrentLanguage = AppLanguage.en;
        selector.SetCurrentThreadLang();
        Assert.Equal("Open settings", I18nResources.notifyicon_open_setting);
    }

    [Fact]
    public void DisabledKindsAreDropped()
    {
        // No UI context: Toast queues the enabled kinds but posts no toast (showing one needs Windows).
        SynchronizationContext.SetSynchronizationContext(null);
        // A logger that records messages, so the test can see which kinds Toast dropped.
        var log = new Log();
        var toast = new Toast(new LanguageSelector(AppLanguage.en), log);
        NotificationType[] kinds = [NotificationType.DeviceAdded, NotificationType.ModeChange_Main, NotificationType.ModeChange_Sub, NotificationType.ProfileChange];

        // With device_added and profile_changed off, only DeviceAdded and ProfileChange are
        // dropped, each with a warning naming the kind.
        toast.UpdateNotificationEnable(new NotificationsSettings { device_added = false, profile_changed = false });
        foreach (var kind in kinds) toast.AddToastStack("g", kind, "Mouse");
        Assert.Equal(["[Toast]: DeviceAdded is disabled.", "[Toast]: ProfileChange is disabled."], log.Warnings);

        log.Warnings.Clear();
        // The new settings replace the old ones: DeviceAdded and ProfileChange pass again, and
        // mode_changed alone drops both mode-change kinds.
        toast.UpdateNotificationEnable(new NotificationsSettings { mode_changed = false });
        foreach (var kind in kinds) toast.AddToastStack("g", kind, "Mouse");
        Assert.Equal(["[Toast]: ModeChange_Main is disabled.", "[Toast]: ModeChange_Sub is disabled."], log.Warnings);
        // Dropped kinds log warnings; nothing reaches the error list.
        Assert.Empty(log.Errors);
    }

    /// <summary>
    /// Keeps warnings and errors in the order they came; information, member names and line numbers
    /// are discarded.
    /// </summary>
    class Log : IErrorLogger
    {
        public List<string> Warnings = [], Errors = [];
        public void LogInformation(string message, string memberName = "", int lineNumber = 0) { }
        public void LogWarning(string message, string memberName = "", int lineNumber = 0) => Warnings.Add(message);
        public void LogError(string message, string memberName = "", int lineNumber = 0) => Errors.Add(message);
    }
}
