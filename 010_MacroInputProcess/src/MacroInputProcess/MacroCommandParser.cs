/*
 * Turns one macro line such as "Wait 100" into a Macro, returning the default None macro whenever
 * the line cannot be parsed.
 */
using System;

namespace MacroInputProcess
{
    public static class MacroCommandParser
    {
        private const char MACRO_COMMAND_DELIMITER = ' ';
        public static Macro Parse(string command)
        {
            Macro result = new Macro();

            if (command == null)
            {
                return result;
            }

            // Only the first space splits the line, so "Text a b" keeps "a b" as its value; a line
            // with no space, even "Wait", stays None.
            int delimiterPos = command.IndexOf(MACRO_COMMAND_DELIMITER);
            if (delimiterPos == -1)
            {
                // 区切り仕害無し
                return result;
            }

            string commandString = command.Substring(0, delimiterPos);
            string commandValue = command.Substring(delimiterPos + 1);

            // IsDefined rejects numeric names such as "42", which TryParse alone would accept;
            // matching is case-sensitive.
            if (!Enum.TryParse(commandString, out MacroCommandType type) || (!Enum.IsDefined(typeof(MacroCommandType), type)))
            {
                return result;
            }

            result.type = type;
            result.value = commandValue;

            return result;
        }
    }
}
