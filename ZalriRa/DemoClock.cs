/*
 * DemoClock: the timeline of the looping how-to demos. The hotkey is held from 1 s to 3 s of each
 * loop, and the reply is written by 4.4 s, after which the finished card rests until the loop
 * restarts at Loop; Progress maps a loop time onto 0…1 across a window of it.
 */
namespace ZalriRa;

internal static class DemoClock
{
    public const double Loop = 6;

    public static bool IsPressed(double t) => t is >= 1 and < 3;

    public static double Progress(double t, double start, double end) =>
        Math.Clamp((t - start) / (end - start), 0, 1);
}
