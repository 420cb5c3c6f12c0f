/*
 * Listens on the named pipe that App's clients write to and maps each received command string to
 * an action. One command closes the UI and shuts the application down; the other runs uiLaunch.
 * Known commands return true and unknown ones return false. Messages are handled only between
 * EnableIPC and DisableIPC.
 */
using System;
using System.Runtime.CompilerServices;
using Sytemex.ErrorCollector;
using Microsoft.Win32;
using UICommunication;

namespace MouseAssistant;

internal class InternalPipeServer
{
    private const int MAX_THREADS = 2;

    internal readonly NamedPipeServer.ProcessMessage processMessage;
    private readonly NamedPipeServer pipeServer;

    public InternalPipeServer(Action uiLaunch, Action uiClose)
    {
        pipeServer = new NamedPipeServer("de33602f231d4702a200cc51ae1ec03d", MAX_THREADS, ErrorLogger.Instance);
        processMessage = (message) =>
        {
            switch (message)
            {
                case "{31868E39-205A-4A25-8133-60746D2C2597}":
                    uiClose.Invoke();
                    ShutdownApplication();
                    return true;

                case "{26F003D2-CE00-4064-BE41-6C5EE18B54E7}":
                    uiLaunch.Invoke();
                    return true;

                default:
                    return false;
            }
        };
    }
    /// <summary>
    /// Kept apart (not inlined) so that the command handler loads no WPF type before it shuts down.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ShutdownApplication()
    {
        System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Application.Current.Shutdown);
    }

    public void EnableIPC() => pipeServer.Start(processMessage);
    public void DisableIPC() => pipeServer.Stop();
}
