namespace ReferenceSource;
/// <summary>
/// One help URL per AppLanguage plus a global one. The %SystemRoot% token in OSKAppPath is literal,
/// so it must be expanded before the path can be used as a file path. The ms-settings URIs are
/// opened through the shell, not as files.
/// </summary>
public static class Constant
{
	/// <summary>
	/// Managerアプリケーション名（相対パス指定で実行）
	/// </summary>
	public const string UI_FILE_NAME = "MouseAssistantUi";
	/// <summary>
	/// ヘルプリンク先URL(日本語)
	/// </summary>
	public const string HELP_URL_JA = "https://support.example/r/ma6-h-jp";
	/// <summary>
	/// ヘルプリンク先URL(グローバル)
	/// </summary>
	public const string HELP_URL_GL = "https://support.example/r/ma6-h-gl";
	/// <summary>
	/// ヘルプリンク先URL(英語)
	/// </summary>
	public const string HELP_URL_EN = "https://support.example/r/ma6-h-enus";
	/// <summary>
	/// ヘルプリンク先URL(韓国語)
	/// </summary>
	public const string HELP_URL_KO = "https://support.example/r/ma6-h-ko";
	/// <summary>
	/// ヘルプリンク先URL(中国語(簡体))
	/// </summary>
	public const string HELP_URL_ZH_HANS = "https://support.example/r/ma6-h-zhs";
	/// <summary>
	/// ヘルプリンク先URL(中国語(繁体))
	/// </summary>
	public const string HELP_URL_ZH_HANT = "https://support.example/r/ma6-h-zht";
	/// <summary>
	/// ペアリング画面URI
	/// </summary>
	public const string MsBtSetting_URI = "ms-settings:bluetooth";
	/// <summary>
	/// マウスポインタプロパティ設定画面URI
	/// </summary>
	public const string MsMouseSetting_URI = "ms-settings:mousetouchpad";
	/// <summary>
	/// 仮想キーボードのアプリケーションパス
	/// </summary>
	public const string OSKAppPath = "%SystemRoot%\\System32\\osk.exe";
}
