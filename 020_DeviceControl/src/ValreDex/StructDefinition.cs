/*
 * The structs and enums that HardwareService.dll exchanges with the Pro series hardware service.
 * Structs the DLL fills itself (out/ref parameters, or buffers read with PtrToStructure) are laid
 * out sequentially with no padding, names as fixed 128-byte UTF-16 fields and enums as bytes. The
 * managed records further down (profiles, macros, buttons, CPI and polling rates) are not
 * marshalled: HardwareService parses them by hand from the byte buffers the DLL returns.
 */
using System.Runtime.InteropServices;

/// <summary>
/// HardwareService.dllの構造体と列挙型
/// </summary>
public static class StructDefinition
{
    /// <summary>リンク番号 (g_initialize_link, get_device_informationに渡す)</summary>
    public enum LinkNo : byte
    {
        /// <summary>
        /// Values are implicit from 0: None is 0, OnBoardMouse 1, Dongle 2, and DonglePairedDevice1
        /// to DonglePairedDevice3 are 3 to 5. g_initialize_link and get_device_information take the
        /// link number as a plain byte, so the byte sent is the member's position; reordering or
        /// inserting members changes the number sent.
        /// </summary>
        None,
        OnBoardMouse,
        Dongle,
        DonglePairedDevice1,
        DonglePairedDevice2,
        DonglePairedDevice3,
    }

    /// <summary>接続先の名称 (ロータリースイッチの位置ごとに1byte)</summary>
    public enum HardwareConnectorNameAlias : byte
    {
        /// <summary>
        /// Invalid is 0 and Usb is 1, so WirelessDongle2 to WirelessDongle6 are 2 to 6, with the
        /// digit in the name equal to the value. Bluetooth1 to Bluetooth6 run on from 7 to 12; for
        /// example, Bluetooth3 is 9. db_edit_hw_connector_rotary sends one of these bytes for a
        /// rotary position.
        /// </summary>
        Invalid,
        Usb,
        WirelessDongle2,
        WirelessDongle3,
        WirelessDongle4,
        WirelessDongle5,
        WirelessDongle6,
        Bluetooth1,
        Bluetooth2,
        Bluetooth3,
        Bluetooth4,
        Bluetooth5,
        Bluetooth6,
    }

    /// <summary>ボタンの名称</summary>
    public enum HardwareButtonNameAlias : byte
    {
        /// <summary>
        /// Button1 is 0, so ButtonN carries N - 1. After Button8 (7), WheelUp, WheelDown, TiltLeft
        /// and TiltRight are 8 to 11. The value is the byte at offset 0 of SytemexButtonFunction.
        /// </summary>
        Button1,
        Button2,
        Button3,
        Button4,
        Button5,
        Button6,
        Button7,
        Button8,
        WheelUp,
        WheelDown,
        TiltLeft,
        TiltRight,
    }

    /// <summary>ボタンの種別</summary>
    public enum HardwareButtonCategory : byte
    {
        /// <summary>
        /// Invalid is 0 and MouseLongPress is 1. This is the byte at offset 1 of
        /// SytemexButtonFunction.
        /// </summary>
        Invalid,
        MouseLongPress,
    }

    /// <summary>現在の接続方式</summary>
    public enum ConnectionType : byte
    {
        /// <summary>
        /// None is 0, Wired 1, DongleRf 2 and Bluetooth 3. This is the byte at offset 0 of
        /// DeviceConnectionState, which sits at offset 143 of SytemexDeviceInformation.
        /// </summary>
        None,
        Wired,
        DongleRf,
        Bluetooth,
    }

    /// <summary>ユーザーが選択した接続方式</summary>
    public enum ConnectionMethod : byte
    {
        /// <summary>
        /// This enum has no None member, so a zero byte reads as Usb. UsbDonglePeripheral is 1 and
        /// Bluetooth is 2, numbered differently from ConnectionType, where Bluetooth is 3.
        /// </summary>
        Usb,
        UsbDonglePeripheral,
        Bluetooth,
    }

