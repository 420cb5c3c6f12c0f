/*
 * Holds one parsed command: its kind and the raw text after the first space. The defaults, None
 * and empty, mark a failed parse, and the internal setters keep changes inside this assembly.
 */
namespace MacroInputProcess
{
    /// <summary>
    /// マルチインプット切替機に送信するマクロの型
    /// </summary>
    public class Macro
    {
        /// <summary>
        /// マクロの型
        /// </summary>
        public MacroCommandType type { get; internal set; }

        /// <summary>
        /// マクロの値。文字列のため送信できる形式にはなっていない
        /// </summary>
        public string value { get; internal set; }

        public Macro()
        {
            type = MacroCommandType.None;
            value = string.Empty;
        }
    }
}
