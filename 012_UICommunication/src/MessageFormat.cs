/*
 * Plain data shapes that are serialized to and from JSON for pipe messages. MessageFormat is the
 * outer envelope: a type string plus a payload. RequestDataFormat is a request payload that also
 * records whether an answer is wanted. HwIoRequestFormat describes a hardware I/O request.
 */
namespace UICommunication
{
    /// <summary>
    /// 通信時に使用するメッセージ形式のデータクラス
    /// </summary>
    /// <typeparam name="T">データ型</typeparam>
    public class MessageFormat<T> {  
        public string type { get; init; }
        public T data { get; init; }
        public MessageFormat(string type, T data) {
            this.type = type;
            this.data = data;
        }
    }
    /// <summary>
    /// Requestを送る時に使用するメッセージ形式のデータクラス
    /// </summary>
    /// <typeparam name="T">データ型</typeparam>
    public class RequestDataFormat<T> {
        public string type { get; init; }
        public T data { get; init; }
        /// <summary>
        /// NodePipeContent carries this flag through unchanged into RequestReceived, and
        /// NodePipeServer.Request sets it from its response argument.
        /// </summary>
        public bool response { get; init; }

        public RequestDataFormat(string type, T data, bool response)
        {
            this.type = type;
            this.data = data;
            this.response = response;
        }
    }
    public class HwIoRequestFormat
    {
        public ReferenceSource.HwDevice device { get; set; }
        public byte connecter_id { get; set; } //延長ケーブルID
        public ReferenceSource.HwSetting[] setting { get; set; }
        public HwIoRequestFormat()
        {
            // device is created here so it is not null after parameterless construction; setting
            // is left null.
            device = new ReferenceSource.HwDevice();
        }
    }
}
