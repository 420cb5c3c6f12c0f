namespace ReferenceSource;
/// <summary>
/// 初期化されるデータのカテゴリ
/// </summary>
public enum FactoryResetCategory
{
	/// <summary>
	/// unknown is 0, the value an unset category takes.
	/// </summary>
	unknown,
	/// <summary>
	/// 設定
	/// </summary>
	setting,
	/// <summary>
	/// ペアリング
	/// </summary>
	pairing,
}
