using DeviceControl.V1;
using ReferenceSource;
using System;
using static StructDefinition;

namespace DeviceControl.ISTPro
{
    /// <summary>ISTProHardwareＡＰＩ</summary>
    public interface IISTProHardwareService
    {
        #region <<基本機能>>

        /// <summary>初期化(GetReport系に使用するデバイスIOインスタンスパスの設定)</summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="reportId">レポートID</param>
        /// <param name="linkNo">リンクナンバー</param>
        /// <param name="transmissionId">通信識別ID</param>
        /// <returns> 0x0:Success</returns>
        bool Initialize(string deviceInstancePath, byte reportId, byte linkNo, out UInt64 transmissionId);

        /// <summary>初期化(GetReport系に使用するデバイスIOインスタンスパスの設定)</summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="transmissionId">通信識別ID</param>
        /// <returns> 0x0:Success</returns>
        bool InitializeDeviceIo(String deviceInstancePath, UInt64 transmissionId);

        /// <summary>開放(GetReport系に使用するデバイスIOに関するメモリを開放)</summary>
        /// <param name="transmissionId">通信識別ID</param>
        /// <returns> 0x0:Success</returns>
        bool Destroy(UInt64 transmissionId);

        /// <summary>開放(GetReport系に使用するデバイスIOに関するメモリを開放)</summary>
        /// <param name="transmissionId">通信識別ID</param>
        /// <returns> 0x0:Success</returns>
        bool DestroyDeviceIo(UInt64 transmissionId);

        #endregion

        

        /// <summary>デバイス情報</summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="reportId">レポートID</param>
        /// <param name="linkNo">リンクナンバー</param>
        /// <param name="result">結果出力</param>
        /// <returns> 0x0:Success</returns>
        bool GetDeviceInformation(string deviceInstancePath, Byte reportId, Byte linkNo, out SytemexDeviceInformation result);

        /// <summary>ユーザー空間情報取得</summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="transmissionId">通信識別ID</param>
        /// <param name="result">結果出力</param>
        /// <returns> 0x0:Success</returns>
        bool GetUserTableSpace(String deviceInstancePath, UInt64 transmissionId, out UsageMetrics result);

        /// <summary>外部変更許可切替</summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="transmissionId">通信識別ID</param>
        /// <param name="isAllow">外部変更許可切替　TRUE：設定変更を受信しないで転送（外部設定ツールモード）</param>
        /// <returns> 0x0:Success</returns>
        bool SetAllowExternalChanges(String deviceInstancePath, UInt64 transmissionId, Boolean isAllow);

        /// <summary>OS/2.4GHz 無線方式切り替え</summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="transmissionId">通信識別ID</param>
        /// <param name="isEnableMaMode">OS/2.4GHz 無線方式切り替えモード</param>
        /// <returns> 0x0:Success</returns>
        bool SetMouseMode(String deviceInstancePath, UInt64 transmissionId, bool isEnableMaMode);

        /// <summary>Cpi Stepの一時的な変更を行う　（クラッチボタンで変更される仕様は実装されていない）</summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="transmissionId">通信識別ID</param>
        /// <param name="value">Cpi Step 4値</param>
        /// <returns> 0x0:Success</returns>
        bool SetCpiSwitchVolatileConfig(String deviceInstancePath, UInt64 transmissionId, UInt16[] value);

        /// <summary>Cpi Stepの現在適用中のCpi切替を行う　（アクティブ変更ではなく一回行ったら戻る　（クラッチボタンで変更される仕様は実装されていない）</summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="transmissionId">通信識別ID</param>
        /// <param name="value">Cpi Step index値</param>
        /// <returns> 0x0:Success</returns>
        bool SetCurrentCpiVolatileConfig(String deviceInstancePath, UInt64 transmissionId, ushort value);


        /// <summary>ファクトリーリセット(初期設定値に)</summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="transmissionId">通信識別ID</param>
        /// <param name="categories">リセットカテゴリ</param>
        /// <returns> 0x0:Success</returns>
        bool FactoryReset(String deviceInstancePath, UInt64 transmissionId, FactoryResetCategory[] categories);

