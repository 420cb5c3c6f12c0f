using ReferenceSource;

namespace DeviceControlPropertyCollector
{
    /// <summary>
    /// The flag is false only when neither a device nor a dongle definition matched vid, pid and
    /// rev.
    /// </summary>
    public interface IHardwareConfigCreation
    {
        /// <summary>
        /// 各プロパティのハードウェア設定を取得する
        /// </summary>
        /// <param name="vid">ベンダID</param>
        /// <param name="pid">プロダクトID</param>
        /// <param name="rev">リビジョン</param>
        /// <param name="selectDeviceType">選択デバイスタイプ</param>
        /// <returns>デバイス構成データ</returns>
        (bool isCreatedIfSameVPR, HardwareConfig config) CreateSelectDeviceTypeConfig(int vid, int pid, int rev, DeviceType selectDeviceType);
    }
}
