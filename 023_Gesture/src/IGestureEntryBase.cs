/*
 * The gesture entry as the app holds it: the overlay theme, and a start with no entries that
 * captures a stroke for the settings app.
 */
using ReferenceSource;

namespace Gesture
{
    public interface IGestureEntryBase : IGestureEntry
    {
        AppTheme CurrentTheme { get; set; }

        bool StartGesture(string deviceKey);
    }
}
