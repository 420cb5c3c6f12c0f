/*
 * Stands in for the native software driver by implementing the same driver and macro-sending
 * interfaces without touching any device. Every operation writes one information log entry with
 * its arguments and returns true. The constructor runs Initialize and logs an error only if it
 * returns false, which cannot happen here because Initialize always returns true. Callers written
 * against the interfaces can therefore run filter setup, hardware config updates and macro sends
 * with no driver installed.
 */
using System.Diagnostics;
using System.Reflection;
using Sytemex.ErrorCollector;
using MappDriver;

namespace DummyFilterInstaller
{
    /// <summary>
    /// ソフトウェアドライバの代わりに何も操作を行わないダミードライバのクラス。
    /// </summary>
    public class DummySoftwareDriver : ISoftwareDriver, ISoftwareDriverSendMacro
    {
        /// <summary>
        /// Must be non-null, because the constructor uses it at once through Initialize.
        /// </summary>
        private readonly IErrorLogger logger;

        public DummySoftwareDriver(IErrorLogger logger)
        {
            // Assigned before Initialize runs, since Initialize logs through this field.
            this.logger = logger;
            // Same check as FunctionInstaller's constructor, but the error branch is never reached
            // because Initialize returns true.
            if (!Initialize())
            {
                logger.LogError(
                    "[DummySoftwareDriver] Failed to initialize.",
                    MethodBase.GetCurrentMethod()!.Name,
                    new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
                );
            }
        }
        public bool Initialize()
        {
            // Each log call passes the current method's name from reflection and a line number
            // from frame 0 of a StackTrace built with file info; that number is 0 when no debug
            // symbols are available.
            logger.LogInformation(
                $"[DummySoftwareDriver] Initialized successfully.\n",
                System.Reflection.MethodBase.GetCurrentMethod()!.Name,
                new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
            );
            // Always succeeds, so no setup is needed before the other methods are called.
            return true;
        }

        public bool ResetFilter(string path)
        {
            // Only the path is logged; no filter is reset.
            logger.LogInformation(
            $"[DummySoftwareDriver] {path}",
                System.Reflection.MethodBase.GetCurrentMethod()!.Name,
                new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
            );
            return true;
        }

        public bool SendMacro(NativeMethods.MAPP_FUNCTION_CONFIG[] macro)
        {
            // The array is only interpolated into the message and its elements are not inspected,
            // so an empty array is also reported as sent.
            logger.LogInformation(
            $"[DummySoftwareDriver] {macro}",
                System.Reflection.MethodBase.GetCurrentMethod()!.Name,
                new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
            );
            return true;
        }

        public bool SendMacro(NativeMethods.MAPP_FUNCTION_CONFIG macro)
        {
            logger.LogInformation(
            $"[DummySoftwareDriver] {macro}",
                System.Reflection.MethodBase.GetCurrentMethod()!.Name,
                new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
            );
            return true;
        }

        public bool SendMacroReset()
        {
            // Logs just the tag and returns true; this class holds no key state to clear.
            logger.LogInformation(
                "[DummySoftwareDriver]",
                System.Reflection.MethodBase.GetCurrentMethod()!.Name,
                new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
            );
            return true;
        }

        public bool StartFilterFunction(string path, NativeMethods.MAPP_CONFIG config)
        {
            // The config appears in the log as whatever its ToString produces; nothing is applied.
            logger.LogInformation(
            $"[DummySoftwareDriver] {path}, {config}",
                System.Reflection.MethodBase.GetCurrentMethod()!.Name,
                new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
            );
            return true;
        }

        public bool StopFilterFunction(string path)
        {
            logger.LogInformation(
            $"[DummySoftwareDriver] {path}",
                System.Reflection.MethodBase.GetCurrentMethod()!.Name,
                new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
            );
            return true;
        }

        public bool UpdateFilterHandle(string path)
        {
            logger.LogInformation(
            $"[DummySoftwareDriver] {path}",
                System.Reflection.MethodBase.GetCurrentMethod()!.Name,
                new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
            );
            return true;
        }

        public bool UpdateHardwareConfig(string path, NativeMethods.MAPP_MOUSE_HARDWARE_CONFIG config)
        {
            // The three UpdateHardwareConfig overloads differ only in the struct they accept, and
            // none runs the filter-handle check that FunctionInstaller performs first.
            logger.LogInformation(
            $"[DummySoftwareDriver] {path}, {config}",
                System.Reflection.MethodBase.GetCurrentMethod()!.Name,
                new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
            );
            return true;
        }

        public bool UpdateHardwareConfig(string path, NativeMethods.MAPP_KEYBOARD_HARDWARE_CONFIG config)
        {
            logger.LogInformation(
            $"[DummySoftwareDriver] {path}, {config}",
                System.Reflection.MethodBase.GetCurrentMethod()!.Name,
                new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
            );
            return true;
        }

        public bool UpdateHardwareConfig(string path, NativeMethods.MAPP_CONSUMER_HARDWARE_CONFIG config)
        {
            logger.LogInformation(
            $"[DummySoftwareDriver] {path}, {config}",
                System.Reflection.MethodBase.GetCurrentMethod()!.Name,
                new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
            );
            return true;
        }
    }
}
