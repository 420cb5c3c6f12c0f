/*
 * Declares the numeric codes shared with the native filter driver and the interfaces that wrap its
 * calls. MappFunc names each function by a 16-bit code whose high nibble gives its group: 1 mouse,
 * 2 keyboard, 3 consumer, 4 app and 5 driver. MappOperation gives the action applied to such a
 * function, and each group reuses the same small numbers. The interfaces take a device path plus a
 * MAPP_* structure and split into filter control and macro sending, which every driver interface
 * inherits.
 */

namespace MappDriver
{
    /// <summary>
    /// .dllのEnum型を定義しています。
    /// </summary>
    public static class FullFunctionDefinition
    {
        /// <summary>
        /// MAPP_FUNCTIONで使う値とdefineの定義
        /// </summary>
        public enum MappFunc : short
        {
            /// <summary>
            /// UNDEFINED and MOUSE_BUTTON_NONE share 0, so a zero code matches both names and
            /// Enum.ToString may print either. An unfilled slot from MultiInputConverter is one
            /// such zero code.
            /// </summary>
            UNDEFINED = 0x0000,
            // MOUSE START
            MOUSE_BUTTON_NONE = 0x0000,
            /// <summary>
            /// Mouse buttons 1 to 8 take 0x1001 to 0x1008, so the button number is the low byte.
            /// </summary>
            MOUSE_BUTTON1 = 0x1001,
            MOUSE_BUTTON2 = 0x1002,
            MOUSE_BUTTON3 = 0x1003,
            MOUSE_BUTTON4 = 0x1004,
            MOUSE_BUTTON5 = 0x1005,
            MOUSE_BUTTON6 = 0x1006,
            MOUSE_BUTTON7 = 0x1007,
            MOUSE_BUTTON8 = 0x1008,
            MOUSE_WHEEL = 0x1009,
            MOUSE_TILT = 0x1010,
            MOUSE_MOVE = 0x1011,
            /// <summary>
            /// Mouse codes without a driver name of their own: the double click and the browser
            /// back/forward click that the program sends, auto scroll and pin.
            /// </summary>
            SW_LL_UP = 0x1012,
            SW_BS = 0x1013,
            MOUSE_AUTOSCROLL = 0x1014,
            MOUSE_PIN = 0x1015,
            /// <summary>
            /// The reset code sits at offset 0x200 inside the mouse group, the same offset
            /// KEY_RESET_ALL uses inside the keyboard group.
            /// </summary>
            MOUSE_RESET_ALL = 0x1200,
            // MOUSE END
            // KEYBOARD START
            KEY_BACK = 0x2008,//KEYBOARD START  VK_BACK
            /// <summary>
            /// Keyboard codes, from KEY_BACK above onward, put 0x20 in the high byte and the
            /// Windows virtual-key code named in the trailing comment in the low byte. For example,
            /// KEY_TAB 0x2009 carries VK_TAB 0x09.
            /// </summary>
            KEY_TAB = 0x2009,//VK_TAB
            KEY_CLEAR = 0x200C,//VK_CLEAR
            KEY_RETURN = 0x200D,//VK_RETURN
            KEY_PAUSE = 0x2013,//VK_PAUSE
            KEY_KANA = 0x2015,//VK_KANA
            KEY_HANJA = 0x2019,//VK_HANJA
            KEY_ESCAPE = 0x201B,//VK_ESCAPE
            KEY_CONVERT = 0x201C,//VK_CONVERT
            KEY_NONCONVERT = 0x201D,//VK_NONCONVERT
            KEY_SPACE = 0x2020,//VK_SPACE
            KEY_PAGEUP = 0x2021,//VK_PRIOR
            KEY_PAGEDOWN = 0x2022,//VK_NEXT
            KEY_END = 0x2023,//VK_END
            KEY_HOME = 0x2024,//VK_HOME
            KEY_LEFT = 0x2025,//VK_LEFT
            KEY_UP = 0x2026,//VK_UP
            KEY_RIGHT = 0x2027,//VK_RIGHT
            KEY_DOWN = 0x2028,//VK_DOWN
            KEY_SNAPSHOT = 0x202C,//VK_SNAPSHOT
            KEY_INSERT = 0x202D,//VK_INSERT
            KEY_DELETE = 0x202E,//VK_DELETE
            /// <summary>
            /// Digit keys carry the ASCII digits 0x30 to 0x39 in the low byte, which are also their
            /// Windows virtual-key codes.
            /// </summary>
            KEY_0 = 0x2030,
            KEY_1 = 0x2031,
            KEY_2 = 0x2032,
            KEY_3 = 0x2033,
            KEY_4 = 0x2034,
            KEY_5 = 0x2035,
            KEY_6 = 0x2036,
            KEY_7 = 0x2037,
            KEY_8 = 0x2038,
            KEY_9 = 0x2039,
            /// <summary>
            /// Letter keys carry the uppercase ASCII letters 0x41 to 0x5A in the low byte, so KEY_A
            /// is 0x2000 + 'A'.
            /// </summary>
            KEY_A = 0x2041,
            KEY_B = 0x2042,
            KEY_C = 0x2043,
            KEY_D = 0x2044,
            KEY_E = 0x2045,
            KEY_F = 0x2046,
            KEY_G = 0x2047,
            KEY_H = 0x2048,
            KEY_I = 0x2049,
            KEY_J = 0x204A,
            KEY_K = 0x204B,
            KEY_L = 0x204C,
            KEY_M = 0x204D,
            KEY_N = 0x204E,
            KEY_O = 0x204F,
            KEY_P = 0x2050,
            KEY_Q = 0x2051,
            KEY_R = 0x2052,
            KEY_S = 0x2053,
            KEY_T = 0x2054,
            KEY_U = 0x2055,
            KEY_V = 0x2056,
            KEY_W = 0x2057,
            KEY_X = 0x2058,
            KEY_Y = 0x2059,
            KEY_Z = 0x205A,
            /// <summary>
            /// KEY_LWIN and KEY_RWIN are two of the eight codes MultiInputConverter treats as
            /// modifiers and places in the front slots.
            /// </summary>
            KEY_LWIN = 0x205B,//VK_LWIN
            KEY_RWIN = 0x205C,//VK_RWIN
            KEY_APPS = 0x205D,//VK_APPS
            KEY_SLEEP = 0x205F,//VK_SLEEP
            /// <summary>
            /// Numpad digits run 0x2060 to 0x2069, so KEY_NUMPADn is 0x2060 + n.
            /// </summary>
            KEY_NUMPAD0 = 0x2060,//VK_NUMPAD0
            KEY_NUMPAD1 = 0x2061,
            KEY_NUMPAD2 = 0x2062,
            KEY_NUMPAD3 = 0x2063,
            KEY_NUMPAD4 = 0x2064,
            KEY_NUMPAD5 = 0x2065,
            KEY_NUMPAD6 = 0x2066,
            KEY_NUMPAD7 = 0x2067,
            KEY_NUMPAD8 = 0x2068,
            KEY_NUMPAD9 = 0x2069,
            KEY_MULTIPLY = 0x206A,//VK_MULTIPLY
            KEY_ADD = 0x206B,//VK_ADD
            KEY_SEPARATOR = 0x206C,//VK_SEPARATOR
            KEY_SUBTRACT = 0x206D,//VK_SUBTRACT
            KEY_DECIMAL = 0x206E,//VK_DECIMAL
            KEY_DIVIDE = 0x206F,//VK_DIVIDE
            /// <summary>
            /// Function keys run in one sequence, so KEY_Fn is 0x2070 + n - 1. For example, F12
            /// gives 0x2070 + 11 = 0x207B and F24 gives 0x2087.
            /// </summary>
            KEY_F1 = 0x2070,//VK_F1
            KEY_F2 = 0x2071,
            KEY_F3 = 0x2072,
            KEY_F4 = 0x2073,
            KEY_F5 = 0x2074,
            KEY_F6 = 0x2075,
            KEY_F7 = 0x2076,
            KEY_F8 = 0x2077,
            KEY_F9 = 0x2078,
            KEY_F10 = 0x2079,
            KEY_F11 = 0x207A,
            KEY_F12 = 0x207B,
            KEY_F13 = 0x207C,//VK_F13
            KEY_F14 = 0x207D,//VK_F14
            KEY_F15 = 0x207E,//VK_F15
            KEY_F16 = 0x207F,//VK_F16
            KEY_F17 = 0x2080,//VK_F17
            KEY_F18 = 0x2081,//VK_F18
            KEY_F19 = 0x2082,//VK_F19
            KEY_F20 = 0x2083,//VK_F20
            KEY_F21 = 0x2084,//VK_F21
            KEY_F22 = 0x2085,//VK_F22
            KEY_F23 = 0x2086,//VK_F23
            KEY_F24 = 0x2087,//VK_F24
            KEY_NUMLOCK = 0x2090,//VK_NUMLOCK
            KEY_SCROLL = 0x2091,//VK_SCROLL
            /// <summary>
            /// The left and right Shift, Control and Alt codes, together with the two Win codes,
            /// make up the modifier set that MultiInputConverter places in slots 0 to 7.
            /// </summary>
            KEY_LSHIFT = 0x20A0,//VK_LSHIFT
            KEY_RSHIFT = 0x20A1,//VK_RSHIFT
            KEY_LCONTROL = 0x20A2,//VK_LCONTROL
            KEY_RCONTROL = 0x20A3,//VK_RCONTROL
            KEY_LALT = 0x20A4,//VK_LMENU
            KEY_RALT = 0x20A5,//VK_RMENU
            KEY_CAPSLOCK = 0x20B0,
            KEY_INTLRO = 0x20B1,
            KEY_INTLYEN = 0x20B2,
            KEY_OEM_1 = 0x20BA,//VK_OEM_1
            KEY_OEM_PLUS = 0x20BB,//VK_OEM_PLUS
            KEY_OEM_COMMA = 0x20BC,//VK_OEM_COMMA
            KEY_OEM_MINUS = 0x20BD,//VK_OEM_MINUS
            KEY_OEM_PERIOD = 0x20BE,//VK_OEM_PERIOD
            KEY_OEM_SLASH_US = 0x20BF,//VK_OEM_2
            KEY_OEM_GRAVE_US = 0x20C0,//VK_OEM_3
            KEY_LEFT_BRACKET_US = 0x20DB,//VK_OEM_4
            KEY_BACKSLASH_US = 0x20DC,//VK_OEM_5
            KEY_RIGHT_BRACKET_US = 0x20DD,//VK_OEM_6
            KEY_OEM_APOSTROPHE_US = 0x20DE,//VK_OEM_7
            KEY_OEM_102 = 0x20E2,//VK_OEM_102
            /// <summary>
            /// From here on the codes pass 0x20FF, so the low byte no longer holds a one-byte
            /// virtual-key code.
            /// </summary>
            KEY_ZEN_HAN_JP = 0x2101,
            KEY_RESET_ALL = 0x2200,
            KEY_MULTIINPUT = 0x2201,
            // KEYBOARD END
            // CONSUMER START
            CON_REPEAT = 0x3006,
            /// <summary>
            /// The brightness codes are given explicitly. The browser block below continues the
            /// numbering.
            /// </summary>
            CON_DISPLAY_BRIGHTNESS_INCREMENT = 0x3007,
            CON_DISPLAY_BRIGHTNESS_DECREMENT = 0x3008,

