/*
 * Reads the current user's theme setting from the Windows registry and reports it as light or
 * dark, falling back to light when the key or value is absent.
 */
namespace ReferenceSource
{
	public static class ThemeReader
	{
		private const string PERSONALIZE = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
		private const string APP_USER_THEME_KEY = "AppsUseLightTheme";
		public static AppTheme GetSystemTheme(string key = APP_USER_THEME_KEY)
		{
			var retVal = AppTheme.light;
			Microsoft.Win32.RegistryKey? themeKey = null;
			try
			{
				themeKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(PERSONALIZE);
				var value = themeKey?.GetValue(key);
				if (value == null)
				{
					return retVal;
				}
				// 1 maps to light and any other integer to dark; a non-integer value keeps the
				// light default.
				if (value is int index)
				{
					retVal = index == 1 ? AppTheme.light : AppTheme.dark;
				}
			}
			finally
			{
				// Runs on every exit, including the early return, so the opened key is always
				// closed.
				themeKey?.Close();
			}
			return retVal;
		}
	}
}
