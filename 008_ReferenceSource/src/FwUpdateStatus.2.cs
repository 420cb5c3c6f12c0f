namespace ReferenceSource;
/// <summary>
/// FW更新状態
/// </summary>
public enum FwUpdateStatus
{
	/// <summary>
	/// 更新処理中
	/// </summary>
	processing,
	/// <summary>
	/// 更新成功
	/// </summary>
	success,
	/// <summary>
	/// 更新失敗
	/// </summary>
	failure,
}
