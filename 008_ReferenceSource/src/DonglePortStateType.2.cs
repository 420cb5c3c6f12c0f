namespace ReferenceSource;
/// <summary>
/// unknown is 0, so an unset state reads as unknown.
/// </summary>
public enum DonglePortStateType
{
	unknown,
	/// <summary>
	/// 加入中
	/// </summary>
	locked,
	/// <summary>
	/// ペアリング済
	/// </summary>
	paired,
	/// <summary>
	/// 未ペアリング
	/// </summary>
	free,
}
