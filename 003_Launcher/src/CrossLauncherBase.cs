/*
 * Starts a program through the shell, optionally elevated, brings a process's main window to the
 * front, and checks whether the current user is in the built-in Administrators role. Launch and
 * SetForegroundWindow run their work inside AllowForegroundWindowChange. That method saves the
 * foreground lock timeout, sets it to zero, runs the action and restores the saved value. Errors
 * are logged through Logger and returned as false.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Sytemex.ErrorCollector;
using System.Security.Principal;

namespace Launcher
{
    /// <summary>
    /// アプリケーション間を跨いだ処理を行う
    /// </summary>
    public static class CrossLauncherBase
    {
        /// <summary>
        /// Parameterless callback whose result AllowForegroundWindowChange returns unchanged.
        /// </summary>
        public delegate TResult AllowedAction<out TResult>();

        /// <summary>
        /// ロガー
        /// </summary>
        public static IErrorLogger Logger { get; } = ErrorLogger.Instance;

        /// <summary>
        /// Windowsの制約を解除してから指定された操作を実行します。
        /// </summary>
        public static bool Launch(string path, bool admin = false)
        {
            return AllowForegroundWindowChange(() =>
            {
                var process = new Process();

                // 管理者権限で実行する場合は、UseShellExecuteをtrueにする必要がある
                if (admin) process.StartInfo.Verb = "RunAs";

                // The RunAs verb only takes effect with shell execution, which also lets path be a
                // document opened by its associated program.
                process.StartInfo.UseShellExecute = true;
                process.StartInfo.FileName = path;

                try
                {
                    process.Start();
                }
                catch (System.Exception ex)
                {
                    // Any exception from Start, such as a cancelled elevation prompt, is logged
                    // with the path, and finally still disposes the Process object.
                    Logger.LogError($"{ex.ToString()} Path:{path}");
                    return false;
                }
                finally
                {
                    process.Dispose();
                }

                return true;
            });
        }

        /// <summary>
        /// プロセスを強制的に前面に表示し、フォーカスを移動する
        /// 外部プロセス間での呼び出しでの制約を解除するために、 <see cref="AllowForegroundWindowChange{T}(AllowedAction{T})"/>を使用しています。
        /// </summary>
        /// <param name="process">対象のプロセス</param>
        public static bool SetForegroundWindow(Process process)
        {
            return AllowForegroundWindowChange(() =>
            {
                try
                {
                    var handle = process.MainWindowHandle;

                    // Zero when the process has no visible main window.
                    if (handle == IntPtr.Zero)
                    {
                        Logger.LogError("[CrossLauncherBase] Failed to retrieve the window handle of the process.");
                        return false;
                    }

                    // Restoring first brings a minimized window back before it is made foreground.
                    NativeMethods.ShowWindow(handle, NativeMethods.SW_RESTORE);
                    NativeMethods.SetForegroundWindow(handle);
                }
                catch (System.Exception ex)
                    when (ex is InvalidOperationException || ex is NotSupportedException)
                {
                    // Only these Process exceptions, e.g. for an exited or remote process, are
                    // turned into false; others propagate.
                    Logger.LogError(ex.ToString());
                    return false;
                }

                return true;
            });
        }

        public static bool IsAdministrator()
        {
            // Under UAC a non-elevated token reports false even for an administrator account.
            using (WindowsIdentity wi = WindowsIdentity.GetCurrent())
            {
                var wp = new WindowsPrincipal(wi);
                return wp.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// 外部プロセスからのフォーカス移動を許可する
        /// </summary>
        public static T AllowForegroundWindowChange<T>(AllowedAction<T> allowedAction)
        {
            // Zero is the timeout written by the first set call.
            var pvParam = IntPtr.Zero;
            var previousTimeout = IntPtr.Zero;
            var timeoutBuffer = Marshal.AllocHGlobal(sizeof(int));

            try
            {
                // Zeroed so the saved timeout is zero if the query writes nothing.
                Marshal.WriteInt32(timeoutBuffer, 0);
                NativeMethods.SystemParametersInfo(
                    NativeMethods.SPI_GETFOREGROUNDLOCKTIMEOUT,
                    0,
                    timeoutBuffer,
                    0);
                // The set call takes the value itself in pvParam, so an int read back as, say,
                // 5000 is passed as IntPtr 5000 when restoring.
                previousTimeout = (IntPtr)Marshal.ReadInt32(timeoutBuffer);
            }
            finally
            {
                Marshal.FreeHGlobal(timeoutBuffer);
            }

            NativeMethods.SystemParametersInfo(
                NativeMethods.SPI_SETFOREGROUNDLOCKTIMEOUT,
                0,
                pvParam,
                NativeMethods.SPIF_SENDCHANGE);

            // The action runs between the two set calls, and its result is returned only after
            // restoring.
            var result = allowedAction();

            NativeMethods.SystemParametersInfo(
                NativeMethods.SPI_SETFOREGROUNDLOCKTIMEOUT,
                0,
                previousTimeout,
                NativeMethods.SPIF_SENDCHANGE);

            return result;
        }
    }
}
