/*
 * Instance wrapper forwarding Launch and IsAdministrator to the static CrossLauncherBase, so
 * callers can depend on ICrossLauncher, which exposes only Launch.
 */
namespace Launcher
{
    /// <summary>
    /// 外部プロセスからの起動を想定したランチャークラス
    /// </summary>
    public class CrossLauncher : ICrossLauncher
    {
        /// <summary>
        /// クラスのインスタンスを初期化する
        /// </summary>
        public CrossLauncher()
        {
        }

        public bool Launch(string path, bool admin = false)
        {
            return CrossLauncherBase.Launch(path, admin);
        }

        public bool IsAdministrator()
        {
            return CrossLauncherBase.IsAdministrator();
        }
    }
}
