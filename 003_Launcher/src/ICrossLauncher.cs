/*
 * Contract exposing only Launch, implemented by CrossLauncher.
 */
namespace Launcher
{
    public interface ICrossLauncher
    {
        bool Launch(string path, bool admin = false);
    }
}
