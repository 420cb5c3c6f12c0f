/*
 * Access to the one-shot installer setting file: whether it is there, its content, and its removal
 * once the language has been handed on.
 */
namespace InstallerSetting {
    public interface IInstallerSettingIo {
        bool IsExist();

        InstallerSetting GetInstallerSetting();

        bool DeleteInstallerSetting();
    }
}
