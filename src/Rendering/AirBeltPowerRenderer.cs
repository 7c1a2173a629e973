/*
 * Draws air-belt support models, junction beams and scrolling direction lanes on top of the game's
 * belt rendering, hooked into CargoTraffic through Harmony. The change hooks only mark belts dirty
 * in a per-CargoTraffic PowerState. Draw then works through two queues within a shared build
 * budget: first it recomputes each dirty belt's cached supports, anchors and junction, then it
 * rebuilds the meshes of each 64 m cell whose belts changed. Placement reads the rendered anchor
 * nodes from the private beltRenderingBatch array, so supports follow the drawn curve.
 * DestroyRenderingBatches frees a state's meshes, and when the last state goes it also frees the
 * shared materials.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ProjectOrbitalRing.Rendering;

// Adds complete double supports to valid air-belt straights, corners, and splits.
// Support meshes are shared and are rebuilt in 64 m spatial chunks only when
// connected belts change.
[HarmonyPatch]
static class AirBeltPowerRenderer
{
    /// <summary>
    /// Keys are held weakly, so a state does not keep its CargoTraffic alive. A state is only
    /// created when an air belt changes, so traffic that never had an air belt is never processed
    /// or drawn here.
    /// </summary>
    static readonly ConditionalWeakTable<CargoTraffic, PowerState> states = new();
    /// <summary>
    /// Accessor for the private beltRenderingBatch array. TryAnchorSpan reads each belt's anchor
    /// nodes (pos, rot, t) from it.
    /// </summary>
    static readonly AccessTools.FieldRef<CargoTraffic, BeltRenderingBatch[]> renderingBatches = AccessTools.FieldRefAccess<CargoTraffic, BeltRenderingBatch[]>("beltRenderingBatch");
    /// <summary>
    /// Reused on every Draw call so that culling does not allocate.
    /// </summary>
    static readonly Plane[] frustum = new Plane[6];
    /// <summary>
    /// One property block serves every direction draw. Its _MainTex_ST is overwritten before each
    /// DrawMesh call.
    /// </summary>
    static readonly MaterialPropertyBlock directionProperties = new();
    static readonly int textureTransform = Shader.PropertyToID("_MainTex_ST");
    /// <summary>
    /// Grid supports land where the belt crosses a multiple of this value along its dominant world
    /// axis, for example x = 24 or x = 36.
    /// </summary>
    const float SupportSpacing = 12f;
    // Follow a rendered belt corner only beyond this exact turning angle.
    const float CornerAngle = 12f;
    // Keeps a hidden corner support from looking double on one lateral side.
    const float CornerSpacing = 2f;
    // Follow pitch or drop beyond this exact value, measured over a local span.
    const float GradeBreakAngle = 3f;
    /// <summary>
    /// Clearance used when a corner comes from a grade break. It is smaller than CornerSpacing, so
    /// supports at pitch changes may sit closer together.
    /// </summary>
    const float GradeSupportSpacing = .65f;
    /// <summary>
    /// Slot 0 is the head, 1 the tail, 2 a corner or a multi-input centre, and 3 the grid support.
    /// </summary>
    const int SupportSlots = 4;
    /// <summary>
    /// Anchor t units per texture repeat. The same value scales the lane's V coordinate and the
    /// scroll offset in Draw, so the scroll keeps pace with the texture.
    /// </summary>
    const float DirectionTexturePeriod = 80f;
    const float CellSize = 64f;
    /// <summary>
    /// Chunks nearer than this draw the lod0 support model; chunks farther away draw lod1.
    /// </summary>
    const float DetailedDistance = 70f;
    /// <summary>
    /// Chunks farther than this are not drawn at all.
    /// </summary>
    const float VisibleDistance = 150f;
    /// <summary>
    /// Corner and grid supports within this radius of a belt that has two or more inputs are
    /// dropped.
    /// </summary>
    const float JunctionClearance = 1.2f;

    /// <summary>
    /// Scratch set of up to four supports for one belt. RefreshBelt resets only Mask before reuse,
    /// so Entries in unset slots may be stale and are never read.
    /// </summary>
    sealed class SupportGroup
    {
        internal int Mask;
        internal readonly Support[] Entries = new Support[SupportSlots];

        /// <summary>
        /// Slots are filled in FindSupports order (head, tail, corner, grid). A later support whose
        /// wire point lies within clearance of an earlier one is discarded. For example, a grid
        /// support 1.5 m from the head with clearance 2 is not added.
        /// </summary>
        internal void Add(int slot, Support support, float clearance)
        {
            // Distances are compared at the wire attachment point in each support's own frame, not
            // at the base.
            Vector3 height = new(AirBeltMesh.WireSide, AirBeltMesh.WireHeight, 0f);
            Vector3 point = support.Point(height);
            for (int i = 0; i < SupportSlots; i++)
                if ((Mask & 1 << i) != 0 && (Entries[i].Point(height) - point).sqrMagnitude < clearance * clearance) return;
            Entries[slot] = support;
            Mask |= 1 << slot;
        }

        /// <summary>
        /// Checks the masks first, then each set slot within 1e-4 m and .001 degrees. Unset slots
        /// are skipped, so stale entries never cause a mismatch.
        /// </summary>
        internal bool Matches(BeltGeometry previous)
        {
            if (Mask != previous.SupportMask) return false;
            for (int i = 0; i < SupportSlots; i++)
            {
                if ((Mask & 1 << i) == 0) continue;
                Support before = previous.Supports[i];
                Support after = Entries[i];
                if ((before.Position - after.Position).sqrMagnitude >= 1e-8f ||
                    Quaternion.Angle(before.Rotation, after.Rotation) >= .001f) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Cached result for one belt. Cell names the chunk whose Belts set holds this id, so
    /// RefreshBelt can unregister the belt from that chunk later.
    /// </summary>
    sealed class BeltGeometry
    {
        internal Vector3Int Cell;
        internal BeltAnchor[] Anchors;
        internal int Speed;
        internal Support[] Supports;
        internal int SupportMask;
        internal Junction Junction;

        /// <summary>
        /// Requires exact equality of speed, count and every anchor's t, pos and rot. When this
        /// holds, RefreshBelt keeps the old array, and that reference identity is later the signal
        /// that the lane is unchanged.
        /// </summary>
        internal bool MatchesDirection(BeltAnchor[] source, int first, int count, int speed)
        {
            if (Anchors == null || Speed != speed || Anchors.Length != count) return false;
            for (int i = 0; i < count; i++)
            {
                BeltAnchor before = Anchors[i];
                BeltAnchor after = source[first + i];
                if ((before.t != after.t || !before.pos.Equals(after.pos)) || !before.rot.Equals(after.rot)) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Detailed and Distant can be the same mesh in a junction-only chunk. DirectionSpeeds stays
    /// null until the first rebuild, and entry i gives the speed of submesh i of Directions.
    /// </summary>
    sealed class Chunk
    {
        internal Mesh Detailed;
        internal Mesh Distant;
        internal Mesh Directions;
        internal int[] DirectionSpeeds;
        internal Bounds Bounds;
        internal readonly HashSet<int> Belts = new();

        /// <summary>
        /// The fields are nulled after destruction so the chunk never holds destroyed meshes
        /// between rebuilds.
        /// </summary>
        internal void Free()
        {
            DestroyGeometry(Detailed, Distant, Directions);
            Detailed = null;
            Distant = null;
            Directions = null;
        }
    }

    /// <summary>
    /// Each dirty set pairs with a FIFO queue. The set stops duplicate entries, and Refresh removes
    /// an id from its set on dequeue so the id can be queued again.
    /// </summary>
    sealed class PowerState
    {
        internal readonly Dictionary<int, BeltGeometry> Belts = new();
        internal readonly SupportGroup SupportScratch = new();
        internal readonly Dictionary<Vector3Int, Chunk> Chunks = new();
        internal readonly HashSet<int> DirtyBelts = new();
        internal readonly Queue<int> BeltQueue = new();
        internal readonly HashSet<Vector3Int> DirtyCells = new();
        internal readonly Queue<Vector3Int> CellQueue = new();

        internal void Dirty(int beltId)
        {
            if (DirtyBelts.Add(beltId)) BeltQueue.Enqueue(beltId);
        }

        internal void Dirty(Vector3Int cell)
        {
            if (DirtyCells.Add(cell)) CellQueue.Enqueue(cell);
        }
    }

    /// <summary>
    /// One support frame. Point maps a local offset, such as the wire attachment, into world space.
    /// </summary>
    readonly struct Support
    {
        internal readonly Vector3 Position;
        internal readonly Quaternion Rotation;

        internal Support(Vector3 position, Quaternion rotation)
        {
            Position = position;
            Rotation = rotation;
        }

        internal Vector3 Point(Vector3 local) => Position + Rotation * local;
    }

    /// <summary>
    /// Number of live states. Free releases the shared materials when it reaches zero.
    /// </summary>
    static int stateCount;

    /// <summary>
    /// Used as the GetValue factory, so the count rises only when a state is actually added for a
    /// new traffic.
    /// </summary>
    static PowerState CreateState(CargoTraffic traffic)
    {
        stateCount++;
        return new PowerState();
    }

    /// <summary>
    /// A pool slot counts as a belt only when its stored id equals its index. Out-of-range ids and
    /// null pools give false.
    /// </summary>
    static bool IsBelt(CargoTraffic traffic, int beltId) => traffic?.beltPool != null && beltId > 0 &&
        beltId < traffic.beltPool.Length && traffic.beltPool[beltId].id == beltId;

    /// <summary>
    /// Runs after the game has updated the belt's renderer, so the anchors read later are current.
    /// A change to a non-air belt still dirties its neighbours once a state exists, because
    /// adjacent air belts read its connections.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(CargoTraffic), "AlterBeltRenderer")]
    static void Changed(CargoTraffic __instance, int beltId)
    {
        if (AirBeltAppearance.IsAirBelt(__instance, beltId)) states.GetValue(__instance, CreateState);
        if (states.TryGetValue(__instance, out PowerState state)) DirtyConnected(__instance, state, beltId);
    }

    /// <summary>
    /// As a prefix, this runs before the game's method, so the belt's connection ids are read as
    /// they were before removal.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(CargoTraffic), "RemoveBeltRenderer")]
    static void Removed(CargoTraffic __instance, int beltId)
    {
        if (states.TryGetValue(__instance, out PowerState state)) DirtyConnected(__instance, state, beltId);
    }

    /// <summary>
    /// A UV refresh changes anchor t values, which feed lane V coordinates and junction pivots, so
    /// every belt on the path is requeued.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(CargoTraffic), "RefreshPathUV")]
    static void PathCoordinatesChanged(CargoTraffic __instance, int pathId)
    {
        CargoPath path = __instance.GetCargoPath(pathId);
        if (path == null) return;
        if (states.TryGetValue(__instance, out PowerState state))
            foreach (int beltId in path.belts) DirtyNeighbor(__instance, state, beltId);
    }

    /// <summary>
    /// Dirties the belt, its four direct neighbours, and each neighbour's main input and output.
    /// That second hop is needed because a belt's corner preference and grade change read its main
    /// input's and output's anchors.
    /// </summary>
    static void DirtyConnected(CargoTraffic traffic, PowerState state, int beltId)
    {
        if (beltId <= 0 || beltId >= traffic.beltPool.Length) return;
        BeltComponent belt = traffic.beltPool[beltId];
        DirtyNeighbor(traffic, state, beltId);
        DirtyNeighbor(traffic, state, belt.outputId);
        DirtyNeighbor(traffic, state, belt.backInputId);
        DirtyNeighbor(traffic, state, belt.leftInputId);
        DirtyNeighbor(traffic, state, belt.rightInputId);
        // An edge between air belts can still use the downstream belt's
        // rendered grid. Refresh its supports when either member changes.
        DirtyCornerDependencies(traffic, state, belt.outputId);
        DirtyCornerDependencies(traffic, state, belt.backInputId);
        DirtyCornerDependencies(traffic, state, belt.leftInputId);
        DirtyCornerDependencies(traffic, state, belt.rightInputId);
    }

    /// <summary>
    /// The neighbour id is validated before its pool entry is read.
    /// </summary>
    static void DirtyCornerDependencies(CargoTraffic traffic, PowerState state, int beltId)
    {
        if (beltId <= 0 || beltId >= traffic.beltPool.Length ||
            traffic.beltPool[beltId].id != beltId) return;
        BeltComponent belt = traffic.beltPool[beltId];
        DirtyNeighbor(traffic, state, belt.mainInputId);
        DirtyNeighbor(traffic, state, belt.outputId);
    }

    /// <summary>
    /// A belt is queued if it is an air belt, if it already has cached geometry that may need
    /// clearing, or if it is a live belt whose output is an air belt, which can form a junction.
    /// </summary>
    static void DirtyNeighbor(CargoTraffic traffic, PowerState state, int beltId)
    {
        if ((AirBeltAppearance.IsAirBelt(traffic, beltId) || state.Belts.ContainsKey(beltId)) ||
            IsBelt(traffic, beltId) && AirBeltAppearance.IsAirBelt(traffic, traffic.beltPool[beltId].outputId)) state.Dirty(beltId);
    }

    /// <summary>
    /// Recomputes one belt. It returns early when anchors, supports and junction are unchanged.
    /// Otherwise it removes the belt from its old chunk, marks that chunk dirty, and stores the new
    /// geometry in the cell of its middle anchor or junction start.
    /// </summary>
    static void RefreshBelt(CargoTraffic traffic, PowerState state, int beltId)
    {
        state.Belts.TryGetValue(beltId, out BeltGeometry previous);
        SupportGroup supports = state.SupportScratch;
        // Only the mask is reset. Leftover Entries from the previous belt are ignored because only
        // masked slots are read.
        supports.Mask = 0;
        BeltAnchor[] anchors = null;
        int speed = 0;
        if (TryAnchorSpan(traffic, beltId, out BeltRenderingBatch batch,
                out int first, out int last))
        {
            BeltComponent belt = traffic.beltPool[beltId];
            CargoPath path = traffic.GetCargoPath(belt.segPathId);
            if (path != null)
            {
                int count = last - first + 1;
                speed = belt.speed;
                // Reusing the cached array lets the ReferenceEquals test below recognise an
                // unchanged lane without comparing the anchors again.
                if (previous != null && previous.MatchesDirection(batch.nodePool,
                        first, count, speed)) anchors = previous.Anchors;
                else
                {
                    anchors = new BeltAnchor[count];
                    System.Array.Copy(batch.nodePool, first, anchors, 0, count);
                }
                FindSupports(traffic, belt, path, supports, batch, first, last);
            }
        }
        // A junction is looked up even for belts without an air anchor span, such as a normal belt
        // feeding an air belt.
        Junction junction = FindJunction(traffic, beltId);
        // When the belt had no anchors before and has none now, both arrays are null and
        // ReferenceEquals still counts them as unchanged.
        if (previous != null && ReferenceEquals(anchors, previous.Anchors) &&
            supports.Matches(previous) &&
            (ReferenceEquals(junction, previous.Junction) ||
                junction?.Matches(previous.Junction) == true)) return;
        if (previous != null)
        {
            // The old chunk always exists here, because RefreshChunk removes a chunk only once its
            // Belts set is empty, and a cached belt stays in its chunk's set.
            state.Chunks[previous.Cell].Belts.Remove(beltId);
            state.Dirty(previous.Cell);
        }
        // The belt no longer contributes anything. Its old chunk has already been marked dirty
        // above.
        if (anchors == null && junction == null)
        {
            state.Belts.Remove(beltId);
            return;
        }

        // The middle anchor is used: five anchors give index 2, four give index 1.
        Vector3 position = anchors != null ?
            anchors[(anchors.Length - 1) / 2].pos : junction.Start.Position;
        // Chunks are indexed by belt position, not by traffic path. A rebuilt
        // path may otherwise leave a moved belt registered in a distant chunk.
        Vector3Int cell = new(Mathf.FloorToInt(position.x / CellSize),
            Mathf.FloorToInt(position.y / CellSize),
            Mathf.FloorToInt(position.z / CellSize));
        // Chunks are created on demand and start with null meshes, so Draw skips them until
        // RefreshChunk has built them.
        if (!state.Chunks.TryGetValue(cell, out Chunk chunk))
        {
            chunk = new Chunk();
            state.Chunks.Add(cell, chunk);
        }
        // The support entries are cloned because the scratch group is reused for the next belt.
        state.Belts[beltId] = new BeltGeometry
        {
            Cell = cell,
            Anchors = anchors,
            Speed = speed,
            Supports = supports.Mask == 0 ? null : (Support[])supports.Entries.Clone(),
            SupportMask = supports.Mask,
            Junction = junction
        };
        chunk.Belts.Add(beltId);
        // If the belt stayed in the same cell, this second Dirty call is absorbed by the set.
        state.Dirty(cell);
    }

    /// <summary>
    /// In a junction-only chunk the detailed and distant meshes are the same object, so the distant
    /// one is only destroyed when it is a different mesh.
    /// </summary>
    static void DestroyGeometry(Mesh detailed, Mesh distant, Mesh directions)
    {
        Object.Destroy(detailed);
        if (!ReferenceEquals(detailed, distant)) Object.Destroy(distant);
        Object.Destroy(directions);
    }

    /// <summary>
    /// Accumulates flat-shaded vertex and index lists. RefreshChunk uses one instance for junction
    /// beams, which go into triangles, and another for direction lanes, which go into one index
    /// list per belt speed.
    /// </summary>
    sealed class Geometry
    {
        readonly List<Vector3> positions = new();
        readonly List<Vector3> normals = new();
        readonly List<Vector2> coordinates = new();
        readonly List<int> triangles = new();
        readonly List<Color> colors = new();
        readonly Dictionary<int, List<int>> directionTriangles = new();

        /// <summary>
        /// Builds a beam from the junction start to its end, raised by the cover height. Both ends
        /// use Start's rotation so the cross-section does not twist. When HasWire is set, a square
        /// wire is added from the start's wire point to WireEnd.
        /// </summary>
        internal void AddJunction(Junction junction)
        {
            Vector3 cover = Vector3.up * .0385f;
            // Blocking and input junctions share the main output's start.
            // Continue the same metadata support instead of making a second
            // identical sleeper that only differs by turning at zero length.
            Support first = new Support(junction.Start.Point(cover), junction.Start.Rotation);
            Support second = new Support(junction.End.Point(cover), junction.Start.Rotation);
            Section(first, second, AirBeltMesh.BeamSection, SupportSurface.Steel);
            if (!junction.HasWire) return;
            Vector3 wireHeight = new(AirBeltMesh.WireSide, AirBeltMesh.WireHeight, 0f);
            Vector3 start = junction.Start.Point(wireHeight);
            Vector3 end = junction.WireEnd;
            Vector3 wire = end - start;
            if (wire.sqrMagnitude < 1e-8f) return;
            // The up vector is the radial direction from the origin at the wire's midpoint, the
            // same planet-up convention used elsewhere in this class.
            Quaternion wireRotation = Quaternion.LookRotation(
                wire, (start + end).normalized);
            Section(new Support(start, wireRotation), new Support(end, wireRotation),
                -AirBeltMesh.WireHalfWidth, AirBeltMesh.WireHalfWidth,
                -AirBeltMesh.WireHalfWidth, AirBeltMesh.WireHalfWidth);
        }

        /// <summary>
        /// Rectangular cross-section, listed top-left, top-right, bottom-right, bottom-left, and
        /// drawn with the Frame surface.
        /// </summary>
        void Section(Support start, Support end, float left, float right,
            float bottom, float top)
        {
            Section(start, end, new[]
            {
                new Vector2(left, top), new Vector2(right, top),
                new Vector2(right, bottom), new Vector2(left, bottom)
            }, SupportSurface.Frame);
        }

        /// <summary>
        /// Extrudes each polygon edge between the two frames into its own quad with a face normal,
        /// giving hard edges. AddQuadIndices fixes the winding to match that normal.
        /// </summary>
        void Section(Support start, Support end, Vector2[] corners,
            SupportSurface surface)
        {
            for (int i = 0; i < corners.Length; i++)
            {
                Vector3 first = start.Point(corners[i]);
                Vector3 second = start.Point(corners[(i + 1) % corners.Length]);
                Vector3 third = end.Point(corners[(i + 1) % corners.Length]);
                Vector3 fourth = end.Point(corners[i]);
                Vector3 normal = Vector3.Cross(fourth - first, second - first).normalized;
                Quad(first, second, third, fourth, normal, surface);
            }
        }

        /// <summary>
        /// Adds four vertices per anchor and joins consecutive rows with three quads. For the first
        /// segment with start 0, the quads are (0,1,5,4), (1,2,6,5) and (2,3,7,6). The triangles go
        /// to the list for this speed, so each speed becomes its own submesh.
        /// </summary>
        internal void AddDirectionLane(BeltAnchor[] anchors, int speed)
        {
            if (!directionTriangles.TryGetValue(speed, out List<int> indices))
            {
                indices = new List<int>();
                directionTriangles.Add(speed, indices);
            }
            int start = positions.Count;
            DirectionRow(anchors[0]);
            for (int i = 1; i < anchors.Length; i++, start += 4)
            {
                DirectionRow(anchors[i]);
                // Winding is judged against the normal of the row's first vertex.
                Vector3 normal = normals[start];
                for (int column = 0; column < 3; column++)
                    AddQuadIndices(indices, start + column, start + column + 1,
                        start + column + 5, start + column + 4, normal);
            }
        }

        /// <summary>
        /// Places four vertices across the lane, .12 above the anchor: the outer edges at ±.475 and
        /// the two beam section corners between them. U maps the lateral offset onto 0..1, so
        /// offset 0 gives .5. V is -t/80, so t = 40 gives -.5.
        /// </summary>
        void DirectionRow(BeltAnchor anchor)
        {
            const float height = .12f;
            Vector2[] section = AirBeltMesh.BeamSection;
            Vector3 normal = anchor.rot * Vector3.up;
            float vertical = -anchor.t / DirectionTexturePeriod;
            float[] offsets = { -.475f, section[0].x, section[1].x, .475f };
            for (int i = 0; i < offsets.Length; i++)
            {
                float lateral = offsets[i];
                positions.Add(anchor.pos + anchor.rot * new Vector3(lateral, height, 0f));
                normals.Add(normal);
                coordinates.Add(new Vector2((lateral + .475f) / .95f, vertical));
                colors.Add(AirBeltMesh.DirectionColor);
            }
        }

        /// <summary>
        /// U picks one of five atlas columns by the surface's ordinal, at the column centre: Frame
        /// gives .1 and Steel gives .3. V is fixed at .5.
        /// </summary>
        void Quad(Vector3 first, Vector3 second, Vector3 third, Vector3 fourth,
            Vector3 normal, SupportSurface surface)
        {
            int start = positions.Count;
            positions.Add(first);
            positions.Add(second);
            positions.Add(third);
            positions.Add(fourth);
            for (int i = 0; i < 4; i++)
            {
                normals.Add(normal);
                coordinates.Add(new Vector2(((int)surface + .5f) / 5f, .5f));
                colors.Add(new Color32(255, 255, 255, 255));
            }
            AddQuadIndices(triangles, start, start + 1, start + 2, start + 3, normal);
        }

        /// <summary>
        /// Emits triangles (first, second, third) and (first, third, fourth). If their face points
        /// against the given normal, the order is swapped in both so the front face matches the
        /// normal.
        /// </summary>
        void AddQuadIndices(List<int> indices, int first, int second, int third,
            int fourth, Vector3 normal)
        {
            bool reverse = Vector3.Dot(Vector3.Cross(
                positions[second] - positions[first],
                positions[third] - positions[first]), normal) < 0f;
            indices.Add(first);
            indices.Add(reverse ? third : second);
            indices.Add(reverse ? second : third);
            indices.Add(first);
            indices.Add(reverse ? fourth : third);
            indices.Add(reverse ? third : fourth);
        }

        /// <summary>
        /// Returns null when no junction was added.
        /// </summary>
        internal Mesh BuildJunctions() => triangles.Count == 0 ? null :
            OrbitalMeshBuffers.Build("AirBelt.Power.Junctions", positions,
                normals, coordinates, new[] { triangles }, colors);

        /// <summary>
        /// Speeds are sorted ascending so the submesh order is deterministic. speeds[i] matches
        /// submesh i, which Draw relies on to scroll each submesh at its own speed. With no lanes
        /// the result is an empty array and a null mesh.
        /// </summary>
        internal Mesh BuildDirections(out int[] speeds)
        {
            speeds = new int[directionTriangles.Count];
            if (speeds.Length == 0) return null;
            directionTriangles.Keys.CopyTo(speeds, 0);
            System.Array.Sort(speeds);
            List<int>[] groups = new List<int>[speeds.Length];
            for (int i = 0; i < speeds.Length; i++) groups[i] = directionTriangles[speeds[i]];
            return OrbitalMeshBuffers.Build("AirBelt.Power.Directions", positions,
                normals, coordinates, groups, colors);
        }
    }

    /// <summary>
    /// The ordinal selects the atlas column in Quad, so reordering these values changes which
    /// texture column each surface uses.
    /// </summary>
    enum SupportSurface
    {
        Frame,
        Steel,
        Ceramic,
        Red,
        Indicator
    }

    /// <summary>
    /// Sets every support part from firstSupport onward to the given LOD model and combines them.
    /// The junction part at index 0 keeps its mesh. The same array is passed for both LODs, and the
    /// second call simply overwrites the mesh fields.
    /// </summary>
    static Mesh CombineSupports(CombineInstance[] parts, int firstSupport,
        string model, string name)
    {
        Mesh mesh = TrackModelAssets.Decoration(model);
        for (int i = firstSupport; i < parts.Length; i++) parts[i].mesh = mesh;
        return OrbitalMeshBuffers.Combine(name, parts, true, true);
    }

    /// <summary>
    /// Rebuilds one cell from its belts' cached geometry. An empty cell is freed and removed. If
    /// building fails, any new meshes are destroyed and the chunk keeps its previous meshes,
    /// because the old ones are only freed once everything has been built.
    /// </summary>
    static void RefreshChunk(PowerState state, Vector3Int cell)
    {
        Chunk chunk = state.Chunks[cell];
        if (chunk.Belts.Count == 0)
        {
            chunk.Free();
            state.Chunks.Remove(cell);
            return;
        }
        Geometry junctions = new Geometry();
        Geometry directions = new Geometry();
        List<CombineInstance> parts = new List<CombineInstance>();
        foreach (int beltId in chunk.Belts)
        {
            // Every id in a chunk's Belts set has an entry in state.Belts, because RefreshBelt
            // removes the id from the chunk before dropping it from the cache.
            BeltGeometry belt = state.Belts[beltId];
            if (belt.Junction != null) junctions.AddJunction(belt.Junction);
            if (belt.Anchors != null) directions.AddDirectionLane(belt.Anchors, belt.Speed);
            for (int i = 0; i < SupportSlots; i++)
            {
                if ((belt.SupportMask & 1 << i) == 0) continue;
                Support support = belt.Supports[i];
                parts.Add(new CombineInstance
                {
                    transform = Matrix4x4.TRS(support.Position,
                        support.Rotation, Vector3.one)
                });
            }
        }
        Mesh junctionMesh = junctions.BuildJunctions();
        Mesh detailed = null, distant = null, direction = null;
        Bounds bounds;
        try
        {
            // The junction mesh goes in as part 0 with an identity transform, because its vertices
            // are already in world space.
            int firstSupport = junctionMesh != null ? 1 : 0;
            if (junctionMesh != null) parts.Insert(0, new CombineInstance
                { mesh = junctionMesh, transform = Matrix4x4.identity });
            // When there are no support parts, both LOD fields point at the junction mesh, which
            // may itself be null.
            detailed = distant = junctionMesh;
            if (parts.Count > firstSupport)
            {
                CombineInstance[] supports = parts.ToArray();
                detailed = CombineSupports(supports, firstSupport,
                    "air-support-lod0", "AirBelt.Power.Detail");
                distant = CombineSupports(supports, firstSupport,
                    "air-support-lod1",
                    "AirBelt.Power.Distant");
            }
            direction = directions.BuildDirections(out int[] speeds);
            bounds = detailed != null ? detailed.bounds : direction.bounds;
            if (direction != null)
            {
                bounds.Encapsulate(direction.bounds);
                // UploadMeshData(true) sends the data to the GPU and releases the CPU copy, so the
                // mesh can no longer be read from script.
                direction.UploadMeshData(true);
            }
            detailed?.UploadMeshData(true);
            // A shared junction-only mesh is uploaded only once, through the detailed call above.
            if (!ReferenceEquals(detailed, distant)) distant.UploadMeshData(true);
            chunk.Free();
            chunk.Detailed = detailed;
            chunk.Distant = distant;
            chunk.Directions = direction;
            chunk.DirectionSpeeds = speeds;
            chunk.Bounds = bounds;
        }
        catch
        {
            DestroyGeometry(detailed, distant, direction);
            throw;
        }
        finally
        {
            // MergeMeshes duplicates same-format vertex buffers even when an
            // unused combine source is destroyed immediately afterwards.
            if (!ReferenceEquals(junctionMesh, detailed) &&
                !ReferenceEquals(junctionMesh, distant)) Object.Destroy(junctionMesh);
        }
    }

    /// <summary>
    /// Belts are processed before cells because refreshing a belt marks cells dirty. Each item is
    /// timed into the shared budget. Items left when the budget runs out stay queued for later Draw
    /// calls, and the finally block records the time even if a rebuild throws.
    /// </summary>
    static void Refresh(CargoTraffic traffic, PowerState state)
    {
        while (state.BeltQueue.Count > 0 && OrbitalMeshBuildBudget.HasBuildBudget)
        {
            long timestamp = Stopwatch.GetTimestamp();
            int beltId = state.BeltQueue.Dequeue();
            state.DirtyBelts.Remove(beltId);
            try { RefreshBelt(traffic, state, beltId); }
            finally { OrbitalMeshBuildBudget.RecordBuildTime(timestamp); }
        }
        while (state.CellQueue.Count > 0 && OrbitalMeshBuildBudget.HasBuildBudget)
        {
            long timestamp = Stopwatch.GetTimestamp();
            Vector3Int cell = state.CellQueue.Dequeue();
            state.DirtyCells.Remove(cell);
            try { RefreshChunk(state, cell); }
            finally { OrbitalMeshBuildBudget.RecordBuildTime(timestamp); }
        }
    }

    [HarmonyPostfix, HarmonyPatch(typeof(CargoTraffic), "Draw")]
    static void Draw(CargoTraffic __instance, Camera _cam)
    {
        // Refresh runs before drawing so this frame uses the latest geometry the budget allowed.
        if (_cam == null || !states.TryGetValue(__instance, out PowerState state)) return;
        Refresh(__instance, state);
        if (state.Chunks.Count == 0) return;
        GeometryUtility.CalculateFrustumPlanes(_cam, frustum);
        Vector3 origin = _cam.transform.position;
        foreach (Chunk chunk in state.Chunks.Values)
        {
            // A null DirectionSpeeds marks a chunk that has never been built.
            if (chunk.DirectionSpeeds == null || !GeometryUtility.TestPlanesAABB(frustum, chunk.Bounds)) continue;
            // Squared distance from the camera to the nearest point of the bounds, 0 when inside.
            // A chunk 100 m away gives 10000: within the 150 m limit (22500) but beyond 70 m
            // (4900), so the distant mesh is drawn.
            float sqrDistance = chunk.Bounds.SqrDistance(origin);
            if (sqrDistance > VisibleDistance * VisibleDistance) continue;
            // Switch only at chunk granularity, avoiding half-hidden worldwide
            // gaps during ordinary camera motion around the 70 m boundary.
            Mesh support = sqrDistance <= DetailedDistance * DetailedDistance ?
                chunk.Detailed : chunk.Distant;
            if (support != null)
                Graphics.DrawMesh(support, Matrix4x4.identity, SupportMaterial, 0, _cam, 0,
                    TrackLighting.SteelLighting(), ShadowCastingMode.Off, false);
            for (int i = 0; i < chunk.DirectionSpeeds.Length; i++)
            {
                // The scroll offset is the fractional part of tick × speed / 80. Speed 2 at tick
                // 100 gives 2.5, so the offset is .5. Double precision keeps this accurate at
                // large tick counts.
                double travel = (double)GameMain.gameTick * chunk.DirectionSpeeds[i] /
                    DirectionTexturePeriod;
                directionProperties.SetVector(textureTransform,
                    new Vector4(1f, 1f, 0f, (float)(travel % 1.0)));
                Graphics.DrawMesh(chunk.Directions, Matrix4x4.identity,
                    AirBeltMesh.DirectionMaterial, 0, _cam, i, directionProperties,
                    ShadowCastingMode.Off, false);
            }
        }
    }

    /// <summary>
    /// One support material is shared by every state. It is created lazily and destroyed by Free
    /// when the last state goes.
    /// </summary>
    static Material material;

    static Material SupportMaterial
    {
        get
        {
            if (material == null)
                material = TrackModelAssets.CreateMaterial("air-support");
            return material;
        }
    }

    /// <summary>
    /// Runs before the game tears down its batches. It destroys this traffic's chunk meshes and
    /// forgets its state. A later air-belt change creates a fresh state through Changed.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(CargoTraffic), "DestroyRenderingBatches")]
    static void Free(CargoTraffic __instance)
    {
        if (!states.TryGetValue(__instance, out PowerState state)) return;
        foreach (Chunk chunk in state.Chunks.Values) chunk.Free();
        states.Remove(__instance);
        stateCount--;
        if (stateCount == 0)
        {
            Object.Destroy(material);
            AirBeltMesh.ReleaseDirectionMaterial();
            material = null;
        }
    }

    /// <summary>
    /// True when the belt has at least two of back, left and right inputs and its entity position
    /// is within 1.2 m of the position. For example, a merge with back and left inputs counts.
    /// </summary>
    static bool NearJunction(CargoTraffic traffic, int beltId, Vector3 position)
    {
        if (beltId <= 0 || beltId >= traffic.beltPool.Length ||
            traffic.beltPool[beltId].id != beltId) return false;
        BeltComponent belt = traffic.beltPool[beltId];
        int inputs = (belt.backInputId > 0 ? 1 : 0) + (belt.leftInputId > 0 ? 1 : 0) +
            (belt.rightInputId > 0 ? 1 : 0);
        return inputs > 1 && (BeltPosition(traffic, beltId) - position).sqrMagnitude <
            JunctionClearance * JunctionClearance;
    }

    /// <summary>
    /// Checks the belt itself and all four of its neighbours.
    /// </summary>
    static bool NeedsJunctionClearance(CargoTraffic traffic, BeltComponent belt,
        Vector3 position) =>
        NearJunction(traffic, belt.id, position) ||
        NearJunction(traffic, belt.outputId, position) ||
        NearJunction(traffic, belt.backInputId, position) ||
        NearJunction(traffic, belt.leftInputId, position) ||
        NearJunction(traffic, belt.rightInputId, position);

    /// <summary>
    /// With two or more air inputs, a single centred support fills slot 2 and nothing else is
    /// placed. Otherwise it tries the head, tail, corner and grid supports in that order. Add's
    /// clearance test makes earlier kinds win over later ones.
    /// </summary>
    static void FindSupports(CargoTraffic traffic, BeltComponent belt,
        CargoPath path, SupportGroup supports, BeltRenderingBatch batch,
        int first, int last)
    {
        int airConnections =
            (AirBeltAppearance.IsAirBelt(traffic, belt.backInputId) ? 1 : 0) +
            (AirBeltAppearance.IsAirBelt(traffic, belt.leftInputId) ? 1 : 0) +
            (AirBeltAppearance.IsAirBelt(traffic, belt.rightInputId) ? 1 : 0);
        // Blocking and input belts spring from one main-output node. Centre
        // their support on the rendered pivot, turned so its arms stay clear
        // of the connected belts.
        if (airConnections > 1 &&
            TryRenderedPoint(batch, first, last,
                belt.segIndex + belt.segPivotOffset, out Support junction,
                out _))
        {
            int[] ducts = { belt.backInputId, belt.leftInputId, belt.rightInputId,
                belt.outputId };
            float bestClear = -1f;
            Quaternion bestRotation = junction.Rotation;
            // Tries 16 yaw steps of 22.5° about the support's up axis. For each connected belt,
            // the arm's positive alignment with the belt's tangent direction is squared and
            // subtracted from 1. The lowest such value is the candidate's clearance, and the best
            // candidate is kept, earlier steps winning ties. An arm pointing straight at a belt
            // scores 0; a perpendicular arm scores 1.
            for (int i = 0; i < 16; i++)
            {
                Quaternion candidateRotation = junction.Rotation *
                    Quaternion.Euler(0f, i * 22.5f, 0f);
                Vector3 arm = candidateRotation * Vector3.right;
                float candidateClear = 1f;
                foreach (int ductId in ducts)
                {
                    if (!IsBelt(traffic, ductId)) continue;
                    Vector3 direction = Vector3.ProjectOnPlane(
                        BeltPosition(traffic, ductId) - junction.Position,
                        junction.Position.normalized).normalized;
                    float block = Mathf.Max(0f, Vector3.Dot(arm, direction));
                    candidateClear = Mathf.Min(candidateClear, 1f - block * block);
                }
                if (candidateClear > bestClear)
                {
                    bestClear = candidateClear;
                    bestRotation = candidateRotation;
                }
            }
            // The tiny clearance rejects only a support that is effectively identical to one
            // already present.
            supports.Add(2, new Support(junction.Position, bestRotation), .001f);
            return;
        }
        if (HasHead(traffic, belt, path))
        {
            BeltAnchor anchor = batch.nodePool[first];
            supports.Add(0, new Support(anchor.pos, anchor.rot), .001f);
        }
        if (HasTail(traffic, belt, path))
        {
            BeltAnchor anchor = batch.nodePool[last];
            supports.Add(1, new Support(anchor.pos, anchor.rot), .001f);
        }
        if (TryCornerSupport(traffic, belt.id, out Support corner,
                out float angle, out bool gradeBreak))
        {
            // A grade-break corner uses the smaller spacing when checked against free ends,
            // terminals and the support slots.
            float clearance = gradeBreak ? GradeSupportSpacing : CornerSpacing;
            // The corner is dropped when it is near a free path end, near a terminal of the main
            // input or output, or when either of those belts has a sharper corner nearby.
            if (!NearFreeEnd(path, corner.Position, clearance) &&
                !NearTerminal(traffic, belt.mainInputId, corner.Position, clearance) &&
                !NearTerminal(traffic, belt.outputId, corner.Position, clearance) &&
                !PreferCorner(traffic, belt.mainInputId, belt.id, corner, angle, gradeBreak) &&
                !PreferCorner(traffic, belt.outputId, belt.id, corner, angle, gradeBreak))
                supports.Add(2, corner, clearance);
        }
        // Grid supports fall on fixed boundaries along the belt's main axis
        // and keep clear of corners, terminals and junctions.
        if (TryGridSupport(traffic, belt, batch, first, last, out Support grid) &&
            !NearFreeEnd(path, grid.Position, CornerSpacing) &&
            !NearCorner(traffic, belt.mainInputId, grid.Position) &&
            !NearCorner(traffic, belt.outputId, grid.Position) &&
            !NearTerminal(traffic, belt.mainInputId, grid.Position, CornerSpacing) &&
            !NearTerminal(traffic, belt.outputId, grid.Position, CornerSpacing))
            supports.Add(3, grid, CornerSpacing);
    }

    /// <summary>
    /// A head exists at the first belt of an open path, or where the main input is a non-air belt.
    /// Because &amp;&amp; binds tighter than ||, these are the two alternatives.
    /// </summary>
    static bool HasHead(CargoTraffic traffic, BeltComponent belt, CargoPath path) =>
        !path.closed && belt.segIndex == 0 ||
        (belt.mainInputId > 0 && !AirBeltAppearance.IsAirBelt(traffic, belt.mainInputId));

    /// <summary>
    /// Uses the belt's entity position, not its rendered anchors.
    /// </summary>
    static Vector3 BeltPosition(CargoTraffic traffic, int beltId) =>
        traffic.factory.entityPool[traffic.beltPool[beltId].entityId].pos;

    /// <summary>
    /// A tail exists at the last belt of an open path with no output path, or where the output is a
    /// non-air belt.
    /// </summary>
    static bool HasTail(CargoTraffic traffic, BeltComponent belt, CargoPath path) =>
        !path.closed && path.outputPath == null &&
        belt.segIndex + belt.segLength == path.pathLength ||
        (belt.outputId > 0 && !AirBeltAppearance.IsAirBelt(traffic, belt.outputId));

    /// <summary>
    /// True when the neighbour's head or tail anchor lies within clearance. A neighbour without an
    /// air anchor span never counts.
    /// </summary>
    static bool NearTerminal(CargoTraffic traffic, int beltId, Vector3 position,
        float clearance)
    {
        if (!TryAnchorSpan(traffic, beltId, out BeltRenderingBatch batch, out int first, out int last))
            return false;
        BeltComponent belt = traffic.beltPool[beltId];
        CargoPath path = traffic.GetCargoPath(belt.segPathId);
        return path != null && (HasHead(traffic, belt, path) &&
            (batch.nodePool[first].pos - position).sqrMagnitude < clearance * clearance ||
            HasTail(traffic, belt, path) &&
            (batch.nodePool[last].pos - position).sqrMagnitude < clearance * clearance);
    }

    /// <summary>
    /// Non-air belts are replaced by a default BeltComponent, whose batch index 0 maps to -1, so
    /// the span lookup fails.
    /// </summary>
    static bool TryAnchorSpan(CargoTraffic traffic, int beltId, out BeltRenderingBatch batch,
        out int first, out int last) => TryAnchorSpan(traffic,
        AirBeltAppearance.IsAirBelt(traffic, beltId) ? traffic.beltPool[beltId] : default,
        out batch, out first, out last);

    /// <summary>
    /// A belt's anchors are nodeWidth consecutive nodes starting at modelIndex in batch
    /// modelBatchIndex - 1. Index 40 with width 5 gives 40..44. At least two nodes are required;
    /// with no batch, last equals first and the &amp;&amp; stops before nodePool is read.
    /// </summary>
    static bool TryAnchorSpan(CargoTraffic traffic, BeltComponent belt,
        out BeltRenderingBatch batch, out int first, out int last)
    {
        BeltRenderingBatch[] batches = renderingBatches(traffic);
        int index = belt.modelBatchIndex - 1;
        batch = batches != null && index >= 0 && index < batches.Length ?
            batches[index] : null;
        first = belt.modelIndex;
        last = batch == null ? first : first + batch.nodeWidth - 1;
        return last > first && first >= 0 && last < batch.nodePool.Length;
    }

    /// <summary>
    /// Chooses the dominant axis of the chord from the first to the last anchor, with x preferred
    /// on ties, then y. It walks the segments and uses the first boundary found. If that point is
    /// near a junction the result is false, even when a later segment would cross another boundary.
    /// </summary>
    static bool TryGridSupport(CargoTraffic traffic, BeltComponent belt,
        BeltRenderingBatch batch, int first, int last, out Support support)
    {
        support = default;
        Vector3 direction = batch.nodePool[last].pos - batch.nodePool[first].pos;
        Vector3 magnitude = new(Mathf.Abs(direction.x), Mathf.Abs(direction.y),
            Mathf.Abs(direction.z));
        int axis = magnitude.x >= magnitude.y && magnitude.x >= magnitude.z ? 0 :
            magnitude.y >= magnitude.z ? 1 : 2;
        for (int i = first; i < last; i++)
        {
            BeltAnchor a = batch.nodePool[i];
            BeltAnchor b = batch.nodePool[i + 1];
            float from = Coordinate(a.pos, axis);
            float to = Coordinate(b.pos, axis);
            // A segment with no movement along the axis is skipped, avoiding a division by zero.
            if (Mathf.Abs(to - from) < 1e-6f) continue;
            // Takes the next multiple of 12 strictly past from, in the direction of travel. Going
            // 10→14 gives 12 and f = .5. Starting exactly at 12 going upward gives 24, so a
            // boundary at a segment's start is not reused. Going down from 26 gives 24.
            float boundary = to > from ?
                (Mathf.Floor(from / SupportSpacing) + 1f) * SupportSpacing :
                (Mathf.Ceil(from / SupportSpacing) - 1f) * SupportSpacing;
            float f = (boundary - from) / (to - from);
            // A boundary beyond the segment end is skipped. A tiny overshoot is allowed and
            // clamped to 1.
            if (f <= 1e-5f || f > 1f + 1e-5f) continue;
            f = Mathf.Min(f, 1f);
            support = new Support(Vector3.Lerp(a.pos, b.pos, f),
                Quaternion.Slerp(a.rot, b.rot, f));
            return !NeedsJunctionClearance(traffic, belt, support.Position);
        }
        return false;
    }

    static float Coordinate(Vector3 value, int axis) => axis == 0 ?
        value.x : axis == 1 ? value.y : value.z;

    /// <summary>
    /// Compares the headings of the first and last anchors, projected onto the tangent plane. It
    /// reports a corner when the turn is at least 12° or the local grade change is at least 3°, and
    /// angle is the larger of the two. The support sits at the middle of the span: nodes 40..45
    /// interpolate halfway between 42 and 43, while nodes 40..44 land exactly on 42.
    /// </summary>
    static bool TryCornerSupport(CargoTraffic traffic, int beltId,
        out Support support, out float angle, out bool gradeBreak)
    {
        support = default;
        angle = 0f;
        gradeBreak = false;
        if (!TryAnchorSpan(traffic, beltId, out BeltRenderingBatch batch, out int first, out int last))
            return false;
        BeltAnchor start = batch.nodePool[first];
        BeltAnchor end = batch.nodePool[last];
        float gradeChange = LocalGradeChange(traffic, beltId, start, end);
        gradeBreak = gradeChange >= GradeBreakAngle;
        Vector3 planetNormal = (start.pos + end.pos).normalized;
        Vector3 firstHeading = Vector3.ProjectOnPlane(start.rot * Vector3.forward, planetNormal);
        Vector3 secondHeading = Vector3.ProjectOnPlane(end.rot * Vector3.forward, planetNormal);
        float turn = 0f;
        // A heading that is almost vertical projects to nearly nothing and is treated as no turn.
        if (firstHeading.sqrMagnitude >= .01f && secondHeading.sqrMagnitude >= .01f)
            turn = Vector3.Angle(firstHeading, secondHeading);
        if (!gradeBreak && turn < CornerAngle) return false;
        angle = Mathf.Max(turn, gradeChange);
        int midpoint = (first + last) / 2;
        float fraction = (first + last) * .5f - midpoint;
        BeltAnchor low = batch.nodePool[midpoint];
        BeltAnchor high = batch.nodePool[Mathf.Min(midpoint + 1, last)];
        support = new Support(Vector3.Lerp(low.pos, high.pos, fraction),
            Quaternion.Slerp(low.rot, high.rot, fraction));
        return !NeedsJunctionClearance(traffic, traffic.beltPool[beltId],
            support.Position);
    }

    /// <summary>
    /// Angle of the anchor's forward direction above the local horizontal, using the radial
    /// direction from the origin as up. A forward component of .5 along that radius gives 30°.
    /// </summary>
    static float SignedGrade(BeltAnchor anchor)
    {
        float vertical = Vector3.Dot(anchor.rot * Vector3.forward,
            anchor.pos.normalized);
        return Mathf.Asin(Mathf.Clamp(vertical, -1f, 1f)) * Mathf.Rad2Deg;
    }

    /// <summary>
    /// Widens the grade measurement across the joints. If the main input's last anchor coincides
    /// with this belt's first anchor, before is taken from the input's first anchor; the output is
    /// handled the same way at the other end. The widened change is used only when this belt's own
    /// change is at least a quarter of it: own 2° with connected 6° gives 6, but own 1° gives 1.
    /// </summary>
    static float LocalGradeChange(CargoTraffic traffic, int beltId,
        BeltAnchor start, BeltAnchor end)
    {
        float before = SignedGrade(start);
        float after = SignedGrade(end);
        float change = Mathf.Abs(after - before);
        BeltComponent belt = traffic.beltPool[beltId];
        if (TryAnchorSpan(traffic, belt.mainInputId, out BeltRenderingBatch inputBatch,
                out int inputFirst, out int inputLast) &&
            (inputBatch.nodePool[inputLast].pos - start.pos).sqrMagnitude < 1e-6f)
            before = SignedGrade(inputBatch.nodePool[inputFirst]);
        if (TryAnchorSpan(traffic, belt.outputId, out BeltRenderingBatch outputBatch,
                out int outputFirst, out int outputLast) &&
            (outputBatch.nodePool[outputFirst].pos - end.pos).sqrMagnitude < 1e-6f)
            after = SignedGrade(outputBatch.nodePool[outputLast]);
        float connected = Mathf.Abs(after - before);
        // A same-direction second incline can slightly reduce a one-sided
        // change. Do not let it hide the support where the original grade
        // changes.
        return change >= connected * .25f ?
            Mathf.Max(change, connected) : change;
    }

    /// <summary>
    /// True when the neighbour also has a corner within the clearance and should win, so this belt
    /// drops its own corner. The clearance is 2 m when both corners are of the same kind and .65 m
    /// otherwise. For example, angles of 20° and 20.3° count as a tie, and the lower belt id keeps
    /// its corner.
    /// </summary>
    static bool PreferCorner(CargoTraffic traffic, int neighborId,
        int beltId, Support support, float angle, bool gradeBreak)
    {
        if (!TryCornerSupport(traffic, neighborId, out Support neighbor,
                out float neighborAngle, out bool neighborGradeBreak)) return false;
        float clearance = gradeBreak == neighborGradeBreak ?
            CornerSpacing : GradeSupportSpacing;
        if ((neighbor.Position - support.Position).sqrMagnitude >= clearance * clearance)
            return false;
        // Keep the sharper corner in either evaluation order, with a
        // deterministic tie-break.
        return neighborAngle > angle + .5f ||
            Mathf.Abs(neighborAngle - angle) <= .5f && neighborId < beltId;
    }

    /// <summary>
    /// A grid support yields to a neighbour's corner within CornerSpacing.
    /// </summary>
    static bool NearCorner(CargoTraffic traffic, int beltId, Vector3 position)
    {
        return TryCornerSupport(traffic, beltId, out Support corner,
            out _, out _) && (corner.Position - position).sqrMagnitude <
                CornerSpacing * CornerSpacing;
    }

    /// <summary>
    /// Compares the position with path point 4 and, when the path has no output path, with point
    /// pathLength - 6. Closed paths and paths of five points or fewer never report a free end.
    /// </summary>
    static bool NearFreeEnd(CargoPath path, Vector3 position, float clearance)
    {
        if (path.closed || path.pathLength <= 5) return false;
        return (path.pointPos[4] - position).sqrMagnitude < clearance * clearance ||
            (path.outputPath == null &&
                (path.pointPos[path.pathLength - 6] - position).sqrMagnitude <
                    clearance * clearance);
    }

    /// <summary>
    /// Beam endpoints plus the far wire point. RefreshBelt treats a junction as unchanged when it
    /// is the same reference or when Matches finds every field exactly equal.
    /// </summary>
    sealed class Junction
    {
        internal readonly Support Start;
        internal readonly Support End;
        internal readonly Vector3 WireEnd;
        internal readonly bool HasWire;

        internal Junction(Support start, Support end, Vector3 wireEnd,
            bool hasWire)
        {
            Start = start;
            End = end;
            WireEnd = wireEnd;
            HasWire = hasWire;
        }

        internal bool Matches(Junction other) => other != null &&
            HasWire == other.HasWire && Start.Position.Equals(other.Start.Position) &&
            Start.Rotation.Equals(other.Start.Rotation) &&
            End.Position.Equals(other.End.Position) &&
            End.Rotation.Equals(other.End.Rotation) &&
            WireEnd.Equals(other.WireEnd);
    }

    /// <summary>
    /// Builds the connection piece between a belt and its output when at least one of them is an
    /// air belt. Start is this belt's last anchor and End is the output belt's rendered point at
    /// its pivot. For a blocking output, End is the output's first anchor instead, and no junction
    /// is made when the two ends are within 2 mm. A wire is drawn only when both belts are air
    /// belts.
    /// </summary>
    static Junction FindJunction(CargoTraffic traffic, int beltId)
    {
        if (!IsBelt(traffic, beltId)) return null;
        BeltComponent belt = traffic.beltPool[beltId];
        int nextId = belt.outputId;
        bool airBelt = AirBeltAppearance.IsAirBelt(traffic, beltId);
        bool airNext = AirBeltAppearance.IsAirBelt(traffic, nextId);
        if (!IsBelt(traffic, nextId) || !airBelt && !airNext) return null;
        bool nextIsBlocking = traffic.beltPool[nextId].mainInputId == beltId;
        // Blocking belts and input splitters are rendered BeltRenderer.
        // Normal air-air multi-input junctions are generic BeltNewRenderer grids.
        if (nextIsBlocking && airBelt == airNext) return null;
        CargoPath path = traffic.GetCargoPath(belt.segPathId);
        BeltComponent nextBelt = traffic.beltPool[nextId];
        CargoPath nextPath = traffic.GetCargoPath(nextBelt.segPathId);
        int nextRenderIndex = nextBelt.segIndex + nextBelt.segPivotOffset;
        // Both belts must be on the same path, or the output must be on this path's output path,
        // with a valid pivot and anchor spans for both.
        if (path == null || nextPath == null ||
            (path != nextPath && path.outputPath != nextPath) ||
            nextRenderIndex < 0 || nextRenderIndex >= nextPath.pathLength ||
            !TryAnchorSpan(traffic, belt, out BeltRenderingBatch batch,
                out _, out int last) ||
            !TryAnchorSpan(traffic, nextBelt, out BeltRenderingBatch nextBatch,
                out int nextFirst, out int nextLast))
            return null;
        BeltAnchor end = batch.nodePool[last];
        if (!TryRenderedPoint(nextBatch, nextFirst, nextLast,
                nextRenderIndex, out Support start, out Vector3 wireEnd))
            return null;
        if (nextIsBlocking)
        {
            BeltAnchor nextStart = nextBatch.nodePool[nextFirst];
            start = new Support(nextStart.pos, nextStart.rot);
            if ((end.pos - nextStart.pos).sqrMagnitude < 4e-6f) return null;
        }
        return new Junction(new Support(end.pos, end.rot), start, wireEnd,
            airBelt && airNext);
    }

    /// <summary>
    /// Finds the segment whose t range contains the pivot and interpolates position, rotation and
    /// wire point along it. Anchors at t 10 and 12 with pivot 11 give f = .5. A pivot past the last
    /// anchor falls to the final segment, where InverseLerp clamps f to 1; a pivot before the first
    /// anchor clamps to 0.
    /// </summary>
    static bool TryRenderedPoint(BeltRenderingBatch batch, int first, int last,
        int pivot, out Support point, out Vector3 wire)
    {
        point = default;
        wire = default;
        Vector3 height = new Vector3(AirBeltMesh.WireSide, AirBeltMesh.WireHeight, 0f);
        for (int node = first; node < last; node++)
        {
            BeltAnchor a = batch.nodePool[node];
            BeltAnchor b = batch.nodePool[node + 1];
            if (pivot > b.t && node + 1 < last) continue;
            float f = Mathf.InverseLerp(a.t, b.t, pivot);
            point = new Support(Vector3.Lerp(a.pos, b.pos, f),
                Quaternion.Slerp(a.rot, b.rot, f));
            wire = Vector3.Lerp(a.pos + a.rot * height, b.pos + b.rot * height, f);
            return true;
        }
        return false;
    }
}
