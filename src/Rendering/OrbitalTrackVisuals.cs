/*
 * Runs the orbital track visuals each frame. Update resets cached state whenever GameMain.data
 * changes, then updates the track renderer, ring braces and facility attachments. The Harmony
 * postfix on CargoTraffic.Draw draws all three after the game's own belt drawing. BatchGroup packs
 * an entity's ring position and travel direction into one integer, and ApplyEffects unpacks it to
 * choose a ring, band and flow direction before filling a MaterialPropertyBlock. Update and Draw
 * do nothing until Register runs, and again after Dispose.
 */
using System;
using HarmonyLib;
using ProjectOrbitalRing.Patches.Logic.OrbitalRing;
using UnityEngine;

namespace ProjectOrbitalRing.Rendering
{
/// <summary>
/// Chooses per-frame colours, emission, flow offsets and textures for orbital track surfaces, and
/// runs the per-frame track, brace and attachment updates and draws.
/// </summary>
internal static class OrbitalTrackVisuals
{
    /// <summary>
    /// Entity proto id that IsColliderWorking requires of the assembler it inspects.
    /// </summary>
    private const int AssemblingMachineId = 6265;
    /// <summary>
    /// Property ids are resolved once, so per-frame calls avoid string lookups; _TintColor in
    /// ApplyEffects is still set by name.
    /// </summary>
    private static readonly int emissionColor = Shader.PropertyToID("_EmissionColor");
    private static readonly int emissionMultiplier = Shader.PropertyToID("_EmissionMultiplier");
    private static readonly int beamTexture = Shader.PropertyToID("_MainTex");
    private static readonly int emissionTexture = Shader.PropertyToID("_EmissionMap");
    private static readonly int textureTransform = Shader.PropertyToID("_MainTex_ST");
    /// <summary>
    /// Game data seen at the last Reset; a different GameMain.data makes Update reset before using
    /// any cached state.
    /// </summary>
    private static GameData observedGame;
    private static bool registered;

    internal static void Register()
    {
        // Model assets load only when some track setting is on, but registered is set either way
        // and Update and Draw check the settings again.
        if (RemodelSettings.AnyTrack) TrackModelAssets.Initialize();
        registered = true;
    }

    private static int RingGroup(PlanetFactory factory, int entityId)
    {
        var mark = PosTool.CalculateRingPosMark(factory.entityPool[entityId].pos, PosTool.GetLayout(factory.planet));
        // Packs the mark as Item2 * 4 + Item1, which ApplyEffects undoes with / 4 and % 4, so
        // Item1 must stay within 0..3; Item1 = 2 and Item2 = 1 give 6.
        return mark.Item2 * 4 + mark.Item1;
    }

    /// <summary>
    /// Doubles the ring group and puts reversed travel in the low bit, so only interior transport
    /// can land in an odd group; ring group 6 travelling backwards gives 13.
    /// </summary>
    internal static int BatchGroup(PlanetFactory factory, int entityId)
    {
        var protoId = factory.entityPool[entityId].protoId;
        var direction = protoId == TrackDefinition.OrbitalInteriorTransportId ? TravelDirection(factory, entityId) : 1;
        return RingGroup(factory, entityId) * 2 + (direction < 0 ? 1 : 0);
    }

    /// <summary>
    /// Returns -1 or 1. Under the structural policy the sign comes from the ring mark alone;
    /// otherwise the first connection to another interior transport decides it, and with no such
    /// connection the result is 1.
    /// </summary>
    private static int TravelDirection(PlanetFactory factory, int entityId)
    {
        if (StructuralTrackPolicy.Enabled)
        {
            var mark = PosTool.CalculateRingPosMark(factory.entityPool[entityId].pos, PosTool.GetLayout(factory.planet));
            return mark.Item2 == 1 ? -1 : 1;
        }

        for (var slot = 0; slot < TrackTopology.MaxEndpoints; slot++)
        {
            factory.ReadObjectConn(entityId, slot, out var isOutput, out var otherEntity, out _);
            if (!IsEntity(factory, otherEntity) || factory.entityPool[otherEntity].protoId != TrackDefinition.OrbitalInteriorTransportId) continue;

            // Orients the pair from the output end to the input end, so the sign follows belt flow
            // whichever side this entity is on.
            var fromPosition = factory.entityPool[isOutput ? entityId : otherEntity].pos;
            var toPosition = factory.entityPool[isOutput ? otherEntity : entityId].pos;
            // DeltaAngle gives the shortest signed step in degrees, so crossing ±180 still works:
            // from 170 to -170 gives +20, which means direction 1.
            var turn = Mathf.DeltaAngle(Longitude(fromPosition), Longitude(toPosition));
            return turn < 0 ? -1 : 1;
        }
        return 1;
    }

