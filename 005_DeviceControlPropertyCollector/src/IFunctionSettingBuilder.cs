/*
 * Declares the builder contract behind FunctionSettingBuilder and the modes that choose a
 * profile's button set.
 */
using UserSettingReader;

namespace DeviceControlPropertyCollector
{
    /// <summary>
    /// None makes CreateButtonFunctionSetting return an empty map.
    /// </summary>
    public enum FunctionSettingMode
    {
        None,
        Main,
        Sub
    }

    public interface IFunctionSettingBuilder
    {
        /// <summary>
        /// デバイス固有情報から、BaseSettingXmlを元にFunctionSettingSelectorを返却する
        /// </summary>
        /// <param name="vid">サポートされているベンダID</param>
        /// <param name="pid">サポートされているプロダクトID</param>
        /// <param name="rev">サポートされているリビジョン</param>
        /// <returns>機能情報</returns>
        FunctionSettingSelector Create(int vid, int pid, int rev);
    }
}
