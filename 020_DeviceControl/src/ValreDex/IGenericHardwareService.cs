using ReferenceSource;
using static StructDefinition;

namespace DeviceControl
{
    /// <summary>
    /// 汎用ハードウェアサービスのインタフェース
    /// </summary>
    public interface IGenericHardwareService
    {
        /// <summary>
        /// DLLを読み込んで実行可能な状態にします。
        /// </summary>
        /// <param name="deviceInstancePath">機器インスタンスパス</param>        
        /// <param name="reportId">HIDのレポートID</param>
        /// <param name="linkNo">ドングル(1-3)</param>        
        /// <returns>処理結果</returns>
        public bool Initialize(string deviceInstancePath, byte reportId, byte linkNo, out ulong transmissionId);

        /// <summary>
        /// DLLの実行を終了します。
        /// </summary>
        /// <returns>処理結果</returns>
        public bool Destroy(ulong transmissionId);

        /// <summary>
        /// 機器の情報を取得します。
        /// </summary>
        /// <param name="deviceInstancePath">機器インスタンスパス</param>        
        /// <param name="result">取得した情報</param>
        /// <param name="reportId">HIDのレポートID</param>
        /// <param name="linkNo">ドングル(1-3)</param>        
        public bool GetDeviceInformation(string deviceInstancePath, byte reportId, byte linkNo, out SytemexDeviceInformation result);

        /// <summary>
        /// 機器にファームウェアを書き込みます。
        /// </summary>
        /// <param name="deviceInstancePath">機器インスタンスパス</param>     
        /// <param name="fwFilePath">ファームウェアファイルのパス</param>               
        /// <param name="callback">更新状態のコールバック</param>
        public bool UpdateFw(string deviceInstancePath, ulong transmissionId, string fwFilePath, ApiDelegate.UpdateStatusCallback callback);

        /// <summary>
        /// 機器にリブート指示を出します。
        /// </summary>
        /// <param name="deviceInstancePath">機器インスタンスパス</param>    
        public bool RunReboot(string deviceInstancePath, ulong transmissionId);
    }
}
