/*
 * Starts and ends a mouse gesture for one device key; the end returns the stroke as directions.
 */
namespace Gesture
{
    public interface IGestureEntry
    {
        /// <summary>
        /// Begins following the cursor for deviceKey; false while another gesture runs.
        /// </summary>
        bool StartGesture(IReadOnlyList<RegistrationGesture> entries, bool showStroke, string deviceKey);

        /// <summary>
        /// Ends the gesture deviceKey started and returns its directions; empty for any other key.
        /// </summary>
        IReadOnlyList<string> EndGesture(string deviceKey);
    }
}
