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
using static DeviceControl.SW.ReferenceSource;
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
        internal FunctionConfig(MappFunc no, MappOperation op = MappOperation.No_Operation)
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
                { ButtonType.ProfileWheelUp,     8 },
                { ButtonType.ProfileWheelDown,   9 },
                { ButtonType.ProfileTiltLeft,   10 },
                { ButtonType.ProfileTiltRight,  11 }
            };

        /// <summary>
        /// Gives the driver function and operation for each setting. Unassign, Nop, ClickDouble,
        /// MouseMode and MacroCustomBuild all map to App_Nop. The four scroll directions share
        /// Wheel_F or Wheel_B and differ only by operation. Settings missing from the table have no
        /// entry here.
        /// </summary>
        internal static readonly IReadOnlyDictionary<SettingFunctionNumber, FunctionConfig> ConvertToDriverFunction =
        new Dictionary<SettingFunctionNumber, FunctionConfig>()
        {
            { SettingFunctionNumber.Cursor_No_Change,    new(MappFunc.Cursor_Move) },
            { SettingFunctionNumber.ClickLeft,           new(MappFunc.Mouse_LeftClick) },
            { SettingFunctionNumber.ClickRight,          new(MappFunc.Mouse_RightClick) },
            { SettingFunctionNumber.ClickMiddle,         new(MappFunc.Mouse_MiddleClick) },
            { SettingFunctionNumber.ScrollUp,            new(MappFunc.Wheel_F, MappOperation.Repeat) },
            { SettingFunctionNumber.ScrollDown,          new(MappFunc.Wheel_F, MappOperation.Repeat_Wheel_B) },
            { SettingFunctionNumber.ScrollLeft,          new(MappFunc.Wheel_B, MappOperation.Repeat_Tilt) },
            { SettingFunctionNumber.ScrollRight,         new(MappFunc.Wheel_B, MappOperation.Repeat_Wheel_F) },
            { SettingFunctionNumber.AcBack,              new(MappFunc.Cursor_Back) },
            { SettingFunctionNumber.AcForward,           new(MappFunc.Cursor_Forward) },
            { SettingFunctionNumber.AutoScroll,         new(MappFunc.Mouse_AutoScroll) },
            { SettingFunctionNumber.Disable,            new(MappFunc.App_Keydown) },
            { SettingFunctionNumber.Unassign,           new(MappFunc.App_Nop) },
            { SettingFunctionNumber.Nop,                new(MappFunc.App_Nop) },
            { SettingFunctionNumber.ClickDouble,        new(MappFunc.App_Nop) },
            { SettingFunctionNumber.AcControlPanel,     new(MappFunc.Cursor_Control_Panel) },
            { SettingFunctionNumber.AcPin,              new(MappFunc.Cursor_Pin) },
            { SettingFunctionNumber.BindingA,            new(MappFunc.Cursor_Move) },
            { SettingFunctionNumber.MouseMode,             new(MappFunc.App_Nop) },
            { SettingFunctionNumber.Pause,          new(MappFunc.Keyboard_Function_Pause) },
            { SettingFunctionNumber.PrintScreen,    new(MappFunc.Keyboard_Function_Insert) },
            { SettingFunctionNumber.MacroCustomBuild,   new(MappFunc.App_Nop) },
            { SettingFunctionNumber.MacroSearch,    new(MappFunc.Media_Function_Find) },
            { SettingFunctionNumber.MacroBrowser,            new(MappFunc.Application_HomePage) },
            { SettingFunctionNumber.MacroMultimediaPlayer,   new(MappFunc.Application_Media) },
            { SettingFunctionNumber.MacroOnscreenKeyboard,   new(MappFunc.Application_OnScreenKeyboard) },
            { SettingFunctionNumber.DpiCycle, new(MappFunc.Hw_CpiSwitch)},
        };
    }
}