    /// <summary>機器の種別</summary>
    public enum PhysicalDeviceType : byte
    {
        /// <summary>
        /// Mouse is 0, TrackBallMouse 1 and Keyboard 2. This is the last byte, at offset 148, of
        /// SytemexDeviceInformation.
        /// </summary>
        Mouse,
        TrackBallMouse,
        Keyboard,
    }

    /// <summary>ドングルのポートにペアリングされた機器の種別</summary>
    public enum PairingDeviceType : byte
    {
        /// <summary>
        /// This enum is nested in StructDefinition, so it is a different type, with different
        /// members, from the top-level PairingDeviceType of PlusSeriesHardwareService. NONE is 0
        /// through MULTI_BLE at 5, and the value is the byte at offset 0 of
        /// BridgeMasterPairingInformation.
        /// </summary>
        NONE,
        DOUBLE,
        SINGLE_24GHZTC,
        SINGLE_BLE,
        SINGLE_BLE_CS,
        MULTI_BLE,
    }

    /// <summary>OSのアーキテクチャ (ota_updateの期待バージョンの先頭byte)</summary>
    public enum ArchitectureType : byte
    {
        /// <summary>
        /// unknown is 0, win_x86 1, win_arm 2, win_x64 3 and win_arm64 4. Per the summary, this
        /// byte leads the expectedVersion array given to ota_update.
        /// </summary>
        unknown,
        win_x86,
        win_arm,
        win_x64,
        win_arm64,
    }

    /// <summary>g_initialize_linkの結果</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BindInformation
    {
        /// <summary>
        /// Pack = 1 leaves no padding: the int-sized enum fills offsets 0 to 3 and the ulong fills
        /// 4 to 11.
        /// </summary>
        public ApiDelegate.TransmissionType transmissionType;
        /// <summary>
        /// The other delegates take this value as their transmissionId, including g_destroy_link
        /// and db_destroy.
        /// </summary>
        public ulong transmissionId;
    }

    /// <summary>ファームウェアのバージョン</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SytemexFirmVersion
    {
        /// <summary>
        /// Three single bytes, so SytemexFirmVersion and SytemexFirmware are 3 bytes each; version
        /// 1.2.3 is the bytes 1, 2, 3.
        /// </summary>
        public byte major;
        public byte minor;
        public byte patch;
    }

    /// <summary>ファームウェア情報</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SytemexFirmware
    {
        public SytemexFirmVersion firmVersion;
    }

    /// <summary>接続状態</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DeviceConnectionState
    {
        /// <summary>
        /// The three fields are one byte each: the current method, the user's chosen method and its
        /// number, 3 bytes in all.
        /// </summary>
        public ConnectionType method;
        public ConnectionMethod userSelectedConnectionMethod;
        public byte userSelectedConnectionMethodNo;
    }

    /// <summary>電源状態</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SytemexPowerState
    {
        /// <summary>
        /// Two bytes, which land at offsets 146 and 147 of SytemexDeviceInformation.
        /// </summary>
        public byte batteryLevel;
        public byte batteryChargeLevel;
    }

