using HarmonyLib;
using System.Reflection;
using System.Runtime.CompilerServices;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using UnityEngine;

namespace ProjectOrbitalRing.Patches.Logic.OrbitalRing
{
    [HarmonyPatch]
    internal static class StructuralTrackCargo
    {
        /// <summary>
        /// Weak keys let containers and paths be collected without the cache keeping them alive. A
        /// path only knows its container, so this maps the container back to its traffic.
        /// </summary>
        private static readonly ConditionalWeakTable<CargoContainer, CargoTraffic> owners = new ConditionalWeakTable<CargoContainer, CargoTraffic>();
        private static readonly ConditionalWeakTable<CargoPath, PathState> paths = new ConditionalWeakTable<CargoPath, PathState>();

        private sealed class PathState
        {
            internal readonly bool ContainsTrack;

            internal PathState(CargoPath path, CargoTraffic traffic)
            {
                List<int> belts = path.belts;
                // A path with a null or empty belt list counts as containing track, so such paths
                // block cargo.
                ContainsTrack = belts == null || belts.Count == 0;
                if (belts == null) return;
                foreach (int beltId in belts)
                {
                    if (!StructuralTrackPolicy.IsTrackBelt(traffic, beltId)) continue;
                    ContainsTrack = true;
                    return;
                }
            }
        }

        private static void Bind(CargoTraffic traffic)
        {
            if (traffic.container != null)
                owners.GetValue(traffic.container, current => traffic);
        }

        private static void Invalidate(CargoPath path)
        {
            if (path != null)
                paths.Remove(path);
        }

        private static bool BlocksCargo(CargoPath path)
        {
            // Cargo is blocked only when the policy is enabled, the path has a container and the
            // path id is positive.
            if (!StructuralTrackPolicy.Enabled || path?.cargoContainer == null || path.id <= 0)
                return false;

            // If the container has no bound traffic, the path is not blocked and nothing is
            // cached, so the next call tries again.
            if (!paths.TryGetValue(path, out PathState state))
            {
                if (!owners.TryGetValue(path.cargoContainer, out CargoTraffic owner))
                    return false;
                // GetValue builds the state at most once per path until Invalidate removes it.
                state = paths.GetValue(path, current => new PathState(current, owner));
            }

            return state.ContainsTrack;
        }

        internal static bool CanNormalize(CargoTraffic traffic, HashSet<int> paths)
        {
            Bind(traffic);
            // Normalizing is refused unless the container exists with tmpEnabled false and
            // tmpCargoCount is zero.
            if (!(traffic.container != null && !traffic.container.tmpEnabled) || traffic.container.tmpCargoCount > 0) return false;
            // Ids outside 1 to pathPool.Length - 1 are skipped rather than failing the check.
            foreach(int path in paths)
                if (path <= 0 || path >= traffic.pathPool.Length) continue;
                else
                {
                    CargoPath item = traffic.GetCargoPath(path); if (item == null) continue;
                    // Any byte equal to 250 between index 4 and bufferLength - 6 makes the paths
                    // count as not free. The scan holds the buffer's lock.
                    lock (item.buffer) for(int i = 4; i + 5 < item.bufferLength; i++) if(item.buffer[i] == 250) return false;
                }
            return true;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(CargoTraffic), nameof(CargoTraffic.Import))]
        private static void Importing(CargoTraffic __instance) => Bind(__instance);

