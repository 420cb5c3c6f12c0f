/*
 * Theme keys and UI languages; ThemeReader yields only light or dark, never system.
 */
namespace ReferenceSource;

/// <summary>
/// 描画テーマのキー
/// </summary>
public enum AppTheme
{
    // the system default mode follows the OS color theme.
    system = 0,
    light,
    dark,
}

public enum AppLanguage
{
    ja = 0,
    en,
    zh_Hant,
    zh_Hans,
    ko,
}
