/*
 * The delegate types that ApiFunction binds to the exports of HardwareService.dll, one per export
 * and named after it, plus the progress callback that ota_update calls and the transmission type
 * g_initialize_link reports. The DLL is called with the C calling convention; device instance paths
 * and names go in as UTF-16 strings. A bool result is success, an int result is a byte count
 * (negative on error) for the *_size exports and 0 on success for the buffer fills.
 */
using DeviceControl.V1;
using System.Runtime.InteropServices;
using static StructDefinition;

namespace ApiDelegate
{
    /// <summary>リンクの種別</summary>
    public enum TransmissionType
    {
        /// <summary>
        /// TransmissionType declares no base type, so it is an int and fills 4 bytes as the first
        /// field of BindInformation. With that struct's Pack = 1, transmissionId follows at offset
        /// 4, and the struct that g_initialize_link returns by value is 12 bytes. The members take
        /// implicit values, so None is 0.
        /// </summary>
        None,
        /// <summary>
        /// DeviceIo is 1. The DLL writes a number into transmissionType, and this enum names that
        /// number. Inserting a member above DeviceIo would change the number it stands for.
        /// </summary>
        DeviceIo,
    }

    /// <summary>ファームウェア更新の進捗 (0-100%)</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void UpdateStatusCallback(byte percentage);

    /// <summary>リンクを構築し通信識別IDを得る</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate BindInformation g_initialize_link_delegate([MarshalAs(UnmanagedType.LPWStr)] string deviceInstancePath, byte reportId, byte linkNo);

    /// <summary>リンクを解放する</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool g_destroy_link_delegate(ulong transmissionId);

    /// <summary>ファームウェアインスタンスを生成する</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool db_initialize_delegate([MarshalAs(UnmanagedType.LPWStr)] string deviceInstancePath, ulong transmissionId);

    /// <summary>ファームウェアインスタンスを破棄する</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool db_destroy_delegate(ulong transmissionId);

    /// <summary>デバイス情報を取得する</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool get_device_information_delegate([MarshalAs(UnmanagedType.LPWStr)] string deviceInstancePath, byte reportId, byte linkNo, out SytemexDeviceInformation result);

    /// <summary>ドングルの接続状態 (負:エラー、下位byte:接続中のポートのビット)</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int get_dongle_device_connection_state_delegate([MarshalAs(UnmanagedType.LPWStr)] string deviceInstancePath, byte reportId);

    /// <summary>ユーザー空間の使用量を取得する</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool get_user_tablespace_delegate([MarshalAs(UnmanagedType.LPWStr)] string deviceInstancePath, ulong transmissionId, out UsageMetrics result);

    /// <summary>再起動する</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool run_reboot_delegate([MarshalAs(UnmanagedType.LPWStr)] string deviceInstancePath, ulong transmissionId);

    /// <summary>ユーザー空間のプロパティを取得する</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool get_device_flagged_config_delegate([MarshalAs(UnmanagedType.LPWStr)] string deviceInstancePath, ulong transmissionId, UserPropertyFlags flag, out byte value);

    /// <summary>ユーザー空間のプロパティを設定する</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool set_device_flagged_config_delegate([MarshalAs(UnmanagedType.LPWStr)] string deviceInstancePath, ulong transmissionId, UserPropertyFlags flag, byte value);

    /// <summary>マウスモードを設定する (0:MAモード、1:RawCPI)</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool set_device_mode_delegate([MarshalAs(UnmanagedType.LPWStr)] string deviceInstancePath, ulong transmissionId, byte mode);

    /// <summary>ハードウェア設定を一時的に変更する (値は1/100)</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool set_device_temp_config_delegate([MarshalAs(UnmanagedType.LPWStr)] string deviceInstancePath, ulong transmissionId, byte configId, ushort value);

    /// <summary>工場出荷状態に戻す</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool run_factory_reset_delegate([MarshalAs(UnmanagedType.LPWStr)] string deviceInstancePath, ulong transmissionId);

    /// <summary>ポートごとのペアリング情報を取得する (0:成功)</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int get_wireless_usb_paired_device_state_delegate([MarshalAs(UnmanagedType.LPWStr)] string deviceInstancePath, ulong transmissionId, byte[] buffer, int size);

    /// <summary>ペアリングを解除する</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool remove_wireless_usb_paired_device_delegate([MarshalAs(UnmanagedType.LPWStr)] string deviceInstancePath, ulong transmissionId, ushort portNum);

    /// <summary>ペアリングを開始する</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool start_wireless_usb_pairing_delegate([MarshalAs(UnmanagedType.LPWStr)] string deviceInstancePath, ulong transmissionId, ushort portNum);

    /// <summary>ペアリング中かを返す</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool get_wireless_usb_is_pairing_delegate([MarshalAs(UnmanagedType.LPWStr)] string deviceInstancePath, ulong transmissionId);

    /// <summary>ペアリングをキャンセルする</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool cancel_wireless_usb_pairing_delegate([MarshalAs(UnmanagedType.LPWStr)] string deviceInstancePath, ulong transmissionId);

    /// <summary>ユーザープロファイルを消去する</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool clear_user_profiles_delegate([MarshalAs(UnmanagedType.LPWStr)] string deviceInstancePath, ulong transmissionId);

    /// <summary>ペアリング情報を消去する</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool clear_user_pairings_delgate([MarshalAs(UnmanagedType.LPWStr)] string deviceInstancePath, ulong transmissionId);