        [HarmonyPostfix, HarmonyPatch(typeof(CargoTraffic), nameof(CargoTraffic.NewCargoPath))]
        private static void CreatedPath(CargoTraffic __instance, CargoPath __result)
        {
            Bind(__instance);
            // Cached state for a new path is dropped so it is rebuilt from the belts the path has
            // now.
            Invalidate(__result);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(CargoTraffic), nameof(CargoTraffic.UpgradeBeltComponent))]
        private static void UpgradedBelt(CargoTraffic __instance, int beltId)
        {
            if (beltId <= 0 || beltId >= __instance.beltPool.Length)
                return;
            // Changing a belt can change whether its path holds a track belt, so that path's state
            // is rebuilt.
            int segment = __instance.beltPool[beltId].segPathId;
            if (segment > 0 && segment < __instance.pathPool.Length) Invalidate(__instance.pathPool[segment]);
        }

        /// <summary>
        /// Each of these changes the path's belts or contents, so its cached state is dropped.
        /// </summary>
        [HarmonyPostfix,
         HarmonyPatch(typeof(CargoPath), nameof(CargoPath.AddRelatedBelt)),
         HarmonyPatch(typeof(CargoPath), nameof(CargoPath.RemoveRelatedBelt)),
         HarmonyPatch(typeof(CargoPath), nameof(CargoPath.TruncBuffer)),
         HarmonyPatch(typeof(CargoPath), nameof(CargoPath.Clear)),
         HarmonyPatch(typeof(CargoPath), nameof(CargoPath.Import))]
        private static void ChangedPath(CargoPath __instance) => Invalidate(__instance);

        /// <summary>
        /// Returning false skips the original method, so a blocked path neither takes items nor
        /// advances.
        /// </summary>
        [HarmonyPrefix,
         HarmonyPatch(typeof(CargoPath), nameof(CargoPath.TryInsertItemWithStackIncreasement)),
         HarmonyPatch(typeof(CargoPath), nameof(CargoPath.Update)),
         HarmonyPatch(typeof(CargoPath), nameof(CargoPath.PresentCargos))]
        private static bool AllowCargo(CargoPath __instance) => !BlocksCargo(__instance);

        [HarmonyPrefix,
         HarmonyPatch(typeof(CargoPath), nameof(CargoPath.TestBlankAtHead)),
         HarmonyPatch(typeof(CargoPath), nameof(CargoPath.GetCargoIdAtRear)),
         HarmonyPatch(typeof(CargoPath), nameof(CargoPath.GetCargoIdAtIndex)),
         HarmonyPatch(typeof(CargoPath), nameof(CargoPath.TryPickCargoAtEnd)),
         HarmonyPatch(typeof(CargoPath), nameof(CargoPath.TryPickCargo))]
        private static bool CargoIdOrSpace(CargoPath __instance, ref int __result)
        {
            if (!BlocksCargo(__instance))
                return true;

            // -1 is returned on a blocked path, for both cargo ids and free space.
            __result = -1;
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(CargoPath), nameof(CargoPath.TryPickItemAtRear))]
        private static bool RearItem(CargoPath __instance, ref int needIdx, ref byte stack, ref byte inc, ref int __result)
        {
            if (!BlocksCargo(__instance))
                return true;

            // A blocked rear pick reports no index, an empty stack and result 0.
            needIdx = -1;
            stack = 0;
            inc = 0;
            __result = 0;
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(CargoPath), nameof(CargoPath.GetCargoAtIndex))]
        private static bool CargoAtIndex(CargoPath __instance, ref Cargo cargo, ref int cargoId, ref int offset, ref bool __result)
        {
            if (!BlocksCargo(__instance))
                return true;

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
                HashSet<string> names = new HashSet<string>()
                {
                    "TryInsertCargo",
                    "TryInsertCargoNoSqueeze",
                    "TryInsertItem",
                    "TryInsertItemAtHead",
                    "TryInsertItemAtHeadAndFillBlank",
                    "TryUpdateItemAtHeadAndFillBlank",
                    "InsertItemDirectWithFastCheck",
                    "HasCargoAtRear",
                    "TestCargoAtRear",
                    "CanPickItemFromRear"
                };
                // Every public overload whose name is listed is patched. A listed name with no
                // match adds no target.
                foreach(MethodInfo method in typeof(CargoPath).GetMethods())
                    if (names.Contains(method.Name)) yield return method;
            }

            [HarmonyPrefix]
            private static bool Before(CargoPath __instance, ref bool __result)
            {
                if (!BlocksCargo(__instance))
                    return true;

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
                foreach(MethodInfo method in typeof(CargoPath).GetMethods())
                    if (method.Name == "TryPickItem" || method.Name == "TryPickFuel" || method.Name == "QueryItemAtIndex") yield return method;
            }

            [HarmonyPrefix]
            private static bool Before(CargoPath __instance, ref byte stack, ref byte inc, ref int __result)
            {
                if (!BlocksCargo(__instance))
                    return true;

                stack = 0;
                inc = 0;
                __result = 0;
                return false;
            }
        }
    }
}
