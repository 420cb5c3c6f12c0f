/*
 * Splits a macro line at its first space into a command word and a value, and returns a filled
 * Macro only when the word names a defined MacroCommandType. Every failure returns the default
 * Macro with type None; this method never returns null and never throws.
 */
namespace MacroInputProcess
{
    /// <summary>
    /// マクロのフォーマット検証を行うクラス。
    /// public で提供するのは Parse メソッドだけ。
    /// </summary>
    public static class MacroCommandParser
    {
        /// <summary>
        /// マクロコマンドを構成する文字列を区切るデリミタ。
        /// </summary>
        private const char MACRO_COMMAND_DELIMITER = ' ';

        /// <summary>
        /// マクロの定義に沿っているかを検証してマクロオブジェクトを返す公開メソッド
        /// </summary>
        /// <param name="command">設定したマクロ</param>
        /// <returns>マクロオブジェクト</returns>
        public static Macro Parse(string command)
        {
            Macro parseResult = new Macro();
            if (command == null)
            {
                return parseResult;
            }

            int spaceIndex = command.IndexOf(MACRO_COMMAND_DELIMITER);
            if (spaceIndex == -1)
            {
                return parseResult;
            }
            string maybeCommand = command[..spaceIndex];
            // Everything after the first space is kept, so 'Text hello world' yields the value
            // 'hello world'.
            string maybeValue = command[(spaceIndex + 1)..];
            // TryParse also accepts numeric strings, so IsDefined rejects numbers that match no
            // member.
            if (!Enum.TryParse(maybeCommand, out MacroCommandType parsedCommad) || !Enum.IsDefined(typeof(MacroCommandType), parsedCommad))
            {
                return parseResult;
            }

            parseResult.type = parsedCommad;
            parseResult.value = maybeValue;
            return parseResult;
        }
    }
}
