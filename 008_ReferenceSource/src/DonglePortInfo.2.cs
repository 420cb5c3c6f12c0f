namespace ReferenceSource;
/// <summary>
/// port is a byte, so a single port number is limited to 0–255.
/// </summary>
public class DonglePortInfo
{
	/// <summary>
	/// 対象デバイスのシリアルナンバー
	/// ※全ポート指定の場合は空欄にすることで指定
	/// </summary>
	public string serial { get; init; }
	/// <summary>
	/// ポート番号
	/// ※全ポート指定の場合は経路単位で指定可能
	/// </summary>
	public byte port { get; init; }

	public DonglePortInfo()
	{
		serial = string.Empty;
	}
}
