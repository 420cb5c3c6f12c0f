/*
 * Reset request naming a device serial and the data categories to clear.
 */
using System;

namespace ReferenceSource;
public class FactoryResetInfo
{
	/// <summary>
	/// シリアルナンバー
	/// </summary>
	public string serial { get; init; }
	/// <summary>
	/// 初期化されるカテゴリ
	/// </summary>
	public FactoryResetCategory[] categories { get; init; }

	public FactoryResetInfo()
	{
		serial = string.Empty;
		// Defaults to an empty array, not null, so an unset request lists no categories.
		categories = Array.Empty<FactoryResetCategory>();
	}
}