            /// <summary>
            /// Only the first browser code is explicit, and each following member is one higher.
            /// CON_BROWSER_FORWARD is 0x300A, CON_VOLUME_MUTE is 0x3010 and CON_LAUNCH_MEDIA_SELECT
            /// is 0x3018. Inserting or reordering a member shifts every code after it.
            /// </summary>
            CON_BROWSER_BACK = 0x3009,
            CON_BROWSER_FORWARD,
            CON_BROWSER_REFRESH,
            CON_BROWSER_STOP,
            CON_BROWSER_SEARCH,
            CON_BROWSER_FAVORITES,
            CON_BROWSER_HOME,
            CON_VOLUME_MUTE,
            CON_VOLUME_DOWN,
            CON_VOLUME_UP,
            CON_MEDIA_NEXT_TRACK,
            CON_MEDIA_PREV_TRACK,
            CON_MEDIA_STOP,
            CON_MEDIA_PLAY_PAUSE,
            CON_LAUNCH_MAIL,
            CON_LAUNCH_MEDIA_SELECT,
            CON_LAUNCH_ONSCREEN_KEYBOARD,

            // CONSUMER END
            // APP START
            APP_UNDEFINED = 0x4000,
            /// <summary>
            /// App functions use the 0x4xxx group, with APP_UNDEFINED at the group base.
            /// </summary>
            APP_GESTURE = 0x4001,
            APP_LAUNCHER = 0x4002,
            APP_MACRO = 0x4003,
            APP_MODE_SELECT = 0x4004,
            APP_CURSOR_SPEED_SELECT = 0x4005,
            APP_SPECIFIC_FOREGROUND_APP_OPERATION = 0x4006,
            /// <summary>
            /// Reported when a button with an app function is released, whichever the function.
            /// </summary>
            SETUP = 0x4007,
            // APP END
            // DRIVER START
            DRIVER_UNDEFINED = 0x5000,
            /// <summary>
            /// MultiInputConverter drops this code when it comes back from the key lookup, so it
            /// never reaches the config array.
            /// </summary>
            DRIVER_HWINPUT_OFF = 0x5001,
            DRIVER_HWINPUT_CPI_SWITCH = 0x5002,
            /// <summary>
            /// Codes 0x51xx form a separate sub-range of the driver group, apart from 0x5001.
            /// </summary>
            DRIVER_MOUSE_TMPCURSORSPEED = 0x5101,
            /// <summary>
            /// The largest code, 0x5102, fits in a positive short, so casting any member to ushort
            /// keeps the same number.
            /// </summary>
            DRIVER_MOUSE_TMPWHEELSPEED = 0x5102
            // DRIVER END
        }
        /// <summary>
        /// mode別操作定義用Enum
        /// </summary>
        public enum MappOperation
        {
            // 共通
            NONE = 0x00,//MACRO_BUTTON_NONE
            /// <summary>
            /// NONE, BUTTON_UP and BUTTON_DOWN are 0, 1 and 2. Each group below reuses 1 and 2 for
            /// its own up and down, so the function code decides how a value is read.
            /// </summary>
            BUTTON_UP = 0x01,//MACRO_BUTTON_UP
            BUTTON_DOWN = 0x02,//MACRO_BUTTON_DOWN
            /// <summary>
            /// Direction of SW_BS: browser back or forward.
            /// </summary>
            BACK = 0x03,
            FOR = 0x04,

