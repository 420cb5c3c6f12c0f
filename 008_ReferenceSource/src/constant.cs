namespace ReferenceSource;

/// <summary>
/// 定数宣言クラス
/// </summary>
public static class Constant
{
    /// <summary>
    /// UI起動ファイル名
    /// </summary>
    public const string UI_FILE_NAME = "MouseAssistantUi";

    /// <summary>
    /// 取扱説明書URL_日本語
    /// </summary>
    public const string HELP_URL_JA = "https://www.manuals.example/r/ma6-h-jp";

    /// <summary>
    /// 取扱説明書URL_グローバル
    /// </summary>
    public const string HELP_URL_GL = "https://www.manuals.example/r/ma6-h-gl";

    /// <summary>
    /// 取扱説明書URL_英語
    /// </summary>
    public const string HELP_URL_EN = "https://www.manuals.example/r/ma6-h-enus";

    /// <summary>
    /// 取扱説明書URL_韓国
    /// </summary>
    public const string HELP_URL_KO = "https://www.manuals.example/r/ma6-h-ko";

    /// <summary>
    /// 取扱説明書URL_簡体字
    /// </summary>
    public const string HELP_URL_ZH_HANS = "https://www.manuals.example/r/ma6-h-zhs";

    /// <summary>
    /// 取扱説明書URL_繁体字
    /// </summary>
    public const string HELP_URL_ZH_HANT = "https://www.manuals.example/r/ma6-h-zht";

    /// <summary>
    /// Bluetooth設定
    /// </summary>
    public const string MsBtSetting_URI = "ms-settings:bluetooth";

    /// <summary>
    /// マウス設定
    /// </summary>
    public const string MsMouseSetting_URI = "ms-settings:mousetouchpad";

    /// <summary>
    /// OSK起動パス
    /// </summary>
    // 環境依存性を排除するため環境変数を使用する
    public const string OSKAppPath = @"%SystemRoot%\System32\osk.exe";
}
