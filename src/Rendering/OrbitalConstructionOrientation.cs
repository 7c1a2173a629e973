/*
 * Harmony prefixes re-aim the rotation of prebuilds and entities before the factory stores them,
 * for items that the structural track policy treats as track and for items that TrackRenderer has
 * registered. A postfix on belt renderer changes re-aims a registered entity that has no
 * connections, and writes the new rotation into its physics collider. PosTool.TrackRotation
 * computes every new rotation: structural track passes it a zero forward vector, and other items
 * pass the direction they already face.
 */
using HarmonyLib;
using ProjectOrbitalRing.Patches.Logic.OrbitalRing;
using System.Linq;
using UnityEngine;

namespace ProjectOrbitalRing.Rendering;

[HarmonyPatch]
internal static class OrbitalConstructionOrientation
{
    /// <summary>
    /// Scans ports 0 up to TrackTopology.MaxEndpoints and returns true at the first nonzero target
    /// id; an unconnected entity returns false.
    /// </summary>
    private static bool HasNeighbors(PlanetFactory factory, int entityId)
    {
        for (int port = 0; port < TrackTopology.MaxEndpoints; port++)
        {
            factory.ReadObjectConn(entityId, port,
                out _, out int toId, out _);
            if (toId != 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Priority.Last runs this prefix after other prefixes on the same method, so it sees and
    /// overrides their changes to the prebuild.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    [HarmonyPrefix, HarmonyPatch(typeof(PlanetFactory),
        nameof(PlanetFactory.AddPrebuildDataWithComponents))]
    private static void AlignPrebuild(ref PrebuildData prebuild)
    {
        bool isStructuralTrack =
            StructuralTrackPolicy.Enabled
            && StructuralTrackPolicy.IsTrackItem(prebuild.protoId);
        if (isStructuralTrack
            || TrackRenderer.IsRegistered(prebuild.protoId))
        {
            var forward = isStructuralTrack ? Vector3.zero
                : prebuild.rot * Vector3.forward;
            prebuild.rot = PosTool.TrackRotation(
                prebuild.pos, prebuild.rot, forward);
        }
        if (isStructuralTrack)
        {
            // Structural track also copies the aligned rotation into rot2 and clears tilt, so both
            // stored rotations agree and no tilt remains.
            prebuild.rot2 = prebuild.rot;
            prebuild.tilt = 0f;
        }
    }

    [HarmonyPriority(Priority.Last)]
    [HarmonyPrefix, HarmonyPatch(typeof(PlanetFactory),
        nameof(PlanetFactory.AddEntityDataWithComponents))]
    private static void AlignEntity(ref EntityData entity)
    {
        bool isStructuralTrack =
            StructuralTrackPolicy.Enabled
            && StructuralTrackPolicy.IsTrackItem(entity.protoId);
        if (isStructuralTrack
            || TrackRenderer.IsRegistered(entity.protoId))
        {
            var forward = isStructuralTrack ? Vector3.zero
                : entity.rot * Vector3.forward;
            entity.rot = PosTool.TrackRotation(entity.pos, entity.rot, forward);
        }
        // Only the tilt is cleared here; EntityData gets no second rotation.
        if (isStructuralTrack) entity.tilt = 0f;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(CargoTraffic), nameof(CargoTraffic.AlterBeltRenderer))]
    private static void AlignNativeIsolated(CargoTraffic __instance, int beltId)
    {
        // Rejects ids outside beltPool before it is indexed.
        if (beltId <= 0 || beltId >= __instance.beltPool.Length) return;
        AlignIsolated(__instance.factory, __instance.beltPool[beltId].entityId);
    }

    internal static void AlignIsolated(PlanetFactory factory, int entityId)
    {
        // A slot whose stored id differs from its index is free or reused, so it is skipped.
        if (entityId <= 0 || entityId >= factory.entityPool.Length
            || factory.entityPool[entityId].id != entityId) return;
        ref var entity = ref factory.entityPool[entityId];
        // Connected entities keep their rotation; only isolated registered pieces are re-aimed.
        if (!TrackRenderer.IsRegistered(entity.protoId)
            || HasNeighbors(factory, entityId)) return;
        var rotation = PosTool.TrackRotation(entity.pos, entity.rot,
            entity.rot * Vector3.forward);
        // Changes under 0.01 degrees are ignored, so colliders are not marked dirty for nothing.
        if (Quaternion.Angle(entity.rot, rotation) < 0.01f) return;
        entity.rot = rotation;
        if (entity.colliderId > 0 && factory.planet.physics?.colChunks is
            { } chunks)
        {
            // colliderId packs the chunk index above bit 20 and the entry in the low 20 bits; (3
            // << 20) | 5 gives chunk 3, entry 5.
            int chunkIndex = entity.colliderId >> 20;
            int entryIndex = entity.colliderId & ((1 << 20) - 1);
            chunks[chunkIndex].colliderPool[entryIndex].q = rotation;
            factory.planet.physics.SetPlanetPhysicsColliderDirty();
        }
    }
}
