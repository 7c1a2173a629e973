/*
 * Limits mesh building to about 2 ms of Stopwatch time per frame. Callers check HasBuildBudget,
 * build, then pass their start timestamp to RecordBuildTime. The tally resets on the first read in
 * a new frame.
 */
using System.Diagnostics;
using UnityEngine;
namespace ProjectOrbitalRing.Rendering;

internal static class OrbitalMeshBuildBudget
{
    private static long buildTicks;
    private static int buildFrame = -1;

    internal static bool HasBuildBudget
    {
        get
        {
            if (buildFrame != Time.frameCount) { buildFrame = Time.frameCount; buildTicks = 0; }
            return buildTicks < Stopwatch.Frequency * 0.002;
        }
    }

    internal static void RecordBuildTime(long started) => buildTicks += Stopwatch.GetTimestamp() - started;
}
