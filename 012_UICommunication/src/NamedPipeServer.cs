/*
 * Runs an asynchronous named-pipe server endpoint that accepts one client at a time, reads
 * delimiter-separated UTF-8 messages and hands each to a callback. It can also write delimited
 * replies back. Start stores the callback and calls Reconnect, which recreates the stream and
 * writer and begins an asynchronous wait. ConnectCallbackAsync then reads messages until the
 * client leaves and calls Reconnect again, so the server keeps cycling. Stop clears serverStarted
 * under stateLock and disposes the streams; the callback checks that flag so it does not recreate
 * the pipe.
 */
using Sytemex.ErrorCollector;
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;

namespace UICommunication
{
    public sealed class NamedPipeServer : IDisposable
    {
        /// <summary>
        /// Each Reconnect replaces this; only the current instance is read from or written to.
        /// </summary>
        private NamedPipeServerStream server;
        private StreamWriter writer;
        /// <summary>
        /// True between Start and Stop. ConnectCallbackAsync reads it to decide whether a failure
        /// or a disconnection should lead to a new pipe instance.
        /// </summary>
        private bool serverStarted;
        /// <summary>
        /// Keeps Dispose(bool) from running twice on one instance; Reconnect resets it to false so
        /// a recreated pipe can be disposed again.
        /// </summary>
        private bool disposedValue;
        /// <summary>
        /// Serializes Stop against the reconnect step at the end of ConnectCallbackAsync, so a pipe
        /// is not recreated after Stop has disposed it.
        /// </summary>
        private readonly object stateLock = new();

        private readonly IErrorLogger logger;

        public delegate bool ProcessMessage(string message);
        /// <summary>
        /// Set by Start and called once per received message; a false result is only logged as
        /// invalid data.
        /// </summary>
        private ProcessMessage processCallback;

        /// <summary>
        /// 最大接続数
        /// </summary>
        private int MaxThread { get; init; }
        /// <summary>
        /// セパレータ
        /// </summary>
        private char Delimiter { get; init; }
        /// <summary>
        /// パイプ名
        /// </summary>
        private string ServerName { get; init; }

        /// <summary>
        /// サーバーを作成する
        /// </summary>
        /// <param name="servername"></param>
        /// <param name="threads"></param>
        /// <param name="logger"></param>
        /// <param name="delimiter"></param>
        public NamedPipeServer(string servername, int threads, IErrorLogger logger, char delimiter = '\0')
        {
            // Passed to the pipe stream as the maximum number of server instances allowed for this
            // pipe name.
            MaxThread = threads;
            // The default '\0' ends messages at a zero byte; NodePipeServer passes '\f' instead.
            Delimiter = delimiter;
            ServerName = servername;
            serverStarted = false;
            this.logger = logger;
        }

        /// <summary>
        /// 名前付きパイプを開始する
        /// </summary>
        /// <param name="callback"></param>
        public void Start(ProcessMessage callback)
        {
            // A second Start is ignored, and the callback given to it is not stored.
            if (serverStarted)
            {
                logger.LogWarning("[NamedPipeServer] This server has already started.");
                return;
            }
            // The callback must be stored before Reconnect begins waiting, because a client may
            // connect at once.
            processCallback = callback;
            Reconnect();
            serverStarted = true;
        }

        /// <summary>
        /// 名前付きパイプを止める
        /// </summary>
        public void Stop()
        {
            if (serverStarted)
            {
                // The flag is cleared first: disposing the stream makes the pending wait callback
                // throw, and serverStarted then tells a stop apart from a real failure.
                lock (stateLock)
                {
                    serverStarted = false;
                    Dispose();
                }
            }
        }
        /// <summary>
        /// 非同期受付用コールバックメソッド
        /// </summary>
        /// <param name="ar"></param>
        private void ConnectCallbackAsync(IAsyncResult ar)
        {
            try
            {
                // Completes the wait begun in Reconnect; it throws when Stop has disposed the
                // stream or the connection failed.
                server.EndWaitForConnection(ar);
            }
            catch(Exception e) when(e is InvalidOperationException || e is IOException || e is System.Net.Sockets.SocketException)
            {
                //disposeした後で呼ばれた場合。ここから後の処理は行わない
                if (!serverStarted)
                {
                    return;
                }
                logger.LogError($"Failed to connect to client: {e}");
                // This instance can no longer accept a client, so a fresh one is created and a new
                // wait begins.
                Reconnect();
                return;
            }
            

            // Reads one message per pass until the client disconnects; a null message ends the
            // loop.
            while (server.IsConnected)
            {
                try
                {
                    string recvice = ReceiveMessage(server);
                    if (recvice == null)
                    {
                        // End of stream: the client has closed its end.
                        break;
                    }
                    // Invalid data is only logged; the loop goes on reading the next message from
                    // the same client.
                    if (!processCallback(recvice))
                    {
                        logger.LogWarning("[NamedPipeServer] 取得データが不正");
                        continue;
                    }
                }
                catch(IOException e)
                {
                    // The error is logged and the loop condition decides whether reading
                    // continues.
                    logger.LogError($"受信：クライアント側が切断しました. {e}");
                }
            }
            // The client has gone, so a new pipe instance is made for the next connection, unless
            // the server has been stopped.
            lock (stateLock)
            {
                if (serverStarted)
                {
                    Reconnect();
                }
            }
        }