            // MOUSE
            MOUSE_UP = 0x01,//MOUSE_BUTTON_UP
            /// <summary>
            /// MOUSE_UP and MOUSE_DOWN have the same values as BUTTON_UP and BUTTON_DOWN.
            /// </summary>
            MOUSE_DOWN = 0x02,//MOUSE_BUTTON_DOWN
            /// <summary>
            /// Wheel operations take 5 to 7, after the up and down values.
            /// </summary>
            MOUSE_WHEEL_UP = 0x05,//MOUSE_WHEEL_UP
            MOUSE_WHEEL_DOWN = 0x06,//MOUSE_WHEEL_DOWN
            MOUSE_WHEEL_RESET = 0x07,//MOUSE_WHEEL_RESET
            MOUSE_TILT_LEFT = 0x08,//MOUSE_TILT_LEFT
            MOUSE_TILT_RIGHT = 0x09,//MOUSE_TILT_RIGHT
            /// <summary>
            /// MOUSE_TILT_RESET is 0x10, which is 16, and equals MOUSE_MOVE_X_RESET. The two are
            /// told apart only by the mouse function they go with.
            /// </summary>
            MOUSE_TILT_RESET = 0x10,//MOUSE_TILT_RESET
            /// <summary>
            /// Each move value is a distinct single bit (1, 2, 4, 8, 16, 32), so they share values
            /// with the button operations only numerically.
            /// </summary>
            MOUSE_MOVE_X_LEFT = 0x01,//MOUSE_MOVE_X_LEFT
            MOUSE_MOVE_X_RIGHT = 0x02,//MOUSE_MOVE_X_RIGHT
            MOUSE_MOVE_Y_UP = 0x04,//MOUSE_MOVE_Y_UP
            MOUSE_MOVE_Y_DOWN = 0x08,  //MOUSE_MOVE_Y_DOWN
            MOUSE_MOVE_X_RESET = 0x10,   //MOUSE_MOVE_X_RESET
            MOUSE_MOVE_Y_RESET = 0x20,   //MOUSE_MOVE_Y_RESET
            /// <summary>
            /// These two members are indices 0 and 1 rather than operations, so they equal NONE and
            /// BUTTON_UP in value.
            /// </summary>
            MAPP_DATA_MOUSE_MOVE_SPEED_X_INDEX = 0x00,   //MACRO_DATA_MOUSE_MOVE_SPEED_X_INDEX
            MAPP_DATA_MOUSE_MOVE_SPEED_Y_INDEX = 0x01,   //MACRO_DATA_MOUSE_MOVE_SPEED_Y_INDEX
            // KEYBOARD
            KEY_UP = 0x01,//KEY_UP
            /// <summary>
            /// Key up and down use the same 1 and 2 as the common button values.
            /// </summary>
            KEY_DOWN = 0x02,//KEY_DOWN
            // CONSUMER
            CON_BUTTON_UP = 0x01,//CON_BUTTON_UP
            /// <summary>
            /// Consumer up and down use the same 1 and 2 as the common button values.
            /// </summary>
            CON_BUTTON_DOWN = 0x02,//CON_BUTTON_DOWN

