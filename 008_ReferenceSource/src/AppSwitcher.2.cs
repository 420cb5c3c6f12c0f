/*
 * Fixed data for the app switcher: an executable path, a key input sequence and window class
 * names.
 */
namespace ReferenceSource;
public static class AppSwitcher
{
	public const string APP_PATH = @"C:\Windows\explorer.exe";
	/// <summary>
	/// Alt is pressed and left down while Tab is tapped once.
	/// </summary>
	public static readonly string[] InputKey = new string[] {
		"Down KB_LAlt",
		"Down KB_Tab",
		"Up KB_Tab",
	};
	public static readonly string[] ClassNames = {
		"ForegroundStaging",
		"MultitaskingViewFrame",
		"XamlExplorerHostIslandWindow"
	};
}
