/*
 * The pipes: the settings app's pipe serving the next client after one leaves and none after it is disabled,
 * frames it rejects, the internal pipe's client reaching its server, and the error log file.
 */
using System.IO.Pipes;
using System.Text;
using Sytemex.ErrorCollector;
using UICommunication;

namespace MouseAssistant.Tests;

/// <summary>
/// These tests use real named pipes, so every wait has a bound instead of blocking.
/// </summary>
public class PipeTests
{
    /// <summary>
    /// The name NodePipeServer listens on; clients here connect to it on the local machine.
    /// </summary>
    private const string NodePipeName = "tmp-Sytemex.MouseAssistant6";

    private static NamedPipeClientStream Connect(string name, int timeout = 5000)
    {
        var client = new NamedPipeClientStream(".", name, PipeDirection.InOut);
        client.Connect(timeout);
        return client;
    }

    private static void Write(Stream s, string frame)
    {
        // A frame is its UTF-8 text followed by a form feed, flushed so the server gets it at
        // once.
        var bytes = Encoding.UTF8.GetBytes(frame + "\f");
        s.Write(bytes);
        s.Flush();
    }

    /// <summary>
    /// Throws TimeoutException after 5 seconds instead of hanging the run when the event never
    /// comes.
    /// </summary>
    private static T Wait<T>(TaskCompletionSource<T> tcs) =>
        tcs.Task.Wait(5000) ? tcs.Task.Result : throw new TimeoutException("event not raised");

    [Fact]
    public void SettingsAppPipeServesTheNextClientUntilDisabled()
    {
        var server = new NodePipeServer(ErrorLogger.Instance);
        // RunContinuationsAsynchronously stops the pipe thread that raises UiStarted from running
        // the test's continuation inline.
        var started = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        server.PipeContent.UiStarted += (_, _) => started.TrySetResult(true);
        server.EnableIPC();
        try
        {
            using (var client = Connect(NodePipeName))
            {
                Write(client, """{"type":"started","data":null}""");
                Assert.True(Wait(started));
            }

            // After the first client closes, the server listens again. On Linux a client that connects
            // while the old instance is being replaced is dropped, so it tries again.
            started = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // Up to 20 attempts, each waiting 500 ms for the event; when connecting or writing
            // throws an IOException, the loop waits 100 ms before trying again.
            for (int attempt = 0; !started.Task.IsCompleted && attempt < 20; attempt++)
            {
                try
                {
                    using var second = Connect(NodePipeName);
                    Write(second, """{"type":"started","data":null}""");
                    started.Task.Wait(500);
                }
                catch (IOException)
                {
                    Thread.Sleep(100);
                }
            }
            Assert.True(started.Task.IsCompleted);
        }
        finally
        {
            // In finally, so the server is disabled even when an assert above fails.
            server.DisableIPC();
        }

        started = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Once the pipe is disabled, the connect fails within 1500 ms, the write throws, or no
        // UiStarted comes within 1500 ms and the lambda throws; any of these satisfies ThrowsAny.
        Assert.ThrowsAny<Exception>(() =>
        {
            using var late = Connect(NodePipeName, 1500);
            Write(late, """{"type":"started","data":null}""");
            if (!started.Task.Wait(1500)) throw new TimeoutException();
        });
    }

    [Fact]
    public void MalformedFramesRaiseNoEvent()
    {
        var content = new NodePipeContent();
        int events = 0;
        content.UiStarted += (_, _) => events++;
        content.RequestReceived += _ => events++;

        // Text that is not JSON and an unknown type are both rejected.
        Assert.False(content.ConvertToEvent("not json"));
        Assert.False(content.ConvertToEvent("""{"type":"unknown","data":null}"""));
        // "none" is accepted, yet it raises neither event, so the count stays 0.
        Assert.True(content.ConvertToEvent("""{"type":"none","data":null}"""));
        Assert.Equal(0, events);
    }

    [Fact]
    public void InternalPipeClientReachesServerHandler()
    {
        // A new name on each run, so no other server can answer.
        string name = "test-internal-" + Guid.NewGuid().ToString("N");
        var server = new NamedPipeServer(name, 2, ErrorLogger.Instance);
        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler records the message and returns true.
        server.Start(m => { received.TrySetResult(m); return true; });
        try
        {
            Assert.True(NamedPipeClient.Send(name, "{26F003D2-CE00-4064-BE41-6C5EE18B54E7}"));
            Assert.Equal("{26F003D2-CE00-4064-BE41-6C5EE18B54E7}", Wait(received));
        }
        finally
        {
            server.Stop();
        }
        // Once Stop has run, Send reports failure.
        Assert.False(NamedPipeClient.Send(name, "late"));
    }

    [Fact]
    public void ErrorLoggerWritesALine()
    {
        string marker = "marker-" + Guid.NewGuid().ToString("N");
        ErrorLogger.Instance.LogError(marker);
        // The log file is under the program's local Log folder and named for today's date as
        // MouseAssistant.yyyyMMdd.log.
        string log = TestFiles.LocalAppData(@"\Programs\SYTEMEX\MouseAssistant\Log\") + $"MouseAssistant.{DateTime.Now:yyyyMMdd}.log";
        Assert.Contains(marker, File.ReadAllText(log));
    }
}
