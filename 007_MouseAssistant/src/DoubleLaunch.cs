/*
 * Reports whether another process with the same name and the same main-module entry point address
 * is running; App treats true as an existing copy to hand off to.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace MouseAssistant;

internal static class DoubleLaunch
{
    public static bool IsTrue()
    {
        using var current = Process.GetCurrentProcess();
        var processes = Process.GetProcessesByName(current.ProcessName);
        try
        {
            foreach (var process in processes)
            {
                if (process.Id != current.Id)
                {
                    try
                    {
                        if (process.MainModule?.EntryPointAddress ==
                            current.MainModule?.EntryPointAddress)
                        {
                            return true;
                        }
                    }
                    catch (Win32Exception)
                    {
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }
        }
        finally
        {
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }

        return false;
    }
}
