/*
 * Changes what happens when a closed track on an orbital ring is inspected. A prefix on
 * UIGame.OnPlayerInspecteeChange reads the inspected entity, finds its ring and band from its
 * position, and acts on the track item id. It either points objId at the ring's particle collider,
 * or sets objId to 0 and records in __state which window to open. The postfix of the same method
 * reads __state and opens the storage window or the power node window. A transpiler on
 * UIPowerNodeWindow makes a global power node with protoId 0 show item 6517 in its title.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using ProjectOrbitalRing.Patches.Logic;
using ProjectOrbitalRing.Patches.Logic.OrbitalRing;
using ProjectOrbitalRing.Patches.UI.UIOrbitalRingStorageWindow;
using ProjectOrbitalRing.Rendering;

namespace ProjectOrbitalRing.Patches.UI;

[HarmonyPatch]
internal static class OrbitalTrackInspection
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(UIGame), nameof(UIGame.OnPlayerInspecteeChange))]
    private static void ResolveTrack(EObjectType objType, ref int objId,
        out (TrackWindow Window, int PlanetId, int RingIndex, int NodeId) __state)
    {
        // The default state has Window None, so the postfix does nothing when any check below
        // returns early.
        __state = default;
        var factory = GameMain.mainPlayer?.factory;
        if (objType != EObjectType.Entity || objId <= 0
            || !StructuralTrackPolicy.TryReadObject(factory, objId, out var itemId, out var position)
            || !StructuralTrackPolicy.IsTrackItem(itemId)
            || !HasClosedPath(factory, objId))
            return;
        var data = OrbitalStationManager.Instance.GetPlanetOrbitalRingData(factory.planetId);
        if (data == null)
            return;
        // A ring index outside data.Rings leaves the inspection unchanged.
        var (band, ringIndex) = PosTool.CalculateRingPosMark(position, PosTool.GetLayout(factory.planet));
        if (ringIndex < 0 || ringIndex >= data.Rings.Count)
            return;
        var ring = data.Rings[ringIndex];
        switch (itemId)
        {
            case TrackDefinition.OrbitalTransportId
                when IsConnectorComplete(ring, band) && HasTianshu(factory, ring):
                __state = (TrackWindow.Storage, factory.planetId, ringIndex, 0);
                // The original handler then runs with objId 0 instead of the track entity, and the
                // postfix opens the storage window.
                objId = 0;
                break;
            case TrackDefinition.OrbitalInteriorTransportId when ring.isLowInsideRingComplete:
                // If a collider is found, the original handler inspects it instead of the track;
                // no __state is recorded. If none is found, the track is inspected as usual.
                if (ring.FindParticleColliderEntity(factory) is > 0 and var colliderId)
                    objId = colliderId;
                break;
            case TrackDefinition.OrbitalPhotoncatapultId when ring.isLowOutsideRingComplete:
                if (GlobalPowerSupplyPatches.FindGlobalPowerNode(factory) is > 0 and var nodeId)
                {
                    __state = (TrackWindow.Power, factory.planetId, ringIndex, nodeId);
                    objId = 0;
                }
                break;
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(UIGame), nameof(UIGame.OnPlayerInspecteeChange))]
    private static void OpenTrackWindow(UIGame __instance,
        (TrackWindow Window, int PlanetId, int RingIndex, int NodeId) __state)
    {
        switch (__state.Window)
        {
            case TrackWindow.Storage:
                UIOrbitalRingStorageDetailExpand.OpenStorageWindow(__instance, __state.PlanetId, __state.RingIndex);
                break;
            case TrackWindow.Power:
                // Other windows and the inventory are closed first. The node id is then set on
                // both UIGame and the node window before the window opens.
                __instance.ShutAllFunctionWindow();
                __instance.ShutPlayerInventory();
                __instance.inspectNodeId = __state.NodeId;
                __instance.nodeWindow.nodeId = __state.NodeId;
                __instance.OpenNodeWindow();
                break;
        }
    }

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(UIPowerNodeWindow), nameof(UIPowerNodeWindow.OnNodeIdChange))]
    private static IEnumerable<CodeInstruction> ResolvePowerNodeTitle(IEnumerable<CodeInstruction> instructions) =>
        new CodeMatcher(instructions)
            .MatchForward(false, new CodeMatch(OpCodes.Ldfld, AccessTools.Field(typeof(EntityData), nameof(EntityData.protoId))))
            .ThrowIfInvalid("Power node title item")
            .Advance(1)
            .Insert(
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(OrbitalTrackInspection), nameof(GetPowerNodeTitleItem))))
            .InstructionEnumeration();

    /// <summary>
    /// For example, protoId 0 on a global power node gives 6517. Any other protoId is returned
    /// unchanged.
    /// </summary>
    private static int GetPowerNodeTitleItem(int protoId, UIPowerNodeWindow window) =>
        protoId == 0 && GlobalPowerSupplyPatches.IsGlobalPowerNode(in window.powerSystem.nodePool[window.nodeId])
            ? TrackDefinition.OrbitalPhotoncatapultId
            : protoId;

    private static bool HasClosedPath(PlanetFactory factory, int entityId)
    {
        var traffic = factory.cargoTraffic;
        var beltId = factory.entityPool[entityId].beltId;
        // Checks the belt id against beltCursor before beltPool is indexed.
        if (traffic == null || beltId <= 0 || beltId >= traffic.beltCursor)
            return false;
        ref var belt = ref traffic.beltPool[beltId];
        var pathId = belt.segPathId;
        // The id and entityId matches confirm the belt slot is live and belongs to this entity.
        return belt.id == beltId && belt.entityId == entityId
            && pathId > 0 && pathId < traffic.pathCursor
            && traffic.GetCargoPath(pathId)?.closed == true;
    }

    /// <summary>
    /// Band 1 needs the inside ring and band 2 the outside ring; any other band gives false.
    /// </summary>
    private static bool IsConnectorComplete(EquatorRing ring, int band) =>
        band == 1 && ring.isInsideRingComplete || band == 2 && ring.isOutsideRingComplete;

    private static bool HasTianshu(PlanetFactory factory, EquatorRing ring)
    {
        // Checks every slot. Only SynapticLathe or types from Tianshu to Maoshan count, and only
        // if the entity reads as item 6259.
        for (var i = 0; i < ring.Capacity; i ++)
        {
            var (_, entityId, type, _) = ring.GetPair(i);
            if (type is not EquatorRing.StationType.SynapticLathe
                and not (>= EquatorRing.StationType.Tianshu and <= EquatorRing.StationType.Maoshan))
                continue;
            if (entityId > 0
                && StructuralTrackPolicy.TryReadObject(factory, entityId, out var itemId, out _)
                && itemId == 6259)
                return true;
        }
        return false;
    }

    private enum TrackWindow
    {
        None,
        Storage,
        Power
    }
}
