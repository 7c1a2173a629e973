/*
 * Harmony patches that take belts whose entity proto is registered with TrackRenderer out of the
 * game's belt and path rendering and hand them to TrackRenderer. Selection state from SetBeltState
 * and ClearStates goes to TrackRenderer's selection, while entity creation, belt removal,
 * connection edits and upgrades mark the affected entity dirty. TrackTopology checks that an
 * entity is a live, belt-backed registered node and reads links that both sides confirm. The
 * belt-removal prefix captures the entity id so the postfix can still reach it after the belt
 * component is removed.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;

namespace ProjectOrbitalRing.Rendering;

[HarmonyPatch]
internal static class TrackRenderPatches
{
    /// <summary>
    /// Requires each pool slot's id to equal its index, so freed or recycled slots never count, and
    /// the owning entity's proto to be registered.
    /// </summary>
    private static bool IsTrackBelt(CargoTraffic traffic, int beltId)
    {
        return traffic?.beltPool != null
            && beltId > 0
            && beltId < traffic.beltPool.Length
            && traffic.beltPool[beltId].id == beltId
            && traffic.beltPool[beltId].entityId is int entityId
            && entityId > 0
            && entityId < traffic.factory.entityPool.Length
            && traffic.factory.entityPool[entityId].id == entityId
            && TrackRenderer.IsRegistered(traffic.factory.entityPool[entityId].protoId);
    }
    /// <summary>
    /// A path counts as track only if every belt on it is a track belt; a null or empty path
    /// returns false and keeps vanilla rendering.
    /// </summary>
    internal static bool IsTrackPath(CargoTraffic traffic, int pathId)
    {
        CargoPath path = traffic.GetCargoPath(pathId);
        if (path == null || path.belts.Count == 0) return false;
        foreach (int belt in path.belts)
            if (!IsTrackBelt(traffic, belt)) return false;
        return true;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(CargoTraffic), nameof(CargoTraffic.SetBeltState))]
    private static bool SetState(CargoTraffic __instance, int beltId, int state)
    {
        // Non-track belts run the original; track belts send their state to TrackRenderer, and
        // returning false skips vanilla's state change.
        if (!IsTrackBelt(__instance, beltId)) return true;
        TrackRenderer.SetSelection(__instance.factory, __instance.beltPool[beltId].entityId, state);
        return false;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(CargoTraffic), nameof(CargoTraffic.ClearStates))]
    private static void ClearStates(CargoTraffic __instance) => TrackRenderer.ClearSelection(__instance.factory);

    /// <summary>
    /// Rewrites only the first AddNodeNoRefresh call in AlterBeltRenderer; if none is found, it
    /// logs a warning and returns the body unchanged.
    /// </summary>
    [HarmonyTranspiler, HarmonyPatch(typeof(CargoTraffic), nameof(CargoTraffic.AlterBeltRenderer))]
    private static IEnumerable<CodeInstruction> SkipRemodeledBeltBatchInsert(IEnumerable<CodeInstruction> instructions)
    {
        var addNode = AccessTools.Method(typeof(BeltRenderingBatch), nameof(BeltRenderingBatch.AddNodeNoRefresh));
        var code = new CodeMatcher(instructions);
        code.MatchForward(false,
            new CodeMatch(instruction => instruction.Calls(addNode)));
        if (code.IsInvalid)
        {
            ProjectOrbitalRing.LogWarning("Unable to locate the factory belt batch insertion.");
            return code.InstructionEnumeration();
        }

        // The call's labels move to the first inserted load, so branches that targeted the call
        // still push the three extra arguments.
        var labels = code.Instruction.ExtractLabels();
        code.Set(OpCodes.Call,
            AccessTools.Method(typeof(TrackRenderPatches), nameof(AddFactoryBeltNode)));
        // Batch and anchors are already on the stack; this, argument 1 and argument 4 are pushed
        // after them to match AddFactoryBeltNode's parameter order.
        code.Insert(
            new CodeInstruction(OpCodes.Ldarg_0).WithLabels(labels),
            new CodeInstruction(OpCodes.Ldarg_1),
            new CodeInstruction(OpCodes.Ldarg_S, (byte)4));
        return code.InstructionEnumeration();
    }

    private static int AddFactoryBeltNode(
        BeltRenderingBatch batch, BeltAnchor[] anchors,
        CargoTraffic traffic, int beltId, bool isFacting)
    {
        // Non-facing calls and non-track belts get exactly the original AddNodeNoRefresh result.
        if (!isFacting || !IsTrackBelt(traffic, beltId)) return batch.AddNodeNoRefresh(anchors);
        // The custom renderer adds its own connected mesh; no DSP conveyor mesh is wanted here.
        traffic.beltPool[beltId].modelBatchIndex = 0;
        // Zero is returned in place of a node index from the batch.
        return 0;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(CargoTraffic), nameof(CargoTraffic.AlterBeltRenderer))]
    private static void BeltVisual(CargoTraffic __instance, int beltId)
    {
        // Runs after vanilla has built its renderer, which is then removed so only TrackRenderer
        // draws the belt.
        if (!IsTrackBelt(__instance, beltId)) return;
        __instance.RemoveBeltRenderer(beltId);
        TrackRenderer.Dirty(__instance.factory, __instance.beltPool[beltId].entityId);
    }

    [HarmonyPrefix, HarmonyPatch(typeof(CargoTraffic), nameof(CargoTraffic.AlterPathRenderer))]
    private static bool PathVisual(CargoTraffic __instance, int pathId)
    {
        // Skipping the original stops vanilla from drawing a path made only of track belts.
        if (!IsTrackPath(__instance, pathId)) return true;
        __instance.RemovePathRenderer(pathId);
        return false;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.CreateEntityLogicComponents))]
    private static void Created(PlanetFactory __instance, int entityId)
    {
        if (TrackTopology.IsNode(__instance, entityId)) TrackRenderer.Dirty(__instance, entityId);
    }

    [HarmonyPrefix, HarmonyPatch(typeof(CargoTraffic), nameof(CargoTraffic.RemoveBeltComponent))]
    private static void Removing(CargoTraffic __instance, int id, out int __state)
    {
        // The entity id is read before the belt component is removed; a value of 0 means the belt
        // was not a track.
        __state = IsTrackBelt(__instance, id) ? __instance.beltPool[id].entityId : 0;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(CargoTraffic), nameof(CargoTraffic.RemoveBeltComponent))]
    private static void Removed(CargoTraffic __instance, int __state)
    {
        // The selection is forgotten before the entity is marked dirty, using the id captured by
        // the prefix.
        TrackRenderer.ForgetSelection(__instance.factory, __state);
        TrackRenderer.Dirty(__instance.factory, __state);
    }

    [HarmonyPostfix,
        HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.WriteObjectConnDirect)),
        HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.ClearObjectConnDirect))]
    private static void ConnectionChanged(PlanetFactory __instance, int objId, int slot)
    {
        // Only changes on slots 0 to 3 of a node mark it dirty.
        if (slot >= 0 && slot < TrackTopology.MaxEndpoints && TrackTopology.IsNode(__instance, objId))
            TrackRenderer.Dirty(__instance, objId);
    }

    [HarmonyPrefix, HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.UpgradeEntityWithComponents))]
    private static void BeforeUpgrade(PlanetFactory __instance, int entityId, out bool __state)
    {
        // Node status is recorded before the upgrade, so an entity that stops being a node is
        // still marked dirty afterward.
        __state = TrackTopology.IsNode(__instance, entityId);
    }

    [HarmonyPostfix, HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.UpgradeEntityWithComponents))]
    private static void Upgraded(PlanetFactory __instance, int entityId, bool __state)
    {
        if (__state || TrackTopology.IsNode(__instance, entityId))
            TrackRenderer.Dirty(__instance, entityId);
    }
}

internal static class TrackTopology
{
    /// <summary>A node links through its slots 0 to 3.</summary>
    internal const int MaxEndpoints = 4;

    /// <summary>
    /// The entity must be live with a registered proto, and its belt must be live and point back to
    /// the same entity.
    /// </summary>
    internal static bool IsNode(PlanetFactory factory, int entityId)
    {
        return factory?.cargoTraffic != null
            && entityId > 0
            && entityId < factory.entityPool.Length
            && factory.entityPool[entityId].id == entityId
            && TrackRenderer.IsRegistered(factory.entityPool[entityId].protoId)
            && factory.entityPool[entityId].beltId is int beltId
            && beltId > 0
            && beltId < factory.cargoTraffic.beltPool.Length
            && factory.cargoTraffic.beltPool[beltId].id == beltId
            && factory.cargoTraffic.beltPool[beltId].entityId == entityId;
    }
    /// <summary>
    /// Succeeds only for a mutual link: the slot leads to a node of the same proto, whose slot
    /// points back with the opposite direction flag. Example: A slot 1 output true to B slot 0
    /// needs B slot 0 to read A with output false. On every false return neighbor stays 0, but
    /// output may keep the value read from A's slot.
    /// </summary>
    internal static bool TryReadLink(PlanetFactory factory, int entityId, int slot, out bool output, out int neighbor)
    {
        output = false;
        neighbor = 0;
        if (!IsNode(factory, entityId)) return false;
        factory.ReadObjectConn(entityId, slot, out output, out int candidate, out int foreignSlot);
        if (!IsNode(factory, candidate)
            || foreignSlot < 0 || foreignSlot >= MaxEndpoints
            || factory.entityPool[candidate].protoId != factory.entityPool[entityId].protoId) return false;
        factory.ReadObjectConn(candidate, foreignSlot, out bool reverseOutput, out int reverseNeighbor, out _);
        if (reverseNeighbor != entityId || reverseOutput == output) return false;
        neighbor = candidate;
        return true;
    }
}
