namespace ReferenceSource;
/// <summary>
/// Every property defaults to an empty string rather than null.
/// </summary>
public class AppInfo
{
	/// <summary>
	/// アプリ名
	/// </summary>
	public string name { get; init; } = "";
	/// <summary>
	/// 実行ファイルパス
	/// </summary>
	public string path { get; init; } = "";
	/// <summary>
	/// base64エンコードされたアイコン
	/// </summary>
	public string icon { get; init; } = "";
}
