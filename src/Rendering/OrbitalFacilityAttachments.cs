/*
 * Builds and draws geometry around the equatorial belt rings of the local planet: seats on each
 * completed band beside facility slots, plus supports and beam or power bays where a facility
 * occupies a slot. Update scans every slot into SlotState snapshots every quarter second. When a
 * scan differs from the latest snapshot, a new AttachmentBuild starts, and AdvanceBuild steps its
 * Rebuild enumerator under a shared time budget, so meshes are made over many frames. Slots are
 * grouped into longitude cells per ring, and a cell whose slots are unchanged shares its meshes
 * with the published build instead of being rebuilt. A finished build replaces the published one,
 * whose unshared meshes are destroyed; Draw renders only the published build, picking a detail
 * level by camera altitude.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using ProjectOrbitalRing.Patches.Logic.OrbitalRing;
using UnityEngine;
using UnityEngine.Rendering;
using Vector3 = UnityEngine.Vector3;

namespace ProjectOrbitalRing.Rendering
{
    /// <summary>Distance-appropriate procedural facilities attached around native belt bands.</summary>
    static class OrbitalFacilityAttachments
    {
        /// <summary>
        /// Orthographic size at which Draw switches to the distant level; UseDistantGeometry widens
        /// it by 8 either way for hysteresis.
        /// </summary>
        const float DistantOrthographicSize = 120f;
        /// <summary>
        /// Camera height above the planet's real radius at which perspective views switch to the
        /// distant level, with a 12-unit hysteresis band.
        /// </summary>
        const float DistantCameraAltitude = 160f;
        /// <summary>
        /// Must equal the number of Surface values, since every per-surface array is sized by it
        /// and indexed by the enum's value.
        /// </summary>
        const int SurfaceCount = 14;

        /// <summary>
        /// Each value indexes the per-surface mesh and material arrays; the three beam guide values
        /// must stay consecutive because Draw and IsSignalSurface test them as a range.
        /// </summary>
        internal enum Surface { Armor, Recess, Metal, ServiceLight, BeamLight, PowerLight, Ceramic, Conductor, BeamGuide0, BeamGuide1, BeamGuide2, PowerPanel, ConnectedLight, UnavailableLight }
        /// <summary>
        /// Chunks holds one mesh per cell that has triangles for this surface; Combined stays null
        /// when there is at most one chunk, and Draw then falls back to the chunks.
        /// </summary>
        struct SurfaceMeshes { internal Mesh Combined; internal List<Mesh> Chunks; }
        /// <summary>
        /// Immutable snapshot of one facility slot, compared field by field to decide whether
        /// geometry must be rebuilt.
        /// </summary>
        readonly struct SlotState
        {
            internal readonly int Ring, Slot;
            internal readonly EntityData Facility;
            internal readonly int Tracks;
            internal readonly bool Available;
            internal SlotState(PlanetFactory factory, int ringIndex, int slot, EquatorRing ring, int functionalTracks)
            {
                Ring = ringIndex; Slot = slot;
                // ResolveEntity returns 0 when the slot has no valid entity, so Facility is then
                // entity pool entry 0, and Facility.id tells occupied slots from vacant ones.
                Facility = factory.entityPool[ResolveEntity(factory, ring, slot)];
                Available = OrbitalTextureLayout.IsFacilitySlotAvailable(factory.planet, ringIndex, slot);
                // Tracks is a bit set: 1 for a complete inside band, 2 for a complete outside
                // band, and 4 or 8 for functional tracks, which count only when a facility
                // occupies the slot; the result is masked by the enabled attachment tracks. For
                // example, both bands complete, a facility present, functionalTracks 4 and a mask
                // of 7 give 7.
                Tracks = ((ring.isInsideRingComplete ? 1 : 0) | (ring.isOutsideRingComplete ? 2 : 0) | (Facility.id > 0 ? functionalTracks : 0)) & RemodelSettings.AttachmentTracks;
            }
            /// <summary>
            /// For vacant slots the facility's model, position and rotation are ignored, so only
            /// occupancy and band changes matter there.
            /// </summary>
            internal bool Matches(SlotState other)
            {
                return Ring == other.Ring && Slot == other.Slot && Tracks == other.Tracks && Available == other.Available && Facility.id == other.Facility.id
                    && (Facility.id == 0 || (Facility.protoId == other.Facility.protoId && Facility.modelIndex == other.Facility.modelIndex && Facility.pos == other.Facility.pos && Facility.rot == other.Facility.rot));
            }
        }
        /// <summary>
        /// One longitude cell of a ring, holding the slots that fall in it and one near and one
        /// distant mesh per surface, null where the surface got no triangles.
        /// </summary>
        sealed class Region
        {
            internal readonly List<SlotState> Slots;
            internal readonly Mesh[] Near = new Mesh[SurfaceCount], Distant = new Mesh[SurfaceCount];
            internal Region(List<SlotState> slots) { Slots = slots; }
        }
        /// <summary>
        /// One complete snapshot of all slots and the meshes built from it; a build may share
        /// regions and combined meshes with the published one, which is why Release takes a
        /// retained build.
        /// </summary>
        sealed class AttachmentBuild
        {
            internal PlanetFactory Factory;
            internal SlotState[] Slots;
            internal Dictionary<int, Region> Regions;
            /// <summary>
            /// Enumerator over Rebuild, stepped by AdvanceBuild; set to null once the build is
            /// published.
            /// </summary>
            internal IEnumerator<object> Work;
            internal readonly SurfaceMeshes[] Near = new SurfaceMeshes[SurfaceCount], Distant = new SurfaceMeshes[SurfaceCount];
        }
        /// <summary>
        /// Reused scan buffer; ObserveSlots copies it into the build's own array, so it can be
        /// cleared on every probe.
        /// </summary>
        static readonly List<SlotState> pending = new List<SlotState>();
        static readonly List<Mesh> drawMeshes = new List<Mesh>();
        static readonly Material[] materials = new Material[SurfaceCount];
        /// <summary>
        /// Shared property block, cleared and refilled per surface before that surface's draw
        /// calls.
        /// </summary>
        static readonly MaterialPropertyBlock lighting = new MaterialPropertyBlock();
        static PlanetFactory observedFactory;
        static Camera detailCamera;
        static bool useDistantGeometry;
        /// <summary>
        /// Per-slot counts of interior transport and photon catapult belts, two entries per slot;
        /// null until the first scan after a Clear indexes the belt pool.
        /// </summary>
        static int[] localTrackCounts;
        /// <summary>
        /// Unscaled time of the next scan; setting it to 0 forces a scan on the next Update.
        /// </summary>
        static float nextProbe;
        /// <summary>
        /// build is the snapshot still being made and published the finished one that Draw renders;
        /// both can exist at once.
        /// </summary>
        static AttachmentBuild build, published;

        internal static void Update()
        {
            if (!RemodelSettings.FacilityAttachments || !RemodelSettings.AnyTrack) return;
            PlanetFactory factory = GameMain.isRunning ? GameMain.localPlanet?.factory : null;
            if (factory == null)
            {
                if (observedFactory != null) Clear();
                return;
            }
            // Switching factories drops all geometry and track counts before the new factory is
            // observed.
            if (factory != observedFactory)
            {
                Clear();
                observedFactory = factory;
            }
            // Scans are throttled to one per quarter second of unscaled time unless
            // UpdateTrackPresence resets nextProbe; building still advances every frame.
            if (Time.unscaledTime >= nextProbe) ObserveSlots(factory);
            AdvanceBuild(factory);
        }

        static void ObserveSlots(PlanetFactory factory)
        {
            nextProbe = Time.unscaledTime + 0.25f;
            // Without ring data pending stays empty, so any existing geometry is replaced by an
            // empty build.
            var rings = OrbitalStationManager.Instance.GetPlanetOrbitalRingData(factory.planetId);
            pending.Clear();
            if (rings != null)
            {
                var layout = PosTool.GetLayout(factory.planet);
                if (localTrackCounts == null) IndexLocalTracks(factory, layout);
                for (int ring = 0; ring < rings.Rings.Count; ring++)
                {
                    EquatorRing equator = rings.Rings[ring];
                    for (int slot = 0; slot < equator.Capacity; slot++)
                    {
                        // Two track entries per slot, laid out ring by ring with StationCapacity
                        // slots per ring; with capacity 40, ring 1 slot 3 gives (40 + 3) * 2 = 86,
                        // the interior count at 86 and the catapult count at 87.
                        int track = (ring * layout.StationCapacity + slot) * 2;
                        // Bit 4 marks an interior transport track at the slot and bit 8 a photon
                        // catapult track; slots past the indexed range get neither.
                        int functionalTracks = track < localTrackCounts.Length
                            ? (localTrackCounts[track] > 0 ? 4 : 0) | (localTrackCounts[track + 1] > 0 ? 8 : 0) : 0;
                        pending.Add(new SlotState(factory, ring, slot, equator, functionalTracks));
                    }
                }
            }
            // Compares against the in-progress build when there is one, so an unchanged scan
            // neither restarts it nor starts a duplicate; with no geometry at all, an empty scan
            // matches and does nothing.
            if (SlotsMatch(pending, (build ?? published)?.Slots ?? Array.Empty<SlotState>())) return;
            // Always build the complete current scan as the replacement.
            CancelBuild();
            // Grouping is done against the published build so unchanged cells share its meshes;
            // pending is copied so later scans don't alter this snapshot.
            var candidate = new AttachmentBuild { Factory = factory, Slots = pending.ToArray(), Regions = GroupSlots(factory, pending, published) };
            candidate.Work = Rebuild(candidate).GetEnumerator();
            build = candidate;
        }

        static void AdvanceBuild(PlanetFactory factory)
        {
            // Each MoveNext is one small unit of work; the loop stops when the shared budget is
            // spent and resumes on a later frame.
            while (build != null && OrbitalMeshBuildBudget.HasBuildBudget)
            {
                AttachmentBuild current = build;
                long started = Stopwatch.GetTimestamp();
                try
                {
                    // continue still runs the finally block, so the time of each step is recorded.
                    if (current.Work.MoveNext()) continue;
                    // Slots that changed while the old snapshot was building remain current.
                    ObserveSlots(factory);
                    // If the rescan differed, ObserveSlots has already cancelled this build and
                    // started another, so the finished one is discarded; otherwise it is
                    // published.
                    if (build == current)
                    {
                        current.Work.Dispose();
                        current.Work = null;
                        // The old published build is released before the swap, keeping the regions
                        // and combined meshes it shares with current, which now owns them.
                        Release(published, current);
                        published = current;
                        build = null;
                    }
                }
                catch
                {
                    // Cancels only if this build is still the current one, then rethrows; the
                    // finally block still records the time.
                    if (build == current) CancelBuild();
                    throw;
                }
                finally { OrbitalMeshBuildBudget.RecordBuildTime(started); }
            }
        }

        /// <summary>
        /// Drops the in-progress build while keeping any meshes it shares with the published one.
        /// </summary>
        static void CancelBuild()
        {
            Release(build, published);
            build = null;
        }

        /// <summary>
        /// Destroys the meshes owned by geometry, skipping each combined mesh and each region that
        /// is the same object in retained; regions are matched by key and then compared by
        /// reference.
        /// </summary>
        static void Release(AttachmentBuild geometry, AttachmentBuild retained = null)
        {
            if (geometry == null) return;
            geometry.Work?.Dispose();
            for (int surface = 0; surface < SurfaceCount; surface++)
            {
                if (!ReferenceEquals(geometry.Near[surface].Combined, retained?.Near[surface].Combined))
                    UnityEngine.Object.Destroy(geometry.Near[surface].Combined);
                if (!ReferenceEquals(geometry.Distant[surface].Combined, retained?.Distant[surface].Combined))
                    UnityEngine.Object.Destroy(geometry.Distant[surface].Combined);
            }
            foreach (KeyValuePair<int, Region> pair in geometry.Regions)
            {
                if (retained != null && retained.Regions.TryGetValue(pair.Key, out Region retainedRegion)
                    && ReferenceEquals(pair.Value, retainedRegion)) continue;
                for (int surface = 0; surface < SurfaceCount; surface++)
                {
                    UnityEngine.Object.Destroy(pair.Value.Near[surface]);
                    UnityEngine.Object.Destroy(pair.Value.Distant[surface]);
                }
            }
        }

        /// <summary>
        /// Order-sensitive: both lists must hold the same slots in the same order, which the scan
        /// and the grouping keep by walking slots in ascending order.
        /// </summary>
        static bool SlotsMatch(IReadOnlyList<SlotState> first, IReadOnlyList<SlotState> second)
        {
            if (first.Count != second.Count) return false;
            for (int index = 0; index < first.Count; index++)
                if (!first[index].Matches(second[index])) return false;
            return true;
        }

        static Dictionary<int, Region> GroupSlots(PlanetFactory factory, List<SlotState> slots, AttachmentBuild previous)
        {
            const float circumference = Mathf.PI * 2f;
            // Cells are about 64 units wide along a circle 64 units above the real radius; for a
            // radius of 200 that is ceil(2π × 264 / 64) = 26 columns per ring.
            int columns = Mathf.CeilToInt(circumference * (factory.planet.realRadius + 64f)
                / 64f);
            var regions = new Dictionary<int, List<SlotState>>();
            foreach (SlotState slot in slots)
            {
                // Slots with no enabled track get no geometry and belong to no cell.
                if (slot.Tracks == 0) continue;
                float longitude = OrbitalTextureLayout.FacilityLongitude(factory.planet, slot.Slot);
                // The key is ring × columns + column, so each ring has its own key range;
                // longitude is wrapped into [0, 2π) first. With 26 columns, ring 1 at longitude π
                // gives 26 + 13 = 39.
                int region = slot.Ring * columns + Mathf.FloorToInt(Mathf.Repeat(longitude, circumference) * columns / circumference);
                if (!regions.TryGetValue(region, out List<SlotState> members))
                    regions.Add(region, members = new List<SlotState>());
                members.Add(slot);
            }
            // Retain the previous region only when its complete membership and state
            // are unchanged. Otherwise the replacement snapshot builds a private copy.
            var grouped = new Dictionary<int, Region>(regions.Count);
            foreach (KeyValuePair<int, List<SlotState>> entry in regions)
            {
                Region region = previous != null && previous.Regions.TryGetValue(entry.Key, out Region retained)
                    && SlotsMatch(entry.Value, retained.Slots) ? retained : new Region(entry.Value);
                grouped.Add(entry.Key, region);
            }
            return grouped;
        }

        /// <summary>
        /// Maps a ring slot to an entity id, returning 0 for empty slots and for ids that are out
        /// of range or whose entity pool entry does not carry the same id.
        /// </summary>
        static int ResolveEntity(PlanetFactory factory, EquatorRing ring, int slot)
        {
            var entry = ring.GetPair(slot);
            int objectId = entry.Item2;
            if (objectId <= 0) return 0;
            int entityId;
            // Stations and assemblers store pool indices that must be translated to entity ids;
            // any other type is taken as an entity id directly.
            if (entry.Item3 == EquatorRing.StationType.Station)
            {
                var station = factory.transport.stationPool;
                entityId = objectId < station.Length && station[objectId] != null ? station[objectId].entityId : 0;
            }
            else if (entry.Item3 == EquatorRing.StationType.Assembler)
            {
                var assemblers = factory.factorySystem.assemblerPool;
                entityId = objectId < assemblers.Length ? assemblers[objectId].entityId : 0;
            }
            else entityId = objectId;
            return entityId > 0 && entityId < factory.entityPool.Length && factory.entityPool[entityId].id == entityId ? entityId : 0;
        }

        /// <summary>
        /// Keeps localTrackCounts in step with belt edits by moving one count from the old item and
        /// position to the new one; a count that reaches or leaves zero changes a slot's functional
        /// tracks, so a rescan is requested.
        /// </summary>
        internal static void UpdateTrackPresence(PlanetFactory factory, int previousItem, Vector3 previousPosition,
            int currentItem, Vector3 currentPosition)
        {
            // Ignored until the observed factory has indexed its belts; IndexLocalTracks counts
            // the current state at that point.
            if (factory != observedFactory || localTrackCounts == null) return;
            var layout = PosTool.GetLayout(factory.planet);
            int previous = TrackSlotIndex(factory.planet, layout, previousItem, previousPosition);
            int current = TrackSlotIndex(factory.planet, layout, currentItem, currentPosition);
            // Equal indices, including both being -1, mean no count changes.
            if (previous == current) return;
            if (previous >= 0 && --localTrackCounts[previous] == 0) nextProbe = 0f;
            if (current >= 0 && localTrackCounts[current]++ == 0) nextProbe = 0f;
        }

        /// <summary>
        /// Counts qualifying belts once per belt pool entry; index 0 is skipped, and entries whose
        /// belt and entity ids don't point back at each other are not counted.
        /// </summary>
        static void IndexLocalTracks(PlanetFactory factory, PosTool.OrbitalRingLayout layout)
        {
            localTrackCounts = new int[layout.StationCapacity * layout.StationRingCount * 2];
            CargoTraffic traffic = factory.cargoTraffic;
            for (int index = 1; index < traffic.beltCursor; index++)
            {
                ref BeltComponent belt = ref traffic.beltPool[index];
                if (belt.id != index || belt.entityId <= 0 || belt.entityId >= factory.entityPool.Length) continue;
                ref EntityData entity = ref factory.entityPool[belt.entityId];
                if (entity.id != belt.entityId || entity.beltId != index) continue;
                int slot = TrackSlotIndex(factory.planet, layout, entity.protoId, entity.pos);
                if (slot >= 0) localTrackCounts[slot]++;
            }
        }

        /// <summary>
        /// Returns the localTrackCounts index for a belt of one of the two orbital track items, or
        /// -1 when the item is another kind, the position is on no ring, or the belt is more than
        /// 14 units of arc from its nearest slot's seat.
        /// </summary>
        static int TrackSlotIndex(PlanetData planet, PosTool.OrbitalRingLayout layout, int itemId, Vector3 position)
        {
            if (itemId != TrackDefinition.OrbitalInteriorTransportId && itemId != TrackDefinition.OrbitalPhotoncatapultId) return -1;
            int ring = PosTool.CalculateRingPosMark(position, layout).Item2;
            if (ring < 0) return -1;
            float coordinate = OrbitalTextureLayout.FacilityCoordinate(planet, position);
            // Rounds to the nearest slot and wraps it into the ring's capacity.
            int slot = Mathf.RoundToInt(coordinate) % layout.StationCapacity;
            float seatLongitude = OrbitalTextureLayout.FacilityLongitude(planet, slot);
            float actualLongitude = Mathf.Atan2(position.z, position.x);
            // DeltaAngle gives the signed shortest angle in degrees, which is converted back to
            // radians and scaled by the distance from the polar axis to give an arc length; 2° off
            // at a distance of 300 is about 10.5 units, inside the 14-unit limit.
            float arcLength = Mathf.DeltaAngle(seatLongitude * Mathf.Rad2Deg, actualLongitude * Mathf.Rad2Deg) * Mathf.Deg2Rad
                * new Vector2(position.x, position.z).magnitude;
            // Interior transport takes the even entry and photon catapult the odd one.
            int track = itemId == TrackDefinition.OrbitalInteriorTransportId ? 0 : 1;
            return Mathf.Abs(arcLength) <= 14f ? (ring * layout.StationCapacity + slot) * 2 + track : -1;
        }

        /// <summary>
        /// Iterator stepped by AdvanceBuild: it builds meshes for new cells, then the combined
        /// batches, then the uploads, yielding after each small piece of work so that no single
        /// step runs long.
        /// </summary>
        static IEnumerable<object> Rebuild(AttachmentBuild candidate)
        {
            var uploads = new List<Mesh>();
            foreach (KeyValuePair<int, Region> entry in candidate.Regions)
            {
                Region region = entry.Value;
                // Grouping returns the retained region for an unchanged cell; it keeps its meshes.
                if (published != null && published.Regions.TryGetValue(entry.Key, out Region retained)
                    && ReferenceEquals(region, retained)) continue;
                // Level 0 is the near detail and level 1 the distant detail; every slot writes
                // into both.
                var near = new OrbitalAttachmentMesh[SurfaceCount];
                var distant = new OrbitalAttachmentMesh[SurfaceCount];
                for (int index = 0; index < SurfaceCount; index++)
                {
                    near[index] = new OrbitalAttachmentMesh(0);
                    distant[index] = new OrbitalAttachmentMesh(1);
                }
                var levels = new[] { near, distant };
                foreach (SlotState slot in region.Slots)
                    foreach (object step in BuildSlot(candidate.Factory, slot, levels)) yield return step;
                for (int level = 0; level < levels.Length; level++)
                {
                    Mesh[] meshes = level == 0 ? region.Near : region.Distant;
                    for (int index = 0; index < meshes.Length; index++)
                    {
                        // A surface with no triangles leaves a null entry, which CombineSurfaces
                        // skips.
                        if (levels[level][index].TriangleCount == 0) continue;
                        // The flag passed to Build is set only for the power panel surface.
                        Mesh mesh = levels[level][index].Build(index == (int)Surface.PowerPanel);
                        meshes[index] = mesh;
                        mesh.name = SurfaceName(index, level != 0) + ".Chunk." + entry.Key;
                        // Uploads are deferred to the end so each one is its own step.
                        uploads.Add(mesh);
                        yield return null;
                    }
                }
            }
            // Retain private geometry per cell, then retain the combined batch per level.
            foreach (bool distant in new[] { false, true })
                foreach (object step in CombineSurfaces(candidate, distant)) yield return step;
            foreach (Mesh mesh in uploads)
            {
                // Passing false keeps the mesh readable on the CPU; these chunks can be retained
                // by a later build and passed to Combine again.
                mesh.UploadMeshData(false);
                yield return null;
            }
        }

        /// <summary>
        /// For each surface, gathers that level's chunk from every cell, then merges them into one
        /// mesh when there are at least two, reusing the published combined mesh when the chunk
        /// list holds the same objects in the same order.
        /// </summary>
        static IEnumerable<object> CombineSurfaces(AttachmentBuild candidate, bool distant)
        {
            SurfaceMeshes[] destination = distant ? candidate.Distant : candidate.Near;
            SurfaceMeshes[] previous = distant ? published?.Distant : published?.Near;
            for (int index = 0; index < destination.Length; index++)
            {
                var chunks = new List<Mesh>();
                destination[index].Chunks = chunks;
                foreach (Region region in candidate.Regions.Values)
                {
                    Mesh mesh = (distant ? region.Distant : region.Near)[index];
                    if (mesh != null) chunks.Add(mesh);
                }
                // With zero or one chunk Combined stays null, and Draw uses the chunks directly.
                if (chunks.Count > 1)
                {
                    if (previous != null && MeshesMatch(chunks, previous[index].Chunks))
                        destination[index].Combined = previous[index].Combined;
                    else
                    {
                        Mesh combined = OrbitalMeshBuffers.Combine(SurfaceName(index, distant), chunks);
                        destination[index].Combined = combined;
                        // Passing true drops the CPU copy; combined meshes are only drawn here and
                        // never handed to Combine.
                        combined.UploadMeshData(true);
                        yield return null;
                    }
                }
            }
        }

        static string SurfaceName(int index, bool distant)
            => "OrbitalRing.FacilityAttachments." + (Surface)index + (distant ? ".Distant" : ".Near");

        /// <summary>
        /// Compares by reference: a rebuilt cell yields new mesh objects, so any rebuilt cell
        /// forces a new combined mesh.
        /// </summary>
        static bool MeshesMatch(List<Mesh> first, List<Mesh> second)
        {
            if (first.Count != second.Count) return false;
            for (int index = 0; index < first.Count; index++)
                if (!ReferenceEquals(first[index], second[index])) return false;
            return true;
        }

        /// <summary>
        /// Adds one slot's geometry to both detail levels: seats on each enabled band, then
        /// supports and bays for occupied slots.
        /// </summary>
        static IEnumerable<object> BuildSlot(PlanetFactory factory, SlotState slot, OrbitalAttachmentMesh[][] levels)
        {
            bool occupied = slot.Facility.id > 0;
            // Seats show as connected when a facility occupies the slot, otherwise as vacant or
            // unavailable.
            OrbitalFacilityGeometry.SeatState seatState = occupied ? OrbitalFacilityGeometry.SeatState.Connected
                : slot.Available ? OrbitalFacilityGeometry.SeatState.Vacant
                : OrbitalFacilityGeometry.SeatState.Unavailable;
            Vector2 seatLongitudes = OrbitalFacilityGeometry.SeatLongitudes(factory, slot.Slot);
            // Band numbers 1 and 2 coincide with the Tracks bits for the inside and outside bands.
            for (int band = 1; band <= 2; band++)
            {
                if ((slot.Tracks & band) == 0) continue;
                for (int side = 0; side < 2; side++)
                {
                    Vector3 center = OrbitalTextureLayout.TrackCenter(factory, slot.Ring, band, seatLongitudes[side], TrackDefinition.OrbitalTransportId);
                    Vector3 up = center.normalized;
                    // along is the horizontal tangent, reversed for side 0, and across is
                    // perpendicular to both along and up, giving each seat its own frame.
                    Vector3 along = (Vector3.Cross(up, Vector3.up).normalized) * (side == 0 ? -1 : 1);
                    Vector3 across = Vector3.Cross(along, up).normalized;
                    foreach (OrbitalAttachmentMesh[] surfaces in levels)
                        OrbitalFacilityGeometry.Seat(surfaces, center, across, up, along, seatState);
                    yield return null;
                }
            }
            // Vacant and unavailable slots get seats only.
            if (!occupied) yield break;
            float longitude = OrbitalTextureLayout.FacilityLongitude(factory.planet, slot.Slot);
            // Supports need at least one band; beam and power bays depend on bits 4 and 8, which
            // are set only for occupied slots with functional tracks.
            if ((slot.Tracks & 3) != 0)
                foreach (object step in OrbitalFacilityGeometry.Support(levels, factory, slot.Ring,
                    longitude, slot.Facility, slot.Tracks, seatLongitudes)) yield return step;
            if ((slot.Tracks & 4) != 0)
                foreach (object step in OrbitalFacilityBays.Beam(levels, factory, slot.Ring, longitude,
                    slot.Facility)) yield return step;
            if ((slot.Tracks & 8) != 0)
                foreach (object step in OrbitalFacilityBays.Power(levels, factory, slot.Ring, longitude,
                    slot.Facility)) yield return step;
        }

        /// <summary>
        /// Draws the published build only, so a build in progress never shows; skips when the
        /// factory isn't the observed one or its factory model isn't rendering entities.
        /// </summary>
        internal static void Draw(PlanetFactory factory, Camera camera)
        {
            AttachmentBuild geometry = published;
            FactoryModel model = factory?.planet?.factoryModel;
            if (geometry == null || factory != observedFactory || camera == null || model == null
                || model.disableFactoryEntities || model.gpuiManager == null
                || !model.gpuiManager.renderEntity) return;
            // This radius, 2 units below the real radius, is what the visibility test receives.
            float planetRadius = factory.planet.realRadius - 2f;
            // Hysteresis keeps the detail level stable while the camera altitude
            // hovers around the threshold.
            bool distant = UseDistantGeometry(camera, factory.planet.realRadius);
            bool castShadow = QualitySettings.shadows != ShadowQuality.Disable;
            SurfaceMeshes[] surfaces = distant ? geometry.Distant : geometry.Near;
            for (int surfaceIndex = 0; surfaceIndex < surfaces.Length; surfaceIndex++)
            {
                List<Mesh> meshes = surfaces[surfaceIndex].Chunks;
                if (meshes.Count == 0) continue;
                bool track = surfaceIndex >= (int)Surface.BeamGuide0 && surfaceIndex <= (int)Surface.BeamGuide2;
                bool signal = IsSignalSurface((Surface)surfaceIndex);
                Material material = MaterialFor((Surface)surfaceIndex);
                lighting.Clear();
                TrackLighting.Apply(lighting);
                if (signal)
                {
                    Color tint = SignalTint((Surface)surfaceIndex);
                    // Unavailable lights stay at a constant intensity of 1; other signal surfaces
                    // pulse between 1.05 and 1.35.
                    float intensity = surfaceIndex == (int)Surface.UnavailableLight ? 1f : 1.2f + Mathf.Sin(Time.time * 1.4f) * 0.15f;
                    if (track)
                    {
                        // Each beam guide lane pulses with its own phase offset.
                        int lane = surfaceIndex - (int)Surface.BeamGuide0;
                        // Lanes are a third of a cycle apart; execution runs from 0 to 1, and
                        // cubing it gives a short bright peak, so intensity spans 0.8 to 2.9, with
                        // execution 0.5 giving about 1.06.
                        float execution = 0.5f + Mathf.Sin(Time.time * 2.2f - lane * Mathf.PI * 2f / 3f) * 0.5f;
                        intensity = 0.8f + Mathf.Pow(execution, 3f) * 2.1f;
                    }
                    lighting.SetColor("_EmissionColor", tint * intensity);
                }
                // Shadows are cast from the distant level only, as a shadow-only pass.
                SurfaceMeshes combinedSurface = published.Distant[surfaceIndex];
                // Signal surfaces cast no shadow; with a single chunk Combined is null and that
                // chunk is drawn instead.
                if (castShadow && !signal && combinedSurface.Chunks.Count > 0)
                    Graphics.DrawMesh(combinedSurface.Combined ?? combinedSurface.Chunks[0], Matrix4x4.identity,
                        material, 0, camera, 0, lighting, ShadowCastingMode.ShadowsOnly, false);
                // Cull each chunk, then draw the combined batch when enough of it is visible.
                drawMeshes.Clear();
                foreach (Mesh mesh in meshes)
                    if (OrbitalRenderBounds.IsVisible(camera, mesh.bounds, planetRadius))
                        drawMeshes.Add(mesh);
                // The combined batch is used when more than a third of the chunks are visible:
                // with 10 chunks, 4 visible gives 12 > 10 and draws the batch, while 3 visible
                // draws those 3 separately.
                if (surfaces[surfaceIndex].Combined != null && drawMeshes.Count * 3 > meshes.Count)
                {
                    Graphics.DrawMesh(surfaces[surfaceIndex].Combined, Matrix4x4.identity, material,
                        0, camera, 0, lighting, ShadowCastingMode.Off, !signal);
                    continue;
                }
                foreach (Mesh mesh in drawMeshes)
                    Graphics.DrawMesh(mesh, Matrix4x4.identity, material, 0, camera, 0, lighting,
                        ShadowCastingMode.Off, !signal);
            }
        }

        /// <summary>
        /// Picks the detail level with hysteresis; the state belongs to the last camera seen, so a
        /// new camera starts from a plain threshold test. Perspective altitude is the camera's
        /// distance from the world origin minus the radius.
        /// </summary>
        static bool UseDistantGeometry(Camera camera, float planetRadius)
        {
            float cameraAltitude = camera.orthographic ? camera.orthographicSize : camera.transform.position.magnitude - planetRadius;
            float threshold = camera.orthographic ? DistantOrthographicSize : DistantCameraAltitude;
            float band = camera.orthographic ? 8f : 12f;
            if (detailCamera != camera)
            {
                detailCamera = camera;
                useDistantGeometry = cameraAltitude >= threshold;
            }
            else if (useDistantGeometry) useDistantGeometry = cameraAltitude >= threshold - band;
            else useDistantGeometry = cameraAltitude >= threshold + band;
            return useDistantGeometry;
        }

        /// <summary>
        /// Materials are created on first use per surface and kept across Clear; only Dispose
        /// destroys them.
        /// </summary>
        static Material MaterialFor(Surface surface)
        {
            int index = (int)surface;
            if (materials[index] == null) materials[index] = TrackModelAssets.CreateMaterial("facility-" + surface);
            return materials[index];
        }

        static bool IsSignalSurface(Surface surface) => surface == Surface.ServiceLight || surface == Surface.BeamLight
            || surface == Surface.PowerLight || surface == Surface.ConnectedLight || surface == Surface.UnavailableLight || (surface >= Surface.BeamGuide0 && surface <= Surface.BeamGuide2);

        /// <summary>
        /// BeamLight and the beam guides all fall through to the default purple.
        /// </summary>
        static Color SignalTint(Surface surface)
        {
            switch (surface)
            {
                case Surface.ServiceLight: return new Color(1f, 0.58f, 0.09f);
                case Surface.PowerLight: case Surface.ConnectedLight: return new Color(0.10f, 0.95f, 0.26f);
                case Surface.UnavailableLight: return new Color(0.12f, 0.13f, 0.14f);
                default: return new Color(0.62f, 0.27f, 1f);
            }
        }

        /// <summary>
        /// Resets everything tied to the observed factory. CancelBuild runs first, while published
        /// still marks what is shared, so meshes shared by both builds are destroyed once, through
        /// published.
        /// </summary>
        internal static void Clear()
        {
            CancelBuild();
            Release(published);
            published = null;
            drawMeshes.Clear();
            pending.Clear();
            observedFactory = null;
            detailCamera = null;
            useDistantGeometry = false;
            nextProbe = 0f;
            // Dropping the counts makes the next scan reindex the belt pool.
            localTrackCounts = null;
        }

        /// <summary>
        /// Clear, plus destroying the cached materials that Clear keeps.
        /// </summary>
        internal static void Dispose()
        {
            Clear();
            for (int index = 0; index < materials.Length; index++)
            {
                if (materials[index] != null) UnityEngine.Object.Destroy(materials[index]);
                materials[index] = null;
            }
        }
    }
}
