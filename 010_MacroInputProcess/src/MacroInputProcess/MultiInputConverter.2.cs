/*
 * Reduces a macro to a fixed-size ushort array of the keys it presses. Only Down commands count,
 * so Up lines have no effect. Unknown names and repeated keys are dropped before any slots are
 * filled.
 */
using MappDriver;

namespace MacroInputProcess
{
    /// <summary>
    /// マルチインプットのマクロを変換するクラス
    /// </summary>
    public static class MultiInputConverter
    {
        /// <summary>
        /// Length of the returned array; any slot left unused stays 0.
        /// </summary>
        private static readonly int MAPP_FUNCTION_CONFIG_DATA_SIZE = 14;

        /// <summary>
        /// 文字列の配列のマクロを、キーのファンクションの配列に変換する
        /// </summary>
        /// <param name="multiInputs">文字列の配列のマクロ</param>
        /// <returns>切替機にキーを送信できる形のマクロ</returns>
        public static ushort[] ToMappFunctionConfigData(string[] multiInputs)
        {
            List<FullFunctionDefinition.MappFunc> downKeys = new List<FullFunctionDefinition.MappFunc>();

            //downKeysにマクロから受け取った値を加える
            foreach (string multiInput in multiInputs)
            {
                Macro result = MacroCommandParser.Parse(multiInput);
                if (result.type == MacroCommandType.Down)
                {
                    FullFunctionDefinition.MappFunc key = KeyTypeConverter.SearchMappFunc(result.value);

                    if (key != FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_OFF && !downKeys.Contains(key))
                    {
                        downKeys.Add(key);
                    }
                }
            }

            int wheelkeys = 0;
            int modifierkeys = 8;
            ushort[] keys = new ushort[MAPP_FUNCTION_CONFIG_DATA_SIZE];

            //修飾キーは0番インデックスから、それ以外のキーは8番インデックスから格納する
            foreach (FullFunctionDefinition.MappFunc key in downKeys)
            {
                // The OS keys and any value from DRIVER_KB_L_SHIFT to DRIVER_KB_R_ALT go through
                // wheelkeys. For example, 'Down KB_LShift', 'Down KB_A', 'Down KB_A' gives slot 0
                // = L_SHIFT and slot 8 = KB_A.
                if (key == FullFunctionDefinition.MappFunc.DRIVER_KB_L_OS || key == FullFunctionDefinition.MappFunc.DRIVER_KB_R_OS
                || key >= FullFunctionDefinition.MappFunc.DRIVER_KB_L_SHIFT && key <= FullFunctionDefinition.MappFunc.DRIVER_KB_R_ALT)
                {
                    keys[wheelkeys] = (ushort)key;
                    wheelkeys++;
                    continue;
                }
                // Only slots 8 to 13 hold other keys, so a seventh such key is dropped once
                // modifierkeys reaches 14.
                if (keys.Length > modifierkeys)
                {
                    keys[modifierkeys] = (ushort)key;
                    modifierkeys++;
                }
            }


            return keys;
        }
    }
}
