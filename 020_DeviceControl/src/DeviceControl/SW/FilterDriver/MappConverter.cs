/*
 * Turns device settings into the fixed-size structures the filter driver takes. The three
 * hardware-config builders copy each report's ID and the start bit and bit size of its fields into
 * the driver's report array, stopping at whichever of the two lists is shorter. ToConfig maps
 * scroll speed levels through SCROLL_SPEED, scales the pointer speed and fills a 12-slot button
 * table. Each button's function number is mapped to a driver function and given its data: key
 * codes, an encoded app-function identifier or a hold time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using static DeviceControl.SW.SpecificAppExtension.FunctionsHandler;
using static MappDriver.NativeMethods;
using MB = ReferenceSource.ButtonType;
using SettingFunctionNumber = ReferenceSource.SettingFunctionNumber;
using static MacroInputProcess.MultiInputConverter;
using static MappDriver.FullFunctionDefinition;


namespace DeviceControl.SW.FilterDriver
{
    static class MappConverter
    {
        /// <summary>
        /// With useChildButton, each report takes the ChildButton bit layout instead of Button, and
        /// ReportMerge is forced on. Otherwise ReportMerge follows IsMargeReport.
        /// </summary>
        internal static MAPP_MOUSE_HARDWARE_CONFIG ToMouseHardwareConfig(
            ushort vid, ushort pid, ushort rev,
            DeviceControlPropertyCollector.HardwareConfig hardwareConfig, bool useChildButton = false)
        {
            var mouseConfig = new MAPP_MOUSE_HARDWARE_CONFIG();
            mouseConfig.Init();
            mouseConfig.VendorId = vid;
            mouseConfig.ProductId = pid;
            mouseConfig.Revision = rev;
            mouseConfig.ReportMerge = useChildButton || hardwareConfig.IsMargeReport;

            // If Init left no report array, only the ID fields are sent.
            if (mouseConfig.Report == null)
            {
                return mouseConfig;
            }
            // Reports beyond the driver array's length are dropped. Example: 3 configured reports
            // and a 2-slot array send reports 0 and 1.
            var num = Math.Min(hardwareConfig.Mouse.Count(), mouseConfig.Report.Length);
            for (var i = 0; i < num; i++)
            {
                mouseConfig.Report[i].ReportId = hardwareConfig.Mouse[i].ReportID;
                var button = useChildButton ? hardwareConfig.Mouse[i].ChildButton : hardwareConfig.Mouse[i].Button;
                // Start positions and bit sizes are narrowed to byte, so only their low 8 bits
                // reach the driver.
                mouseConfig.Report[i].Button = (byte)button.StartBitPosition;
                mouseConfig.Report[i].ButtonSizeInBit = (byte)button.RequiredBitSize;
                mouseConfig.Report[i].X = (byte)hardwareConfig.Mouse[i].X.StartBitPosition;
                mouseConfig.Report[i].XSizeInBit = (byte)hardwareConfig.Mouse[i].X.RequiredBitSize;
                mouseConfig.Report[i].Y = (byte)hardwareConfig.Mouse[i].Y.StartBitPosition;
                mouseConfig.Report[i].YSizeInBit = (byte)hardwareConfig.Mouse[i].Y.RequiredBitSize;
                mouseConfig.Report[i].Wheel = (byte)hardwareConfig.Mouse[i].Wheel.StartBitPosition;
                mouseConfig.Report[i].WheelSizeInBit = (byte)hardwareConfig.Mouse[i].Wheel.RequiredBitSize;
                mouseConfig.Report[i].Tilt = (byte)hardwareConfig.Mouse[i].Tilt.StartBitPosition;
                mouseConfig.Report[i].TiltSizeInBit = (byte)hardwareConfig.Mouse[i].Tilt.RequiredBitSize;
            }

            return mouseConfig;
        }

        /// <summary>
        /// Fills one driver report per configured keyboard report, each with its modifier and
        /// key-array bit positions and a table of key combinations.
        /// </summary>
        internal static MAPP_KEYBOARD_HARDWARE_CONFIG ToKeyboardHardwareConfig(
            ushort vid, ushort pid, ushort rev,
            DeviceControlPropertyCollector.HardwareConfig hardwareConfig)
        {
            var keyboardConfig = new MAPP_KEYBOARD_HARDWARE_CONFIG();
            keyboardConfig.Init();
            keyboardConfig.VendorId = vid;
            keyboardConfig.ProductId = pid;
            keyboardConfig.Revision = rev;

            if (keyboardConfig.Report == null)
            {
                return keyboardConfig;
            }
            var num = Math.Min(hardwareConfig.Keyboard.Count, keyboardConfig.Report.Length);
            for (var i = 0; i < num; i++)
            {
                keyboardConfig.Report[i].Init();
                keyboardConfig.Report[i].ReportId = hardwareConfig.Keyboard[i].ReportID;
                keyboardConfig.Report[i].ModifierPos = (byte)hardwareConfig.Keyboard[i].ModifierBitPos.StartBitPosition;
                keyboardConfig.Report[i].ModifierSizeInBit = (byte)hardwareConfig.Keyboard[i].ModifierBitPos.RequiredBitSize;
                keyboardConfig.Report[i].KeyPos = (byte)hardwareConfig.Keyboard[i].BitArrayBitPos.StartBitPosition;
                keyboardConfig.Report[i].KeySizeInBit = (byte)hardwareConfig.Keyboard[i].BitArrayBitPos.RequiredBitSize;
                // KeyCombinationSize counts InputKey entries capped at the array length, while the
                // table itself is filled in ButtonList order by ToKeyCombination.
                var keyCombinationCount = Math.Min(hardwareConfig.Keyboard[i].InputKey.Count, keyboardConfig.Report[i].KeyCombination.Length);
                keyboardConfig.Report[i].KeyCombinationSize = (byte)keyCombinationCount;
                keyboardConfig.Report[i].KeyCombination = ToKeyCombination(hardwareConfig.Keyboard[i].InputKey, hardwareConfig.ButtonList, keyboardConfig.Report[i].KeyCombination.Length);
            }

            return keyboardConfig;
        }

        /// <summary>
        /// Every button in buttonList, up to keyCombinationLen, must have an entry in inputKey, or
        /// the dictionary indexer throws. Slots past the button count stay zeroed.
        /// </summary>
        private static MAPP_KEYBOARD_KEY_CONBINATION[] ToKeyCombination(
            IReadOnlyDictionary<ReferenceSource.ButtonType, DeviceControlPropertyCollector.InputKey>
                inputKey,
            IReadOnlyList<ReferenceSource.ButtonType> buttonList, int keyCombinationLen)
        {
            var keyCombinations = new MAPP_KEYBOARD_KEY_CONBINATION[keyCombinationLen];

            var num = Math.Min(buttonList.Count, keyCombinationLen);
            for (var i = 0; i < num; i++)
            {
                var type = buttonList[i];

                byte modifier = 0;
                var modifierList = inputKey[type].Modifier;
                foreach (var mod in modifierList)
                {
                    // Modifier strings are parsed as hex and added. Example: "01" and "04" give 5,
                    // the same as OR-ing them when their bits don't overlap.
                    modifier += Convert.ToByte(mod, 16);
                }
                keyCombinations[i].Modifier = modifier;
                var keyList = inputKey[type].Key;
                // Only the first two key strings are used, as Key1 and Key2; any further ones are
                // ignored.
                for (var j = 0; j < keyList.Length; j++)
                {
                    switch (j)
                    {
                        case 0:
                            keyCombinations[i].Key1 = Convert.ToByte(keyList[j], 16);
                            break;
                        case 1:
                            keyCombinations[i].Key2 = Convert.ToByte(keyList[j], 16);
                            break;
                    }
                }
            }
            return keyCombinations;
        }

        /// <summary>
        /// Each report gets one 16-bit usage per button, in ButtonList order, capped by the shorter
        /// of the report's button map and ButtonList.
        /// </summary>
        internal static MAPP_CONSUMER_HARDWARE_CONFIG ToConsumerHardwareConfig(
            ushort vid, ushort pid, ushort rev,
            DeviceControlPropertyCollector.HardwareConfig hardwareConfig)
        {
            var consumerConfig = new MAPP_CONSUMER_HARDWARE_CONFIG();
            consumerConfig.Init();
            consumerConfig.VendorId = vid;
            consumerConfig.ProductId = pid;
            consumerConfig.Revision = rev;

            if (consumerConfig.Report == null)
            {
                return consumerConfig;
            }
            var num = Math.Min(hardwareConfig.Consumer.Count, consumerConfig.Report.Length);
            for (var i = 0; i < num; i++)
            {
                consumerConfig.Report[i].Init();
                consumerConfig.Report[i].ReportId = hardwareConfig.Consumer[i].ReportID;
                consumerConfig.Report[i].ButtonPos = (byte)hardwareConfig.Consumer[i].BitPosition.StartBitPosition;
                consumerConfig.Report[i].ButtonPosSizeInBit = (byte)hardwareConfig.Consumer[i].BitPosition.RequiredBitSize;
                var count = Math.Min(hardwareConfig.Consumer[i].Button.Count, hardwareConfig.ButtonList.Count);
                consumerConfig.Report[i].ButtonCount =  (byte)count;
                for (var j = 0; j < count; j++)
                {
                    var type = hardwareConfig.ButtonList[j];
                    // Only the first string of each button's list is used, parsed as hex. Example:
                    // "10" becomes 16.
                    consumerConfig.Report[i].Button[j] = Convert.ToUInt16(hardwareConfig.Consumer[i].Button[type][0], 16);
                }
            }

            return consumerConfig;
        }

        /// <summary>
        /// Scroll levels outside 1 to 9 fall back to level 5. Pointer speed is multiplied by 200
        /// and made positive. Example: speed 5 or -5 gives 1000. A switched speed that differs from
        /// the profile value is used instead of the profile value.
        /// </summary>
        internal static MAPP_CONFIG ToConfig(ControlledDeviceArgs arg,
            IReadOnlyList<ReferenceSource.ButtonType> buttonList,
            DeviceControlPropertyCollector.FunctionSettingMode mode, int pointerSwitchedSpeed)
        {
            var config = new MAPP_CONFIG();
            config.Init();
            if (!SCROLL_SPEED.TryGetValue((ushort)arg.FunctionSetting.SpeedSetting.HorizontalScrollSpeed, out config.TiltSpeed))
            {
                config.TiltSpeed = SCROLL_SPEED[5];
            }
            if (!SCROLL_SPEED.TryGetValue((ushort)arg.FunctionSetting.SpeedSetting.VerticalScrollSpeed, out config.WheelSpeed))
            {
                config.WheelSpeed = SCROLL_SPEED[5];
            }
            if (pointerSwitchedSpeed != arg.FunctionSetting.SpeedSetting.PointerSpeed)
            {
                config.PointerSpeedX = (ushort)Math.Abs(pointerSwitchedSpeed * 200);
                config.PointerSpeedY = (ushort)Math.Abs(pointerSwitchedSpeed * 200);
            }
            else
            {
                config.PointerSpeedX = (ushort)Math.Abs(arg.FunctionSetting.SpeedSetting.PointerSpeed * 200);
                config.PointerSpeedY = (ushort)Math.Abs(arg.FunctionSetting.SpeedSetting.PointerSpeed * 200);
            }
            config.Button = CreateFunctionConfig(arg.FunctionSetting.GetButtonSetting(mode),
                arg.CurrentForegroundAppFileName, buttonList);
            return config;
        }

        /// <summary>
        /// All 12 slots start empty. WheelUp, WheelDown, TiltLeft and TiltRight go to
        /// fixed slots from MappConverterMap and are skipped when they have no function. Every
        /// other button takes the next free running slot, g. Example: list [A, WheelUp, B]: A
        /// takes slot 0, WheelUp its mapped slot, B slot 1.
        /// </summary>
        private static MAPP_FUNCTION_CONFIG[] CreateFunctionConfig(
            IReadOnlyDictionary<ReferenceSource.ButtonType, DeviceControlPropertyCollector.Function> mode,
            string foregroundAppName,
            IReadOnlyList<ReferenceSource.ButtonType> buttonList)
        {
            var g = 0;
            var buttonConfig = new MAPP_FUNCTION_CONFIG[12];
            for (var i = 0; i < buttonConfig.Length; i++)
            {
                buttonConfig[i].Init();
                //default no function
                buttonConfig[i].Data[0] = 255;
            }
            foreach (var buttonType in buttonList)
            {
                switch (buttonType)
                {
                    case MB.WheelUp:
                    case MB.WheelDown:
                    case MB.TiltLeft:
                    case MB.TiltRight:
                        if (MappConverterMap.ButtonTypeToMAPP_CONFIG_BUTTON.TryGetValue(buttonType, out int APP_BUTTON_INDEX) && mode.ContainsKey(buttonType))
                            buttonConfig[APP_BUTTON_INDEX] = CreateFunctionConfig(mode[buttonType], foregroundAppName);
                        continue;
                }

                if (!mode.ContainsKey(buttonType))
                {
                    // A button with no setting in this mode still takes a slot, filled with the
                    // None function, so later buttons keep their positions.
                    buttonConfig[g] = CreateFunctionConfig(SettingFunctionNumber.None, buttonType, foregroundAppName);
                }
                else
                {
                    buttonConfig[g] = CreateFunctionConfig(mode[buttonType], foregroundAppName);
                }
                g++;
            }
            return buttonConfig;
        }


        /// <summary>
        /// Wraps a bare function number into a Function for the given button, so it goes through
        /// the same conversion as a configured one.
        /// </summary>
        private static MAPP_FUNCTION_CONFIG CreateFunctionConfig(
            SettingFunctionNumber functionNumber, ReferenceSource.ButtonType buttonType,
            string foregroundAppName)
        {
            return CreateFunctionConfig(new DeviceControlPropertyCollector.Function((int)functionNumber, buttonType), foregroundAppName);
        }

        /// <summary>
        /// Function numbers missing from ConvertToDriverFunction stay as key assignments and take
        /// their data from InputKey. The finished config is then passed through
        /// ChangeMappFunctionConfig with the foreground app name.
        /// </summary>
        private static MAPP_FUNCTION_CONFIG CreateFunctionConfig(
            DeviceControlPropertyCollector.Function func, string foregroundAppName)
        {
            var config = new MAPP_FUNCTION_CONFIG();
            config.Init();
            // デフォルト: キー割り当て
            config.No = (ushort)MappFunc.KEY_MULTIINPUT;
            if (MappConverterMap.ConvertToDriverFunction.TryGetValue(func.Number, out var convertedFunction))
            {
                config.No = convertedFunction.No;
                config.Operation = convertedFunction.Operation;
            }
            switch ((MappFunc)config.No)
            {
                case MappFunc.KEY_MULTIINPUT:
                    // キー割り当ての場合のデータ作成
                    config.Data = ToMappFunctionConfigData(func.InputKey);
                    break;
                // For the app-launch range of driver functions, the first bytes of Data hold the
                // encoded number, Guid and button, which UpdateInput later matches against the
                // RandomId the driver returns.
                case >= MappFunc.APP_GESTURE and <= MappFunc.APP_SPECIFIC_FOREGROUND_APP_OPERATION:
                    if (config.Data is not null)
                    {
                        // アプリ機能の場合dataに識別子を設定
                        var asmConfigData =
                            MappConfigDataAdapter.Create(func.Number, func.Guid, func.ButtonType);
                        Buffer.BlockCopy(MappConfigDataAdapter.EncodeAppFunctionId(asmConfigData), 0, config.Data, 0,
                            Marshal.SizeOf(asmConfigData));
                    }
                    break;
                case MappFunc.DRIVER_MOUSE_TMPCURSORSPEED when config.Data is not null:
                    // The hold value is multiplied by 1000 before being stored; for example, 2
                    // becomes 2000.
                    config.Data[0] = (ushort)(func.PointerHold * 1000);
                    break;
            }
            return ChangeMappFunctionConfig(config, func, foregroundAppName);
        }

        /// <summary>
        /// Maps scroll speed levels 1 to 9 to the values sent to the driver; ToConfig uses level 5
        /// for any level not listed here.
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
    }
}
