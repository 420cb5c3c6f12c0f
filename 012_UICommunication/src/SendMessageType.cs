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
        UiLaunchedUp,
        /// <summary>
        /// 言語情報送信
        /// </summary>
        LanguageLaunchedUp,
        /// <summary>
        /// マウスの接続通知
        /// </summary>
        DeviceArrived,
        /// <summary>
        /// マウスの切断通知
        /// </summary>
        DeviceRemoved,
        /// <summary>
        /// ジェスチャ設定リスト送信
        /// </summary>
        GestureResult,
        /// <summary>
        /// システムウィンドウ選択リスト送信
        /// </summary>
        ForegroundAppCreated,
        /// <summary>
        /// マウスデバイスのバッテリー情報送信
        /// </summary>
        BatteryStatus,
        /// <summary>
        /// アイコン画像データ送信
        /// </summary>
        AppIconCreated,
        /// <summary>
        /// アプリケーションリスト
        /// </summary>
        AppListCreated,
        /// <summary>
        /// デバイスアサイン設定
        /// </summary>
        DeviceSettingListCreated,
        /// <summary>
        /// HWマウスの接続通知
        /// </summary>
        HwDeviceArrived,
        /// <summary>
        /// HWマウスの切断通知
        /// </summary>
        HwDeviceRemoved,
        /// <summary>
        /// HWマウスの設定値通知
        /// </summary>
        HwRead,
        FwUpdateStatus,
        DonglePairing,
        DongleRemoved,
        DongleStatus,
        FailParing,
        repeat,
        PlusDongleStatus,
        StartPairing,
        NotifyPort,
        ScanModeResult,
    }
}
