namespace ReferenceSource;
public class FwUpdateInfo
{
	/// <summary>
	/// 更新ファイルパス
	/// </summary>
	public string path { get; init; }
	/// <summary>
	/// 更新ファイルバージョン
	/// ※選択したファイルのバージョン
	/// </summary>
	public string version { get; init; }

	/// <summary>
	/// path and version default to empty strings, never null.
	/// </summary>
	public FwUpdateInfo()
	{
		path = string.Empty;
		version = string.Empty;
	}
}
