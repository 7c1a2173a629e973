using System.Collections.Generic;
using ProjectOrbitalRing.Utils;

namespace ProjectOrbitalRing.Patches.Logic.AssemblerModule
{
    /// <summary>The module fitted in an assembler: its item, count, spray points, and how many it needs.</summary>
    public sealed class AssemblerModuleData
    {
        public int ItemId;
        public int ItemCount;
        public int ItemInc;
        public int NeedCount;
    }

    /// <summary>
    /// The module of each assembler, kept per planet and entity. The host's changes are sent to the
    /// other players (BroadcastModule); the data they receive is applied as it is (ApplyNetworkData).
    /// </summary>
    internal static class AssemblerModulePatches
    {
        private static readonly Dictionary<(int PlanetId, int EntityId), AssemblerModuleData> modules = new();

        /// <summary>The module each recipe needs: none of this version's recipes names one.</summary>
        private static readonly Dictionary<int, int> recipeModules = new();

        private static (int, int) Key(FactorySystem factory, int assemblerId) =>
            (factory.planet.id, factory.assemblerPool[assemblerId].entityId);

        internal static int GetModuleId(int recipeId) => recipeModules.TryGetValue(recipeId, out int itemId) ? itemId : 0;

        internal static bool TryGetAssemblerModuleData(FactorySystem factory, int assemblerId, out AssemblerModuleData data) =>
            modules.TryGetValue(Key(factory, assemblerId), out data);

        /// <summary>The assembler's module; an assembler with none gets an empty one.</summary>
        internal static AssemblerModuleData GetAssemblerModuleData(FactorySystem factory, int assemblerId)
        {
            var key = Key(factory, assemblerId);
            if (!modules.TryGetValue(key, out var data)) modules[key] = data = new AssemblerModuleData();
            return data;
        }

        internal static void SetAssemblerModuleData(FactorySystem factory, int assemblerId, AssemblerModuleData data)
        {
            ApplyNetworkData(factory, assemblerId, data);
            BroadcastModule(factory, assemblerId);
        }

        internal static void ApplyNetworkData(FactorySystem factory, int assemblerId, AssemblerModuleData data) =>
            modules[Key(factory, assemblerId)] = data;

        /// <summary>Empties the module slot, keeping what it needs; with returnItems the module goes to the player's package.</summary>
        internal static void SetEmpty(FactorySystem factory, int assemblerId, bool returnItems, Player player)
        {
            var data = GetAssemblerModuleData(factory, assemblerId);
            player ??= GameMain.mainPlayer;
            if (returnItems && player != null && data.ItemId > 0 && data.ItemCount > 0)
                player.TryAddItemToPackage(data.ItemId, data.ItemCount, data.ItemInc, true);
            SetAssemblerModuleData(factory, assemblerId, new AssemblerModuleData { NeedCount = data.NeedCount });
        }

        /// <summary>The host sends the assembler's module to the other players.</summary>
        internal static void BroadcastModule(FactorySystem factory, int assemblerId)
        {
            if (!MultiplayerSync.IsHost) return;
            var data = GetAssemblerModuleData(factory, assemblerId);
            MultiplayerSync.Send(new SyncAssemblerModuleData
            {
                PlanetId = factory.planet.id,
                AssemblerId = assemblerId,
                EntityId = factory.assemblerPool[assemblerId].entityId,
                ItemId = data.ItemId,
                Count = data.ItemCount,
                Inc = data.ItemInc,
                Need = data.NeedCount
            });
        }
    }

    /// <summary>
    /// Which module an upgrade or a downgrade turns a module into. The one pair the code names: 7618
    /// stands in for 7617 (MultiplayerTransfers), one grade up.
    /// </summary>
    internal static class ModuleUpgradeTable
    {
        private static readonly int[] grades = { 7617, 7618 };

        internal static bool TryGetTarget(int itemId, int levelDelta, out int targetItemId)
        {
            int grade = System.Array.IndexOf(grades, itemId), target = grade + levelDelta;
            targetItemId = grade >= 0 && levelDelta != 0 && target >= 0 && target < grades.Length ? grades[target] : 0;
            return targetItemId != 0;
        }
    }
}
