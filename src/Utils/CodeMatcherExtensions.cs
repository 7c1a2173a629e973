using HarmonyLib;

namespace ProjectOrbitalRing
{
    /// <summary>
    /// The transpilers call MatchForward(useEnd, matches), which this Harmony names MatchStartForward
    /// and MatchEndForward.
    /// </summary>
    internal static class CodeMatcherExtensions
    {
        internal static CodeMatcher MatchForward(this CodeMatcher matcher, bool useEnd, params CodeMatch[] matches) =>
            useEnd ? matcher.MatchEndForward(matches) : matcher.MatchStartForward(matches);
    }
}
