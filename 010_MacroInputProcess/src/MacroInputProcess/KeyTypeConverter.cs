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
            // to KEY_BACKSLASH_US. Pressing one and releasing the other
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
            { "KB_A", FullFunctionDefinition.MappFunc.KEY_A },
            { "KB_B", FullFunctionDefinition.MappFunc.KEY_B },
            { "KB_C", FullFunctionDefinition.MappFunc.KEY_C },
            { "KB_D", FullFunctionDefinition.MappFunc.KEY_D },
            { "KB_E", FullFunctionDefinition.MappFunc.KEY_E },
            { "KB_F", FullFunctionDefinition.MappFunc.KEY_F },
            { "KB_G", FullFunctionDefinition.MappFunc.KEY_G },
            { "KB_H", FullFunctionDefinition.MappFunc.KEY_H },

            { "KB_I", FullFunctionDefinition.MappFunc.KEY_I },
            { "KB_J", FullFunctionDefinition.MappFunc.KEY_J },
            { "KB_K", FullFunctionDefinition.MappFunc.KEY_K },
            { "KB_M", FullFunctionDefinition.MappFunc.KEY_M },
            { "KB_N", FullFunctionDefinition.MappFunc.KEY_N },
            { "KB_L", FullFunctionDefinition.MappFunc.KEY_L },
            { "KB_O", FullFunctionDefinition.MappFunc.KEY_O },
            { "KB_P", FullFunctionDefinition.MappFunc.KEY_P },
            { "KB_Q", FullFunctionDefinition.MappFunc.KEY_Q },
            { "KB_R", FullFunctionDefinition.MappFunc.KEY_R },
            { "KB_S", FullFunctionDefinition.MappFunc.KEY_S },
            { "KB_T", FullFunctionDefinition.MappFunc.KEY_T },

            { "KB_U", FullFunctionDefinition.MappFunc.KEY_U },
            { "KB_V", FullFunctionDefinition.MappFunc.KEY_V },
            { "KB_W", FullFunctionDefinition.MappFunc.KEY_W },
            { "KB_X", FullFunctionDefinition.MappFunc.KEY_X },
            { "KB_Y", FullFunctionDefinition.MappFunc.KEY_Y },
            { "KB_Z", FullFunctionDefinition.MappFunc.KEY_Z },

            { "KB_0", FullFunctionDefinition.MappFunc.KEY_0 },
            { "KB_1", FullFunctionDefinition.MappFunc.KEY_1 },
            { "KB_2", FullFunctionDefinition.MappFunc.KEY_2 },
            { "KB_3", FullFunctionDefinition.MappFunc.KEY_3 },
            { "KB_4", FullFunctionDefinition.MappFunc.KEY_4 },
            { "KB_5", FullFunctionDefinition.MappFunc.KEY_5 },
            { "KB_6", FullFunctionDefinition.MappFunc.KEY_6 },
            { "KB_7", FullFunctionDefinition.MappFunc.KEY_7 },
            { "KB_8", FullFunctionDefinition.MappFunc.KEY_8 },
            { "KB_9", FullFunctionDefinition.MappFunc.KEY_9 },
            { "KB_Enter", FullFunctionDefinition.MappFunc.KEY_RETURN },
            { "KB_Escape", FullFunctionDefinition.MappFunc.KEY_ESCAPE },
            { "KB_Backspace", FullFunctionDefinition.MappFunc.KEY_BACK },
            { "KB_Tab", FullFunctionDefinition.MappFunc.KEY_TAB },
            { "KB_Spacebar", FullFunctionDefinition.MappFunc.KEY_SPACE },
            { "KB_-", FullFunctionDefinition.MappFunc.KEY_OEM_MINUS },
            { "KB_^", FullFunctionDefinition.MappFunc.KEY_OEM_APOSTROPHE_US },
            { "KB_@", FullFunctionDefinition.MappFunc.KEY_OEM_GRAVE_US },
            { "KB_[", FullFunctionDefinition.MappFunc.KEY_LEFT_BRACKET_US },
            { "KB_]", FullFunctionDefinition.MappFunc.KEY_RIGHT_BRACKET_US },
            { "KB_BackslashAnd|", FullFunctionDefinition.MappFunc.KEY_BACKSLASH_US },
            { "KB_;", FullFunctionDefinition.MappFunc.KEY_OEM_PLUS },
            { "KB_:", FullFunctionDefinition.MappFunc.KEY_OEM_1 },
            { "KB_GraveAccentAndTilde", FullFunctionDefinition.MappFunc.KEY_ZEN_HAN_JP },
            { "KB_,", FullFunctionDefinition.MappFunc.KEY_OEM_COMMA },
            { "KB_.", FullFunctionDefinition.MappFunc.KEY_OEM_PERIOD },
            { "KB_/", FullFunctionDefinition.MappFunc.KEY_OEM_SLASH_US },
            { "KB_CapsLock", FullFunctionDefinition.MappFunc.KEY_CAPSLOCK },

            { "KB_F1", FullFunctionDefinition.MappFunc.KEY_F1 },
            { "KB_F2", FullFunctionDefinition.MappFunc.KEY_F2 },
            { "KB_F3", FullFunctionDefinition.MappFunc.KEY_F3 },
            { "KB_F4", FullFunctionDefinition.MappFunc.KEY_F4 },
            { "KB_F5", FullFunctionDefinition.MappFunc.KEY_F5 },
            { "KB_F6", FullFunctionDefinition.MappFunc.KEY_F6 },
            { "KB_F7", FullFunctionDefinition.MappFunc.KEY_F7 },
            { "KB_F8", FullFunctionDefinition.MappFunc.KEY_F8 },
            { "KB_F9", FullFunctionDefinition.MappFunc.KEY_F9 },
            { "KB_F10", FullFunctionDefinition.MappFunc.KEY_F10 },
            { "KB_F11", FullFunctionDefinition.MappFunc.KEY_F11 },
            { "KB_F12", FullFunctionDefinition.MappFunc.KEY_F12 },
            { "KB_F13", FullFunctionDefinition.MappFunc.KEY_F13 },
            { "KB_F14", FullFunctionDefinition.MappFunc.KEY_F14 },
            { "KB_F15", FullFunctionDefinition.MappFunc.KEY_F15 },
            { "KB_F16", FullFunctionDefinition.MappFunc.KEY_F16 },
            { "KB_F17", FullFunctionDefinition.MappFunc.KEY_F17 },
            { "KB_F18", FullFunctionDefinition.MappFunc.KEY_F18 },
            { "KB_F19", FullFunctionDefinition.MappFunc.KEY_F19 },
            { "KB_F20", FullFunctionDefinition.MappFunc.KEY_F20 },
            { "KB_F21", FullFunctionDefinition.MappFunc.KEY_F21 },
            { "KB_F22", FullFunctionDefinition.MappFunc.KEY_F22 },
            { "KB_F23", FullFunctionDefinition.MappFunc.KEY_F23 },
            { "KB_F24", FullFunctionDefinition.MappFunc.KEY_F24 },

            { "KB_PrintScreen", FullFunctionDefinition.MappFunc.KEY_SNAPSHOT },
            { "KB_ScrollLock", FullFunctionDefinition.MappFunc.KEY_SCROLL },
            { "KB_Pause", FullFunctionDefinition.MappFunc.KEY_PAUSE },
            { "KB_Insert", FullFunctionDefinition.MappFunc.KEY_INSERT },
            { "KB_Home", FullFunctionDefinition.MappFunc.KEY_HOME },
            { "KB_PgUp", FullFunctionDefinition.MappFunc.KEY_PAGEUP },
            { "KB_Delete", FullFunctionDefinition.MappFunc.KEY_DELETE },
            { "KB_End", FullFunctionDefinition.MappFunc.KEY_END },
            { "KB_PgDn", FullFunctionDefinition.MappFunc.KEY_PAGEDOWN },
            { "KB_Right", FullFunctionDefinition.MappFunc.KEY_RIGHT },
            { "KB_Left", FullFunctionDefinition.MappFunc.KEY_LEFT },
            { "KB_Down", FullFunctionDefinition.MappFunc.KEY_DOWN },
            { "KB_Up", FullFunctionDefinition.MappFunc.KEY_UP },
            { "KB_NumLock", FullFunctionDefinition.MappFunc.KEY_NUMLOCK },

            { "KP_/", FullFunctionDefinition.MappFunc.KEY_DIVIDE },
            { "KP_*", FullFunctionDefinition.MappFunc.KEY_MULTIPLY },
            { "KP_-", FullFunctionDefinition.MappFunc.KEY_SUBTRACT },
            { "KP_+", FullFunctionDefinition.MappFunc.KEY_ADD },
            { "KP_Enter", FullFunctionDefinition.MappFunc.KEY_SEPARATOR },
            { "KP_1", FullFunctionDefinition.MappFunc.KEY_NUMPAD1 },
            { "KP_2", FullFunctionDefinition.MappFunc.KEY_NUMPAD2 },
            { "KP_3", FullFunctionDefinition.MappFunc.KEY_NUMPAD3 },
            { "KP_4", FullFunctionDefinition.MappFunc.KEY_NUMPAD4 },
            { "KP_5", FullFunctionDefinition.MappFunc.KEY_NUMPAD5 },
            { "KP_6", FullFunctionDefinition.MappFunc.KEY_NUMPAD6 },
            { "KP_7", FullFunctionDefinition.MappFunc.KEY_NUMPAD7 },
            { "KP_8", FullFunctionDefinition.MappFunc.KEY_NUMPAD8 },
            { "KP_9", FullFunctionDefinition.MappFunc.KEY_NUMPAD9 },
            { "KP_0", FullFunctionDefinition.MappFunc.KEY_NUMPAD0 },
            { "KP_.", FullFunctionDefinition.MappFunc.KEY_DECIMAL },
            { "KB_NonUSBackslashAnd|", FullFunctionDefinition.MappFunc.KEY_OEM_102 },
            { "KB_App", FullFunctionDefinition.MappFunc.KEY_APPS },

            { "KB_BackslashAnd_", FullFunctionDefinition.MappFunc.KEY_BACKSLASH_US },
            { "KB_KanaMode", FullFunctionDefinition.MappFunc.KEY_KANA },
            { "KB_Convert", FullFunctionDefinition.MappFunc.KEY_CONVERT },
            { "KB_NonConvert", FullFunctionDefinition.MappFunc.KEY_NONCONVERT },

            { "KB_LCtrl", FullFunctionDefinition.MappFunc.KEY_LCONTROL },
            { "KB_RCtrl", FullFunctionDefinition.MappFunc.KEY_RCONTROL },
            { "KB_LShift", FullFunctionDefinition.MappFunc.KEY_LSHIFT },
            { "KB_RShift", FullFunctionDefinition.MappFunc.KEY_RSHIFT },
            { "KB_LAlt", FullFunctionDefinition.MappFunc.KEY_LALT },
            { "KB_RAlt", FullFunctionDefinition.MappFunc.KEY_RALT },
            { "KB_LGUI", FullFunctionDefinition.MappFunc.KEY_LWIN },
            { "KB_RGUI", FullFunctionDefinition.MappFunc.KEY_RWIN },
        };
    }
}
