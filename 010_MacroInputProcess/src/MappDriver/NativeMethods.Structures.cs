/*
 * Defines the managed mirrors of the driver's structures and the codes exchanged through
 * operate_cmd. The mouse, keyboard and consumer hardware configs nest fixed arrays of report
 * definitions, and MAPP_CONFIG nests twelve MAPP_FUNCTION_CONFIG slots, one per button index. Each
 * struct with an array or a size field has an Init method. Init allocates the arrays at the fixed
 * lengths taken from the NativeMethods constants and stores Marshal.SizeOf in CbSize, so it should
 * run before a value is marshaled. Function lists the command codes for operate_cmd,
 * ElApiErrorCode lists the error numbers, and TransmissionType is the kind read back from the
 * link.
 */
using System.Runtime.InteropServices;

namespace MappDriver
{
    public static partial class NativeMethods
    {
        #region Fields

        #endregion

        #region Public Enums

        /// <summary>
        /// Pack = 1 leaves no padding: a header of 4 + 2 + 2 + 2 + 1 bytes plus two 11-byte mouse
        /// report definitions gives Marshal.SizeOf 33.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct MAPP_MOUSE_HARDWARE_CONFIG
        {
            public uint CbSize;
            public ushort VendorId;
            public ushort ProductId;
            public ushort Revision;
            /// <summary>
            /// U1 marshals the bool as one byte; without it a bool field becomes a four-byte Win32
            /// BOOL and every following offset shifts.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)]
            public bool ReportMerge;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MOUSE_HARDWARE_CONFIG_REPORT_MAX_SIZE)]
            public MAPP_MOUSE_REPORT_DEFINED[] Report;

