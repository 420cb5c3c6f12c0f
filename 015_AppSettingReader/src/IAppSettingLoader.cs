/*
 * Contract for getting the application settings, so callers can depend on any loader.
 */
namespace AppSettingReader {
    public interface IAppSettingLoader {
        AppSetting GetAppSetting();
    }
}
