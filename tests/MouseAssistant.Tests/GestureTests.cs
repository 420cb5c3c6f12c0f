/*
 * Gesture: the rule that turns a cursor stroke into direction words, and an end with no gesture running.
 */
using Gesture;

namespace MouseAssistant.Tests;

/// <summary>
/// Points run from the start of the stroke, and y grows downward, so a falling y reads as "up".
/// </summary>
public class GestureTests
{
    /// <summary>
    /// Turns the tuples into the stroke StrokeDirection.FromPoints reads.
    /// </summary>
    private static List<string> Directions(params (int X, int Y)[] points) => StrokeDirection.FromPoints(points);

    [Fact]
    public void StraightStrokeInSmallStepsIsOneMove() =>
        Assert.Equal(["up"], Directions((0, 0), (2, -10), (1, -20), (3, -35), (0, -60), (2, -90)));

    [Fact]
    public void LShapedStrokeGivesTwoMoves() =>
        Assert.Equal(["down", "right"], Directions((0, 0), (0, 50), (5, 100), (40, 110), (100, 105)));

    /// <summary>
    /// Small moves back and forth give no direction word at all.
    /// </summary>
    [Fact]
    public void JitterUnderThresholdGivesNothing() =>
        Assert.Empty(Directions((0, 0), (10, -8), (-12, 15), (20, 20), (-25, -5)));

    /// <summary>
    /// The three left steps merge into one "left" before the turn up.
    /// </summary>
    [Fact]
    public void RepeatedMovesAreMerged() =>
        Assert.Equal(["left", "up"], Directions((0, 0), (-50, 0), (-100, 0), (-150, 5), (-150, -50), (-155, -100)));

    /// <summary>
    /// With no gesture started for "dev", EndGesture gives an empty list.
    /// </summary>
    [Fact]
    public void EndWithoutGestureIsEmpty() => Assert.Empty(new GestureEntryBase().EndGesture("dev"));
}
