/*
 * Test helper: the names the setting loaders build (special folder + fixed relative name), writing a file under
 * such a name, and the program's logger.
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
}