    /// <summary>
    /// Bands other than 1 and 2, negative groups and unlisted surface roles return before anything
    /// is written, leaving whatever the block already holds.
    /// </summary>
    internal static void ApplyEffects(PlanetFactory factory, TrackDefinition definition, int group, TrackSurfaceRole surface, MaterialPropertyBlock properties)
    {
        var itemId = definition.ItemId;
        var lightColor = definition.LightColor;
        var visualTime = Time.time;
        var emitterSurface = surface == TrackSurfaceRole.Core || surface == TrackSurfaceRole.InnerWall;
        var detailSurface = surface == TrackSurfaceRole.Fittings || surface == TrackSurfaceRole.Detail;
        if (surface != TrackSurfaceRole.Core && !emitterSurface && !detailSurface) return;

        // Undoes BatchGroup: group 13 gives ring group 6, band 2, ring index 1 and, from the odd
        // low bit, direction -1.
        var ringGroup = group / 2;
        var band = ringGroup % 4;
        if (group < 0 || (band != 1 && band != 2)) return;

        var layout = OrbitalTextureLayout.FromBand(factory.planet, itemId, band, definition.CenterHeight);
        var glassTrack = itemId == TrackDefinition.OrbitalInteriorTransportId;
        var data = OrbitalStationManager.Instance.GetPlanetOrbitalRingData(factory.planet.id);
        var ringIndex = ringGroup / 4;
        // A missing ring record or an index past the planet's ring list counts as incomplete,
        // which keeps emission at 0.
        var ring = data != null && ringIndex < data.Rings.Count ? data.Rings[ringIndex] : null;
        var ringComplete = ring != null && IsComplete(ring, band, itemId);
        // Only the glass track also needs a running collider; for the other tracks a complete ring
        // counts as working.
        var colliderWorking = ringComplete && (!glassTrack || IsColliderWorking(factory, ring));
        var working = colliderWorking ? 2.5f : 0.5f;
        var direction = group % 2 == 0 ? 1f : -1f;
        var flowOffset = 0f;
        if (glassTrack && surface == TrackSurfaceRole.Core)
        {
            // The offset grows with time, so the texture scrolls; its sign follows travel
            // direction, and it moves five times faster when working (2.5) than on standby (0.5).
            var speed = layout.DistanceToPhase(1.8f);
            flowOffset = -visualTime * speed * direction * working;
        }

        var scaleY = layout.UvScale;
        if (glassTrack && detailSurface) scaleY = 1f;
        else if (itemId == TrackDefinition.OrbitalPhotoncatapultId && surface == TrackSurfaceRole.Core)
        {
            // RoundToInt rounds halves to even, so a RepeatCount of 5 gives 2 pairs and 7 gives 4;
            // a RepeatCount of 1 rounds to 0, and Max lifts it to one pair.
            var beamPairs = Math.Max(1, Mathf.RoundToInt(layout.RepeatCount / 2f));
            scaleY = beamPairs / OrbitalTextureLayout.CoordinatePeriod;
        }
        else if (itemId == TrackDefinition.OrbitalTransportId && surface == TrackSurfaceRole.Fittings) scaleY /= 2f;
        // _MainTex_ST holds tiling in x,y and offset in z,w, so only vertical tiling and vertical
        // scroll change.
        properties.SetVector(textureTransform, new Vector4(1f, scaleY, 0f, flowOffset));

        var beatSpeed = 1.8f;
        const float pulseAmplitude = 0.14f;
        const float pulseCenter = 0.86f;
        // Pulses between 0.72 and 1.00, one cycle about every 3.5 seconds (2π / 1.8).
        var intensityBeat = pulseCenter + Mathf.Sin(visualTime * beatSpeed) * pulseAmplitude;
        var brightness = 1.3f;
        if (detailSurface) brightness = 0.8f;
        else if (glassTrack) brightness = 4.8f;
        else if (itemId == TrackDefinition.OrbitalTransportId) brightness = OrbitalTrackAppearance.StructureLightIntensity;

        // Only non-detail surfaces of tracks other than the photon catapult and the glass track
        // take the definition's light colour.
        var tint = detailSurface || itemId == TrackDefinition.OrbitalPhotoncatapultId || glassTrack ? Color.white : lightColor;
        var inactiveBrightness = glassTrack && detailSurface ? 0.55f : 0.18f;
        float emissionValue = 0f;
        // Working rings pulse (glass core 4.8 × 0.72..1.00 = 3.456..4.8); complete rings with an
        // idle collider hold 0.55 on glass detail and 0.18 elsewhere.
        if (ringComplete)
        {
            emissionValue = colliderWorking ? brightness * intensityBeat : inactiveBrightness;
        }
        properties.SetColor(emissionColor, tint * emissionValue);
        properties.SetFloat(emissionMultiplier, emissionValue);

        if (glassTrack && surface == TrackSurfaceRole.Core)
        {
            var beamTex = colliderWorking ? OrbitalTrackAppearance.WorkingBeamTexture : OrbitalTrackAppearance.StandbyBeamTexture;
            // A null texture is not written, so the material's texture or an earlier block value
            // stays in use.
            if (beamTex != null) properties.SetTexture(beamTexture, beamTex);
            var beam = ringComplete ? 0.95f : 0f;
            // A working beam flickers between 1.551 and 1.749; a complete standby ring holds 0.95
            // and an incomplete one 0.
            if (colliderWorking) beam = 1.65f * (1f + Mathf.Sin(visualTime * 5f) * 0.06f);
            properties.SetColor("_TintColor", Color.white * beam);
        }
        if (glassTrack && surface == TrackSurfaceRole.Detail)
        {
            var detailTexture = colliderWorking ? OrbitalTrackAppearance.AcceleratorWorkingEmission : OrbitalTrackAppearance.AcceleratorStandbyEmission;
            if (detailTexture != null) properties.SetTexture(emissionTexture, detailTexture);
        }
    }

