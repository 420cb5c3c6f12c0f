/*
 * Turns a cursor stroke (screen pixels, y down) into direction words. Each point farther than
 * Threshold from the last anchor along either axis is one move, classed by its longer axis; the
 * point becomes the new anchor and a move in the same direction as the one before is merged.
 */
namespace Gesture
{
    internal static class StrokeDirection
    {
        /// <summary>
        /// Pixels of travel along one axis that make a move; shorter wobbles are ignored.
        /// </summary>
        internal const int Threshold = 30;

        internal static List<string> FromPoints(IReadOnlyList<(int X, int Y)> points)
        {
            var directions = new List<string>();
            if (points.Count == 0)
            {
                return directions;
            }

            var anchor = points[0];
            foreach (var point in points)
            {
                int dx = point.X - anchor.X;
                int dy = point.Y - anchor.Y;
                if (Math.Abs(dx) < Threshold && Math.Abs(dy) < Threshold)
                {
                    continue;
                }

                var direction = Math.Abs(dx) >= Math.Abs(dy)
                    ? (dx > 0 ? "right" : "left")
                    : (dy > 0 ? "down" : "up");
                if (directions.Count == 0 || directions[^1] != direction)
                {
                    directions.Add(direction);
                }
                anchor = point;
            }
            return directions;
        }
    }
}
