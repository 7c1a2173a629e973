using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProjectOrbitalRing.Tests
{
    /// <summary>Loads the plug-in once, as the loader does: construct, then Awake.</summary>
    internal static class PluginHost
    {
        internal static readonly ProjectOrbitalRing Plugin = Load();

        private static ProjectOrbitalRing Load()
        {
            var plugin = new ProjectOrbitalRing();
            plugin.Awake();
            return plugin;
        }
    }
}

namespace ProjectOrbitalRing.Tests
{
    /// <summary>The game has an Assert class of its own; in the tests Assert is xunit's.</summary>
    internal class Assert : Xunit.Assert
    {
    }
}
