/*
 * Translates a key name from a macro line into the driver's MappFunc key code, using one fixed
 * read-only table. Main keyboard keys use the KB_ prefix and keypad keys use KP_, followed by a
 * letter, digit, symbol or word such as Enter or LShift. KB_Enter and KP_Enter therefore give
 * different codes. MacroKeyStack calls SearchMappFunc for every Down and Up line, so this table
 * decides which names a macro can press. Any name not in the table falls back to
 * DRIVER_HWINPUT_OFF instead of raising an error.
 */
using MappDriver;
using System.Collections.Generic;

namespace MacroInputProcess
{
    /// <summary>
    /// The table is built once by the static field initializer before the first lookup. It is
    /// exposed only as IReadOnlyDictionary, and no code here writes to it after construction.
    /// </summary>
    public static class KeyTypeConverter
    {
        /// <summary>
        /// Matching is exact and ordinal because the Dictionary uses the default string comparer:
        /// "KB_a" or "kb_A" do not match "KB_A", and "KB_Space" does not match "KB_Spacebar".
        /// Surrounding spaces are kept, so "KB_A " misses as well. MacroCommandParser passes
        /// everything after the first space as the name. A line "Down KB_A" therefore looks up
        /// "KB_A", while "Down  KB_A" with two spaces looks up " KB_A", which falls through to the
        /// default. A null name makes ContainsKey throw ArgumentNullException.
        /// </summary>
        internal static FullFunctionDefinition.MappFunc SearchMappFunc(string keyName)
        {
            // Two names can give the same code: "KB_BackslashAnd|" and "KB_BackslashAnd_" both map
            // to DRIVER_HWINPUT_YEN_MARK_AND_VERTICALBAR. Pressing one and releasing the other
            // still removes the entry from MacroKeyStack, because the list compares codes, not
            // names.
            if (KeyNameToDriverFuncMap.ContainsKey(keyName))
            {
                // The lookup runs twice, once in ContainsKey and once in the indexer; the table
                // never changes, so both see the same entry and the call has no side effect.
                return KeyNameToDriverFuncMap[keyName];
            }

            // Unknown names are not reported; the caller gets DRIVER_HWINPUT_OFF and treats it
            // like any other key. A "Down KB_Foo" line therefore adds DRIVER_HWINPUT_OFF to the
            // held list, and it is sent with BUTTON_DOWN alongside the real keys. An "Up KB_Bar"
            // line removes one such entry, since every unknown name maps to the same value.
            return FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_OFF;
        }

