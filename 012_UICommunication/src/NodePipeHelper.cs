namespace UICommunication
{
    /// <summary>
    /// 名前付きパイプで利用する変数をまとめたクラス
    /// </summary>
    internal static class NodePipeHelper
    {
        /// <summary>
        /// 名前付きパイプの名前
        /// </summary>
        public const string NODE_PIPE_NAME = "tmp-Sytemex.MouseAssistant6";
        /// <summary>
        /// 名前付きパイプでデータ送受信に利用する区切り文字
        /// </summary>
        public const char NODE_PIPE_DELIMITER = '\f';

        /// <summary>
        /// 渡された文字列に名前付きパイプの区切り文字を加えて返す
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static string FormatMessage(string message)
        {
            // Every outgoing message must end with the delimiter, because the reader splits the
            // byte stream only on this character.
            return message + NODE_PIPE_DELIMITER.ToString();
        }
    }
}
