/*
 * Holds a battery reading as an integer value together with device information whose vid, pid and
 * rev default to zero.
 */
using UserSettingReader;

namespace DeviceControl
{
    public class Battery
    {
        /// <summary>
        /// 結果
        /// </summary>
        public int value { get; init; } = default;
        /// <summary>
        /// 情報
        /// </summary>
        public Information information { get; init; } = new Information() { vid = 0, pid = 0, rev = 0 };
    }
}