        // keyフォーマットのキーと、ドライバに与えるキーファンクションのマッピング
        private static readonly IReadOnlyDictionary<string, FullFunctionDefinition.MappFunc> KeyNameToDriverFuncMap = new Dictionary<string, FullFunctionDefinition.MappFunc>()
        {
            { "KB_A", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_A },
            { "KB_B", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_B },
            { "KB_C", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_C },
            { "KB_D", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_D },
            { "KB_E", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_E },
            { "KB_F", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_F },
            { "KB_G", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_G },
            { "KB_H", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_H },

            { "KB_I", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_I },
            { "KB_J", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_J },
            { "KB_K", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_K },
            { "KB_M", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_M },
            { "KB_N", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_N },
            { "KB_L", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_L },
            { "KB_O", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_O },
            { "KB_P", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_P },
            { "KB_Q", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_Q },
            { "KB_R", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_R },
            { "KB_S", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_S },
            { "KB_T", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_T },

            { "KB_U", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_U },
            { "KB_V", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_V },
            { "KB_W", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_W },
            { "KB_X", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_X },
            { "KB_Y", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_Y },
            { "KB_Z", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_Z },

            { "KB_0", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_0 },
            { "KB_1", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_1 },
            { "KB_2", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_2 },
            { "KB_3", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_3 },
            { "KB_4", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_4 },
            { "KB_5", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_5 },
            { "KB_6", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_6 },
            { "KB_7", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_7 },
            { "KB_8", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_8 },
            { "KB_9", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_9 },
            { "KB_Enter", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_ENTER },
            { "KB_Escape", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_ESCAPE },
            { "KB_Backspace", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_BACKSPACE },
            { "KB_Tab", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_TAB },
            { "KB_Spacebar", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_SPACE_BAR },
            { "KB_-", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_HYPHEN },
            { "KB_^", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_CARET_CIRCUMFLEX },
            { "KB_@", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_ATMARK },
            { "KB_[", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_BRACKET_OPENING },
            { "KB_]", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_BRACKET_CLOSING },
            { "KB_BackslashAnd|", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_YEN_MARK_AND_VERTICALBAR },
            { "KB_;", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_SEMICOLON },
            { "KB_:", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_COLON },
            { "KB_GraveAccentAndTilde", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_GRAVE_ACCENT_AND_TILDE },
            { "KB_,", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_COMMA },
            { "KB_.", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_PERIOD },
            { "KB_/", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_SLASH },
            { "KB_CapsLock", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_CAPS_LOCK },

            { "KB_F1", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_F1 },
            { "KB_F2", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_F2 },
            { "KB_F3", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_F3 },
            { "KB_F4", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_F4 },
            { "KB_F5", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_F5 },
            { "KB_F6", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_F6 },
            { "KB_F7", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_F7 },
            { "KB_F8", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_F8 },
            { "KB_F9", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_F9 },
            { "KB_F10", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_F10 },
            { "KB_F11", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_F11 },
            { "KB_F12", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_F12 },
            { "KB_F13", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_F13 },
            { "KB_F14", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_F14 },
            { "KB_F15", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_F15 },
            { "KB_F16", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_F16 },
            { "KB_F17", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_F17 },
            { "KB_F18", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_F18 },
            { "KB_F19", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_F19 },
            { "KB_F20", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_F20 },
            { "KB_F21", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_F21 },
            { "KB_F22", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_F22 },
            { "KB_F23", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_F23 },
            { "KB_F24", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_F24 },

            { "KB_PrintScreen", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_PRINT_SCREEN },
            { "KB_ScrollLock", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_SCROLL_LOCK },
            { "KB_Pause", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_PAUSE },
            { "KB_Insert", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_INSERT },
            { "KB_Home", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_HOME },
            { "KB_PgUp", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_PAGE_UP },
            { "KB_Delete", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_DELETE_FORWARD },
            { "KB_End", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_END },
            { "KB_PgDn", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_PAGE_DOWN },
            { "KB_Right", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_RIGHT_ARROW },
            { "KB_Left", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_LEFT_ARROW },
            { "KB_Down", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_DOWN_ARROW },
            { "KB_Up", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_UP_ARROW },
            { "KB_NumLock", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_NUM_LOCK },

            { "KP_/", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_NUM_SLASH },
            { "KP_*", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_NUM_ASTERISK },
            { "KP_-", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_NUM_HYPHEN },
            { "KP_+", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_NUM_PLUS },
            { "KP_Enter", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_NUM_ENTER },
            { "KP_1", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_NUM_1 },
            { "KP_2", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_NUM_2 },
            { "KP_3", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_NUM_3 },
            { "KP_4", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_NUM_4 },
            { "KP_5", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_NUM_5 },
            { "KP_6", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_NUM_6 },
            { "KP_7", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_NUM_7 },
            { "KP_8", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_NUM_8 },
            { "KP_9", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_NUM_9 },
            { "KP_0", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_NUM_0 },
            { "KP_.", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_NUM_PERIOD },
            { "KB_NonUSBackslashAnd|", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_NOT_US_BACKSLASH_AND_VERTICALBAR },
            { "KB_App", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_APPLICATION },

            { "KB_BackslashAnd_", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_YEN_MARK_AND_VERTICALBAR },
            { "KB_KanaMode", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_KANA },
            { "KB_Convert", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_CONVERT },
            { "KB_NonConvert", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_NON_CONVERT },

            { "KB_LCtrl", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_LEFT_CTRL },
            { "KB_RCtrl", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_RIGHT_CTRL },
            { "KB_LShift", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_LEFT_SHIFT },
            { "KB_RShift", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_RIGHT_SHIFT },
            { "KB_LAlt", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_LEFT_ALT },
            { "KB_RAlt", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_RIGHT_ALT },
            { "KB_LGUI", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_LEFT_GUI },
            { "KB_RGUI", FullFunctionDefinition.MappFunc.DRIVER_HWINPUT_RIGHT_GUI },
        };
    }
}
