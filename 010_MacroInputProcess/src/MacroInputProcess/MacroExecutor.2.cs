/*
 * Runs macro commands against a macro sender. Down and Up commands update one static MacroKeyStack
 * shared by every caller. After each such change, the whole set of held keys is sent as one array,
 * or a reset is sent once nothing is held. Wait, Text and Launch commands are handled in place by
 * sleeping, by UnicodeInput.InputSender and by the launcher. MacroReset empties the shared stack
 * and sends a reset, releasing keys that an earlier run left held.
 */
using MappDriver;
using Launcher;
using UnicodeInput;

namespace MacroInputProcess
{
    /// <summary>
    /// マルチインプットに送信するマクロを実行するクラス
    /// </summary>
    public static class MacroExecutor
    {
        /// <summary>
        /// キーボード1回分のkey down up操作を返すメソッド
        /// </summary>
        /// <param name="func">キー名</param>
        /// <param name="operation">キーの押し下げ、離し</param>
        /// <returns>キーボード1回分のkey down up操作</returns>
        public static NativeMethods.MAPP_FUNCTION_CONFIG CreateSingleConfig(FullFunctionDefinition.MappFunc func, FullFunctionDefinition.MappOperation operation)
        {
            // Init runs on the new struct first, then No and Operation receive the enum values
            // cast to ushort and byte.
            NativeMethods.MAPP_FUNCTION_CONFIG data = new();
            data.Init();
            data.No = (ushort)func;
            data.Operation = (byte)operation;
            return data;
        }

        /// <summary>
        /// キーを押して離す操作をtimes回繰り返して送信する
        /// </summary>
        /// <param name="macroSender">マクロの送信先</param>
        /// <param name="func">送信するキー</param>
        /// <param name="times">何回キーを押して離すか</param>
        /// <returns>最後の送信ができたかどうか</returns>
        public static bool Execute(ISoftwareDriverSendMacro macroSender, FullFunctionDefinition.MappFunc func, int times = 1)
        {
            bool sended = false;
            // Each round sends a down and then an up. Only the up send's result is kept, and a
            // times value of 0 or less sends nothing and returns false.
            for (int i = 0; i < times; i++)
            {
                macroSender.SendMacro(CreateSingleConfig(func, FullFunctionDefinition.MappOperation.BUTTON_DOWN));
                sended = macroSender.SendMacro(CreateSingleConfig(func, FullFunctionDefinition.MappOperation.BUTTON_UP));
            }
            return sended;
        }

        /// <summary>
        /// 文字列型の配列のマクロを順に実行する
        /// </summary>
        /// <param name="macroArray">文字列型の配列のマクロ</param>
        /// <returns>配列が空の場合true、そうでなければ最後の操作が成功したかどうか</returns>
        public static bool Execute(string[] macroArray, ISoftwareDriverSendMacro macroSender, ICrossLauncher crossLauncher)
        {
            // Empty input returns true without sending, whereas an array whose lines all fail to
            // parse returns false.
            if (macroArray.Length == 0)
            {
                return true;
            }
            bool sended = false;
            foreach (string macro in macroArray)
            {
                Macro macroFormula = MacroCommandParser.Parse(macro);
                if ((macroFormula.type == MacroCommandType.Up || macroFormula.type == MacroCommandType.Down))
                {
                    // Each Down or Up sends the full held set, not a change: 'Down KB_LCtrl',
                    // 'Down KB_C', 'Up KB_C', 'Up KB_LCtrl' sends [LCtrl], then [LCtrl, C], then
                    // [LCtrl], and finally a reset.
                    keyStack.StoreKey(macroFormula);
                    //キー情報を初期化（送信キーがなくなることを検知するため）
                    NativeMethods.MAPP_FUNCTION_CONFIG[] result = keyStack.ToArray();
                    if (result.Length == 0)
                    {
                        sended = macroSender.SendMacroReset();
                    }
                    else
                    {
                        sended = macroSender.SendMacro(result);
                    }
                }
                // A Wait with a non-numeric value is skipped and leaves the result unchanged.
                // Thread.Sleep blocks this thread, waits forever for -1 and throws for other
                // negative values.
                if (macroFormula.type == MacroCommandType.Wait
                    && int.TryParse(macroFormula.value, out int waitMilliseconds))
                {
                    Thread.Sleep(waitMilliseconds);
                    sended = true;
                }
                if (macroFormula.type == MacroCommandType.Text)
                {
                    // Counts as sent only when the value returned by InputSender.Send equals the
                    // text's Length.
                    sended = UnicodeInput.InputSender.Send(macroFormula.value) == macroFormula.value.Length;
                }
                if (macroFormula.type == MacroCommandType.Launch)
                {
                    sended = crossLauncher.Launch(macroFormula.value, false);
                }
            }
            // Reflects only the last command that set it; lines that parse to None leave it
            // unchanged.
            return sended;
        }

        /// <summary>
        /// キーのスタックを初期化してメモリを解放する
        /// </summary>
        /// <returns>メモリの解放が成功したかどうかの真偽値</returns>
        public static bool MacroReset(ISoftwareDriverSendMacro macroSender)
        {
            // With no keys held, no reset is sent and false is returned, so false here does not
            // mean the device failed.
            if (keyStack.ToArray().Length < 1)
            {
                return false;
            }
            // The stack is cleared before the send, so it ends up empty even if the reset send
            // fails.
            keyStack.Reset();
            bool isReset = macroSender.SendMacroReset();
            return isReset;
        }

        /// <summary>
        /// キーの状態を格納し、管理するスタック
        /// </summary>
        private static MacroKeyStack keyStack = new MacroKeyStack();
    }
}
