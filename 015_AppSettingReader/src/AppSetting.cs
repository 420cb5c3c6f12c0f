/*
 * Holds the application settings as init-only properties, each with a default, so a deserializer
 * can fill them and anything missing from the source keeps its default.
 */
using ReferenceSource;

namespace AppSettingReader {
    public class AppSetting {
        public AppTheme Theme { get; init; } = AppTheme.system;
        public AppLanguage Language { get; init; } = AppLanguage.en;

        /// <summary>
        /// Nested objects start non-null, so readers need no null checks.
        /// </summary>
        public LastMouse Last_mouse { get; init; } = new();
        public NotificationsSettings Notification { get; init; } = new();

        public bool Update_check { get; init; } = true;
    }

    public class LastMouse {
        public int Vid { get; init; }
        public int Pid { get; init; }
        public int Rev { get; init; }
    }
}
