/*
 * Tracks the keys a macro currently holds, in press order, and turns them into BUTTON_DOWN configs
 * for sending. Down appends a key, Up removes one occurrence of it, and Reset empties the list.
 */
using MappDriver;

namespace MacroInputProcess
{
    /// <summary>
    /// マルチインプット切替機に送るマクロのキーを管理するスタッククラス
    /// </summary>
    internal class MacroKeyStack
    {
        /// <summary>
        /// キーのスタック
        /// </summary>
        private List<FullFunctionDefinition.MappFunc> stack;

        /// <summary>
        /// MacroKeyStackのデフォルトコンストラクタ
        /// </summary>
        public MacroKeyStack()
        {
            stack = new List<FullFunctionDefinition.MappFunc>();
        }

        /// <summary>
        /// スタックを配列に変換する
        /// </summary>
        /// <returns>スタックを変換したキーの配列</returns>
        public NativeMethods.MAPP_FUNCTION_CONFIG[] ToArray()
        {
            List<NativeMethods.MAPP_FUNCTION_CONFIG> result = new List<NativeMethods.MAPP_FUNCTION_CONFIG>();
            // Each held key becomes a BUTTON_DOWN config in press order. An empty stack yields an
            // empty array, which MacroExecutor treats as the signal to send a reset.
            if (stack.Count < 1)
            {
                return result.ToArray();
            }
            foreach (var func in stack)
            {
                result.Add(MacroExecutor.CreateSingleConfig(func, FullFunctionDefinition.MappOperation.BUTTON_DOWN));
            }
            return result.ToArray();
        }

        /// <summary>
        /// キーのUP, DOWN操作の検証を行い、スタックへ格納する処理の公開メソッド
        /// </summary>
        /// <param name="config">文字列型で設定したマクロ</param>
        public void StoreKey(Macro config)
        {
            switch (config.type)
            {
                case MacroCommandType.Up:
                    FullFunctionDefinition.MappFunc Upkey = KeyTypeConverter.SearchMappFunc(config.value);
                    // List.Remove drops only the first match and ignores keys that are not held,
                    // so two Downs of KB_A need two Ups before KB_A leaves the stack.
                    stack.Remove(Upkey);
                    break;
                case MacroCommandType.Down:
                    // Duplicates are kept, and unknown names are stored as DRIVER_HWINPUT_OFF.
                    stack.Add(KeyTypeConverter.SearchMappFunc(config.value));
                    break;
            }
        }

        /// <summary>
        /// スタックリストを初期化する
        /// </summary>
        public void Reset()
        {
            stack.Clear();
        }
    }
}
