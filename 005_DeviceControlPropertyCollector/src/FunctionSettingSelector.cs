/*
 * Picks which profile applies from two maps: condition keys (application paths, or the fixed key
 * for the selected default) to profile names, and profile names to settings. A lookup succeeds
 * only when the key exists and the profile it names also exists. Otherwise it falls back to the
 * default key and then to a new default item. Results for the foreground application also carry an
 * ID hashed from the profile's content and from the key that chose it.
 */
namespace DeviceControlPropertyCollector
{
    /// <summary>
    /// The class that determines the row of the profile to be set.
    /// </summary>
    public class FunctionSettingSelector
    {
        private const string SELECT_PROFILE_KEY_NAME = "SelectProfile";

        /// <summary>
        /// Indicates to show profile or not
        /// </summary>
        public bool IsSettingEnable { get; internal set; }
        /// <summary>
        /// Dictionary： Condition and corresponding function settings
        /// </summary>
        private IReadOnlyDictionary<string, string> DependApplication { get; set; }
        /// <summary>
        /// Dictionary： Function setting name and corresponding function setting
        /// </summary>
        private IReadOnlyDictionary<string, FunctionSettingItem> FunctionSetting { get; set; }

        /// <summary>
        /// Default constructor
        /// </summary>
        public FunctionSettingSelector()
        {
            DependApplication = new Dictionary<string, string>();
            FunctionSetting = new Dictionary<string, FunctionSettingItem>();
        }

        /// <summary>
        /// Both maps are kept by reference, not copied, so later changes to the passed maps show up
        /// in lookups.
        /// </summary>
        public FunctionSettingSelector(IReadOnlyDictionary<string, string> dependApplication, IReadOnlyDictionary<string, FunctionSettingItem> functionSetting)
        {
            DependApplication = dependApplication;
            FunctionSetting = functionSetting;
        }

        public static string GetDefaultProfileKey()
        {
            return SELECT_PROFILE_KEY_NAME;
        }

        /// <summary>
        /// Gets the default function setting.
        /// </summary>
        public FunctionSettingItem GetDefaultSelectedFunctionSetting()
        {
            // Same lookup as the fallback in GetForegroundAppFunctionSetting, but it returns no
            // ID.
            if (DependApplication.ContainsKey(SELECT_PROFILE_KEY_NAME) && FunctionSetting.ContainsKey(DependApplication[SELECT_PROFILE_KEY_NAME]))
            {
                return FunctionSetting[DependApplication[SELECT_PROFILE_KEY_NAME]];
            }
            return new FunctionSettingItem();
        }

        /// <summary>
        /// Hashes the setting's content ID joined by an underscore to the key with SHA-256 and
        /// returns 64 uppercase hex characters. So one profile chosen by two different applications
        /// gets two IDs, while the same key and the same content always give the same ID.
        /// </summary>
        private string GenerateAssignmentContentId(string funcKeyName, FunctionSettingItem functionSetting)
        {
            // Generate a unique identifier for the function setting that has the same content.
            var source = (functionSetting.FunctionSettingId + "_" + funcKeyName);
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(source)));
        }

        /// <summary>
        /// Gets the corresponding function settings for the foreground application.
        /// </summary>
        public (string FunctionSettingId, FunctionSettingItem FunctionSettingItem) GetForegroundAppFunctionSetting(string appPath)
        {
            if (DependApplication.ContainsKey(appPath) && FunctionSetting.ContainsKey(DependApplication[appPath]))
            {
                string profileName = DependApplication[appPath];
                return (GenerateAssignmentContentId(appPath, FunctionSetting[profileName]), FunctionSetting[profileName]);
            }
            else if(DependApplication.ContainsKey(SELECT_PROFILE_KEY_NAME) && FunctionSetting.ContainsKey(DependApplication[SELECT_PROFILE_KEY_NAME]))
            {
                string profileName = DependApplication[SELECT_PROFILE_KEY_NAME];
                return (GenerateAssignmentContentId(SELECT_PROFILE_KEY_NAME, FunctionSetting[profileName]), FunctionSetting[profileName]);
            }
            // An empty ID marks that neither the application nor the default key led to an
            // existing profile.
            return (string.Empty,new FunctionSettingItem());
        }
    }
}