            // APP
            APP_BUTTON_UP = 0x01,//APP_BUTTON_UP
            /// <summary>
            /// App up and down use the same 1 and 2 as the common button values.
            /// </summary>
            APP_BUTTON_DOWN = 0x02//APP_BUTTON_DOWN
        }
    }
    /// <summary>
    /// driver_hiddeninput.cppと製品ファイルにある機能をインターフェイス化した
    /// </summary>
    public interface IBridgeSoftwareDriver : ISoftwareDriver, ISoftwareDriverSendMacro
    {
        /// <summary>
        /// AddFilterFunctionBridge関数でフィルターを追加をリセットする関数
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        bool ResetFilterBridge(string path);
        /// <summary>
        /// フィルター機能を登録して有効にする関数
        /// </summary>
        /// <param name="path"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        bool AddFilterFunctionBridge(string path, NativeMethods.MAPP_CONFIG_BRIDGE config);
        /// <summary>
        /// AddFilterFunctionBridgeで追加した機能を削除する関数
        /// </summary>
        /// <param name="path"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        bool RemoveFilterFunctionBridge(string path, NativeMethods.MAPP_CONFIG_BRIDGE config);
        /// <summary>
        /// アクティブなフィルター状態を全てクリアする。登録したフィルターに関しては、クリア後も有効になる。
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        bool ClearFilterFunctionBridge(string path);
        /// <summary>
        /// 特殊な設定をする
        /// </summary>
        /// <param name="path"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        bool SetActiveFilterBridge(string path, NativeMethods.MAPP_CONFIG_BRIDGE_ACTIVE config);
        /// <summary>
        /// 特殊な設定を取得する
        /// </summary>
        /// <param name="path"></param>
        /// <param name="config">特殊な設定を返す</param>
        /// <returns></returns>
        bool GetActiveFilterBridge(string path, ref NativeMethods.MAPP_CONFIG_BRIDGE_ACTIVE config);
        /// <summary>
        /// フィルター機能を有効にする
        /// StopFilterFunctionBridgeで無効にした後は、有効にしないと動かない
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        bool StartFilterFunctionBridge(string path);
        /// <summary>
        /// フィルター機能を無効にする。
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        bool StopFilterFunctionBridge(string path);
    }
    /// <summary>
    /// driver_interface_controller.dllと製品ファイルにある機能をインターフェイス化した
    /// </summary>
    public interface IDriverInterfaceController
    {
        /// <summary>
        /// 動的列挙機能を有効にしてデバイスを検索する
        /// </summary>
        /// <param name="enabled">動的列挙機能を有効か</param>
        /// <returns></returns>
        bool SetDynamicEnumerationEnabled(bool enabled);
        /// <summary>
        /// インターフェイスをリセットする
        /// </summary>
        /// <returns></returns>
        bool ResetInterface();
        /// <summary>
        /// ドライバーインターフェイスがロードされているか
        /// </summary>
        /// <returns></returns>
        bool IsDriverInterfaceLoaded();
    }
    /// <summary>
    /// １つのフィルター関数だけ制御する
    /// </summary>
    public interface ISingleControlledSoftwareDriver : ISoftwareDriver, ISoftwareDriverSendMacro
    {
        /// <summary>
        /// configで作成したfilterを起動する
        /// StopFilterFunctionで無効にした後は、有効にしないと動かない      
        /// </summary>
        /// <param name="path"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        bool StartFilterFunction(string path, NativeMethods.MAPP_CONFIG config);
        /// <summary>
        /// 動いてる関数を止める
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        bool StopFilterFunction(string path);
    }
    /// <summary>
    /// ソフト操作用のインターフェイス
    /// </summary>
    public interface ISoftwareDriver : ISoftwareDriverSendMacro
    {
        /// <summary>
        /// マウスフィルタードライバに操作設定を送る
        /// </summary>
        /// <param name="path">HIDデバイスのパス</param>
        /// <returns></returns>
        bool UpdateHardwareConfig(string path, NativeMethods.MAPP_MOUSE_HARDWARE_CONFIG config);
        /// <summary>
        /// キーボードフィルタードライバに操作設定を送る
        /// </summary>
        /// <param name="path">HIDデバイスのパス</param>
        /// <param name="config">キーボード設定　MAPP_KEYBOARD_HARDWARE_CONFIG</param>
        /// <returns></returns>
        bool UpdateHardwareConfig(string path, NativeMethods.MAPP_KEYBOARD_HARDWARE_CONFIG config);

