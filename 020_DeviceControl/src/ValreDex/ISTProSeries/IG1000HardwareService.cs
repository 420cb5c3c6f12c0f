using ReferenceSource;
using System;
using static StructDefinition;

namespace DeviceControl.G1000
{
    /// <summary>G1000ハードウェアＡＰＩ</summary>
    public interface IG1000HardwareService
    {
        #region <<基本機能>>

        /// <summary>初期化(GetReport系に使用するデバイスIOインスタンスパスの設定)</summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="reportId">レポートID</param>
        /// <param name="linkNo">リンクナンバー</param>
        /// <param name="transmissionId">通信識別ID</param>
        /// <returns> 0x0:Success</returns>
        bool Initialize(string deviceInstancePath, byte reportId, byte linkNo, out ulong transmissionId);

        /// <summary>開放(GetReport系に使用するデバイスIOに関するメモリを開放)</summary>
        /// <param name="transmissionId">通信識別ID</param>
        /// <returns> 0x0:Success</returns>
        bool Destroy(UInt64 transmissionId);


        /// <summary>デバイス情報</summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="reportId">レポートID</param>
        /// <param name="linkNo">リンクナンバー</param>
        /// <param name="result">結果出力</param>
        /// <returns> 0x0:Success</returns>
        bool GetDeviceInformation(string deviceInstancePath, Byte reportId, Byte linkNo, out SytemexDeviceInformation result);

        /// <summary><GET_ADDITIONAL_INFORMATION>で接続情報取得</summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="reportId">レポートID</param>
        /// <param name="result">結果出力</param>
        /// <param name="resultSize">resultのサイズ　ボード分</param>
        /// <returns> 0x0:Success</returns>
        bool GetDeviceConnection(string deviceInstancePath, Byte reportId, out Boolean[] result, int resultSize);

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



        /// <summary>①ペアリング情報状態トリガー</summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="transmissionId">通信識別ID</param>
        /// <param name="result">結果出力</param>
        /// <param name="portCount">ポート数。Block+Receiverで行数得る</param>
        /// <returns> 0x0:Success</returns>
        bool GetDonglePairedState(String deviceInstancePath, UInt64 transmissionId, out BridgeMasterPairingInformation[] result, Int32 portCount);

        /// <summary>②ペアリング情報削除</summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="transmissionId">通信識別ID</param>
        /// <param name="portNum">ポート番号</param>
        /// <returns> 0x0:Success</returns>
        bool RemoveDonglePairedSetting(String deviceInstancePath, UInt64 transmissionId, UInt16 portNum);

        /// <summary>ペアリング判定</summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="transmissionId">通信識別ID</param>
        /// <returns>TRUE：ペアリング中</returns>
        bool IsPairing(String deviceInstancePath, UInt64 transmissionId);

        /// <summary>③ペアリング開始トリガー</summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="transmissionId">通信識別ID</param>
        /// <param name="portIndex">ポート番号</param>
        /// <returns> 0x0:Success</returns>
        bool StartDongleParing(String deviceInstancePath, UInt64 transmissionId, UInt16 portIndex);

        /// <summary>④ペアリングキャンセルトリガー</summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="transmissionId">通信識別ID</param>
        bool StopDongleParing(String deviceInstancePath, UInt64 transmissionId);


        #endregion


        /// <summary>デバイス更新</summary>
        /// <param name="deviceInstancePath">インスタンスパス</param>
        /// <param name="transmissionId">通信識別ID</param>
        /// <param name="fwFilePath">ファームウェア書込ファイルパス</param>
        /// <returns>0x0:Success</returns>
        bool UpdateFw(String deviceInstancePath, UInt64 transmissionId, String fwFilePath, ApiDelegate.UpdateStatusCallback callback);




    }
}