    /// <summary>ファームウェアを更新する</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool ota_update_delegate([MarshalAs(UnmanagedType.LPWStr)] string deviceInstancePath, ulong transmissionId, byte[] expectedVersion, IntPtr utf8FilePath, UpdateStatusCallback callback);

    /// <summary>ファームウェアのバージョンとチェックサムを取得する</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool ota_get_version_delegate([MarshalAs(UnmanagedType.LPWStr)] string deviceInstancePath, ulong transmissionId, out ret_fw_info_get result, ulong size);

    /// <summary>ボタンプロファイル一覧のbyte数と件数</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int db_get_button_profile_list_size_delegate(ulong transmissionId, out int count);

    /// <summary>ボタンプロファイル一覧 (0:成功)</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int db_get_button_profile_list_delegate(ulong transmissionId, byte[] buffer, int size);

    /// <summary>ボタン設定のbyte数</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int db_get_button_profile_size_delegate(ulong transmissionId);

    /// <summary>ボタン設定 (0:成功)</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int db_get_button_profile_delegate(ulong transmissionId, ushort profileId, byte[] buffer, int size);

    /// <summary>ボタン機能を編集する</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool db_edit_button_function_delegate([MarshalAs(UnmanagedType.LPWStr)] string deviceInstancePath, ulong transmissionId, ushort profileId, ref SytemexButtonFunction function);

    /// <summary>マクロプロファイル一覧のbyte数と件数</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int db_get_macro_profile_list_size_delegate(ulong transmissionId, out int count);

    /// <summary>マクロプロファイル一覧 (0:成功)</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int db_get_macro_profile_list_delegate(ulong transmissionId, byte[] buffer, int size);

    /// <summary>マクロ機能一覧のbyte数と件数</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int db_get_macro_function_list_size_delegate(ulong transmissionId, ushort profileId, out int count);

    /// <summary>マクロ機能一覧 (0:成功)</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int db_get_macro_function_list_delegate(ulong transmissionId, ushort profileId, byte[] buffer, int size);

    /// <summary>マクロ機能を編集する</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool db_edit_preset_macro_function_delegate([MarshalAs(UnmanagedType.LPWStr)] string deviceInstancePath, ulong transmissionId, ushort macroProfileId, ushort keyId, MacroBehavior action, byte[] command, ulong length);

    /// <summary>CPI設定のbyte数</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int db_get_cpi_profile_size_delegate(ulong transmissionId, ushort profileId);

    /// <summary>CPI設定</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool db_get_cpi_profile_delegate(ulong transmissionId, ushort profileId, byte[] buffer, int size);

    /// <summary>CPI値を編集する (lengthはbyte数)</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool db_edit_cpi_value_list_delegate([MarshalAs(UnmanagedType.LPWStr)] string deviceInstancePath, ulong transmissionId, ushort profileId, ushort[] values, byte length);

    /// <summary>ポーリングレート設定のbyte数</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int db_get_polling_rate_profile_size_delegate(ulong transmissionId, byte profileId);

    /// <summary>ポーリングレート設定</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool db_get_polling_rate_profile_delegate(ulong transmissionId, byte profileId, byte[] buffer, int size);

    /// <summary>ポーリングレートを編集する</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool db_edit_polling_rate_value_delegate([MarshalAs(UnmanagedType.LPWStr)] string deviceInstancePath, ulong transmissionId, byte profileId, byte index, ushort value);

    /// <summary>接続先設定のbyte数</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int db_get_hw_connector_rotary_size_delegate(ulong transmissionId);

    /// <summary>接続先設定 (位置ごとに1byte)</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool db_get_hw_connector_rotary_delegate(ulong transmissionId, byte[] buffer, int size);

    /// <summary>接続先設定を編集する</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool db_edit_hw_connector_rotary_delegate([MarshalAs(UnmanagedType.LPWStr)] string deviceInstancePath, ulong transmissionId, byte rotaryPos, HardwareConnectorNameAlias connectorName);

    /// <summary>プロファイル一覧のbyte数と件数</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int db_get_profile_selector_profile_list_size_delegate(ulong transmissionId, out int count);

    /// <summary>プロファイル一覧 (0:成功)</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int db_get_profile_selector_profile_list_delegate(ulong transmissionId, byte[] buffer, int size);

    /// <summary>プロファイルセレクタのbyte数</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int db_get_profile_selector_profile_size_delegate();

    /// <summary>プロファイルセレクタ</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool db_get_profile_selector_profile_delegate(ulong transmissionId, ushort profileId, byte[] buffer, int size);

    /// <summary>プロファイル名を編集する (lengthは文字数)</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool db_edit_profile_selector_profile_name_delegate([MarshalAs(UnmanagedType.LPWStr)] string deviceInstancePath, ulong transmissionId, byte profileId, [MarshalAs(UnmanagedType.LPWStr)] string name, ulong length);

    /// <summary>使用中のプロファイル一覧のbyte数</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int db_get_profile_selector_active_list_size_delegate(ulong transmissionId);

    /// <summary>使用中のプロファイル一覧</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool db_get_profile_selector_active_list_delegate(ulong transmissionId, byte[] buffer, int size);

    /// <summary>使用中のプロファイル一覧を編集する</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool db_edit_profile_selector_active_list_delegate([MarshalAs(UnmanagedType.LPWStr)] string deviceInstancePath, ulong transmissionId, byte[] activeProfile, byte length);
}