    /// <summary>
    /// Interior transport and photon catapult read their own low-ring flags regardless of band;
    /// other tracks use the inside flag for band 1 and the outside flag for any other band.
    /// </summary>
    private static bool IsComplete(EquatorRing ring, int band, int itemId)
    {
        if (itemId == TrackDefinition.OrbitalInteriorTransportId) return ring.isLowInsideRingComplete;
        if (itemId == TrackDefinition.OrbitalPhotoncatapultId) return ring.isLowOutsideRingComplete;
        return band == 1 ? ring.isInsideRingComplete : ring.isOutsideRingComplete;
    }

    /// <summary>
    /// Only the first ring pair that resolves to a live assembling machine decides the result;
    /// pairs after it are never checked.
    /// </summary>
    private static bool IsColliderWorking(PlanetFactory factory, EquatorRing ring)
    {
        var assemblers = factory.factorySystem?.assemblerPool;
        if (assemblers == null || !ring.IsOneFull() || !ring.isLowInsideRingComplete) return false;

        for (var index = 0; index < ring.Capacity; index++)
        {
            var pair = ring.GetPair(index);
            var assemblerId = pair.Item2;
            if (pair.Item3 != EquatorRing.StationType.Assembler || assemblerId <= 0 || assemblerId >= assemblers.Length) continue;

            ref var assembler = ref assemblers[assemblerId];
            var entityId = assembler.entityId;
            // Skips pool slots whose stored id no longer matches and entities that are not live,
            // so stale pair data cannot count.
            if (assembler.id != assemblerId || !IsEntity(factory, entityId)) continue;

            ref var entity = ref factory.entityPool[entityId];
            if (entity.protoId != AssemblingMachineId || entity.assemblerId != assemblerId) continue;

            // Working means a recipe is set, an animation entry exists, its state is 1 and its
            // power is at least 0.1.
            return assembler.recipeId > 0 && entityId < factory.entityAnimPool.Length && factory.entityAnimPool[entityId].state == 1 && factory.entityAnimPool[entityId].power >= 0.1f;
        }
        return false;
    }

    internal static void Update()
    {
        if (observedGame != GameMain.data) Reset();
        var running = GameMain.isRunning;
        // Also runs while loading outside the menu demo; braces and attachments below wait until
        // the game is running.
        if (!registered || !RemodelSettings.AnyTrack || (!running && !(GameMain.isLoading && !DSPGame.IsMenuDemo))) return;

        var factory = GameMain.localPlanet?.factory;
        // The track renderer needs both the belt pool and the entity pool; with no local planet it
        // is skipped.
        var beltsReady = factory?.cargoTraffic?.beltPool != null && factory.entityPool != null;
        if (beltsReady) TrackRenderer.Update(factory);
        if (running)
        {
            OrbitalRingBraces.Update(factory);
            OrbitalFacilityAttachments.Update();
        }
        if (beltsReady) TrackRenderer.AdvanceDetailBuilds();
    }

    /// <summary>
    /// Draws the tracks, ring braces and facility attachments where the game draws its belts each frame.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(CargoTraffic), nameof(CargoTraffic.Draw))]
    private static void Draw(CargoTraffic __instance, Camera _cam)
    {
        // Draw order is tracks, then braces, then attachments, all after the game's belt draw.
        if (!registered || !RemodelSettings.AnyTrack) return;
        TrackRenderer.Draw(__instance.factory, _cam);
        OrbitalRingBraces.Draw(__instance.factory, _cam);
        OrbitalFacilityAttachments.Draw(__instance.factory, _cam);
    }

    private static float Longitude(Vector3 point) => Mathf.Atan2(point.z, point.x) * Mathf.Rad2Deg;
    /// <summary>
    /// Index 0 and out-of-range ids are never entities, and a slot is live only when its stored id
    /// equals its index.
    /// </summary>
    private static bool IsEntity(PlanetFactory factory, int entityId) => factory != null && entityId > 0 && entityId < factory.entityPool.Length && factory.entityPool[entityId].id == entityId;

    /// <summary>
    /// Clears braces and attachments and records the current game data before resetting the
    /// renderer, so the next Update does not reset again.
    /// </summary>
    internal static void Reset()
    {
        OrbitalFacilityAttachments.Clear();
        OrbitalRingBraces.Clear();
        observedGame = GameMain.data;
        TrackRenderer.Reset();
    }

    /// <summary>
    /// Clearing registered makes Update and Draw return early until Register runs again.
    /// </summary>
    internal static void Dispose()
    {
        OrbitalFacilityAttachments.Dispose();
        OrbitalRingBraces.Dispose();
        OrbitalTrackAppearance.Clear();
        TrackRenderer.Dispose();
        registered = false;
    }
}
}
