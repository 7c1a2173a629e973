using System.Collections.Generic;
using System.IO;

namespace ProjectOrbitalRing.Patches.Logic
{
    /// <summary>
    /// The global power node of a planet: a node of its power system that no entity stands for (its
    /// entity, and so its item, is 0). The node found on each planet is remembered, and travels with the
    /// multiplayer global state (Export, Import).
    /// </summary>
    internal static class GlobalPowerSupplyPatches
    {
        private static readonly Dictionary<int, int> globalNodes = new();

        internal static bool IsGlobalPowerNode(in PowerNodeComponent node) => node.id > 0 && node.entityId == 0;

        /// <summary>The planet's global power node, or 0.</summary>
        internal static int FindGlobalPowerNode(PlanetFactory factory)
        {
            var power = factory?.powerSystem;
            if (power == null) return 0;
            if (globalNodes.TryGetValue(factory.planetId, out int known) && known < power.nodeCursor
                && power.nodePool[known].id == known && IsGlobalPowerNode(in power.nodePool[known]))
                return known;
            globalNodes.Remove(factory.planetId);
            for (int nodeId = 1; nodeId < power.nodeCursor; nodeId++)
                if (power.nodePool[nodeId].id == nodeId && IsGlobalPowerNode(in power.nodePool[nodeId]))
                    return globalNodes[factory.planetId] = nodeId;
            return 0;
        }

        internal static void Export(BinaryWriter w)
        {
            w.Write(globalNodes.Count);
            foreach (var node in globalNodes)
            {
                w.Write(node.Key);
                w.Write(node.Value);
            }
        }

        internal static void Import(BinaryReader r)
        {
            globalNodes.Clear();
            for (int n = r.ReadInt32(); n > 0; n--) globalNodes[r.ReadInt32()] = r.ReadInt32();
        }
    }
}
