/*
 * Receives command strings over a named pipe and maps them to UI actions. The constructor builds
 * the server and a message handler, EnableIPC starts serving with that handler, and DisableIPC
 * stops it. The pipe name and both command strings match those App sends.
 */
using System;
using System.Windows;

namespace MouseAssistant
{
    class InternalPipeServer
    {
        private const int MAX_THREADS = 2;
        readonly UICommunication.NamedPipeServer.ProcessMessage processMessage;
        readonly UICommunication.NamedPipeServer pipeServer;
        public InternalPipeServer(Action uiLaunch, Action uiClose)
        {
            pipeServer = new UICommunication.NamedPipeServer(@"de33602f231d4702a200cc51ae1ec03d", MAX_THREADS, Sytemex.ErrorCollector.ErrorLogger.Instance);
            processMessage = message =>
            {
                switch (message)
                {
                    // uiClose runs before the application is shut down on its dispatcher;
                    // unrecognized strings return false.
                    case @"{31868E39-205A-4A25-8133-60746D2C2597}":
                        uiClose.Invoke();
                        Application.Current.Dispatcher.Invoke(Application.Current.Shutdown);
                        return true;
                    case @"{26F003D2-CE00-4064-BE41-6C5EE18B54E7}":
                        uiLaunch.Invoke();
                        return true;
                    default:
                        return false;
                }
            };
        }
        public void EnableIPC()
        {
            pipeServer.Start(processMessage);
        }
        public void DisableIPC()
        {
            pipeServer.Stop();
        }
    }
}
