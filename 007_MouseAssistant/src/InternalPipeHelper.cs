/*
 * Holds constant strings: an internal pipe name and two identifiers named for uninstall and
 * settings launch.
 */
namespace MouseAssistant
{
    internal static class InternalPipeHelper
    {
        public const string INTERNAL_PIPE_NAME = "de33602f231d4702a200cc51ae1ec03d";
        public const string UNINSTALL = "{31868E39-205A-4A25-8133-60746D2C2597}";
        public const string LAUNCH_SETTING_APP = "{26F003D2-CE00-4064-BE41-6C5EE18B54E7}";
    }
}
