/*
 * The installer's hand-over to the program: the language chosen during setup. Defaults apply to a
 * property the file omits.
 */
using ReferenceSource;

namespace InstallerSetting {
    public class InstallerSetting {
        public AppLanguage Language { get; init; } = AppLanguage.en;
    }
}
