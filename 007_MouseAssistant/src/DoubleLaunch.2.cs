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
                // The own Id is skipped; a MainModule that cannot be read gives null, which only
                // matches another null.
                if (process.Id != current.Id && process.MainModule?.EntryPointAddress == current.MainModule?.EntryPointAddress)
                    return true;
            }

            return false;
        }
    }
}
