/*
 * Parses each multi-input macro string, keeps the distinct function codes of its Down commands,
 * and packs them into a 14-slot ushort array for the driver. The eight left and right Win, Ctrl,
 * Shift and Alt codes fill slots from 0 in the order they first appear. All other codes fill slots
 * 8 to 13, and unused slots stay 0. Commands other than Down add nothing, and neither does a
 * lookup that gives DRIVER_HWINPUT_OFF.
 */
using MappDriver;
using System.Collections.Generic;

namespace MacroInputProcess
{
    /// <summary>
    /// multi_input:引数を変換する静的クラス
    /// </summary>
    public static class MultiInputConverter
    {
        /// <summary>
        /// Fixed length of the returned array: slots 0 to 7 hold modifiers and slots 8 to 13 hold
        /// the rest, so at most six non-modifier keys fit.
        /// </summary>
        private static readonly int MAPP_FUNCTION_CONFIG_DATA_SIZE = 14;
        /// <summary>
        /// multi_inputの引数とMAPP_FUNCTIONのの引数は似ているけど違うので、変換する
        /// </summary>
        /// <param name="multiInputs"></param>
        /// <returns></returns>
        public static ushort[] ToMappFunctionConfigData(string[] multiInputs)
        {
            // A list rather than a set, so the order of first appearance decides slot order; the
            // Contains check below keeps each code once.
            var keys = new List<FullFunctionDefinition.MappFunc>();

            for (int i = 0; i < multiInputs.Length; i++)
            {
                Macro cmd = MacroCommandParser.Parse(multiInputs[i]);
                if (cmd.type == MacroCommandType.Down)
                {
                    FullFunctionDefinition.MappFunc key = KeyTypeConverter.SearchMappFunc(cmd.value);
                    //DownからMappFuncを探す
                    if (key != FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_OFF && keys.Contains(key) == false)
                    {//DRIVER_HWINPUT_OFFと取得したMappFuncが重複してないか確認
                        keys.Add(key);
                    }
                }
            }
            // リストに格納した方法を呼び出し元の配列に格納しなおす。
            int iKeyCount = 0;
            int iKeyOneCount = 8;
            var keysSend = new ushort[MAPP_FUNCTION_CONFIG_DATA_SIZE];
            foreach (var key in keys)
            {
                // The list holds each code once and only these eight codes reach this branch, so
                // iKeyCount never passes 8. Example: Down LSHIFT, Down A, Down LCONTROL gives slot
                // 0 = 0x20A0, slot 1 = 0x20A2 and slot 8 = 0x2041.
                if (key is FullFunctionDefinition.MappFunc.KEY_LWIN || key is FullFunctionDefinition.MappFunc.KEY_RWIN || key is FullFunctionDefinition.MappFunc.KEY_LCONTROL || key is FullFunctionDefinition.MappFunc.KEY_RCONTROL || key is FullFunctionDefinition.MappFunc.KEY_LSHIFT || key is FullFunctionDefinition.MappFunc.KEY_RSHIFT || key is FullFunctionDefinition.MappFunc.KEY_LALT || key is FullFunctionDefinition.MappFunc.KEY_RALT)
                {
                    //キーは0からインクリメントして入れ込む
                    keysSend[iKeyCount] = (ushort)key;
                    iKeyCount++;
                }
                else//キー以外は8から入れ込む
                {
                    // Non-modifier keys after the sixth are dropped without error.
                    if (keysSend.Length > iKeyOneCount)// 格納数が配列要素数を超えないように制御
                    {
                        keysSend[iKeyOneCount] = (ushort)key;
                        iKeyOneCount++;
                    }
                }
            }
            return keysSend;
        }
    }
}
