/*
 * Converts between the APP_FUNCTION_ID record, which the Mapp driver uses to identify a function
 * assigned to a button, and its wire form as an array of 16-bit words. It also holds the lookup
 * tables that turn application settings into driver function codes. Create builds a record from a
 * setting number, a button and a GUID, and EncodeAppFunctionId packs that record into words.
 * DecodeAppFunctionId unpacks words back into a record, and IsMatchAppFunctionId checks a decoded
 * RandomID against a GUID. Encoding and decoding both rely on the Sequential, Pack = 1 layout
 * declared on the struct, which makes the record nine bytes with no padding.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using ReferenceSource;
using static MappDriver.FullFunctionDefinition;

namespace DeviceControl.SW.FilterDriver
{
    /// <summary>
    /// Mappドライバの設定データのアダプターを提供するクラスです。
    /// </summary>
    public static class MappConfigDataAdapter
    {
        /// <summary>
        /// ランダムIDの最大サイズです。
        /// </summary>
        const int RANDOM_ID_MAX = 6;

        /// <summary>
        /// 指定されたデータからAPP_FUNCTION_ID構造体を復号化します。
        /// </summary>
        /// <param name="data">復号化するデータ。</param>
        /// <returns>復号化されたAPP_FUNCTION_ID構造体。</returns>
        public static APP_FUNCTION_ID DecodeAppFunctionId(ushort[] data)
        {
            // Starts from the defaults set by the parameterless constructor, so those defaults
            // come back if marshalling yields null.
            APP_FUNCTION_ID result = new APP_FUNCTION_ID();
            // Pinning keeps the garbage collector from moving the array while its address is read
            // as native memory. The nine bytes of the record are read from the start of the array,
            // so the array is expected to hold at least five words, as EncodeAppFunctionId
            // produces.
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                object? data2 = Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(APP_FUNCTION_ID));
                if (data2 != null) { result = (APP_FUNCTION_ID)data2; }
            }
            finally
            {
                // Runs even if marshalling throws, so the pin is always released.
                handle.Free();
            }
            return result;
        }

        /// <summary>
        /// 指定されたAPP_FUNCTION_ID構造体をushort配列にエンコードします。
        /// </summary>
        /// <param name="app">エンコードするAPP_FUNCTION_ID構造体。</param>
        /// <returns>エンコードされたushort配列。</returns>
        public static ushort[] EncodeAppFunctionId(APP_FUNCTION_ID app)
        {
            // Rounds the byte size up to whole words. The packed record is 1 + 2 + 6 = 9 bytes,
            // and 9 / 2 = 4.5, so five words (ten bytes) are allocated and the last byte stays
            // zero.
            ushort[] result = new ushort[(int)Math.Ceiling((double)Marshal.SizeOf(app) / sizeof(ushort))];
            GCHandle handle = GCHandle.Alloc(result, GCHandleType.Pinned);

            try
            {
                // false is passed because the target buffer is newly allocated and holds no
                // earlier structure to release.
                Marshal.StructureToPtr(app, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                handle.Free();
            }
            return result;
        }

        /// <summary>
        /// 指定された機能番号とGUIDを使用してAPP_FUNCTION_ID構造体を作成します。
        /// </summary>
        /// <param name="functionNumber">機能番号。</param>
        /// <param name="functionGuid">機能のGUID。</param>
        /// <param name="buttonType">ボタンの種類（デフォルトは255）。</param>
        /// <returns>作成されたAPP_FUNCTION_ID構造体。</returns>
        public static APP_FUNCTION_ID Create(SettingFunctionNumber functionNumber, Guid functionGuid, ButtonType buttonType = (ButtonType)255)
        {
            // The constructor has already set RandomID to a six-byte array, which the copy below
            // fills.
            APP_FUNCTION_ID result = new APP_FUNCTION_ID();
            result.Function = (ushort)functionNumber;
            result.ButtonPos = (byte)buttonType;
            // Only the first six bytes of the GUID's 16-byte ToByteArray form are kept, so two
            // GUIDs that share those bytes produce the same RandomID.
            Buffer.BlockCopy(functionGuid.ToByteArray(), 0, result.RandomID, 0, result.RandomID.Length);
            return result;
        }

        /// <summary>
        /// 指定されたランダムIDと機能のGUIDが一致するかどうかを確認します。
        /// </summary>
        /// <param name="randomId">確認するランダムID。</param>
        /// <param name="functionGuid">機能のGUID。</param>
        /// <returns>ランダムIDと機能のGUIDが一致する場合はtrue、それ以外はfalse。</returns>
        public static bool IsMatchAppFunctionId(byte[] randomId, Guid functionGuid)
        {
            // Takes as many leading GUID bytes as randomId has, in the same ToByteArray order that
            // Create uses. An empty randomId therefore matches any GUID, and one longer than 16
            // bytes makes Slice throw ArgumentOutOfRangeException.
            var byteArray = functionGuid.ToByteArray().AsSpan().Slice(0, randomId.Length).ToArray();
            return randomId.SequenceEqual(byteArray);
        }

        /// <summary>
        /// APP_FUNCTION_ID構造体を表します。
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct APP_FUNCTION_ID
        {
            /// <summary>
            /// ボタンの位置を取得または設定します。
            /// </summary>
            public byte ButtonPos;

            /// <summary>
            /// 機能番号を取得または設定します。
            /// </summary>
            public ushort Function;

            /// <summary>
            /// ランダムIDを取得または設定します。
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = RANDOM_ID_MAX)]
            public byte[] RandomID;

            /// <summary>
            /// APP_FUNCTION_ID構造体を初期化します。
            /// </summary>
            public APP_FUNCTION_ID()
            {
                // 0xff is the same value as the 255 default of Create's buttonType parameter, so a
                // record built either way starts with the same ButtonPos.
                ButtonPos = 0xff;
                Function = 0x00;
                // Allocating RANDOM_ID_MAX bytes matches the SizeConst of the ByValArray layout,
                // which the marshalling in EncodeAppFunctionId relies on.
                RandomID = new byte[RANDOM_ID_MAX];
            }
        }
    }

    /// <summary>
    /// Pairs a driver function number with an operation code, stored as a 16-bit number and an
    /// 8-bit code. The operation defaults to No_Operation.
    /// </summary>
    internal class FunctionConfig
    {
        internal FunctionConfig(MappFunc no, MappOperation op = MappOperation.NONE)
        {
            No = (ushort)no;
            Operation = (byte)op;
        }
        internal ushort No { get; }
        internal byte Operation { get; }
    }

    /// <summary>
    /// Lookup tables from application-side values to Mapp driver values.
    /// </summary>
    internal static class MappConverterMap
    {
        /// <summary>
        /// Gives driver button indexes 8 to 11 for the wheel and tilt buttons only. Any other
        /// ButtonType has no entry, so the indexer would throw KeyNotFoundException and TryGetValue
        /// returns false.
        /// </summary>
        internal static readonly IReadOnlyDictionary<ButtonType, int> ButtonTypeToMAPP_CONFIG_BUTTON
            = new Dictionary<ButtonType, int>()
            {
                { ButtonType.WheelUp,     8 },
                { ButtonType.WheelDown,   9 },
                { ButtonType.TiltLeft,   10 },
                { ButtonType.TiltRight,  11 }
            };

        /// <summary>
        /// Gives the driver function and operation for each setting. None, Nop, DoubleClick, Mode
        /// and Macro all map to APP_MACRO, which the app handles. The four scroll directions share
        /// MOUSE_WHEEL or MOUSE_TILT and differ only by operation. Settings missing from the table
        /// have no entry here. Gesture goes to the app's gesture code, whose press starts the
        /// stroke, and CursorHold to the driver's temporary pointer speed, whose data MappConverter
        /// fills.
        /// </summary>
        internal static readonly IReadOnlyDictionary<SettingFunctionNumber, FunctionConfig> ConvertToDriverFunction =
        new Dictionary<SettingFunctionNumber, FunctionConfig>()
        {
            { SettingFunctionNumber.Cursor_No_Change,    new(MappFunc.MOUSE_MOVE) },
            { SettingFunctionNumber.LeftClick,           new(MappFunc.MOUSE_BUTTON1) },
            { SettingFunctionNumber.RightClick,          new(MappFunc.MOUSE_BUTTON2) },
            { SettingFunctionNumber.MiddleClick,         new(MappFunc.MOUSE_BUTTON3) },
            { SettingFunctionNumber.UpScroll,            new(MappFunc.MOUSE_WHEEL, MappOperation.MOUSE_WHEEL_UP) },
            { SettingFunctionNumber.DownScroll,          new(MappFunc.MOUSE_WHEEL, MappOperation.MOUSE_WHEEL_DOWN) },
            { SettingFunctionNumber.LeftScroll,          new(MappFunc.MOUSE_TILT, MappOperation.MOUSE_TILT_LEFT) },
            { SettingFunctionNumber.RightScroll,         new(MappFunc.MOUSE_TILT, MappOperation.MOUSE_TILT_RIGHT) },
            { SettingFunctionNumber.BrowserBack,              new(MappFunc.MOUSE_BUTTON4) },
            { SettingFunctionNumber.BrowserForward,           new(MappFunc.MOUSE_BUTTON5) },
            { SettingFunctionNumber.QuickAutoScroll,         new(MappFunc.MOUSE_AUTOSCROLL) },
            { SettingFunctionNumber.Off,            new(MappFunc.DRIVER_HWINPUT_OFF) },
            { SettingFunctionNumber.None,           new(MappFunc.APP_MACRO) },
            { SettingFunctionNumber.Nop,                new(MappFunc.APP_MACRO) },
            { SettingFunctionNumber.DoubleClick,        new(MappFunc.APP_MACRO) },
            { SettingFunctionNumber.ControlPanelOpen,     new(MappFunc.APP_LAUNCHER) },
            { SettingFunctionNumber.AcPin,              new(MappFunc.MOUSE_PIN) },
            { SettingFunctionNumber.BindingA,            new(MappFunc.MOUSE_MOVE) },
            { SettingFunctionNumber.Mode,             new(MappFunc.APP_MACRO) },
            { SettingFunctionNumber.Pause,          new(MappFunc.KEY_PAUSE) },
            { SettingFunctionNumber.PrintScreen,    new(MappFunc.KEY_SNAPSHOT) },
            { SettingFunctionNumber.Macro,   new(MappFunc.APP_MACRO) },
            { SettingFunctionNumber.MacroSearch,    new(MappFunc.CON_BROWSER_SEARCH) },
            { SettingFunctionNumber.MacroBrowser,            new(MappFunc.CON_BROWSER_HOME) },
            { SettingFunctionNumber.MacroMultimediaPlayer,   new(MappFunc.CON_LAUNCH_MEDIA_SELECT) },
            { SettingFunctionNumber.MacroOnscreenKeyboard,   new(MappFunc.CON_LAUNCH_ONSCREEN_KEYBOARD) },
            { SettingFunctionNumber.DpiCycle, new(MappFunc.DRIVER_HWINPUT_CPI_SWITCH)},
            { SettingFunctionNumber.Gesture,          new(MappFunc.APP_GESTURE) },
            { SettingFunctionNumber.CursorHold,       new(MappFunc.DRIVER_MOUSE_TMPCURSORSPEED) },
        };
    }
}
