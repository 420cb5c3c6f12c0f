/*
 * Test helper: the paths the loaders build, a writer that makes their folders, the program's logger, and a wait for
 * what a device's thread does.
 */
using Sytemex.ErrorCollector;

namespace MouseAssistant.Tests;

/// <summary>Writes a test file under exactly the name a loader builds, creating its folder.</summary>
internal static class TestFiles
{
    public static string ProgramFiles(string relative) => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + relative;

    public static string LocalAppData(string relative) => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + relative;

    public static void Write(string path, string content)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, content);
    }

    public static IErrorLogger Log => ErrorLogger.Instance;

    /// <summary>Waits until the condition holds, failing after ten seconds.</summary>
    public static void Until(Func<bool> condition)
    {
        for (var until = DateTime.Now.AddSeconds(10); !condition(); Thread.Sleep(10))
        {
            if (DateTime.Now >= until) throw new TimeoutException();
        }
    }
}
