/*
 * Wraps the generic pipe server with the fixed pipe name and the form-feed delimiter, and routes
 * incoming messages to NodePipeContent. Outgoing data is wrapped in a MessageFormat envelope and
 * serialized with Json.NET; requests get a second, inner RequestDataFormat layer. Sends return
 * false until EnableIPC has started the server.
 */
using Sytemex.ErrorCollector;
using Newtonsoft.Json;

namespace UICommunication
{
    /// <summary>
    /// IPC
    /// </summary>
    public class NodePipeServer : INodePipeServer
    {
        #region Public field
        /// <summary>
        /// データ送受信用実装
        /// </summary>
        public readonly NodePipeContent PipeContent;
        #endregion

        #region Private field
        private readonly NamedPipeServer pipeServer;
        /// <summary>
        /// Up to two server instances may exist for the pipe name at once.
        /// </summary>
        private const int MAX_THREADS = 2;
        #endregion

        #region Public method
        public NodePipeServer(IErrorLogger logger)
        {
            pipeServer = new(NodePipeHelper.NODE_PIPE_NAME, MAX_THREADS, logger, NodePipeHelper.NODE_PIPE_DELIMITER);
            PipeContent = new NodePipeContent();
        }

        /// <summary>
        /// IPCを開始する
        /// </summary>
        public void EnableIPC()
        {
            pipeServer.Start(PipeContent.ConvertToEvent);
        }
        /// <summary>
        /// IPCを停止する
        /// </summary>
        public void DisableIPC()
        {
            pipeServer.Stop();
            // UiDisconnected is raised on every call, even when the server was never started and
            // Stop did nothing.
            PipeContent.DisconnectedEvent();
        }
        /// <summary>
        /// Node.jsへメッセージを送信する
        /// </summary>
        /// <param name="requestType">送信通知</param>
        /// <param name="data">ユーザーデータ</param>
        /// <param name="response">戻り値の有無</param>
        /// <returns></returns>
        private bool Send(SendRequestType requestType, object data, bool response)
        {
            // For example, Request(ShowSettingApp, true) sends
            // {"type":"request","data":{"type":"ShowSettingApp","data":{},"response":true}}
            // followed by the delimiter.
            RequestDataFormat<object> request = new(requestType.ToString(), data, response);
            return Send(SendMessageType.request, request);
        }
        /// <summary>
        /// Node.jsへメッセージを送信する
        /// </summary>
        /// <param name="type">送信通知</param>
        /// <param name="data">ユーザーデータ</param>
        /// <returns></returns>
        private bool Send(SendMessageType type, object data)
        {
            // Enum names, not numbers, become the type text, so renaming a SendMessageType member
            // changes what goes over the pipe.
            string sendData = JsonConvert.SerializeObject(new MessageFormat<object>(type.ToString(), data));
            return pipeServer.SendMessage(sendData);
        }
        /// <summary>
        /// 依頼を出す
        /// </summary>
        /// <param name="requestType">依頼通知</param>
        /// <param name="response">返答要求</param>
        /// <returns></returns>
        public bool Request(SendRequestType requestType, bool response = false)
        {
            return Send(requestType, new(), response);
        }

        /// <summary>
        /// 返答を返す
        /// </summary>
        /// <param name="type">返答通知</param>
        /// <param name="data">ユーザーデータ</param>
        /// <returns></returns>
        public bool Respond(SendMessageType type, object data)
        {
            return Send(type, data);
        }

        /// <summary>
        /// 状態を送信する
        /// </summary>
        /// <param name="type">状態通知</param>
        /// <param name="data">ユーザーデータ</param>
        /// <returns></returns>
        public bool UpdateStatus(SendMessageType type, object data)
        {
            // Respond and UpdateStatus behave the same: data becomes the envelope payload, without
            // the request layer.
            return Send(type, data);
        }
        #endregion
    }
}