            /// <summary>
            /// Init mutates the struct in place, so it must be called on a variable or an array
            /// element, not on a copy such as the value returned by a property.
            /// </summary>
            public void Init()
            {
                CbSize = (uint)Marshal.SizeOf(typeof(MAPP_MOUSE_HARDWARE_CONFIG));
                Report = new MAPP_MOUSE_REPORT_DEFINED[MOUSE_HARDWARE_CONFIG_REPORT_MAX_SIZE];
            }
        }

        /// <summary>
        /// No Pack is set, but every field is a byte, so the struct has one-byte alignment and
        /// Marshal.SizeOf is 6 + 8 × 3 = 30. CharSet has no effect because there are no string
        /// fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MAPP_KEYBOARD_REPORT_DEFINED
        {
            public byte ReportId;
            public byte ModifierPos;
            public byte ModifierSizeInBit;
            public byte KeyPos;
            public byte KeySizeInBit;
            public byte KeyCombinationSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = KEYBOARD_HARDWARE_CONFIG_KEY_COMBINATION_SIZE)]
            public MAPP_KEYBOARD_KEY_CONBINATION[] KeyCombination;

            public void Init()
            {
                KeyCombination = new MAPP_KEYBOARD_KEY_CONBINATION[KEYBOARD_HARDWARE_CONFIG_KEY_COMBINATION_SIZE];
            }
        }

        /// <summary>
        /// Default packing applies: the uint and three ushorts end at offset 10, the byte-aligned
        /// report array adds 30, and the total of 40 is already a multiple of the uint's 4-byte
        /// alignment.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MAPP_KEYBOARD_HARDWARE_CONFIG
        {
            public uint CbSize;
            public ushort VendorId;
            public ushort ProductId;
            public ushort Revision;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = KEYBOARD_HARDWARE_CONFIG_REPORT_MAX_SIZE)]
            public MAPP_KEYBOARD_REPORT_DEFINED[] Report;

            public void Init()
            {
                CbSize = (uint)Marshal.SizeOf(typeof(MAPP_KEYBOARD_HARDWARE_CONFIG));
                Report = new MAPP_KEYBOARD_REPORT_DEFINED[KEYBOARD_HARDWARE_CONFIG_REPORT_MAX_SIZE];
            }
        }

        /// <summary>
        /// Four bytes followed by eight ushorts make 20 bytes with two-byte alignment.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MAPP_CONSUMER_REPORT_DEFINED
        {
            public byte ReportId;
            public byte ButtonPos;
            public byte ButtonPosSizeInBit;
            public byte ButtonCount;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = CONSUMER_HARDWARE_CONFIG_BUTTON_MAX_SIZE)]
            public ushort[] Button;

            public void Init()
            {
                Button = new ushort[CONSUMER_HARDWARE_CONFIG_BUTTON_MAX_SIZE];
            }
        }

        /// <summary>
        /// The header ends at offset 10 and the 20-byte report follows; the resulting 30 bytes
        /// round up to 32 to meet the struct's 4-byte alignment, so Init stores 32 in CbSize.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MAPP_CONSUMER_HARDWARE_CONFIG
        {
            public uint CbSize;
            public ushort VendorId;
            public ushort ProductId;
            public ushort Revision;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = CONSUMER_HARDWARE_CONFIG_REPORT_MAX_SIZE)]
            public MAPP_CONSUMER_REPORT_DEFINED[] Report;

            public void Init()
            {
                CbSize = (uint)Marshal.SizeOf(typeof(MAPP_CONSUMER_HARDWARE_CONFIG));
                Report = new MAPP_CONSUMER_REPORT_DEFINED[CONSUMER_HARDWARE_CONFIG_REPORT_MAX_SIZE];
            }
        }

        /// <summary>
        /// マクロの１ファンクション設定
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct MAPP_FUNCTION_CONFIG
        {
            /// <summary>マクロファンクション数、64以下</summary>
            public ushort No;
            /// <summary>オペレーション</summary>
            public byte Operation;
            /// <summary>
            /// MAPP_FUNCTION_CONFIG_DATA_SIZE_CBの大きさで、用いない場合は0x0が入る
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAPP_FUNCTION_CONFIG_DATA_SIZE_CB)]
            public ushort[] Data;

            /// <summary>
            /// Every slot gets 14 zeroed ushorts; with Pack = 1 a function config is 2 + 1 + 28 =
            /// 31 bytes.
            /// </summary>
            public void Init()
            {
                Data = new ushort[MAPP_FUNCTION_CONFIG_DATA_SIZE_CB];
            }
        }

        /// <summary>
        /// 受信部アクティブ情報
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ShortBindInformation
        {
            /// <summary>
            /// Both fields are set only by marshaling the return value of g_initialize_link;
            /// TransmissionType is an int, so the struct is 4 + 4 = 8 bytes.
            /// </summary>
            private TransmissionType transmissionType;
            private uint transmissionId;

            /// <summary>
            /// A default or zeroed value has type Unknown (0), so this stays false until the driver
            /// reports DeviceDriver.
            /// </summary>
            public bool IsDeviceDriver => transmissionType == TransmissionType.DeviceDriver;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SytemexDynamicEnumerationSetting
        {
            /// <summary>
            /// This bool is one byte because of U1, unlike the default four-byte bool marshaling
            /// used by SytemexRefresh below.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)]
            public bool enabled;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SytemexHardwareConfig
        {
            public ushort usage;
            public ushort usage_page;
            /// <summary>
            /// The field is pointer-sized, so with Pack = 1 the struct is 12 bytes in a 64-bit
            /// process and 8 bytes in a 32-bit one.
            /// </summary>
            public nint hardware_config;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SytemexRefresh
        {
            /// <summary>
            /// With no MarshalAs this bool marshals as a four-byte BOOL, so the struct is 4 + 8 =
            /// 12 bytes.
            /// </summary>
            private bool refreshed;
            private ShortBindInformation info;
        }

        /// <summary>
        /// マクロ定義
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MAPP_CONFIG
        {
            /// <summary>構造体サイズ</summary>
            public uint CbSize;
            /// <summary>各ボタン設定</summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAPP_CONFIG_BUTTON_MAX)]
            public MAPP_FUNCTION_CONFIG[] Button;
            /// <summary>ホイール送り量</summary>
            public ushort WheelSpeed;
            /// <summary>틸트送り量</summary>
            public ushort TiltSpeed;
            /// <summary>X方向の送り量</summary>
            public ushort PointerSpeedX;
            /// <summary>Y方向の送り量</summary>
            public ushort PointerSpeedY;

            /// <summary>
            /// Button[i].Init() acts on the array element itself because array indexing yields a
            /// variable; the same call through a List indexer would change only a copy. Size worked
            /// out: 4 + 12 × 31 + 4 × 2 = 384, so CbSize becomes 384.
            /// </summary>
            public void Init()
            {
                CbSize = (uint)Marshal.SizeOf(typeof(MAPP_CONFIG));
                Button = new MAPP_FUNCTION_CONFIG[MAPP_CONFIG_BUTTON_MAX];
                for (int i = 0; i < Button.Length; i++)
                {
                    Button[i].Init();
                }
            }
        }

        /// <summary>
        /// ブリッジのストレージ内様式
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct MAPP_CONFIG_BRIDGE
        {
            /// <summary>MACアドレス</summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] MacAddress;
            /// <summary>設定データ</summary>
            public MAPP_CONFIG Config;

            /// <summary>
            /// With Pack = 1 the six-byte MAC array and the 384-byte MAPP_CONFIG sit back to back,
            /// giving 390 bytes. The nested CbSize still records 384, the size of MAPP_CONFIG
            /// alone.
            /// </summary>
            public void Init()
            {
                MacAddress = new byte[6];
                Config.Init();
            }
        }

        /// <summary>
        /// ブリッジ有効情報
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct MAPP_CONFIG_BRIDGE_ACTIVE
        {
            /// <summary>MACアドレス</summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] MacAddress;
            /// <summary>設定が有効かどうか</summary>
            public byte IsActive;

            /// <summary>
            /// IsActive is a plain byte, so the layout is exactly seven bytes with no bool
            /// marshaling involved.
            /// </summary>
            public void Init()
            {
                MacAddress = new byte[6];
                IsActive = 0;
            }
        }



        /// <summary>
        /// エラー定義
        /// </summary>
        internal enum ElApiErrorCode : int
        {
            /// <summary>
            /// Only Success has an explicit value and the rest count up from it, so
            /// InvalidParameter is 10 and InternalProcess is 16; inserting or reordering members
            /// renumbers every later code.
            /// </summary>
            Success = 0,
            InvalidStatus,
            BufferShortage,
            TransmissionIdNotAvailable,
            ProfileIdNotAvailable,
            ThreadLockTimeout,
            InitializeFailed,
            InvalidId,
            OtaDataUncomplete,
            OtaSaveFailed,
            InvalidParameter,
            MacroSendFailed,
            DestroyFailed,
            OpenDevice,
            CloseDevice,
            CtlSendFailed,
            InternalProcess,
        }

        /// <summary>
        /// Each code is given explicitly, so the order of the members does not affect the values
        /// sent to operate_cmd.
        /// </summary>
        internal enum Function : uint
        {
            SendMacro = 0xF001,                                                          // 汎用マクロ送信
            ResetFilter = 0xF002,                                                        // リセット
            ResetFilterBridge = 0xF011,                                                  // リセット （中継スイッチ用）

            /* optional function */
            SetFilterHandle = 0xF003,                                                    // デバイスハンドルのセット
            IsSetFilterHandle = 0xF004,                                                  // デバイスハンドルがセット済みかどうかを返します
            SetFilterHardwareConfig = 0xF005,                                            // ハードウエア設定
            SetFilterFunction = 0xF006,                                                  // 機能設定
            StartFilterFunction = 0xF007,                                                // 機能設定開始
            IsStartedFilter = 0xF008,                                                    // フィルターが動作済みかどうかを取得します
            StopFilterFunction = 0xF009,                                                 // フィルター停止
            ResetInterface = 0xF00A,                                                     // インターフェースのりセット
            GetFilterDeviceInfo = 0xF00B,                                                // セットされているデバイスの情報を取得します

            AddFilterFunctionBridge = 0xF00C,                                            // 機能設定を現在のブリッジ情報に追加する
            RemoveFilterFunctionBridge = 0xF00D,                                         // 機能設定を現在のブリッジ情報から削除する
            ClearFilterFunctionBridge = 0xF00E,                                          // 機能設定を現在のブリッジ情報をすべて削除する
            SetActiveFilterBridge = 0xF00F,                                              // 引数のMACアドレスで、ブリッジ機能設定をアクティブにする。
            GetActiveFilterBridge = 0xF010,                                              // 引数のMACアドレスを検索し、アクティブかどうかを返す。
            SetDynamicEnumeration = 0xF013,                                              // ダイナミックエヌメレーション処理の設定。
            CheckInterfaceLoaded = 0xF014,                                               // インターフェースの読込みチェック。
        }

        /// <summary>
        /// マクロ定義で用いるキーのコンビネーション定義構造体
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MAPP_KEYBOARD_KEY_CONBINATION
        {
            /// <summary>
            /// Three bytes with one-byte alignment, so eight of them fill 24 bytes inside
            /// MAPP_KEYBOARD_REPORT_DEFINED.
            /// </summary>
            public byte Modifier;
            public byte Key1;
            public byte Key2;
        }

        /// <summary>
        /// マウスボタンのレポート定義
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct MAPP_MOUSE_REPORT_DEFINED
        {
            /// <summary>レポートID</summary>
            public byte ReportId;
            /// <summary>ボタンの位置</summary>
            public byte Button;
            /// <summary>ボタンのサイズ(bit)</summary>
            public byte ButtonSizeInBit;
            public byte X;                                                          // Ｘ座標の位置
            public byte XSizeInBit;                                                 // Ｘ座標のサイズ(bit)
            public byte Y;                                                          // Ｙ座標の位置
            public byte YSizeInBit;                                                 // Ｙ座標のサイズ(bit)
            public byte Wheel;                                                      // ホイールの位置
            public byte WheelSizeInBit;                                             // ホイールのサイズ(bit)
            public byte Tilt;                                                       // ホイール틸트の位置
            public byte TiltSizeInBit;                                              // ホイール틸트のサイズ(bit)
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct MappFilterDeviceInfo
        {
            /// <summary>
            /// Five ushorts make 10 bytes under Pack = 1; this is the layout that the out overload
            /// of operate_cmd has the driver fill.
            /// </summary>
            public ushort VendorId;
            public ushort ProductId;
            public ushort Revision;
            public ushort Usage;
            public ushort UsagePage;
        }

        /// <summary>
        /// 定義接続ドライバが認識するデバイスの種類を表します。
        /// </summary>
        private enum ProductCode : ushort
        {
            /// <summary>
            /// Marshaled as a ushort and reaches g_initialize_link through the default value of the
            /// vendor parameter.
            /// </summary>
            SytemexHidDriver01 = 0xFF01,
        }

        /// <summary>
        /// デバイスドライバの種類を表します。
        /// </summary>
        private enum TransmissionType : int
        {
            /// <summary>未定義</summary>
            Invalid = -1,
            /// <summary>識別する事ができない値</summary>
            Unknown = 0x00,
            /// <summary>デバイスドライバと接続した状態</summary>
            DeviceDriver = 0xFF01,
        }
        #endregion
    }
}
