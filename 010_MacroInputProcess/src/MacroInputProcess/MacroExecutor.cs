/*
 * Runs macro lines against the driver. Key lines update a shared held-key list and send its full
 * contents, Wait sleeps, Text goes through InputSender and Launch goes through the launcher. The
 * held-key list lives in a static field, so keys pressed by one Execute call stay held in later
 * calls until an Up line or MacroReset clears them.
 */
using Launcher;
using MappDriver;
using System.Threading;
using UnicodeInput;

namespace MacroInputProcess
{
    public static class MacroExecutor
    {
        static MacroKeyStack keyStack = new MacroKeyStack();

        public static MappDriver.NativeMethods.MAPP_FUNCTION_CONFIG CreateSingleConfig(FullFunctionDefinition.MappFunc func, FullFunctionDefinition.MappOperation operation)
        {
            var keyConfig = new MappDriver.NativeMethods.MAPP_FUNCTION_CONFIG();
            keyConfig.Init();
            keyConfig.No = (ushort)func;
            keyConfig.Operation = (byte)operation;

            return keyConfig;
        }

        /// <summary>
        /// Each repetition sends a key down and then up, and only the result of the up send is
        /// kept; a times value of 0 or less sends nothing and returns false.
        /// </summary>
        public static bool Execute(ISoftwareDriverSendMacro macroSender, FullFunctionDefinition.MappFunc func, int times = 1)
        {
            bool result = false;

            for (int i = 0; i < times; i++)
            {
                macroSender.SendMacro(CreateSingleConfig(func, FullFunctionDefinition.MappOperation.BUTTON_DOWN));
                result = macroSender.SendMacro(CreateSingleConfig(func, FullFunctionDefinition.MappOperation.BUTTON_UP));
            }

            return result;
        }

        public static bool Execute(string[] macroArray, ISoftwareDriverSendMacro macroSender, ICrossLauncher crossLauncher)
        {
            if (macroArray.Length == 0)
            {
                // 何もしないわけだから、成功で返す
                return true;
            }

            bool result = false;

            foreach (string macroString in macroArray)
            {
                var macro = MacroCommandParser.Parse(macroString);

                switch (macro.type)
                {
                    case MacroCommandType.Up:
                    case MacroCommandType.Down:
                        keyStack.StoreKey(macro);
                        // The full held set is sent, not just the key that changed; when the last
                        // key is released the list is empty, so a reset is sent instead.
                        var keyConfigs = keyStack.ToArray();

                        if (keyConfigs.Length == 0)
                        {
                            result = macroSender.SendMacroReset();
                        }
                        else
                        {
                            result = macroSender.SendMacro(keyConfigs);
                        }
                        break;

                    case MacroCommandType.Wait:
                        // A value that is not an integer skips the wait and leaves result as it
                        // was.
                        if (int.TryParse(macro.value, out int waitMs))
                        {
                            Thread.Sleep(waitMs);
                            result = true;
                        }
                        break;

                    case MacroCommandType.Text:
                        // Success holds only when Send's return value equals the string's Length.
                        result = InputSender.Send(macro.value) == macro.value.Length;
                        break;

                    case MacroCommandType.Launch:
                        result = crossLauncher.Launch(macro.value, false);
                        break;
                }
            }

            // Only the last line decides the result: earlier failures are overwritten, and lines
            // that parse to None leave it unchanged.
            return result;
        }

        public static bool MacroReset(ISoftwareDriverSendMacro macroSender)
        {
            // When no key is held, the driver is not called and false is returned.
            if (keyStack.ToArray().Length < 1)
            {
                // ダウン中のキーが１つもない状態でリセット実行はしない。
                return false;
            }
            keyStack.Reset();
            return macroSender.SendMacroReset();
        }
    }
}
