/*
 * Decides which objects count as orbital tracks and whether two objects may be linked, and keeps
 * track belts out of cargo use. An item is a track when PosTool gives it a track placement.
 * Objects are read from the entity pool for positive ids and from the prebuild pool for negative
 * ids, with liveness checks. A link involving a track needs both ends to be the same item on the
 * same ring coordinate and ring index. The AlterBeltConnections prefix zeroes neighbor belts that
 * fail this rule, and two UI postfixes close the belt window for track belts.
 */
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ProjectOrbitalRing.Patches.Logic.OrbitalRing
{
    [HarmonyPatch]
    internal static class StructuralTrackPolicy
    {
        /// <summary>
        /// Set only by Configure; the setting is read once, and its description asks for a restart.
        /// </summary>
        internal static bool Enabled { get; private set; }

        internal static void Configure(ConfigFile config)
        {
            Enabled = config.Bind(
                "Orbital tracks",
                "StructuralTracks",
                true,
                "Build orbital tracks as structural links with automatic direction and disabled cargo transport. Restart the game to apply changes.\n" +
                "轨道按结构连接建造，自动整理方向并关闭货物运输。重启游戏后生效。").Value;
        }

        internal static bool IsTrackItem(int itemId) => PosTool.TryGetTrackPlacement(itemId, out _, out _);

        internal static bool IsTrackObject(PlanetFactory factory, int objectId) =>
            TryReadObject(factory, objectId, out var itemId, out _) && IsTrackItem(itemId);

        /// <summary>
        /// Checks the cursor range and that the slot is live before resolving the belt's entity.
        /// </summary>
        internal static bool IsTrackBelt(CargoTraffic traffic, int beltId)
        {
            return traffic?.beltPool != null && beltId > 0 && beltId < traffic.beltCursor &&
                   traffic.beltPool[beltId].id == beltId && IsTrackObject(traffic.factory, traffic.beltPool[beltId].entityId);
        }

        /// <summary>
        /// A link is structural only when both ids are nonzero and either end is a track, and
        /// non-structural links are always allowed. An unreadable object has item 0, so a track
        /// linked to it fails SameTrackBand. Enabled is not checked here; callers do that.
        /// </summary>
        internal static bool CanConnect(
            PlanetFactory factory, int firstObject, int secondObject, out Vector3 firstPosition, out Vector3 secondPosition, out bool structural)
        {
            TryReadObject(factory, firstObject, out var firstItem, out firstPosition);
            TryReadObject(factory, secondObject, out var secondItem, out secondPosition);
            structural = firstObject != 0 && secondObject != 0 && (IsTrackItem(firstItem) || IsTrackItem(secondItem));
            return !structural || SameTrackBand(factory, firstItem, firstPosition, secondItem, secondPosition);
        }

        internal static bool CanConnectPreview(PlanetFactory factory, int firstItem, Vector3 firstPosition, int secondItem, Vector3 secondPosition)
        {
            return !(Enabled && (IsTrackItem(firstItem) || IsTrackItem(secondItem))) ||
                   SameTrackBand(factory, firstItem, firstPosition, secondItem, secondPosition);
        }

        /// <summary>
        /// Needs equal items and a planet; a negative coordinate or ring index counts as off the
        /// rings and fails.
        /// </summary>
        static bool SameTrackBand(PlanetFactory factory, int firstItem, Vector3 firstPosition, int secondItem, Vector3 secondPosition)
        {
            if (firstItem != secondItem || factory?.planet == null) return false;

            var layout = PosTool.GetLayout(factory.planet);
            var first = PosTool.CalculateRingPosMark(firstPosition, layout);
            var second = PosTool.CalculateRingPosMark(secondPosition, layout);
            return first.CoordinateIndex >= 0 && first.RingIndex >= 0 && first.CoordinateIndex == second.CoordinateIndex && first.RingIndex == second.RingIndex;
        }

        internal static bool TryReadObject(PlanetFactory factory, int objectId, out int itemId, out Vector3 position)
        {
            itemId = 0;
            position = Vector3.zero;
            // Rejects int.MinValue because negating it overflows back to a negative value.
            if (factory == null || objectId == 0 || objectId == int.MinValue) return false;
            if (objectId > 0)
            {
                // The id check rejects freed pool slots, whose stored id no longer matches their
                // index.
                if (factory.entityPool == null || objectId >= factory.entityCursor || factory.entityPool[objectId].id != objectId) return false;
                itemId = factory.entityPool[objectId].protoId;
                position = factory.entityPool[objectId].pos;
                return true;
            }
            var prebuildId = -objectId;
            if (factory.prebuildPool == null || prebuildId >= factory.prebuildCursor || factory.prebuildPool[prebuildId].id != prebuildId) return false;
            itemId = factory.prebuildPool[prebuildId].protoId;
            position = factory.prebuildPool[prebuildId].pos;
            return true;
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(CargoTraffic), nameof(CargoTraffic.AlterBeltConnections))]
        static void FilterBeltConnections(CargoTraffic __instance, int beltId, ref int outputId, ref int input0Id, ref int input1Id, ref int input2Id)
        {
            // Only live belts are filtered; entityId is then checked against each of the four
            // neighbor belts.
            if (!Enabled || beltId <= 0 || beltId >= __instance.beltCursor || __instance.beltPool[beltId].id != beltId) return;
            var entityId = __instance.beltPool[beltId].entityId;
            FilterNeighbor(__instance, entityId, ref outputId);
            FilterNeighbor(__instance, entityId, ref input0Id);
            FilterNeighbor(__instance, entityId, ref input1Id);
            FilterNeighbor(__instance, entityId, ref input2Id);
        }

        static void FilterNeighbor(CargoTraffic traffic, int entityId, ref int neighborBelt)
        {
            if (neighborBelt <= 0 || neighborBelt >= traffic.beltCursor || traffic.beltPool[neighborBelt].id != neighborBelt) return;
            // A neighbor that may not connect is dropped by setting its belt id to 0 before the
            // original method runs.
            if (!CanConnect(traffic.factory, entityId, traffic.beltPool[neighborBelt].entityId, out _, out _, out _)) neighborBelt = 0;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(UIBeltWindow), "_OnOpen")]
        static void CloseCargoWindow(UIBeltWindow __instance)
        {
            // The belt id is cleared before closing, so the window does not keep pointing at a
            // track belt.
            if (Enabled && IsTrackBelt(__instance.traffic, __instance.beltId)) { __instance._beltId = 0; __instance._Close(); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(UIGame), nameof(UIGame.OnPlayerInspecteeChange))]
        static void InspectStructure(UIGame __instance)
        {
            var factory = GameMain.localPlanet?.factory;
            // Clears the inspected track belt on both the game UI and the belt window, then closes
            // the window.
            if (!Enabled || !IsTrackBelt(factory?.cargoTraffic, __instance.inspectBeltId)) return;
            __instance.inspectBeltId = 0;
            __instance.beltWindow._beltId = 0;
            __instance.beltWindow._Close();
        }
    }
}