        /// <summary>
        /// コンシューマーフィルタードライバに操作設定を送る
        /// </summary>
        /// <param name="path">HIDデバイスのパス</param>
        /// <param name="config"> MAPP_CONSUMER_HARDWARE_CONFIG構造体の操作設定データ</param>
        /// <returns></returns>
        bool UpdateHardwareConfig(string path, NativeMethods.MAPP_CONSUMER_HARDWARE_CONFIG config);

        /// <summary>
        /// フィルター実行状態を更新する
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        bool UpdateFilterHandle(string path);
        /// <summary>
        /// フィルターハンドルを初期化
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        bool ResetFilter(string path);
    }
    /// <summary>
    /// 操作編集のインターフェイス
    /// </summary>
    public interface ISoftwareDriverSendMacro
    {
        /// <summary>
        /// マルチマッピング（複数 のファンクションを同時実行し、まとめて一つのマッピングとして扱う機能）
        /// を含んだソフトマクロ機能を使用するのに必要な関数
        /// </summary>
        /// <param name="macro"></param>
        /// <returns></returns>
        bool SendMacro(NativeMethods.MAPP_FUNCTION_CONFIG[] macro);
        /// <summary>
        /// ソフトウェアドライバにファンクションコンフィグデータを格納した MAPP構造体配列の先頭ポインタと要素数を渡す。
        /// </summary>
        /// <param name="macro"></param>
        /// <returns></returns>
        bool SendMacro(NativeMethods.MAPP_FUNCTION_CONFIG macro);
        /// <summary>
        /// ソフト送信しているマクロを解除するリセットマクロを送信
        /// </summary>
        /// <returns></returns>
        bool SendMacroReset();
    }
}
