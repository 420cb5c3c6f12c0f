/*
 * Translates the textual key names used in macro commands into the driver's MappFunc values. A
 * single static read-only dictionary holds the table, and SearchMappFunc is the only way to query
 * it. MacroKeyStack uses it when storing pressed keys, and MultiInputConverter uses it when
 * building its fixed key slots. Lookup is exact and case-sensitive because the dictionary uses the
 * default string comparer, so 'KB_A' is found but 'kb_a' is not. Names missing from the table are
 * not treated as errors: they come back as DRIVER_HWINPUT_OFF, which callers can test for to skip
 * unknown keys.
 */
namespace MacroInputProcess
{
    /// <summary>
    /// Main keyboard names start with KB_ and numeric keypad names with KP_, so one character can
    /// map to two functions: 'KB_-' gives DRIVER_KB_HYPHEN and 'KP_-' gives
    /// DRIVER_KB_KEYPAD_HYPHEN. The table is not one-to-one, because both 'KB_BackslashAnd|' and
    /// 'KB_BackslashAnd_' yield DRIVER_KB_YEN, so a reverse lookup from function to name would not
    /// be unique. A new key needs one entry in the initializer. A repeated name string would make
    /// the initializer's Add throw when the class is first initialised.
    /// </summary>
    public static class KeyTypeConverter
    {
        /// <summary>
        /// キー名とキーのファンクションの対応
        /// </summary>
        private static readonly IReadOnlyDictionary<string, MappDriver.FullFunctionDefinition.MappFunc> KeyNameToDriverFuncMap = new Dictionary<string, MappDriver.FullFunctionDefinition.MappFunc>()
        {
            { "KB_A", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_A },
            { "KB_B", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_B },
            { "KB_C", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_C },
            { "KB_D", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_D },
            { "KB_E", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_E },
            { "KB_F", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_F },
            { "KB_G", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_G },
            { "KB_H", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_H },
            { "KB_I", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_I },
            { "KB_J", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_J },
            { "KB_K", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_K },
            { "KB_M", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_M },
            { "KB_N", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_N },
            { "KB_L", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_L },
            { "KB_O", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_O },
            { "KB_P", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_P },
            { "KB_Q", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_Q },
            { "KB_R", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_R },
            { "KB_S", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_S },
            { "KB_T", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_T },
            { "KB_U", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_U },
            { "KB_V", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_V },
            { "KB_W", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_W },
            { "KB_X", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_X },
            { "KB_Y", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_Y },
            { "KB_Z", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_Z },
            { "KB_0", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_0 },
            { "KB_1", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_1 },
            { "KB_2", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_2 },
            { "KB_3", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_3 },
            { "KB_4", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_4 },
            { "KB_5", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_5 },
            { "KB_6", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_6 },
            { "KB_7", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_7 },
            { "KB_8", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_8 },
            { "KB_9", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_9 },
            { "KB_Enter", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_ENTER },
            { "KB_Escape", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_ESCAPE },
            { "KB_Backspace", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_BACKSPACE },
            { "KB_Tab", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_TAB },
            { "KB_Spacebar", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_SPACE },
            { "KB_-", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_HYPHEN },
            { "KB_^", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_CAROT },
            { "KB_@", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_AMPERSAND },
            { "KB_[", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_L_BRACE },
            { "KB_]", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_R_BRACE },
            { "KB_BackslashAnd|", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_YEN },
            { "KB_;", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_SEMICOLON },
            { "KB_:", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_COLON },
            { "KB_GraveAccentAndTilde", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_ACCENT },
            { "KB_,", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_COMMA },
            { "KB_.", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_PERIOD },
            { "KB_/", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_SLASH },
            { "KB_CapsLock", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_CAPS_LOCK },
            { "KB_F1", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_F1 },
            { "KB_F2", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_F2 },
            { "KB_F3", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_F3 },
            { "KB_F4", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_F4 },
            { "KB_F5", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_F5 },
            { "KB_F6", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_F6 },
            { "KB_F7", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_F7 },
            { "KB_F8", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_F8 },
            { "KB_F9", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_F9 },
            { "KB_F10", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_F10 },
            { "KB_F11", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_F11 },
            { "KB_F12", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_F12 },
            { "KB_F13", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_F13 },
            { "KB_F14", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_F14 },
            { "KB_F15", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_F15 },
            { "KB_F16", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_F16 },
            { "KB_F17", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_F17 },
            { "KB_F18", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_F18 },
            { "KB_F19", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_F19 },
            { "KB_F20", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_F20 },
            { "KB_F21", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_F21 },
            { "KB_F22", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_F22 },
            { "KB_F23", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_F23 },
            { "KB_F24", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_F24 },
            { "KB_PrintScreen", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_PRINTSCREEN },
            { "KB_ScrollLock", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_SCRLLOCK },
            { "KB_Pause", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_PAUSE },
            { "KB_Insert", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_INSERT },
            { "KB_Home", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_HOME },
            { "KB_PgUp", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_PAGEUP },
            { "KB_Delete", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_DELETE },
            { "KB_End", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_END },
            { "KB_PgDn", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_PAGEDOWN },
            { "KB_Right", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_RIGHT },
            { "KB_Left", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_LEFT },
            { "KB_Down", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_DOWN },
            { "KB_Up", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_UP },
            { "KB_NumLock", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_NUMLOCK },
            { "KP_/", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_KEYPAD_SLASH },
            { "KP_*", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_ASTARISK },
            { "KP_-", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_KEYPAD_HYPHEN },
            { "KP_+", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_KEYPAD_PLUS },
            { "KP_Enter", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_KEYPAD_ENTER },
            { "KP_1", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_KEYPAD_1 },
            { "KP_2", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_KEYPAD_2 },
            { "KP_3", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_KEYPAD_3 },
            { "KP_4", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_KEYPAD_4 },
            { "KP_5", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_KEYPAD_5 },
            { "KP_6", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_KEYPAD_6 },
            { "KP_7", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_KEYPAD_7 },
            { "KP_8", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_KEYPAD_8 },
            { "KP_9", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_KEYPAD_9 },
            { "KP_0", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_KEYPAD_0 },
            { "KP_.", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_KEYPAD_PERIOD },
            { "KB_NonUSBackslashAnd|", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_BACK_SLASH },
            { "KB_App", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_APP },
            { "KB_BackslashAnd_", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_YEN },
            { "KB_KanaMode", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_KANAMODE },
            { "KB_Convert", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_HENKAN },
            { "KB_NonConvert", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_MUHENKAN },
            { "KB_LCtrl", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_L_CONTROL },
            { "KB_RCtrl", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_R_CONTROL },
            { "KB_LShift", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_L_SHIFT },
            { "KB_RShift", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_R_SHIFT },
            { "KB_LAlt", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_L_ALT },
            { "KB_RAlt", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_R_ALT },
            { "KB_LGUI", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_L_OS },
            { "KB_RGUI", MappDriver.FullFunctionDefinition.MappFunc.DRIVER_KB_R_OS },
        };

        /// <summary>
        /// キー名を対応するキーのファンクションを返す
        /// </summary>
        /// <param name="keyName">キー名</param>
        /// <returns>キーのファンクション</returns>
        internal static MappDriver.FullFunctionDefinition.MappFunc SearchMappFunc(string keyName)
        {
            //定義にないキー名はDRIVER_HWINPUT_OFFを返す
            if (KeyNameToDriverFuncMap.ContainsKey(keyName))
            {
                // Reached only for names present in the table, so the indexer cannot throw
                // KeyNotFoundException here. A null keyName never gets this far, because
                // ContainsKey throws ArgumentNullException for it.
                return KeyNameToDriverFuncMap[keyName];
            }
            // Fallback for every name outside the table, including the empty string and unprefixed
            // names such as 'A'. Callers must handle this value themselves: MultiInputConverter
            // drops it, while MacroKeyStack stores it on Down like any other key and removes one
            // copy on Up.
            return MappDriver.FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_OFF;
        }
    }
}
