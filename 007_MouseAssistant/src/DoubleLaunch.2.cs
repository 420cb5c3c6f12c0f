using System.Diagnostics;

namespace MouseAssistant
{
    internal static class DoubleLaunch
    {
        /// <summary>
        /// True when another process with the same name and the same entry-point address is
        /// running.
        /// </summary>
        public static bool IsTrue()
        {
            Process current = Process.GetCurrentProcess();

            Process[] processes = Process.GetProcessesByName(current.ProcessName);

            foreach (Process process in processes)
            {
                // The own Id is skipped; a process whose MainModule cannot be read (another user or
                // bitness) is not counted.
                try
                {
                    if (process.Id != current.Id && process.MainModule?.EntryPointAddress == current.MainModule?.EntryPointAddress)
                        return true;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                }
                catch (System.InvalidOperationException)
                {
                }
            }

            return false;
        }
    }
}
