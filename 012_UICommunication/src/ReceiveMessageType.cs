namespace UICommunication
{
    /// <summary>
    /// Node.js側から送信された依頼通知
    /// </summary>
    public enum ReceiveMessageType
    {
        /// <summary>
        /// A zero value parsed from a message is accepted but triggers no event.
        /// </summary>
        none = 0,
        /// <summary>
        /// Core側へ送られる依頼依頼
        /// </summary>
        request = 1,
        /// <summary>
        /// UIの起動時に送られる合図
        /// </summary>
        started = 2,
    }
}
