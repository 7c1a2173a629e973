/*
 * Harmony patches that make conveyor paths holding structural track belts carry nothing: each
 * prefix asks BlocksCargo, which reads a per-path PathState cached in a weak table and built
 * lazily from the traffic bound to the path's container. Bind has to run first (on traffic import,
 * new path, or CanNormalize); until then no path is blocked. Postfixes on path edits and belt
 * upgrades drop the cached state so the next query rebuilds it. Blocked calls skip the game method
 * and report failure values such as -1, 0 or false.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace ProjectOrbitalRing.Patches.Logic.OrbitalRing
{
    [HarmonyPatch]
    internal static partial class StructuralTrackCargo
    {
        /// <summary>
        /// Snapshot of one path's belts, taken once and reused until invalidated.
        /// </summary>
        private sealed class PathState
        {
            internal readonly bool ContainsTrack;

            internal PathState(CargoPath path, CargoTraffic traffic)
            {
                var belts = path.belts;
                // A null or empty belt list counts as containing track, so such a path blocks
                // cargo without any belt being checked.
                ContainsTrack = belts == null || belts.Count == 0;
                if (belts == null) return;
                foreach (var beltId in belts)
                    if (StructuralTrackPolicy.IsTrackBelt(traffic, beltId))
                    {
                        ContainsTrack = true;
                        break;
                    }
            }
        }

        /// <summary>
        /// Maps a container to its traffic so a path can reach the belt pool; keys are weak, so
        /// entries go away with the container.
        /// </summary>
        private static readonly ConditionalWeakTable<CargoContainer, CargoTraffic> owners =
            new ConditionalWeakTable<CargoContainer, CargoTraffic>();

        private static readonly ConditionalWeakTable<CargoPath, PathState> paths =
            new ConditionalWeakTable<CargoPath, PathState>();

        private static void Bind(CargoTraffic traffic)
        {
            // GetValue keeps an existing binding, so the first traffic bound to a container stays.
            if (traffic.container != null) owners.GetValue(traffic.container, _ => traffic);
        }

        private static void Invalidate(CargoPath path)
        {
            if (path != null) paths.Remove(path);
        }

        private static bool BlocksCargo(CargoPath path)
        {
            // When the policy is disabled, the path has no container, or its id is not positive,
            // cargo is allowed and nothing is cached.
            if (!StructuralTrackPolicy.Enabled || path?.cargoContainer == null || path.id <= 0) return false;
            if (!paths.TryGetValue(path, out var state))
            {
                // An unbound container allows cargo and caches nothing, so the lookup is retried
                // on the next call.
                if (!owners.TryGetValue(path.cargoContainer, out var owner)) return false;
                // GetValue builds the state at most once per key even if two callers race here.
                state = paths.GetValue(path, current => new PathState(current, owner));
            }
            return state.ContainsTrack;
        }

        /// <summary>
        /// True only if the container exists, has tmpEnabled false and a zero tmpCargoCount, and no
        /// listed path buffer holds the value 250 in the scanned range.
        /// </summary>
        internal static bool CanNormalize(CargoTraffic traffic, HashSet<int> paths)
        {
            Bind(traffic);
            // The property pattern fails on a null container, so a missing container returns
            // false.
            if (!(traffic.container is { tmpEnabled: false }) || traffic.container.tmpCargoCount > 0) return false;
            foreach (var pathId in paths)
            {
                // Ids outside the path pool are skipped rather than failing the check.
                if (pathId <= 0 || pathId >= traffic.pathPool.Length) continue;
                var path = traffic.GetCargoPath(pathId);
                if (path == null) continue;
                lock (path.buffer)
                {
                    // Scans indices 4 through bufferLength minus 6; with bufferLength 20 that is
                    // indices 4 to 14.
                    for (var i = 4; i + 5 < path.bufferLength; i++)
                        if (path.buffer[i] == 250) return false;
                }
            }
            return true;
        }

        [HarmonyPatch(typeof(CargoTraffic), "Import"), HarmonyPrefix]
        private static void Importing(CargoTraffic __instance) => Bind(__instance);

        [HarmonyPatch(typeof(CargoTraffic), "NewCargoPath"), HarmonyPostfix]
        private static void CreatedPath(CargoTraffic __instance, CargoPath __result)
        {
            Bind(__instance);
            // Drops any cached state for the returned path so it is computed from its current
            // belts.
            Invalidate(__result);
        }

        [HarmonyPatch(typeof(CargoTraffic), "UpgradeBeltComponent"), HarmonyPostfix]
        private static void UpgradedBelt(CargoTraffic __instance, int beltId)
        {
            if (beltId > 0 && beltId < __instance.beltPool.Length)
            {
                // The belt's segPathId gives the path to invalidate, and it is bounds-checked
                // against pathPool first.
                var pathId = __instance.beltPool[beltId].segPathId;
                if (pathId > 0 && pathId < __instance.pathPool.Length) Invalidate(__instance.pathPool[pathId]);
            }
        }

        /// <summary>
        /// Any change to a path's belts or buffer invalidates its cache entry.
        /// </summary>
        [HarmonyPatch(typeof(CargoPath), "AddRelatedBelt"), HarmonyPatch(typeof(CargoPath), "RemoveRelatedBelt"),
         HarmonyPatch(typeof(CargoPath), "TruncBuffer"), HarmonyPatch(typeof(CargoPath), "Clear"),
         HarmonyPatch(typeof(CargoPath), "Import"), HarmonyPostfix]
        private static void ChangedPath(CargoPath __instance) => Invalidate(__instance);

        /// <summary>
        /// Returning false from a Harmony prefix skips the original method.
        /// </summary>
        [HarmonyPatch(typeof(CargoPath), "TryInsertItemWithStackIncreasement"),
         HarmonyPatch(typeof(CargoPath), "Update"), HarmonyPatch(typeof(CargoPath), "PresentCargos"),
         HarmonyPrefix]
        private static bool AllowCargo(CargoPath __instance) => !BlocksCargo(__instance);

        [HarmonyPatch(typeof(CargoPath), "TestBlankAtHead"), HarmonyPatch(typeof(CargoPath), "GetCargoIdAtRear"),
         HarmonyPatch(typeof(CargoPath), "GetCargoIdAtIndex"), HarmonyPatch(typeof(CargoPath), "TryPickCargoAtEnd"),
         HarmonyPatch(typeof(CargoPath), "TryPickCargo"), HarmonyPrefix]
        private static bool CargoIdOrSpace(CargoPath __instance, ref int __result)
        {
            if (!BlocksCargo(__instance)) return true;
            // A blocked path reports -1 as the cargo id or free-space result.
            __result = -1;
            return false;
        }

        [HarmonyPatch(typeof(CargoPath), "TryPickItemAtRear"), HarmonyPrefix]
        private static bool RearItem(CargoPath __instance, ref int needIdx, ref byte stack, ref byte inc, ref int __result)
        {
            if (!BlocksCargo(__instance)) return true;
            // Out values are set as well, so callers see an empty pick rather than stale values.
            needIdx = -1;
            stack = 0;
            inc = 0;
            __result = 0;
            return false;
        }

        [HarmonyPatch(typeof(CargoPath), "GetCargoAtIndex"), HarmonyPrefix]
        private static bool CargoAtIndex(CargoPath __instance, ref Cargo cargo, ref int cargoId, ref int offset, ref bool __result)
        {
            if (!BlocksCargo(__instance)) return true;
            // Reports no cargo with -1 id and offset.
            cargo = default;
            cargoId = -1;
            offset = -1;
            __result = false;
            return false;
        }

        [HarmonyPatch]
        private static class CargoAvailability
        {
            [HarmonyTargetMethods]
            private static IEnumerable<MethodBase> Targets()
            {
                var names = new HashSet<string>
                {
                    "TryInsertCargo","TryInsertCargoNoSqueeze","TryInsertItem",
                    "TryInsertItemAtHead","TryInsertItemAtHeadAndFillBlank",
                    "TryUpdateItemAtHeadAndFillBlank","InsertItemDirectWithFastCheck",
                    "HasCargoAtRear","TestCargoAtRear","CanPickItemFromRear"
                };
                // Matching by name patches every public overload with that name.
                foreach (var method in typeof(CargoPath).GetMethods())
                    if (names.Contains(method.Name)) yield return method;
            }
            [HarmonyPrefix]
            private static bool Before(CargoPath __instance, ref bool __result)
            {
                if (!BlocksCargo(__instance)) return true;
                // A blocked path reports every insert, test or pick check as failed.
                __result = false;
                return false;
            }
        }

        [HarmonyPatch]
        private static class ItemQuery
        {
            [HarmonyTargetMethods]
            private static IEnumerable<MethodBase> Targets()
            {
                // Every public overload of these three names is patched; each must take stack and
                // inc by reference.
                foreach (var method in typeof(CargoPath).GetMethods())
                    if (method.Name == "TryPickItem" || method.Name == "TryPickFuel" || method.Name == "QueryItemAtIndex")
                        yield return method;
            }
            [HarmonyPrefix]
            private static bool Before(CargoPath __instance, ref byte stack, ref byte inc, ref int __result)
            {
                if (!BlocksCargo(__instance)) return true;
                // A blocked path returns zero items with empty stack and inc.
                stack = 0;
                inc = 0;
                __result = 0;
                return false;
            }
        }
    }
}
