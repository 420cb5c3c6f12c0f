/*
 * Loads the user setting for a mouse, identified by vendor, product and revision numbers, from a
 * fixed folder under the local application data directory. GetSelectedUserSetting builds two file
 * names with CreateUserSettingFileName, tries the exact revision first and then revision 0, and
 * logs which one it read. If the JSON reader gives null for both, it logs a warning and returns a
 * default UserSetting, so callers never receive null from it.
 */
using Sytemex.ErrorCollector;

namespace UserSettingReader
{
    public interface IUserSettingLoader
    {
        UserSetting? GetSelectedUserSetting(int vid, int pid, int rev);
    }

    public class UserSettingLoader : IUserSettingLoader
    {
        // ユーザー設定ファイルの格納先フォルダのパス
        private static readonly string userSettingDirectoryPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            + $"\\Programs\\SYTEMEX\\MouseAssistant\\";

        private readonly IErrorLogger log;

        private readonly JsonIO.IJsonReader jsonReader;

        public UserSettingLoader(JsonIO.IJsonReader reader, IErrorLogger logger)
        {
            log = logger;
            jsonReader = reader;
        }

        /// <summary>
        /// VID, PID, REVに紐づいたユーザー設定ファイルを読み込み、ユーザー設定情報を返します。<br/>
        /// REVに紐づいたユーザー設定ファイルがない場合は、REVが空であるユーザー設定ファイルを読み込もうとします。<br/>
        /// ユーザー設定ファイルが見つからない場合、データに何も無いユーザー設定情報を返します。
        /// </summary>
        /// <param name="vid"></param>
        /// <param name="pid"></param>
        /// <param name="rev"></param>
        /// <returns></returns>
        public UserSetting? GetSelectedUserSetting(int vid, int pid, int rev)
        {
            string revNotEmpty = userSettingDirectoryPath + CreateUserSettingFileName(vid, pid, rev);
            // When rev is already 0, both paths are the same and that file is read twice.
            string revEmpty = userSettingDirectoryPath + CreateUserSettingFileName(vid, pid, 0);

            var selectUserSetting = jsonReader.ReadJsonFile<UserSetting>(revNotEmpty);
            if (selectUserSetting != null)
            {
                log.LogInformation($"[{nameof(UserSettingLoader)}] User setting loaded. VID:{vid}, PID:{pid}, REV:{rev}");
                return selectUserSetting;
            }
            selectUserSetting = jsonReader.ReadJsonFile<UserSetting>(revEmpty);
            if (selectUserSetting != null)
            {
                log.LogInformation($"[{nameof(UserSettingLoader)}] User setting loaded. VID:{vid}, PID:{pid}, REV:0");
                return selectUserSetting;
            }
            log.LogWarning($"[{nameof(UserSettingLoader)}] User setting file not found. Returning new UserSetting.");
            return new UserSetting();
        }

        internal static string CreateUserSettingFileName(int vid, int pid, int rev)
        {
            // The x4 format writes lowercase hex padded to at least four digits: vid 1234, pid 10
            // and rev 0 give vid04d2_pid000a_rev0000.json.
            return $"vid{vid:x4}_pid{pid:x4}_rev{rev:x4}.json";
        }
    }
}