    /// <summary>デバイス情報 (get_device_information)</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    public struct SytemexDeviceInformation
    {
        /// <summary>
        /// The layout is 149 bytes: name 0 to 127, vendorId 128, productId 130, revision 132,
        /// serialNumber 134 to 139, firmware 140 to 142, connection 143 to 145, powerState 146 to
        /// 147 and physicalDeviceType 148. The name string ends at the first null in its 64 UTF-16
        /// units.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string name;
        public ushort vendorId;
        public ushort productId;
        public ushort revision;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] serialNumber;
        public SytemexFirmware firmware;
        public DeviceConnectionState connection;
        public SytemexPowerState powerState;
        public PhysicalDeviceType physicalDeviceType;
    }

    /// <summary>ドングルの1ポートのペアリング情報 (get_wireless_usb_paired_device_state)</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BridgeMasterPairingInformation
    {
        /// <summary>
        /// The type byte sits at offset 0 and address at offsets 1 to 4, 5 bytes per entry. Without
        /// Pack = 1, the uint would be aligned to offset 4 and each entry would take 8 bytes.
        /// </summary>
        public PairingDeviceType type;
        public uint address;
    }

    /// <summary>ボタンに割り当てたマクロ</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SytemexButtonMacro
    {
        /// <summary>
        /// macroId takes 2 bytes and macroActionId 1, so this struct is 3 bytes.
        /// </summary>
        public ushort macroId;
        public byte macroActionId;
    }

    /// <summary>ボタン機能 (ボタン設定のバッファ内の1件、db_edit_button_function)</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SytemexButtonFunction
    {
        /// <summary>
        /// name and category take one byte each, followed by the 3-byte macro, 5 bytes in all. This
        /// struct is passed by ref to db_edit_button_function.
        /// </summary>
        public HardwareButtonNameAlias name;
        public HardwareButtonCategory category;
        public SytemexButtonMacro macro;
    }

    /// <summary>CPI値 (CPI設定のバッファ内の1件)</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CpiProperty
    {
        /// <summary>
        /// One ushort, so each entry is 2 bytes.
        /// </summary>
        public ushort value;
    }

    /// <summary>プロファイルセレクタ (db_get_profile_selector_profile)</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    public struct SytemexProfileSelector
    {
        /// <summary>
        /// The name fills 128 bytes, then buttonId sits at offset 128 and cpiGroupId at 130, 132
        /// bytes in all.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string name;
        public ushort buttonId;
        public ushort cpiGroupId;
    }

    /// <summary>ファームウェアのバージョンとチェックサム (ota_get_version)</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ret_fw_info_get
    {
        /// <summary>
        /// Five version bytes, then checksum at offsets 5 to 8, 9 bytes in all.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public byte[] version;
        public uint checksum;
    }

    /// <summary>プロファイル一覧の1件</summary>
    public struct SytemexProfile
    {
        /// <summary>
        /// This record and those below carry no StructLayout or MarshalAs, so they are never a
        /// native image. size, profileId and nameLength sit beside name as separate fields, and no
        /// code here ties nameLength to name.Length.
        /// </summary>
        public ushort size;
        public ushort profileId;
        public ushort nameLength;
        public string name;
    }

    /// <summary>マクロプロファイルの機能一覧</summary>
    public struct SytemexMacro
    {
        /// <summary>
        /// functionCount is a uint kept apart from function.Length; nothing in this struct keeps
        /// the two equal.
        /// </summary>
        public uint functionCount;
        public SytemexMacroFunction[] function;
    }

    /// <summary>マクロ機能</summary>
    public struct SytemexMacroFunction
    {
        public ushort size;
        public ushort keyId;
        /// <summary>
        /// The two DeviceControl.V1 enums are written with their namespace because this file does
        /// not import it.
        /// </summary>
        public DeviceControl.V1.MacroFunction functionNo;
        public string functionName;
        public ushort macroId;
        public DeviceControl.V1.MacroBehavior action;
        public uint commandSize;
        public byte[] command;
    }

    /// <summary>ボタン設定</summary>
    public struct SytemexButton
    {
        public string name;
        /// <summary>
        /// functionCount is an int here but a uint in SytemexMacro.
        /// </summary>
        public int functionCount;
        public SytemexButtonFunction[] function;
    }

    /// <summary>CPI設定</summary>
    public struct SytemexCpi
    {
        public ushort size;
        public string name;
        public ushort valueCount;
        /// <summary>
        /// Each CpiProperty wraps one ushort, whereas SytemexPollingRate holds its values as a
        /// plain ushort array.
        /// </summary>
        public CpiProperty[] values;
    }

    /// <summary>ポーリングレート設定</summary>
    public struct SytemexPollingRate
    {
        public ushort size;
        public string name;
        public ushort valueCount;
        public ushort[] values;
    }
}
