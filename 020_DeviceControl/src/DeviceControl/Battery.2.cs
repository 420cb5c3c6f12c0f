using UserSettingReader;

namespace DeviceControl
{
    /// <summary>
    /// バッテリー情報
    /// </summary>
    public class Battery
    {
        /// <summary>
        /// バッテリー残量
        /// </summary>
        public int value { get; init; } = 0;

        /// <summary>
        /// 通知対象の機器情報
        /// </summary>
        public Information information { get; init; } = new() { vid = 0, pid = 0, rev = 0 };
    }
}
