/*
 * Sends one string one way to a local named pipe server. It connects with a one-second timeout,
 * writes the whole message and closes the pipe. A timeout is logged and returned as false rather
 * than thrown.
 */
using Sytemex.ErrorCollector;
using System;
using System.IO;
using System.IO.Pipes;

namespace UICommunication
{
    /// <summary>
    /// 名前付きパイプのクライアント側
    /// </summary>
    public static class NamedPipeClient
    {
        private static ErrorLogger logger = ErrorLogger.Instance;
        public static bool Send(string pipeName, string message)
        {
            using(var pipeClient = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
            {
                try
                {
                    //1秒まで接続待ち
                    pipeClient.Connect(1000);
                }
                catch (TimeoutException e)
                {
                    logger.LogError($"{e} pipe:{pipeName}, message:{message}");
                }

                // This check is also reached after a logged timeout, so the connection state, not
                // the catch block, decides the false result.
                if (!pipeClient.IsConnected)
                {
                    return false;
                }
                using(StreamWriter w = new StreamWriter(pipeClient))
                {
                    // No delimiter is appended; the message goes out exactly as given, and
                    // AutoFlush pushes it into the pipe on Write.
                    w.AutoFlush = true;
                    w.Write(message);
                    return true;
                }
            }
        }
    }
}
