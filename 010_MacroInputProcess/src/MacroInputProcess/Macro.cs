/*
 * Holds one parsed macro line: a command type and its argument text.
 */
namespace MacroInputProcess
{
    /// <summary>
    /// マクロコマンドとそのデータを保持するクラス
    /// </summary>
    public class Macro
    {
        /// <summary>
        /// コマンドの種類
        /// </summary>
        public MacroCommandType type { get; internal set; }

        /// <summary>
        /// コマンドを実行するために使用する、文字列の値
        /// </summary>
        public string value { get; internal set; }

        public Macro()
        {
            // The parser returns this None state for lines it rejects, and the executor ignores
            // them.
            this.type = MacroCommandType.None;
            this.value = string.Empty;
        }
    }
}
