/*
 * Holds the language the program speaks (from the app setting) and puts it into effect.
 * SetCurrentThreadLang sets the calling thread's UI culture, so the I18nResources lookups that
 * follow answer in that language. A change of CurrentLanguage raises LocaleUpdated once; the
 * setter is called from the pipe thread, so the event is posted to the context captured at
 * construction (the UI thread, which owns the tray menu), or raised at once when there is none.
 */
using ReferenceSource;
using System.Globalization;
using System.Threading;

namespace I18n
{
    public class LanguageSelector
    {
        public LanguageSelector(AppLanguage language)
        {
            currentLanguage = language;
            uiContext = SynchronizationContext.Current;
        }

        private AppLanguage currentLanguage;
        private readonly SynchronizationContext? uiContext;

        /// <summary>
        /// Raised when CurrentLanguage changes to another language.
        /// </summary>
        public event Action? LocaleUpdated;

        public AppLanguage CurrentLanguage
        {
            get => currentLanguage;
            set
            {
                if (currentLanguage == value)
                {
                    return;
                }
                currentLanguage = value;

                if (uiContext != null)
                {
                    uiContext.Post(_ => LocaleUpdated?.Invoke(), null);
                }
                else
                {
                    LocaleUpdated?.Invoke();
                }
            }
        }

        /// <summary>
        /// Sets the calling thread's UI culture from CurrentLanguage.
        /// </summary>
        public void SetCurrentThreadLang()
        {
            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(currentLanguage switch
            {
                AppLanguage.ja => "ja-JP",
                AppLanguage.zh_Hant => "zh-TW",
                AppLanguage.zh_Hans => "zh-CN",
                AppLanguage.ko => "ko-KR",
                _ => "en-US",
            });
        }
    }
}
