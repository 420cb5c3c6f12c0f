namespace ReferenceSource;
public class NotificationsSettings
{
	/// <summary>
	/// 「新しいデバイスを検出しました」通知をするかどうか
	/// </summary>
	public bool device_added { get; init; }
	/// <summary>
	/// 「プロファイルが切り替わりました」通知をするかどうか
	/// </summary>
	public bool profile_changed { get; init; }
	/// <summary>
	/// 「エンジンの精度が切り替わりました」通知をするかどうか
	/// </summary>
	public bool mode_changed { get; init; }

	/// <summary>
	/// All notifications are on unless a caller sets them otherwise.
	/// </summary>
	public NotificationsSettings()
	{
		device_added = true;
		profile_changed = true;
		mode_changed = true;
	}
}
