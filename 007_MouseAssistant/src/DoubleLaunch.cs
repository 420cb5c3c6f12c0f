/*
 * Reports whether another process with the same name and the same main-module entry point address
 * is running; App treats true as an existing copy to hand off to.
 */
using System.Diagnostics;

namespace MouseAssistant;

internal static class DoubleLaunch
{
    public static bool IsTrue()
    {
        var current = Process.GetCurrentProcess();
        foreach (var process in Process.GetProcessesByName(current.ProcessName))
        {
            if (process.Id != current.Id)
            {
                if (process.MainModule?.EntryPointAddress ==
                    current.MainModule?.EntryPointAddress)
                {
                    return true;
                }
            }
        }

        return false;
    }
}
