namespace ReferenceSource;
/// <summary>
/// Member names become HwSetting.act text through ToString. Renaming one changes the string that is
/// sent, and None gives "None".
/// </summary>
public enum HwDeviceAction
{
	None,
	/// <summary>
	/// モーション割り当て状態
	/// </summary>
	e_m_ma_enable,
	/// <summary>
	/// 有線接続時のポーリングレート
	/// </summary>
	e_h_reptrate_wired,
	/// <summary>
	/// 無線接続時のポーリングレート
	/// </summary>
	e_h_reptrate_wireless,
	/// <summary>
	/// 接続モード
	/// </summary>
	s_h_connection,
	/// <summary>
	/// プロファイル名
	/// </summary>
	e_p_name,
	/// <summary>
	/// CPIテーブル
	/// </summary>
	s_p_cpi,
	/// <summary>
	/// 一時的なCPI切り替え方式
	/// </summary>
	s_p_cpi_temp_type,
	/// <summary>
	/// 一時的なCPI切り替え値
	/// </summary>
	s_p_cpi_temp_val,
	/// <summary>
	/// 機能の番号
	/// </summary>
	e_func_num,
	/// <summary>
	/// 機能の動作
	/// </summary>
	e_func_cmd,
	/// <summary>
	/// マクロの再生方法
	/// </summary>
	e_func_type,
	/// <summary>
	/// プロファイル設定の削除
	/// </summary>
	rm_profile_item,
}
