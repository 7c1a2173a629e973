/*
 * Records whether the FastTravelEnabler plugin is among the plugins loaded by BepInEx's
 * chainloader, exposing the answer through Installed.
 */
using BepInEx;

namespace ProjectOrbitalRing.Compatibility;

internal static class FastTravelEnabler
{
    internal const string GUID = "com.hetima.dsp.FastTravelEnabler";

    internal static bool Installed;

    internal static void Awake()
    {
        Installed = BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(GUID, out _);
    }
}