        /// <summary>再起動</summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="transmissionId">通信識別ID</param>
        /// <returns> 0x0:Success</returns>
        bool RunReboot(String deviceInstancePath, UInt64 transmissionId);

        ///<summary>デバイス更新</summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="transmissionId">通信識別ID</param>
        /// <param name="fwFilePath">ファームウェア書込ファイルパス</param>
        /// <returns>0x0:Success</returns>
        bool UpdateFw(String deviceInstancePath, UInt64 transmissionId, String fwFilePath, ApiDelegate.UpdateStatusCallback callback);


        #region <<Macro>>

        /// <summary>マクロ情報取得(固定ボタン用とプロファイル用の二種)</summary>
        /// <param name="transmissionId">通信識別ID</param>
        /// <param name="category">カテゴリ（Preset or Profile00-15</param>
        /// <param name="result">結果出力</param>
        /// <param name="profileId">カテゴリに紐づくプロファイルID</param>
        /// <returns> 0x0:Success</returns>
        bool GetMacro(UInt64 transmissionId, MacroCategory category, out SytemexMacro result, out ushort profileId);

        /// <summary>マクロ情報取得(顕在マクロか隠蔽マクロ)</summary>
        /// <param name="transmissionId">通信識別ID</param>
        /// <param name="macroId">マクロ機能ID</param>
        /// <param name="result">結果出力</param>
        /// <returns> 0x0:Success</returns>
        bool GetMacroFunction(UInt64 transmissionId, ushort macroId, out SytemexMacroFunction result);

        /// <summary>Customマクロの押す・離す動作編集</summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="transmissionId">通信識別ID</param>
        /// <param name="category">カテゴリ（Preset or Profile00-15</param>
        /// <param name="macroFunction">安定マクロと顕在・隠密マクロ例: 0x0002 or 0x0000-FFFF</param>
        /// <param name="action">キーイベント</param>
        /// <returns>0x0:Success</returns>
        bool EditCustomMacroAction(String deviceInstancePath, UInt64 transmissionId, MacroCategory category, MacroFunction macroFunction, MacroBehavior action);

        /// <summary>Customマクロの押す・離す動作編集</summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="transmissionId">通信識別ID</param>
        /// <param name="category">カテゴリ（Preset or Profile00-15</param>
        /// <param name="macroFunction">安定マクロと顕在・隠密マクロ例: 0x0002 or 0x0000-FFFF</param>
        /// <param name="command">
        /// <para>長さ - 4byte : 辞書のバイトサイズ ※Valueの長さを指す。辞書値は004F-00E7</para>
        /// <para>値 : スキャンコードを含む値のBYTE LIST</para>
        /// <para>除外値:00 or 007F-00FF(キーコード、ペアリング状態通知、USBポート確保、設定ファイル読み込みスロットID ※未定訂正は特に設定が無いボタンの情報。キーコードと押しているかを示す妥当性判断はここの実装なし。存在していないこともある</para>
        /// <para>辞書値：0000-00E7(割り当てるキーコード) 0000-004E(割り当てないキーコード) 000E9,000EA(割り当てないキーコード 00E8:未使用) 0101-0103(GestureLight標準値)</para>
        /// <para>発光コマンド仕様：表示パターン、表示時間、間隔、周期、グラデーション明るさ制御値、グラデーション表示数、色数、表示色index値</para>
        /// </param>
        /// <returns>0x0:Success</returns>
        bool EditCustomMacroCmd(String deviceInstancePath, UInt64 transmissionId, MacroCategory category, MacroFunction macroFunction, Byte[] command);
        #endregion

        #region <<Button>>  
        /// <summary>ボタン設定取得</summary>
        /// <param name="transmissionId">通信識別ID</param>
        /// <param name="profileId">プロファイルID</param>
        /// <param name="result">結果出力</param>
        /// <returns> 0x0:Success</returns>
        bool GetButtonSetting(UInt64 transmissionId, UInt16 profileId, out SytemexButton result);

        /// <summary>ボタン設定</summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="transmissionId">通信識別ID</param>
        /// <param name="profileId">プロファイルID</param>
        /// <param name="buttonName">ボタン名</param>
        /// <param name="macroFunction">マクロ機能アドレス</param>
        /// <returns> 0x0:Success</returns>
        bool EditButtonSetting(String deviceInstancePath, UInt64 transmissionId, UInt16 profileId, HardwareButtonNameAlias buttonName, MacroFunction macroFunction);
        #endregion

