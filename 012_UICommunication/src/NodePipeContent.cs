/*
 * Turns each JSON message received from the UI side into an event: a request, a start signal, or a
 * disconnection raised from outside through DisconnectedEvent. ConvertToEvent is the callback
 * NodePipeServer hands to NamedPipeServer. Its bool result tells the server whether the message
 * was understood.
 */
using System;
using Newtonsoft.Json;
using JsonIO;

namespace UICommunication
{
    /// <summary>
    /// node側から送られたデータから適切なイベントハンドラを呼ぶ
    /// </summary>
    public class NodePipeContent
    {
        public NodePipeContent() { }

        public event EventHandler? UiDisconnected;
        public delegate void RequestEventHandler<in T>(T received);
        public event RequestEventHandler<RequestDataFormat<string>>? RequestReceived;
        public event EventHandler? UiStarted;

        public void DisconnectedEvent()
        {
            UiDisconnected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// 受け取ったJson文字列からイベントを実行する
        /// </summary>
        /// <param name="receivedData"></param>
        /// <returns></returns>
        public bool ConvertToEvent(string receivedData)
        {
            // The payload is parsed as object because its shape depends on type; only type is
            // checked at this point.
            MessageFormat<object>? format = JsonParse.DeserializeJson<MessageFormat<object>>(receivedData);
            // Enum.TryParse also accepts numeric text such as "7", which parses to an undefined
            // value that IsDefined below rejects.
            if(format == null || !Enum.TryParse(format.type, out ReceiveMessageType type))
            {
                return false;
            }
            if (!Enum.IsDefined(typeof(ReceiveMessageType), type))
            {
                return false;
            }
            switch(type)
            {
                case ReceiveMessageType.request:
                    // The payload, already parsed into a generic object, is serialized back to
                    // JSON and parsed again as a request.
                    RequestDataFormat<object>? reqFormat = JsonParse.DeserializeJson<RequestDataFormat<object>>(JsonConvert.SerializeObject(format.data));
                    if (reqFormat == null)
                    {
                        return false;
                    }
                    // The request's own data is passed on as JSON text, leaving its typing to the
                    // handler; a missing data field becomes the text "null".
                    RequestReceived?.Invoke(new RequestDataFormat<string>(
                        reqFormat?.type ?? string.Empty,
                        JsonConvert.SerializeObject(reqFormat?.data) ?? string.Empty,
                        reqFormat!.response
                    ));
                    return true;
                case ReceiveMessageType.started:
                    UiStarted?.Invoke(this, EventArgs.Empty);
                    return true;
            }
            // none raises no event but still counts as valid.
            return true;
        }

        
    }
}
