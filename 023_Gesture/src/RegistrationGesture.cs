/*
 * One gesture a button offers while its gesture runs: the direction sequence that selects it and
 * the text the stroke overlay shows for it.
 */
namespace Gesture
{
    public class RegistrationGesture
    {
        public RegistrationGesture(string[] direction, string explain)
        {
            Direction = direction;
            Explain = explain;
        }

        /// <summary>
        /// Direction words in stroke order ("up", "down", "left", "right").
        /// </summary>
        public string[] Direction { get; }

        public string Explain { get; }
    }
}