        /// <summary>
        /// 再接続
        /// </summary>
        private void Reconnect()
        {
            
            try
            {
                // The old writer and stream are released first; errors from already broken or
                // disposed streams are logged and ignored.
                writer?.Dispose();
                server?.Dispose();
            }
            catch (Exception e) when (e is InvalidOperationException || e is IOException)
            {
                logger.LogError($"{e}");
            }
            finally
            {
                // Reset so that a later Dispose releases the new instance, even when the previous
                // one was already disposed.
                disposedValue = false;
            }
            

            //新しくサーバー作成
            while (true)
            {
                try
                {
                    server = new(ServerName, PipeDirection.InOut, MaxThread, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    break;
                }
                catch (IOException e)
                {
                    logger.LogError($"{e}");
                    Thread.Sleep(1000);
                }
            }
            
            //書き込み用のストリームクリエイト
            while (true)
            {
                try
                {
                    // The writer is bound to the new, still unconnected stream; only SendMessage
                    // uses it, after a client has connected.
                    writer = new(server);
                    break;
                }
                catch (IOException e)
                {
                    logger.LogError($"{e}");
                    Thread.Sleep(1000);
                }
            }

            try
            {
                // Returns at once; ConnectCallbackAsync runs on a thread-pool thread when a client
                // connects or the wait fails.
                server.BeginWaitForConnection(ConnectCallbackAsync, null);
            }
            catch (Exception e) when (e is InvalidOperationException || e is IOException)
            {
                logger.LogError($"{e}");
                Thread.Sleep(1000);
                // On failure the whole cycle is retried after a second by recursion, which
                // disposes the just-created stream and writer again.
                Reconnect();
            }

        }

        /// <summary>
        /// データ受け取り
        /// </summary>
        /// <param name="namedPipeServer"></param>
        /// <returns></returns>
        private string ReceiveMessage(PipeStream namedPipeServer)
        {
            // The caller treats null as the end of the connection.
            if (!namedPipeServer.IsConnected)
            {
                return null;
            }

            using (MemoryStream memoryStream = new MemoryStream())
            {
                try
                {
                    int read = -1;
                    bool delimited = false;
                    // Bytes are collected until the delimiter or the end of the stream, and each
                    // byte is compared as a char. UTF-8 continuation bytes are 0x80 or above, so
                    // they never match an ASCII delimiter. For example, with '\f' the bytes of
                    // {"a":1} followed by 0x0C yield that JSON text, and the 0x0C is dropped.
                    while((read = namedPipeServer.ReadByte()) != -1)
                    {
                        if(Delimiter.Equals((char)read))
                        {
                            delimited = true;
                            break;
                        }
                        memoryStream.WriteByte((byte)read);
                    }
                    // A delimiter with nothing before it yields an empty string, not null, so it
                    // still reaches the callback. Bytes at the end of the stream without a
                    // delimiter are also returned as a message.
                    if (!delimited && memoryStream.Length == 0)
                    {
                        // End of stream with nothing read: the client has closed the pipe.
                        return null;
                    }

                }
                catch (Exception e) when(e is InvalidOperationException || e is IOException)
                {
                    logger.LogError($"Pipe disconnected during data reception: {e}");
                    // Rethrown as IOException so the IOException handler in ConnectCallbackAsync
                    // catches it.
                    throw new IOException("[ParsePipeContent] Pipe disconnected.");
                }
                // Decoding happens only after the whole message is collected, so a multi-byte
                // character split across reads stays intact.
                Encoding encoding = new UTF8Encoding();
                byte[] target = memoryStream.ToArray();
                return encoding.GetString(target, 0, target.Length);
            }
        }

        /// <summary>
        /// メッセージを送る
        /// </summary>
        /// <param name="sendData"></param>
        /// <returns></returns>
        public bool SendMessage(string sendData)
        {
            // The stream is null only before the first Start; Dispose does not clear the
            // reference.
            if (server == null)
            {
                logger.LogError("[NamedPipeServer] This server is not started.");
                return false;
            }

            if (!server.IsConnected)
            {
                logger.LogError("[NamedPipeServer] This server is not connected.");
                return false;
            }

            try
            {
                // The delimiter is appended here, so callers pass the bare message.
                writer.Write(sendData + Delimiter);
                writer.Flush();
                // Blocks until the client has read everything written, so SendMessage returns only
                // after delivery or failure. Pipe drain is supported on Windows only.
                if (OperatingSystem.IsWindows())
                {
                    server.WaitForPipeDrain();
                }
            }
            catch (Exception e)
            {
                logger.LogError($"{e}");
                return false;
            }
            return true;
        }

        
        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // The stream is disposed first; closing the writer then flushes into a
                    // disposed stream and can throw, which is why those exceptions are caught and
                    // logged.
                    server?.Dispose();
                    try
                    {
                        writer?.Close();
                        writer?.Dispose();
                    }
                    catch (ObjectDisposedException e)
                    {
                        logger.LogError($"{e}");
                    }
                    catch (InvalidOperationException e)
                    {
                        logger.LogError($"{e}");
                    }
                }
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        
        
    }
}
