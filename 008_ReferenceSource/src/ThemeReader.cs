/*
 * Reads the current user's AppsUseLightTheme value under the Personalize registry key and maps it
 * to AppTheme. Light is returned when the key or value is missing or not an integer, so system is
 * never returned. The key is closed in finally on every path.
 */
using Microsoft.Win32;

namespace ReferenceSource;

public static class ThemeReader
{
    const string PERSONALIZE = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    const string APP_USER_THEME_KEY = "AppsUseLightTheme";

    /// <summary>
    /// レジストリからWindowsUIのテーマ設定を読みだすメソッド
    /// </summary>
    public static AppTheme GetSystemTheme(string key = APP_USER_THEME_KEY)
    {
        var appTheme = AppTheme.light;
        RegistryKey? rkey = null;
        try
        {
            // レジストリキーを指定する
            rkey = Registry.CurrentUser.OpenSubKey(PERSONALIZE);
            if (rkey == null)
            {
                return appTheme;
            }

            var readValue = rkey.GetValue(key);
            if (readValue == null)
            {
                return appTheme;
            }

            if (readValue is int value)
            {
                // Only 1 means light; 0 or any other integer gives dark.
                appTheme = value == 1 ? AppTheme.light : AppTheme.dark;
            }
        }
        finally
        {
            rkey?.Close();
        }

        return appTheme;
    }
}