        #region <<CPI>>

        /// <summary>CPI値取得</summary>
        /// <param name="transmissionId">通信識別ID</param>
        /// <param name="profileId">プロファイルID</param>
        /// <param name="result">結果出力</param>
        /// <returns> 0x0:Success</returns>
        bool GetCpi(UInt64 transmissionId, UInt16 profileId, out SytemexCpi result);

        /// <summary>CPI値編集</summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="transmissionId">通信識別ID</param>
        /// <param name="profileId">プロファイルID</param>
        /// <param name="newValue">CPIレゾリューションの示すアドレス</param>
        /// <returns> 0x0:Success</returns>
        bool EditCpi(String deviceInstancePath, UInt64 transmissionId, UInt16 profileId, UInt16[] newValue);

        #endregion

        #region <<ReportRate>>

        /// <summary>ポーリングレート値取得</summary>
        /// <param name="transmissionId">通信識別ID</param>
        /// <param name="result">結果出力</param>
        /// <returns> 0x0:Success</returns>
        bool GetReportRate(UInt64 transmissionId, out SytemexPollingRate result);

        /// <summary>ポーリングレート値編集</summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="transmissionId">通信識別ID</param>
        /// <param name="value">ポーリングレートの示すアドレス</param>
        /// <returns> 0x0:Success</returns>
        bool EditReportRate(String deviceInstancePath, UInt64 transmissionId, UInt16 value);

        #endregion

        #region <<アクティブプロファイル>>

        /// <summary>プロファイル一覧</summary>
        /// <param name="transmissionId">通信識別ID</param>
        /// <param name="result">結果出力</param>
        /// <returns> 0x0:Success</returns>
        bool GetProfileList(UInt64 transmissionId, out SytemexProfileSelector[] result);

        /// <summary>プロファイル名編集</summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="transmissionId">通信識別ID</param>
        /// <param name="profileId">プロファイルID</param>
        /// <param name="profileName">プロファイル名</param>
        /// <returns> 0x0:Success</returns>
        bool EditProfileName(String deviceInstancePath, UInt64 transmissionId, Byte profileId, String profileName);

        /// <summary>アクティブプロファイル取得</summary>
        /// <param name="transmissionId">通信識別ID</param>
        /// <param name="result">結果出力</param>
        /// <returns> 0x0:Success</returns>
        bool GetActiveProfile(UInt64 transmissionId, out Byte[] result);

        /// <summary>アクティブプロファイル設定</summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="transmissionId">通信識別ID</param>
        /// <param name="activeProfile">Value,0-?</param>
        /// <returns> 0x0:Success</returns>
        bool EditActiveProfile(String deviceInstancePath, UInt64 transmissionId, Byte[] activeProfile);

        #endregion

        #region <<接続機能構成選択>>

        /// <summary>使用している設定の各スイッチに接続されている機能情報取得</summary>
        /// <param name="transmissionId">通信識別ID</param>
        /// <param name="result">
        /// <para>各スイッチ数ぶんのConnectionSetting機能一致配列情報出力</para>
        /// <para>HardwareConnectorNameAlias-FunctionName(107項目):Endpoint(HardwareConnectorNameAlias-34+HardwareConnectorNameAlias-32)</para>
        /// </param>
        /// <returns> 0x0:Success</returns>
        bool GetConnectionSetting(UInt64 transmissionId, out HardwareConnectorNameAlias[] result);

        /// <summary>各スイッチに接続機能割り当て設定編集</summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="transmissionId">通信識別ID</param>
        /// <param name="rotaryPos">0-3(クラシック:2,プロ:1)　スイッチ位置。一台につき選択数は1つ</param>
        /// <param name="connectorName">起動方法名</param>
        /// <returns> 0x0:Success</returns>
        bool EditConnectionSetting(String deviceInstancePath, UInt64 transmissionId, Byte rotaryPos, HardwareConnectorNameAlias connectorName);
        #endregion


    }
}
