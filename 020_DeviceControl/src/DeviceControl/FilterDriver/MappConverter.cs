/*
 * Converts the application's device hardware settings and button function settings into fixed-size
 * structs for the filter driver, and holds no state apart from the read-only SCROLL_SPEED table.
 * The three To*HardwareConfig methods each call Init on a fresh struct, set vendor, product and
 * revision, and then copy per-report bit positions and sizes, clamped to both the source list and
 * the struct's Report array. ToConfig converts scroll and pointer speeds and builds the 12-slot
 * button array. For that array, the CreateFunctionConfig overloads look up a driver function in
 * MappConverterMap, fill Data according to that function, and pass the result through
 * FunctionsHandler.ChangeMappFunctionConfig.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using DeviceControl.SpecificAppExtension;
using DeviceControlPropertyCollector;
using MacroInputProcess;
using MappDriver;
using ReferenceSource;
using FullFunctionDefinition = MappDriver.FullFunctionDefinition.MappFunc;
using static MappDriver.NativeMethods;

namespace DeviceControl.FilterDriver;

internal static class MappConverter
{
    /// <summary>
    /// Turns a scroll speed setting from 1 to 9 into the value sent to the driver, for example 3
    /// becomes 334; ToConfig uses the entry for 5 (1000) for any key not in this table.
    /// </summary>
    private static readonly IReadOnlyDictionary<ushort, ushort> SCROLL_SPEED = new Dictionary<ushort, ushort>
    {
        { 1, 200 },
        { 2, 250 },
        { 3, 334 },
        { 4, 500 },
        { 5, 1000 },
        { 6, 2000 },
        { 7, 3000 },
        { 8, 4000 },
        { 9, 5000 },
    };

    /// <summary>
    /// ReferenceSource.HardwareConfigからMAPP_MOUSE_HARDWARE_CONFIGに変換する
    /// </summary>
    /// <param name="vid"></param>
    /// <param name="pid"></param>
    /// <param name="rev"></param>
    /// <returns></returns>
    internal static MAPP_MOUSE_HARDWARE_CONFIG ToMouseHardwareConfig(UInt16 vid, UInt16 pid, UInt16 rev, HardwareConfig hardwareConfig)
    {
        var result = new MAPP_MOUSE_HARDWARE_CONFIG();
        result.Init();
        result.VendorId = vid;
        result.ProductId = pid;
        result.Revision = rev;
        result.ReportMerge = hardwareConfig.IsMargeReport;
        // If Report is still null after Init, only the identifiers and the merge flag are set and
        // no report is copied.
        if (result.Report is null)
        {
            return result;
        }

        // Only as many reports as both sides hold are copied; for example, 3 source reports and 2
        // slots copy 2, and slots beyond the source count keep their Init values.
        var len = Math.Min(hardwareConfig.Mouse.Count(), result.Report.Length);
        for (int i = 0; i < len; i++)
        {
            //単純代入できるものは単純代入する
            result.Report[i].ReportId = hardwareConfig.Mouse[i].ReportID;

            // The byte casts keep only the low 8 bits, so a bit position of 256 would be stored as
            // 0.
            result.Report[i].Button = (byte)hardwareConfig.Mouse[i].Button.StartBitPosition;
            result.Report[i].ButtonSizeInBit = (byte)hardwareConfig.Mouse[i].Button.RequiredBitSize;
            result.Report[i].X = (byte)hardwareConfig.Mouse[i].X.StartBitPosition;
            result.Report[i].XSizeInBit = (byte)hardwareConfig.Mouse[i].X.RequiredBitSize;
            result.Report[i].Y = (byte)hardwareConfig.Mouse[i].Y.StartBitPosition;
            result.Report[i].YSizeInBit = (byte)hardwareConfig.Mouse[i].Y.RequiredBitSize;
            result.Report[i].Wheel = (byte)hardwareConfig.Mouse[i].Wheel.StartBitPosition;
            result.Report[i].WheelSizeInBit = (byte)hardwareConfig.Mouse[i].Wheel.RequiredBitSize;
            result.Report[i].Tilt = (byte)hardwareConfig.Mouse[i].Tilt.StartBitPosition;
            result.Report[i].TiltSizeInBit = (byte)hardwareConfig.Mouse[i].Tilt.RequiredBitSize;
        }
        return result;
    }

    /// <summary>
    /// ReferenceSource.HardwareConfigからMAPP_KEYBOARD_HARDWARE_CONFIGに変換する
    /// </summary>
    /// <param name="vid"></param>
    /// <param name="pid"></param>
    /// <param name="rev"></param>
    /// <returns></returns>
    internal static MAPP_KEYBOARD_HARDWARE_CONFIG ToKeyboardHardwareConfig(UInt16 vid, UInt16 pid, UInt16 rev, HardwareConfig hardwareConfig)
    {
        var result = new MAPP_KEYBOARD_HARDWARE_CONFIG();
        result.Init();
        result.VendorId = vid;
        result.ProductId = pid;
        result.Revision = rev;
        if (result.Report is null)
        {
            return result;
        }

        // The same clamping applies as for the mouse: extra source reports are dropped and unused
        // slots keep their Init values.
        var len = Math.Min(hardwareConfig.Keyboard.Count, result.Report.Length);
        for (int i = 0; i < len; i++)
        {
            //アプリの中を初期化する
            result.Report[i].Init();
            //単純代入できるものは単純代入する
            result.Report[i].ReportId = hardwareConfig.Keyboard[i].ReportID;

            result.Report[i].ModifierPos = (byte)hardwareConfig.Keyboard[i].ModifierBitPos.StartBitPosition;
            result.Report[i].ModifierSizeInBit = (byte)hardwareConfig.Keyboard[i].ModifierBitPos.RequiredBitSize;
            result.Report[i].KeyPos = (byte)hardwareConfig.Keyboard[i].BitArrayBitPos.StartBitPosition;
            result.Report[i].KeySizeInBit = (byte)hardwareConfig.Keyboard[i].BitArrayBitPos.RequiredBitSize;
            int count = Math.Min(hardwareConfig.Keyboard[i].InputKey.Count, result.Report[i].KeyCombination.Length);
            // KeyCombinationSize counts the InputKey entries, capped at the length of the struct's
            // KeyCombination array.
            result.Report[i].KeyCombinationSize = (byte)count;
            // The array is replaced by a new one of the same length, filled in ButtonList order
            // rather than in InputKey order.
            result.Report[i].KeyCombination = ToKeyCombination(hardwareConfig.Keyboard[i].InputKey, hardwareConfig.ButtonList, result.Report[i].KeyCombination.Length);
        }
        return result;
    }

    /// <summary>
    /// Builds one entry per button in buttonList order, up to keyCombinationLen, and entries past
    /// that stay zero. Every listed button must be a key of inputKey, or the indexer throws
    /// KeyNotFoundException.
    /// </summary>
    private static MAPP_KEYBOARD_KEY_CONBINATION[] ToKeyCombination(IReadOnlyDictionary<ButtonType, InputKey> inputKey, IReadOnlyList<ButtonType> buttonList, int keyCombinationLen)
    {
        var keyCombination = new MAPP_KEYBOARD_KEY_CONBINATION[keyCombinationLen];
        int len = Math.Min(buttonList.Count, keyCombinationLen);
        for (int i = 0; i < len; i++)
        {
            var button = buttonList[i];
            byte modifier = 0;

            foreach (string modifierText in inputKey[button].Modifier)
            {
                // Each modifier is parsed as hex and added to the total, so "01" and "04" give 5;
                // a sum over 255 wraps in byte arithmetic, and text that is not valid hex throws.
                modifier += Convert.ToByte(modifierText, 16);
            }
            keyCombination[i].Modifier = modifier;
            for (int j = 0; j < inputKey[button].Key.Length; j++)
            {
                // Only the first two keys are used: index 0 goes to Key1 and index 1 to Key2, and
                // any further keys are ignored.
                switch (j)
                {
                    case 0:
                        keyCombination[i].Key1 = Convert.ToByte(inputKey[button].Key[j], 16);
                        break;
                    case 1:
                        keyCombination[i].Key2 = Convert.ToByte(inputKey[button].Key[j], 16);
                        break;
                }
            }
        }
        return keyCombination;
    }

    /// <summary>
    /// ReferenceSource.HardwareConfigからMAPP_CONSUMER_HARDWARE_CONFIGに変換する
    /// </summary>
    /// <param name="vid"></param>
    /// <param name="pid"></param>
    /// <param name="rev"></param>
    /// <param name="hardwareConfig"></param>
    /// <returns></returns>
    internal static MAPP_CONSUMER_HARDWARE_CONFIG ToConsumerHardwareConfig(UInt16 vid, UInt16 pid, UInt16 rev, HardwareConfig hardwareConfig)
    {
        var result = new MAPP_CONSUMER_HARDWARE_CONFIG();
        result.Init();
        result.VendorId = vid;
        result.ProductId = pid;
        result.Revision = rev;
        if (result.Report is null)
        {
            return result;
        }

        // The number of consumer reports copied is clamped to the Report array length, as in the
        // other converters.
        var len = Math.Min(hardwareConfig.Consumer.Count, result.Report.Length);
        for (int i = 0; i < len; i++)
        {
            //アプリの中を初期化する
            result.Report[i].Init();
            //単純代入できるものは単純代入する
            result.Report[i].ReportId = hardwareConfig.Consumer[i].ReportID;

            result.Report[i].ButtonPos = (byte)hardwareConfig.Consumer[i].BitPosition.StartBitPosition;
            result.Report[i].ButtonPosSizeInBit = (byte)hardwareConfig.Consumer[i].BitPosition.RequiredBitSize;
            // The button count is capped by both the report's button map and ButtonList; the byte
            // cast stores it as a single byte.
            var count = Math.Min(hardwareConfig.Consumer[i].Button.Count, hardwareConfig.ButtonList.Count);
            result.Report[i].ButtonCount = (byte)count;
            for (int j = 0; j < count; j++)
            {
                var button = hardwareConfig.ButtonList[j];
                // Slot j takes the first string mapped to ButtonList[j], parsed as a 16-bit hex
                // value, so each of those buttons must be a key in that report's Button map.
                result.Report[i].Button[j] = Convert.ToUInt16(hardwareConfig.Consumer[i].Button[button][0], 16);
            }
        }
        return result;
    }

    /// <summary>
    /// ReferenceSource.Configからstruct Configに変換する
    /// </summary>
    /// <param name="arg"></param>
    /// <param name="mode"></param>
    /// <param name="pointerSwitchedSpeed">ポインタスピード切替が行われている。</param>
    /// <returns></returns>
    internal static MAPP_CONFIG ToConfig(ControlledDeviceArgs arg, IReadOnlyList<ButtonType> buttonList, FunctionSettingMode mode, int pointerSwitchedSpeed)
    {
        var result = new MAPP_CONFIG();
        result.Init();

        // TryGetValue writes straight into the struct field, and an unknown speed such as 0 or 10
        // falls back to 1000. A negative setting becomes a large UInt16 after the cast, misses the
        // table, and also falls back.
        if (!SCROLL_SPEED.TryGetValue((UInt16)arg.FunctionSetting.SpeedSetting.HorizontalScrollSpeed, out result.TiltSpeed))
        {
            result.TiltSpeed = SCROLL_SPEED[5];
        }
        if (!SCROLL_SPEED.TryGetValue((UInt16)arg.FunctionSetting.SpeedSetting.VerticalScrollSpeed, out result.WheelSpeed))
        {
            result.WheelSpeed = SCROLL_SPEED[5];
        }
        //dllに渡されるポインタスピードは絶対値。マイナスの値で渡してはならない。スピード切り替え中は切り替え中の値を渡す。
        if (pointerSwitchedSpeed != arg.FunctionSetting.SpeedSetting.PointerSpeed)
        {
            // The speed is scaled by 200 and X and Y get the same value, so a switched speed of -3
            // becomes 600.
            result.PointerSpeedX = (UInt16)Math.Abs(pointerSwitchedSpeed * 200);
            result.PointerSpeedY = (UInt16)Math.Abs(pointerSwitchedSpeed * 200);
        }
        else
        {
            result.PointerSpeedX = (UInt16)Math.Abs(arg.FunctionSetting.SpeedSetting.PointerSpeed * 200);
            result.PointerSpeedY = (UInt16)Math.Abs(arg.FunctionSetting.SpeedSetting.PointerSpeed * 200);
        }
        // The button array comes from the button setting for the requested mode and the current
        // foreground application.
        result.Button = CreateFunctionConfig(arg.FunctionSetting.GetButtonSetting(mode), arg.CurrentForegroundAppFileName, buttonList);
        return result;
    }

    /// <summary>
    /// Buttons 20 to 23 go to a fixed slot taken from MappConverterMap, and every other button
    /// takes the next sequential slot. For example, [Button1, Button20, Button2] puts Button1 at 0,
    /// Button2 at 1 and Button20 at its mapped index. There can be at most 12 sequential buttons,
    /// or the array write throws.
    /// </summary>
    private static MAPP_FUNCTION_CONFIG[] CreateFunctionConfig(IReadOnlyDictionary<ButtonType, Function> mode, string? foregroundAppName, IReadOnlyList<ButtonType> buttonList)
    {
        int driverButtonListIndex = 0;
        var config = new MAPP_FUNCTION_CONFIG[12];//ドライバは配列一次元の構造体を12固定で作るので、それに基づく
        for (int i = 0; i < config.Length; i++)
        {
            config[i].Init();
            // Any slot that no button fills keeps this Data value along with the other Init
            // defaults.
            config[i].Data[0] = 0xFF;//ファンクション変更不可をオフにする為、必要なデータ
        }

        foreach (var driverButton /*ドライバが予想しているボタンリスト*/ in buttonList)
        {
            // The relational pattern depends on Button20 to Button23 being consecutive enum
            // values.
            if (driverButton is >= ButtonType.Button20 and <= ButtonType.Button23)
            {
                /*
                    ドライバが内部で使用する割り当て順序は上段が0からなので、
                    ReferenceSource内にあるリストを参照して、indexを作るしかなかった。
                */
                if (MappConverterMap.ButtonTypeToMAPP_CONFIG_BUTTON.TryGetValue(driverButton, out var index) && mode.ContainsKey(driverButton))
                {
                    // These buttons do not advance driverButtonListIndex, so they never use up a
                    // sequential slot; if the map has no entry for a button or mode has no
                    // function for it, its slot stays at the default.
                    config[index/*指定したインデックス*/] = CreateFunctionConfig(mode[driverButton], foregroundAppName);
                }
            }
            else
            {
                if (!mode.ContainsKey(driverButton) /*対象のボタンにファンクションが存在しない*/)
                {
                    // A button with no function still gets its slot, filled with function number
                    // 517, so the buttons after it keep their positions.
                    config[driverButtonListIndex /*List内順序*/] = CreateFunctionConfig(517/*割り当てなし*/, driverButton, foregroundAppName);
                }
                else
                {
                    config[driverButtonListIndex /*List内順序*/] = CreateFunctionConfig(mode[driverButton], foregroundAppName);
                }
                driverButtonListIndex++;
            }
        }
        return config;
    }

    /// <summary>
    /// Wraps a bare function number and button in a new Function so that it goes through the same
    /// conversion as assigned functions.
    /// </summary>
    private static MAPP_FUNCTION_CONFIG CreateFunctionConfig(int functionNumber, ButtonType buttonType, string? foregroundAppName)
    {
        return CreateFunctionConfig(new Function(functionNumber, buttonType), foregroundAppName);
    }

    //ここで函数一つ一つを Create FUNCTION CONFIG に変換する
    private static MAPP_FUNCTION_CONFIG CreateFunctionConfig(Function func, string? foregroundAppName)
    {
        var config = new MAPP_FUNCTION_CONFIG();
        config.Init();
        // No stays 8705, and Operation keeps its Init value, whenever the function number has no
        // entry in ConvertToDriverFunction.
        config.No = 8705;

        var number = func.Number;
        if (MappConverterMap.ConvertToDriverFunction.TryGetValue(number, out var config2)/*専用函数*/)
        {
            config.No = config2.No;
            config.Operation = config2.Operation;
        }

        // No is cast through Int16 to select the enum case; only the cases below change Data, and
        // every other function keeps the Data from Init.
        var mappFunc = (FullFunctionDefinition)(Int16)config.No;
        switch (mappFunc)
        {
            case FullFunctionDefinition.KEYBOARD_SHORTCUT_KEY_KEY:
                // For keyboard shortcuts, Data is replaced entirely by the array built from the
                // function's input keys.
                config.Data = MultiInputConverter.ToMappFunctionConfigData(func.InputKey);
                break;
            case FullFunctionDefinition.LED_OFF:
            case FullFunctionDefinition.LED_1_COLOR_BLINK:
            case FullFunctionDefinition.LED_1_COLOR_TWINKLE:
            case FullFunctionDefinition.LED_STAY_RAINBOW_BLINK:
            case FullFunctionDefinition.LED_RAINBOW_WHOLE_TWINKLE:
                if (config.Data is null)
                {
                    break;
                }
                // Buffer.BlockCopy copies Marshal.SizeOf(appFunctionId) bytes whatever the element
                // type, so both the encoded array and Data must hold at least that many bytes, or
                // the copy throws.
                var appFunctionId = MappConfigDataAdapter.Create(func.Number, func.Guid, func.ButtonType);//専用函数アプリ認識の為の追加設定
                //dllは当ファイルから所定のデータを配列を使って受け取るので、ここでCopy
                Buffer.BlockCopy(MappConfigDataAdapter.EncodeAppFunctionId(appFunctionId), 0, config.Data, 0, Marshal.SizeOf(appFunctionId));
                break;
            case FullFunctionDefinition.POINTER_SPEED:
                if (config.Data is null)
                {
                    break;
                }
                // The hold value is scaled by 1000, so 2 becomes 2000; the UInt16 cast wraps
                // anything above 65535.
                config.Data[0] = (UInt16)(func.PointerHold * 1000);//1が1秒 10が10秒
                break;
        }
        // The caller receives what ChangeMappFunctionConfig returns for this function and
        // foreground application, not necessarily the config built above.
        return FunctionsHandler.ChangeMappFunctionConfig(config, func, foregroundAppName);
    }
}
