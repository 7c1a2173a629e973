/*
 * Records whether the BlueprintTweaks plugin is among the plugins loaded by BepInEx's chainloader,
 * exposing the answer through Installed.
 */
using BepInEx;

namespace ProjectOrbitalRing.Compatibility;

internal static class BlueprintTweaks
{
    internal const string GUID = "org.kremnev8.plugin.BlueprintTweaks";

    internal static bool Installed;

    internal static void Awake()
    {
        Installed = BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(GUID, out _);
    }
}
