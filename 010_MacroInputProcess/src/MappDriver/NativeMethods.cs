/*
 * Declares the fixed sizes and button slot numbers that shape the native structures, plus the
 * P/Invoke entry points of SytemexAgentService.dll, all using the Cdecl convention.
 * g_initialize_link opens the link and returns a ShortBindInformation, and g_destroy_link closes a
 * link by its transmission id. operate_cmd sends one Function code with a data buffer and its
 * length; its second overload takes MappFilterDeviceInfo as an out parameter, so the driver fills
 * it. Every ByValArray SizeConst and every Init method reads these constants, so they must equal
 * the native array lengths. Slots 0 to 7 are device buttons, 8 to 11 are wheel and tilt, and
 * MAPP_CONFIG_BUTTON_MAX counts all twelve.
 */
using System;
using System.Runtime.InteropServices;

namespace MappDriver
{
    /// <summary>
    /// Nativeメソッドラッパー
    /// </summary>
    public static partial class NativeMethods
    {
        #region Constants

        // USB HIDデバイスの定数

        /// <summary> マウスHIDデバイスのレポート定義数 </summary>
        internal const int MOUSE_HARDWARE_CONFIG_REPORT_MAX_SIZE = 2;

        /// <summary> キーボードHIDデバイスのレポート定義数 </summary>
        internal const int KEYBOARD_HARDWARE_CONFIG_REPORT_MAX_SIZE = 1;

        /// <summary> HIDデバイスのキーコンビネーション数 </summary>
        internal const int KEYBOARD_HARDWARE_CONFIG_KEY_COMBINATION_SIZE = 8;

        /// <summary> コンシューマーHIDデバイスのレポート定義数 </summary>
        internal const int CONSUMER_HARDWARE_CONFIG_REPORT_MAX_SIZE = 1;

        /// <summary> HIDデバイス（コンシューマー）のボタン定義数 </summary>
        internal const int CONSUMER_HARDWARE_CONFIG_BUTTON_MAX_SIZE = 8;

        // マウスマクロ定義の定数

        /// <summary> マクロファンクション数 </summary>
        public const int MAPP_FUNCTION_CONFIG_DATA_SIZE_CB = 14;

        /// <summary> デバイスのボタンを指定 </summary>
        public const int MAPP_CONFIG_BUTTON_1 = 0;

        /// <summary> デバイスのボタンを指定 </summary>
        public const int MAPP_CONFIG_BUTTON_2 = 1;

        /// <summary> デバイスのボタンを指定 </summary>
        public const int MAPP_CONFIG_BUTTON_3 = 2;

        /// <summary> デバイスのボタンを指定 </summary>
        public const int MAPP_CONFIG_BUTTON_4 = 3;

        /// <summary> デバイスのボタンを指定 </summary>
        public const int MAPP_CONFIG_BUTTON_5 = 4;

        /// <summary> デバイスのボタンを指定 </summary>
        public const int MAPP_CONFIG_BUTTON_6 = 5;

        /// <summary> デバイスのボタンを指定 </summary>
        public const int MAPP_CONFIG_BUTTON_7 = 6;

        /// <summary> デバイスのボタンを指定 </summary>
        public const int MAPP_CONFIG_BUTTON_8 = 7;

        /// <summary> ホイールアップを指定 </summary>
        public const int MAPP_CONFIG_BUTTON_WHEEL_UP = 8;

        /// <summary> ホイールダウンを指定 </summary>
        public const int MAPP_CONFIG_BUTTON_WHEEL_DOWN = 9;

        /// <summary> ホイール틸트左を指定 </summary>
        public const int MAPP_CONFIG_BUTTON_TILT_LEFT = 10;

        /// <summary> ホイール틸트右を指定 </summary>
        public const int MAPP_CONFIG_BUTTON_TILT_RIGHT = 11;

        /// <summary> 最大ボタン数 </summary>
        public const int MAPP_CONFIG_BUTTON_MAX = 12;

        #endregion

        #region Native Import Method

        /// <summary>
        /// [Native] 仮想バス生成
        /// </summary>
        /// <param name="device"></param>
        /// <param name="reportId"></param>
        /// <param name="vendor"></param>
        /// <returns></returns>
        [DllImport("SytemexAgentService.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "g_initialize_link")]
        private static extern ShortBindInformation SytemexAgentInitialize(nint device, byte reportId = 0, ProductCode vendor = ProductCode.SytemexHidDriver01);

        /// <summary>
        /// [Native] 仮想バス破棄
        /// </summary>
        /// <param name="transmissionId">仮想バス識別子</param>
        /// <returns></returns>
        [DllImport("SytemexAgentService.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "g_destroy_link")]
        internal static extern bool SytemexAgentDestroy(uint transmissionId = 0);

        /// <summary>
        /// [Native] デバイスドライバへのコマンド実行
        /// </summary>
        /// <param name="path">
        /// [in] HIDデバイスへのパス
        /// </param>
        /// <param name="transmissionId">
        /// [in] transmission_id
        /// </param>
        /// <param name="id">
        /// [in] 実行するFunction
        /// </param>
        /// <param name="data">
        /// [in] 必要なデータをセットする。まったく必要としない場合はIntPtr.Zero
        /// </param>
        /// <param name="data_length">
        /// [in] データの長さ
        /// </param>
        /// <returns>
        /// 常にERR_SUCCESS
        /// </returns>
        [DllImport("SytemexAgentService.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "operate_cmd")]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern int operate_cmd([MarshalAs(UnmanagedType.LPWStr)] string path, uint transmissionId, uint id, nint data, uint data_length);

        /// <summary>
        /// [Native] フィルターデバイスドライバへのコマンド実行
        /// </summary>
        /// <param name="path">
        /// [in] HIDデバイスへのパス
        /// </param>
        /// <param name="transmissionId">
        /// [in] transmission_id
        /// </param>
        /// <param name="id">
        /// [in] 実行するFunction
        /// </param>
        /// <param name="data">
        /// [in] 必要なデータをセットする。まったく必要としない場合はnull
        /// </param>
        /// <param name="data_length">
        /// [in] データの長さ
        /// </param>
        /// <returns>
        /// 常にERR_SUCCESS
        /// </returns>
        [DllImport("SytemexAgentService.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "operate_cmd")]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern int operate_cmd([MarshalAs(UnmanagedType.LPWStr)] string path, uint transmissionId, uint id, out MappFilterDeviceInfo data, uint data_length);

        #endregion

        #region Utility Method

        /// <summary>
        /// SytemexAgentInitializeを使った仮想バス生成メソッド
        /// </summary>
        /// <returns>成功時はtrue</returns>
        internal static bool SytemexAgentInitialize()
        {
            // Passing nint.Zero selects the private extern, so reportId and vendor take their
            // defaults, 0 and ProductCode.SytemexHidDriver01. The returned struct is reduced to
            // IsDeviceDriver, which is true only when its transmission type equals
            // TransmissionType.DeviceDriver. A zeroed result reads as Unknown and gives false, and
            // so do Invalid and any other value. The transmission id in the result is dropped
            // here, so a caller of this overload learns only whether the link reached the device
            // driver, and gets no id to pass to operate_cmd or SytemexAgentDestroy.
            return SytemexAgentInitialize(nint.Zero).IsDeviceDriver;
        }

        #endregion
    }
}
