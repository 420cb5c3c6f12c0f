/*
 * Constants for the Alt+Tab task switcher: the explorer path, a key sequence that presses Alt and
 * taps Tab without releasing Alt, and window class names.
 */
namespace ReferenceSource;

/// <summary>
/// アプリ切り替え機能定数
/// </summary>
public static class AppSwitcher
{
    /// <summary>
    /// エクスプローラーアプリパス
    /// </summary>
    public const string APP_PATH = @"C:\Windows\explorer.exe";

    /// <summary>
    /// ALT+TAB 入力キーデータ
    /// </summary>
    public static readonly string[] InputKey = ["Down KB_LAlt", "Down KB_Tab", "Up KB_Tab"];

    public static readonly string[] ClassNames =
    [
        "ForegroundStaging",
        "MultitaskingViewFrame",
        "XamlExplorerHostIslandWindow",
    ];
}
