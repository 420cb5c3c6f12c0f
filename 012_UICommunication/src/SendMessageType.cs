namespace UICommunication
{
    /// <summary>
    /// Core側からNode.js側へ送られる用件の通知
    /// </summary>
    public enum SendMessageType
    {
        /// <summary>
        /// Member names are sent as the type string via ToString, so renaming a member changes the
        /// message format.
        /// </summary>
        none,
        /// <summary>
        /// Node.js側へ送られる依頼
        /// </summary>
        request,
        /// <summary>
        /// ソフトウェアバージョン情報送信
        /// </summary>
        version,
        /// <summary>
        /// 言語情報送信
        /// </summary>
        language,
        /// <summary>
        /// マウスの接続通知
        /// </summary>
        device_added,
        /// <summary>
        /// マウスの切断通知
        /// </summary>
        device_removed,
        /// <summary>
        /// ジェスチャ設定リスト送信
        /// </summary>
        gesture,
        /// <summary>
        /// システムウィンドウ選択リスト送信
        /// </summary>
        select_window,
        /// <summary>
        /// マウスデバイスのバッテリー情報送信
        /// </summary>
        battery,
        /// <summary>
        /// アイコン画像データ送信
        /// </summary>
        app_icon,
        /// <summary>
        /// アプリケーションリスト
        /// </summary>
        app_list,
        /// <summary>
        /// デバイスアサイン設定
        /// </summary>
        device_setting,
        /// <summary>
        /// HWマウスの接続通知
        /// </summary>
        hw_added,
        /// <summary>
        /// HWマウスの切断通知
        /// </summary>
        hw_removed,
        /// <summary>
        /// HWマウスの設定値通知
        /// </summary>
        hw_read,
        hw_fw_update,
        dongle_added,
        dongle_removed,
        dongle_read,
        dongle_pairing,
        repeat,
    }
}
