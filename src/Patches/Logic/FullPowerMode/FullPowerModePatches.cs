/*
 * Keeps the set of (planet, generator) pairs that run at full power. Toggle flips a pair and then
 * broadcasts the global state. Export writes the set as a count followed by planet and generator
 * pairs, and Import reads back that same layout.
 */
using System.Collections.Generic;
using System.IO;
using ProjectOrbitalRing.Utils;

namespace ProjectOrbitalRing.Patches.Logic.FullPowerMode
{
    /// <summary>
    /// Which generators run at full power, per planet and generator. Only fuel-burning generators can;
    /// the state travels with the multiplayer global state (Export, Import).
    /// </summary>
    internal static class FullPowerModePatches
    {
        private static readonly HashSet<(int PlanetId, int GeneratorId)> fullPower = new();

        internal static bool IsSupported(PowerGeneratorComponent generator) => generator.fuelMask != 0;

        internal static bool IsFullPowerMode(int planetId, int generatorId) => fullPower.Contains((planetId, generatorId));

        internal static void Toggle(int planetId, int generatorId)
        {
            // Remove returns false only when the pair was absent, so one call either clears or
            // adds it.
            if (!fullPower.Remove((planetId, generatorId))) fullPower.Add((planetId, generatorId));
            MultiplayerSync.BroadcastGlobal();
        }

        internal static void Export(BinaryWriter w)
        {
            w.Write(fullPower.Count);
            foreach (var (planetId, generatorId) in fullPower)
            {
                w.Write(planetId);
                w.Write(generatorId);
            }
        }

        internal static void Import(BinaryReader r)
        {
            // Clearing first makes the received set replace the local one instead of merging into
            // it.
            fullPower.Clear();
            // A count of zero or less reads no pairs. Tuple elements are read left to right, so
            // the planet id comes before the generator id, matching Export.
            for (int n = r.ReadInt32(); n > 0; n--) fullPower.Add((r.ReadInt32(), r.ReadInt32()));
        }
    }
}
