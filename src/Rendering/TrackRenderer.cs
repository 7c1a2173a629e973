/*
 * Keeps a cache of per-node track geometry for one current PlanetFactory and renders it as chunked
 * level-of-detail meshes. Dirty queues entity ids under a lock. Update and Draw first call
 * Initialize, which rebuilds everything when the factory changes. They then call FlushChanges,
 * which recomputes the shapes of each changed node and its neighbors, files them into 64-unit
 * structure chunks grouped under 128-unit distant chunks, and marks both dirty. Dirty chunks get a
 * new revision, and their mesh builds run as resumable iterators from a shared queue under a time
 * budget; a result is published only if the chunk revision did not change meanwhile. Draw picks
 * chunks and detail levels from projected size, falls back to older or coarser meshes while
 * upgrades are queued, then submits shadows and separately built selection highlights.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ProjectOrbitalRing.Patches.Logic.OrbitalRing;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Quaternion = UnityEngine.Quaternion;
using Vector3Int = UnityEngine.Vector3Int;
namespace ProjectOrbitalRing.Rendering;
internal static class TrackRenderer {
    /// <summary>
    /// Edge length of a structure chunk cell; Key divides entity positions by it, so an entity at x
    /// = 100 falls in cell x = 1.
    /// </summary>
    private const float StructureChunkSize = 64f;
    /// <summary>
    /// Shader property id, set in DrawSurface only on orbital transport fittings and detail
    /// surfaces.
    /// </summary>
    private static readonly int planetRadius = Shader.PropertyToID
        ("_OrbitalPlanetRadius");
    /// <summary>
    /// The factory the caches describe; it is written under changesLock, the same lock Dirty takes
    /// before comparing against it.
    /// </summary>
    private static PlanetFactory current;
    /// <summary>
    /// Top-level chunks by key. Each is a distant chunk holding its structure chunks in Children;
    /// Mark creates them and RemoveChunkEntity removes them once empty.
    /// </summary>
    private static readonly
        Dictionary<ChunkKey, Chunk> distantChunks = new Dictionary<
            ChunkKey, Chunk>();
    /// <summary>
    /// Last computed shape of each node entity of the current factory; Mark compares against it to
    /// skip unchanged nodes, and the build iterators read it through GetNodeShape.
    /// </summary>
    private static readonly Dictionary<int, NodeShape> geometry = new Dictionary<
        int, NodeShape>();
    private static readonly object changesLock = new object();
    /// <summary>
    /// Entity ids queued by Dirty; FlushChanges swaps this set with processingChanges under the
    /// lock, so ids queued during a flush wait for the next one.
    /// </summary>
    private static HashSet<int> changes = [];
    private static HashSet<int> processingChanges = [];
    /// <summary>
    /// Scratch set of ids to re-mark in one flush: the queued ids plus their old and current
    /// neighbors.
    /// </summary>
    private static readonly HashSet<int> changedNodes = [];
    /// <summary>
    /// Chunks seen in Draw whose fallback mesh is from an older revision, paired with the level to
    /// build; requested at the highest priority after the loop.
    /// </summary>
    private static readonly
        List<(Chunk, int)> visibleGeometry = [];
    /// <summary>
    /// Chunks and meshes of the current distant group collected in Draw, then drawn or discarded by
    /// FlushVisibleGroup.
    /// </summary>
    private static readonly
        List<(Chunk, StructureLodMeshes)> visibleGroup =
            [];
    /// <summary>
    /// One property block per item, batch group and surface role, refilled at most once per frame.
    /// </summary>
    private static readonly
        Dictionary<EffectKey, EffectState> effectStates =
            [];
    /// <summary>
    /// Levels 0 (full), 1 (middle) and 2 (coarsest, also the only distant chunk level); sizes the
    /// per-chunk mesh and pending-build arrays.
    /// </summary>
    private const int DetailLevelCount = 3;
    /// <summary>
    /// Chunks whose entity set or shapes changed since the last PrewarmStructureMeshes; Mark adds
    /// both the structure chunk and its parent.
    /// </summary>
    private static readonly
        HashSet<Chunk> dirtyChunks = [];
    /// <summary>
    /// Ordered queue of resumable mesh builds; non-background requests go to the front, and
    /// AdvanceDetailBuilds steps whichever entry is first.
    /// </summary>
    private static readonly LinkedList<DetailBuild>
        detailBuildQueue = new LinkedList<
            DetailBuild>();
    /// <summary>
    /// Edge of a distant chunk, two structure chunks per axis; ParentKey maps structure cells into
    /// it.
    /// </summary>
    private const float DistantChunkSize = 128f;
    /// <summary>
    /// Projected node radius in pixels at or above which level 0 is chosen;
    /// MiddleDetailRadiusPixels is the threshold for level 1.
    /// </summary>
    private const float FullDetailRadiusPixels = 24f;
    private const float MiddleDetailRadiusPixels = 6f;
    /// <summary>
    /// A through node is merged into a chain only when its two end directions are within about 5.7
    /// degrees of opposite, since acos(-0.995) is about 174.3 degrees.
    /// </summary>
    private const float MergeTangentDotThreshold = -0.995f;
    /// <summary>
    /// Selection state per entity id as given to SetSelection; zero is never stored.
    /// </summary>
    private static readonly Dictionary<int, int>
        selectionStates = [];
    /// <summary>
    /// Factory the selection states and meshes belong to; selecting for a different factory resets
    /// them.
    /// </summary>
    private static PlanetFactory selectionFactory;
    /// <summary>
    /// Frame of the last selection mesh build, which lets one build per frame through even when the
    /// budget is spent.
    /// </summary>
    private static int selectionBuildFrame = -1;
    /// <summary>
    /// Cached highlight meshes per selected entity, rebuilt when the cached shape reference differs
    /// from the current one.
    /// </summary>
    private static readonly Dictionary<int, SelectionMesh>
        selectionMeshes = [];
    /// <summary>
    /// Scratch list so selection meshes are forgotten after iterating the dictionary, not during
    /// it.
    /// </summary>
    private static readonly
        List<int> expiredSelections = [];
    private static readonly MaterialPropertyBlock
        selectionProperties = new MaterialPropertyBlock();
    /// <summary>
    /// Created lazily in DrawSelection from the builtin preview gizmo material and destroyed in
    /// Dispose.
    /// </summary>
    private static Material selectionMaterial;
    internal static bool IsRegistered(int itemId) =>
        GetDefinition(itemId) != null;
    internal static TrackDefinition GetDefinition(int itemId) =>
        TrackDefinition.Get(itemId);
    /// <summary>
    /// Corner of a chunk cell in planet space; cell (1, -1, 0) starts at (64, -64, 0) for a
    /// structure chunk and at (128, -128, 0) for a distant chunk.
    /// </summary>
    private static Vector3 Origin(ChunkKey key) => new Vector3(key.Cell.x, key.Cell.y,
        key.Cell.z)
        * (key.Distant ? DistantChunkSize : StructureChunkSize);
    /// <summary>
    /// Chunk key for a node: the 64-unit cell containing its position, its proto id and its batch
    /// group, so different items or groups never share a mesh. Example: position (100, -10, 5)
    /// gives cell (1, -1, 0).
    /// </summary>
    private static ChunkKey Key(PlanetFactory factory, int entityId) {
        var entity = factory.entityPool[entityId];
        var pos = entity.pos;
        return new ChunkKey(new Vector3Int(Mathf.FloorToInt
            (pos.x / StructureChunkSize), Mathf.FloorToInt
            (pos.y / StructureChunkSize), Mathf.FloorToInt(pos.z / StructureChunkSize)), entity
            .protoId, OrbitalTrackVisuals.BatchGroup(factory, entityId));
    }
    /// <summary>
    /// Ids for a factory other than current are dropped, since Initialize marks all nodes again
    /// when the factory changes.
    /// </summary>
    internal static void Dirty(PlanetFactory factory, int entityId) {
        if (factory == null || entityId<=0)return;
        lock(changesLock)if(factory == current)changes.Add(entityId);
    }
    /// <summary>
    /// Swapping the sets keeps the lock short; shapes are then updated outside it on the calling
    /// thread.
    /// </summary>
    private static void FlushChanges() {
        lock(changesLock) {
            if(changes.Count == 0)return;
            (changes,processingChanges)=(processingChanges,changes);
        }
        changedNodes.Clear();
        try {
            foreach(int entityId in processingChanges) {
                changedNodes.Add(entityId);
                // Old neighbors are included so a node whose link to this one was removed also
                // updates its joints, which are midpoints between neighboring centers.
                if (geometry.TryGetValue(entityId, out var shape))changedNodes
                    .UnionWith(shape.Neighbors);
                // Current neighbors are included for the same reason when a link was added.
                for (var end = 0; end < TrackTopology.MaxEndpoints; end++) {
                    if (!TrackTopology.TryReadLink(current, entityId, end, out
                            _, out var neighbor))continue;
                    changedNodes.Add(neighbor);
                }
            }
            // Each node is aligned before Mark, so CreateShape reads the entity after
            // AlignIsolated has run.
            foreach(int entityId in changedNodes) {
                OrbitalConstructionOrientation.AlignIsolated(current, entityId);
                Mark(entityId);
            }
        }
        finally {
            // Clearing in finally leaves the swapped-out set empty even when Mark throws, so the
            // next swap hands Dirty an empty set.
            processingChanges.Clear();
        }
    }
    /// <summary>
    /// Brings one entity's cached shape and chunk membership in line with the factory. Non-nodes
    /// are removed and unchanged nodes are left alone. Changed nodes are stored, moved between
    /// chunks if their key changed, and their chunk and its parent are queued for a rebuild.
    /// </summary>
    private static void Mark(int entityId) {
        geometry.TryGetValue(entityId, out var existing);
        if (!TrackTopology.IsNode(current, entityId)) {
            if (existing != null) {
                geometry.Remove(entityId);
                RemoveChunkEntity(existing.Key, entityId);
                // Passes item 0 and a default position as the new state for the removed track.
                OrbitalFacilityAttachments.UpdateTrackPresence(current, existing.ItemId, existing
                    .Position, 0, default);
            }
            return;
        }
        var shape = CreateShape(current, entityId);
        var chunk = shape.Key;
        if (existing != null) {
            // Matches can skip the update only when the key is unchanged; a node with a new key
            // must leave its old chunk first.
            if (!existing.Key.Equals(chunk))RemoveChunkEntity(existing.Key, entityId);
            else if (shape.Matches(existing))return;
        }
        geometry[entityId] = shape;
        // Attachments are told only of a new node, a changed item or a moved position, with 0 and
        // default as the old values for a new node.
        if (existing == null || shape.ItemId != existing.ItemId || !
            shape.Position.Equals(existing.Position))OrbitalFacilityAttachments
                .UpdateTrackPresence
                (current, existing?.ItemId ?? 0, existing?.Position ?? default, shape
                    .ItemId, shape.Position);
        // Parent and child chunks are created on first use, so the chunk tree only holds cells
        // that contain at least one node.
        var parentKey = ParentKey(chunk);
        if (!distantChunks.TryGetValue(parentKey, out var parent))distantChunks.Add(
            parentKey, parent = new Chunk(parentKey));
        if (!parent.Children.TryGetValue(chunk, out var group))parent.Children.Add(
            chunk, group = new Chunk(chunk, parent));
        // HashSet add, so a node re-marked in the same chunk is not duplicated.
        group.Entities.Add(entityId);
        dirtyChunks.Add(group);
        dirtyChunks.Add(parent);
    }
    /// <summary>
    /// Removes a node from its structure chunk and, when they become empty, frees the chunk and
    /// then its parent, cancelling their builds and destroying their meshes; the indexers require
    /// both chunks to exist.
    /// </summary>
    private static void RemoveChunkEntity(ChunkKey key, int entityId) {
        var parentKey = ParentKey(key);
        var parent = distantChunks[parentKey];
        var group = parent.Children[key];
        group.Entities.Remove(entityId);
        if (group.Entities.Count > 0)dirtyChunks.Add(group);
        else {
            FreeDetailMeshes(group);
            parent.Children.Remove(key);
            dirtyChunks.Remove(group);
        }
        if (parent.Children.Count > 0)dirtyChunks.Add(parent);
        else {
            FreeDetailMeshes(parent);
            distantChunks.Remove(parentKey);
            dirtyChunks.Remove(parent);
        }
    }
    /// <summary>
    /// Switches the renderer to a factory by dropping every cache of the previous one. It then
    /// marks each belt entity that is a track node, removes the game's own belt renderer for it,
    /// and removes the renderers of track paths. It returns at once when the factory is already
    /// current, and only clears when the factory is null or has no cargo traffic.
    /// </summary>
    private static void Initialize(PlanetFactory factory) {
        if(current==factory)return;
        FreeMeshes();
        if(selectionFactory!=factory)ResetSelection();
        // FreeMeshes has just reset current to null; it is set here under the lock Dirty uses.
        lock(changesLock)current=factory;
        var traffic=factory?.cargoTraffic;
        if(traffic==null)return;
        // Belt ids start at 1, and a slot counts only when its stored id matches its index.
        for(var belt=1;belt<traffic.beltCursor;belt++) {
            if(traffic.beltPool[belt].id!=belt)continue;
            var entityId=traffic.beltPool[belt].entityId;
            if (!TrackTopology.IsNode(factory, entityId)) continue;
            OrbitalConstructionOrientation.AlignIsolated(factory, entityId);
            traffic.RemoveBeltRenderer(belt);
            Mark(entityId);
        }
        for(var pathId=1;pathId<traffic.pathCursor;pathId++)if(TrackRenderPatches
                .IsTrackPath(traffic, pathId))traffic.RemovePathRenderer(pathId);
    }
    /// <summary>
    /// Returns the cached shape unless it is missing or its item no longer matches the entity's
    /// proto id; in that case a fresh shape is created but not stored.
    /// </summary>
    private static NodeShape GetNodeShape(PlanetFactory factory, int entityId) {
        if(!geometry.TryGetValue(entityId, out var shape)||shape.ItemId!=factory
                .entityPool[entityId].protoId)shape=CreateShape(factory,entityId);
        return shape;
    }
    /// <summary>
    /// Builds a node's geometry relative to its entity position: the center is raised along the
    /// radial up by CenterHeight, and each distinct linked neighbor gets a joint at the midpoint of
    /// the two raised centers. InputEnd and OutputEnd index the last input and output joint found,
    /// or stay -1.
    /// </summary>
    private static NodeShape CreateShape(PlanetFactory factory, int entityId) {
        var entity = factory.entityPool[entityId];
        var definition = GetDefinition(entity.protoId);
        var center = entity.pos
            + entity.pos.normalized * definition.CenterHeight;
        var shape = new NodeShape {
            Key = Key(factory, entityId),
            ItemId = entity.protoId,
            Position = entity.pos,
            Center = center - entity.pos,
            Up = entity.pos.normalized,
            Forward = entity.rot *
                Vector3.forward,
            InputEnd = -1,
            OutputEnd = -1
        };
        for (var end = 0; end < TrackTopology.MaxEndpoints; end++) {
            if (!TrackTopology.TryReadLink(factory, entityId, end, out var output, out
                    var neighbor) || shape.Neighbors.Contains(neighbor))continue;
            var otherEntity = factory.entityPool[neighbor];
            // The neighbor's center uses this node's CenterHeight, not the neighbor's own.
            var otherCenter = otherEntity.pos + otherEntity.pos.normalized
                * definition.CenterHeight;
            var joint = (center + otherCenter) * 0.5f - entity.pos;
            // Joints within about 0.003 units of the center (squared distance 0.00001) are
            // skipped, so a neighbor at the same position adds no degenerate end.
            if ((joint - shape.Center).sqrMagnitude < 0.00001f)continue;
            shape.Neighbors.Add(neighbor);
            shape.Ends.Add(joint);
            if (output)shape.OutputEnd = shape.Ends.Count - 1;
            else shape.InputEnd = shape.Ends.Count - 1;
        }
        return shape;
    }
    /// <summary>
    /// Per-frame path without drawing: sync the factory, apply queued changes, invalidate dirty
    /// chunks and run builds requested as visible geometry.
    /// </summary>
    internal static void Update(PlanetFactory factory) {
        Initialize(factory);
        FlushChanges();
        PrewarmStructureMeshes(factory);
    }
    /// <summary>
    /// Draws tracks of the factory, or only those of itemId when it is positive, and returns the
    /// number of chunk mesh sets drawn. When factory entities cannot be drawn, it still syncs and
    /// requests builds if the factory is current and its planet factory is not loaded, but draws
    /// nothing.
    /// </summary>
    internal static int Draw(PlanetFactory factory, Camera camera, int itemId = 0) {
        if(factory?.cargoTraffic==null||camera==null)return 0;
        var factoryModel=factory.planet?.factoryModel;
        var canDraw=factoryModel!=null&&!factoryModel.disableFactoryEntities
            &&factoryModel.gpuiManager!=null
            &&factoryModel.gpuiManager.renderEntity;
        if(!canDraw&&(current!=factory||factory.planet.factoryLoaded))return 0;
        Initialize(factory);
        FlushChanges();
        visibleGeometry.Clear();
        visibleGroup.Clear();
        Chunk currentGroup=null;
        StructureLodMeshes parentFallback=null;
        var useParentMesh=false;
        var batches=0;
        // Visibility checks get a limit 2 units below the planet radius.
        var altitudeLimit=factory.planet.realRadius-2f;
        // RenderChunks yields all children of one parent consecutively, and the grouping by parent
        // below depends on that.
        foreach(var chunk in RenderChunks(camera)) {
            var key=chunk.Key;
            if(itemId>0&&key.ItemId!=itemId)continue;
            var definition=GetDefinition(key.ItemId);
            var bounds=WorldBounds(chunk,definition);
            var visible=key.Distant
                ?OrbitalRenderBounds.IsDistantTrackVisible(camera,bounds,altitudeLimit)
                :OrbitalRenderBounds.IsVisible(camera,bounds,altitudeLimit);
            if(!visible)continue;
            // A distant chunk is its own group; a structure chunk groups under its parent.
            var group=chunk.Parent??chunk;
            if(currentGroup!=group) {
                batches+=FlushVisibleGroup(factory,camera,canDraw,currentGroup
                    ,parentFallback,useParentMesh);
                currentGroup=group;
                // The parent's level 2 mesh may stand in for the whole group only if it is
                // nonempty, was built from the parent's current revision, and the parent is not
                // awaiting invalidation.
                var retained=group.DetailMeshes[2];
                parentFallback=!key.Distant&&retained!=null
                    &&retained.Revision==group.Revision
                    &&!dirtyChunks.Contains(group)
                    &&((retained.Wall!=null)||(retained.Core!=null))
                    ?retained
                    :null;
                useParentMesh=false;
            }
            // Distant chunks only carry level 2.
            var detailLevel=key.Distant
                ?2
                :StructureDetailLevel(camera,bounds,definition);
            var detailMeshes=chunk.DetailMeshes;
            // Falls back to any existing level, preferring middle and full detail over the
            // coarsest. Example: requesting level 2 with only level 0 built draws level 0.
            var detail=detailMeshes[detailLevel]??detailMeshes[1]??detailMeshes[0]
                ??detailMeshes[2];
            // With no mesh at all, the group switches to the parent mesh and this chunk's wanted
            // level is queued as an upgrade. Without a parent mesh, the chunk's level 2 is queued
            // at the highest priority and nothing is drawn for it.
            if(detail==null) {
                if(parentFallback!=null) {
                    useParentMesh=true;
                    RequestDetailBuild(factory,chunk,detailLevel,DetailPriority
                        .VisibleUpgrade);
                }
                else visibleGeometry.Add((chunk,2));
                continue;
            }
            // A fallback from an older revision means the chunk's geometry changed, so its rebuild
            // is queued at the highest priority after the loop; a current-revision fallback only
            // needs the better level.
            if(NeedsDetailBuild(chunk,detailLevel)) {
                if(detail.Revision!=chunk.Revision)visibleGeometry.Add((chunk
                    ,detailLevel));
                else RequestDetailBuild(factory,chunk,detailLevel
                    ,DetailPriority.VisibleUpgrade);
            }
            // Chunks are still traversed when drawing is off, so their builds get requested.
            if(!canDraw||(detail.Wall==null&&detail.Core==null))continue;
            visibleGroup.Add((chunk,detail));
        }
        batches+=FlushVisibleGroup(factory,camera,canDraw,currentGroup,
            parentFallback,useParentMesh);
        // These are requested after the loop so they land at the front of the queue, ahead of this
        // frame's upgrades.
        foreach (var (chunk, level) in visibleGeometry) RequestDetailBuild(factory,
            chunk, level, DetailPriority.VisibleGeometry);
        visibleGeometry.Clear();
        if(canDraw) {
            // Shadows are separate shadow-only submissions because DrawSurface turns shadow
            // casting off.
            if(QualitySettings.shadows!=ShadowQuality.Disable)
                DrawStructureShadows(camera,itemId);
            DrawSelection(factory, camera, itemId);
        }
        return batches;
    }
    /// <summary>
    /// Draws one group's collected chunks and clears the list. It draws either the parent's
    /// fallback mesh once, which covers every child, or each child's own mesh, and returns the
    /// count of mesh sets drawn, 1 in the parent case.
    /// </summary>
    private static int FlushVisibleGroup(PlanetFactory factory,Camera camera,bool canDraw
        ,Chunk group,StructureLodMeshes parentFallback,bool useParentMesh) {
        var batches=visibleGroup.Count;
        if(canDraw&&useParentMesh) {
            DrawChunk(factory,camera,group.Key,parentFallback);
            batches=1;
        }
        else foreach(var (chunk,meshes) in visibleGroup)DrawChunk(factory,camera
            ,chunk.Key,meshes);
        visibleGroup.Clear();
        return batches;
    }
    /// <summary>
    /// Chunk meshes are stored relative to their cell origin, so a translation is the whole
    /// transform. Wall submeshes 2 and 0 and core submeshes 0, 1 and 4 are each paired with their
    /// surface role's material.
    /// </summary>
    private static void DrawChunk(PlanetFactory factory,Camera camera,ChunkKey key
        ,StructureLodMeshes meshes) {
        var materials=OrbitalTrackAppearance.GetMaterials(GetDefinition(key.ItemId));
        var transform=Matrix4x4.Translate(Origin(key));
        if(meshes.Wall!=null) {
            DrawSurface(factory,camera,key,materials,meshes.Wall,transform,2,
                TrackSurfaceRole.InnerWall);
            DrawSurface(factory,camera,key,materials,meshes.Wall,transform,0,
                TrackSurfaceRole.Wall);
        }
        if(meshes.Core!=null) {
            DrawSurface(factory,camera,key,materials,meshes.Core,transform,0,
                TrackSurfaceRole.Core);
            DrawSurface(factory,camera,key,materials,meshes.Core,transform,1,
                TrackSurfaceRole.Fittings);
            DrawSurface(factory,camera,key,materials,meshes.Core,transform,4,
                TrackSurfaceRole.Detail);
        }
    }
    /// <summary>
    /// Skips empty or missing submeshes and roles with no material. Property blocks are cached per
    /// item, group and role and refilled only on the first draw in a frame, so all chunks of that
    /// key share lighting and effects for the frame.
    /// </summary>
    private static void DrawSurface(PlanetFactory factory, Camera camera, ChunkKey key,
        Material[] surfaces,Mesh mesh,Matrix4x4 transform,int submesh,
        TrackSurfaceRole role) {
        if(submesh>=mesh.subMeshCount||mesh.GetIndexCount(submesh)==0)return;
        var material=surfaces[(int)role];if(material==null)return;
        var definition=GetDefinition(key.ItemId);
        var effectKey=new EffectKey(key.ItemId,key.Group,role);
        if(!effectStates.TryGetValue(effectKey,out var state))effectStates.Add(
            effectKey,state=new EffectState());
        if(state.Frame!=Time.frameCount) {
            state.Properties.Clear();
            TrackLighting.Apply(state.Properties);
            OrbitalTrackVisuals.ApplyEffects(factory,definition,key.Group,role,state
                .Properties);
            if(key.ItemId==TrackDefinition.OrbitalTransportId
                &&(role==TrackSurfaceRole.Fittings||role==TrackSurfaceRole.Detail))
                state.Properties.SetFloat(planetRadius,factory.planet.realRadius);
            state.Frame=Time.frameCount;
        }
        Graphics.DrawMesh(mesh,transform,material,0,camera,submesh,state.Properties
            ,ShadowCastingMode.Off,false);
    }
    /// <summary>
    /// Drops all cached meshes, chunks, effect states, shapes and queued ids and clears current, so
    /// the next Initialize rebuilds from scratch even for the same factory.
    /// </summary>
    private static void FreeMeshes() {
        ClearSelectionMeshes();
        ClearChunks();
        effectStates.Clear();
        geometry.Clear();
        lock(changesLock) {
            changes.Clear();
            current=null;
        }
    }
    internal static void Reset() {
        ResetSelection();
        FreeMeshes();
        changedNodes.Clear();
    }
    /// <summary>
    /// Also releases the shared selection material and the model and lighting resources, which
    /// Reset keeps.
    /// </summary>
    internal static void Dispose() {
        Reset();
        Object.Destroy(selectionMaterial);
        selectionMaterial=null;
        TrackModelAssets.Dispose();
        TrackLighting.Dispose();
    }
    /// <summary>
    /// Queues or reprioritises a build of one chunk level. A new build wraps the BuildDetailMeshes
    /// iterator and goes to the front for any non-background priority, to the back otherwise. An
    /// existing build is left alone for background requests and otherwise moved to the front. Only
    /// VisibleGeometry stamps the current frame; other priorities store -1.
    /// </summary>
    private static void RequestDetailBuild(PlanetFactory factory
        ,Chunk chunk,int level,DetailPriority priority=DetailPriority.Background)
    {
        var preempt=priority!=DetailPriority.Background;
        var visibleGeometryFrame=priority==DetailPriority.VisibleGeometry
            ?Time.frameCount
            :-1;
        var pending=chunk.PendingDetails[level];
        if(pending==null) {
            var build=new DetailBuild {
                Chunk=chunk,
                Level=level,
                LastVisibleGeometryFrame=visibleGeometryFrame,
                Work=BuildDetailMeshes(factory,chunk,level).GetEnumerator()
            };
            chunk.PendingDetails[level]=preempt
                ?detailBuildQueue.AddFirst(build)
                :detailBuildQueue.AddLast(build);
            return;
        }
        if(!preempt)return;
        // DetailBuild is a struct held in the list node, so it is copied, changed and written
        // back.
        var pendingValue=pending.Value;
        pendingValue.LastVisibleGeometryFrame=visibleGeometryFrame;
        pending.Value=pendingValue;
        if(pending==detailBuildQueue.First)return;
        detailBuildQueue.Remove(pending);
        detailBuildQueue.AddFirst(pending);
    }
    /// <summary>
    /// Disposing the iterator runs its finally block, which destroys any mesh built but not
    /// published; clearing the chunk slot makes a later request start a fresh build.
    /// </summary>
    private static void CompleteDetailBuild(LinkedListNode<DetailBuild> pending) {
        var build=pending.Value;
        build.Work.Dispose();
        build.Chunk.PendingDetails[build.Level]=null;
        detailBuildQueue.Remove(pending);
    }
    /// <summary>
    /// True when the level is missing or was built from an older chunk revision; a missing level
    /// compares null with the revision.
    /// </summary>
    private static bool NeedsDetailBuild(Chunk chunk,int level) {
        var revision=chunk.DetailMeshes[level]?.Revision;
        return revision!=chunk.Revision;
    }
    /// <summary>
    /// Every dirty chunk gets a new revision and loses its pending builds. Distant ones are
    /// requeued at level 2 in the background, while structure chunks wait until Draw asks for them.
    /// Only builds stamped as visible geometry in this or the previous frame are then advanced.
    /// </summary>
    private static void PrewarmStructureMeshes(PlanetFactory factory) {
        foreach(var chunk in dirtyChunks) {
            InvalidateDetailMeshes(chunk);
            if(chunk.Key.Distant)RequestDetailBuild(factory,chunk,2
                ,DetailPriority.Background);
        }
        dirtyChunks.Clear();
        AdvanceDetailBuilds(visibleGeometryOnly:true);
    }
    /// <summary>
    /// Steps the front build one iterator step at a time while the budget allows, timing each step.
    /// With visibleGeometryOnly it stops at the first build not stamped in this or the previous
    /// frame. A failing build is removed before its exception is rethrown.
    /// </summary>
    internal static void AdvanceDetailBuilds(bool visibleGeometryOnly=false) {
        while(detailBuildQueue.Count>0&&OrbitalMeshBuildBudget.HasBuildBudget) {
            var pending=detailBuildQueue.First;
            if(visibleGeometryOnly&&pending.Value.LastVisibleGeometryFrame
                    <Time.frameCount-1)return;
            var start=Stopwatch.GetTimestamp();
            try {
                if(!pending.Value.Work.MoveNext())CompleteDetailBuild(pending);
            }
            catch {
                CompleteDetailBuild(pending);
                throw;
            }
            finally {
                OrbitalMeshBuildBudget.RecordBuildTime(start);
            }
        }
    }
    /// <summary>
    /// Frees meshes and cancels builds of every chunk, then clears the queue and the dirty set.
    /// </summary>
    private static void ClearChunks() {
        foreach(var distant in distantChunks.Values) {
            FreeDetailMeshes(distant);
            foreach(var child in distant.Children.Values)FreeDetailMeshes(child);
        }
        distantChunks.Clear();
        detailBuildQueue.Clear();
        dirtyChunks.Clear();
    }
    /// <summary>
    /// Yields a distant chunk alone when its whole bounds project at level 2, otherwise each of its
    /// structure chunks.
    /// </summary>
    private static IEnumerable<Chunk> RenderChunks(Camera camera) {
        foreach(var parent in distantChunks.Values) {
            var definition=GetDefinition(parent.Key.ItemId);
            if(StructureDetailLevel(camera,WorldBounds(parent,definition),definition)==2) {
                yield return parent;
                continue;
            }
            foreach(var child in parent.Children.Values)yield return child;
        }
    }
    /// <summary>
    /// Stored chunk bounds are relative to the chunk origin. Before any bounds exist, a cube over
    /// the cell is padded by 8 units plus the center height and the track diameter; for a 64-unit
    /// cell with CenterHeight 2 and Radius 1 the size is 76.
    /// </summary>
    private static Bounds WorldBounds(Chunk chunk,TrackDefinition definition) {
        var localOrigin=Origin(chunk.Key);
        if(chunk.HasBounds) {
            var shapeBounds=chunk.Bounds;
            shapeBounds.center+=localOrigin;
            return shapeBounds;
        }
        var chunkSize=chunk.Key.Distant?DistantChunkSize:StructureChunkSize;
        return new Bounds(localOrigin+Vector3.one*chunkSize*0.5f,Vector3.one
            *(chunkSize+8f+definition.CenterHeight+definition.Radius*2f));
    }
    private static void DrawStructureShadows(Camera camera,int itemId) {
        // The detailed core mesh has strips of mathematically vertical end
        // surfaces; its flat camera-facing ribbon facets can turn away from the
        // sun and disappear. Use the shadow-only distant mesh, deliberately
        // without those unstable interior faces.
        foreach(var chunk in distantChunks.Values) {
            // Only level 2 distant meshes get the shadow submesh, added in BuildDetailMeshes.
            var mesh=chunk.DetailMeshes[2]?.Core;
            if(mesh==null||itemId>0&&chunk.Key.ItemId!=itemId)continue;
            var materials=OrbitalTrackAppearance.GetMaterials(GetDefinition(chunk.Key.ItemId));
            SubmitStructureShadow(mesh,materials[(int)TrackSurfaceRole.Core],TrackMesh.ShadowSurface
                ,Matrix4x4.Translate(Origin(chunk.Key)),camera);
        }
    }
    private static void SubmitStructureShadow(Mesh mesh,Material material,int submesh
        ,Matrix4x4 transform,Camera camera) {
        if(mesh.GetIndexCount(submesh)==0)return;
        Graphics.DrawMesh(mesh,transform,material,0,camera,submesh,null
            ,ShadowCastingMode.ShadowsOnly,false);
    }
    /// <summary>
    /// Maps a structure cell to the distant cell containing its center. Example: cell (3, -1, 0)
    /// has center (224, -32, 32), which gives distant cell (1, -1, 0).
    /// </summary>
    private static ChunkKey ParentKey(ChunkKey key) {
        var origin=Origin(key)+Vector3.one*StructureChunkSize*.5f;
        return new ChunkKey(new Vector3Int(Mathf.FloorToInt(origin.x/DistantChunkSize)
            ,Mathf.FloorToInt(origin.y/DistantChunkSize),Mathf.FloorToInt(origin.z
                /DistantChunkSize)),key.ItemId,key.Group,true);
    }
    /// <summary>
    /// Chooses a level from the projected pixel size of the track radius. For a perspective camera,
    /// depth is measured to the near side of the bounds along the view direction, and bounds
    /// reaching the camera plane get level 0. Example: 1080 pixels high, a 60 degree field of view
    /// and depth 100 give about 9.35 pixels per unit, so radius 2 projects to 18.7 pixels, which is
    /// level 1.
    /// </summary>
    private static int StructureDetailLevel(Camera camera,Bounds bounds
        ,TrackDefinition dimensions) {
        float pixelsPerUnit;
        if(camera.orthographic)pixelsPerUnit=camera.pixelHeight
            /(2f*camera.orthographicSize);
        else {
            var forward=camera.transform.forward;
            var extents=bounds.extents;
            // Half-length of the box projected onto the view axis.
            var radius=Mathf.Abs(forward.x)*extents.x+Mathf.Abs(forward.y)
                *extents.y+Mathf.Abs(forward.z)*extents.z;
            var depth=Vector3.Dot(bounds.center-camera.transform.position,forward)
                -radius;
            if(depth<=0f)return 0;
            pixelsPerUnit=camera.pixelHeight/(2f*depth*Mathf.Tan(camera.fieldOfView
                *Mathf.Deg2Rad*0.5f));
        }
        var radiusPixels=dimensions.Radius*pixelsPerUnit;
        return radiusPixels>=FullDetailRadiusPixels?0:radiusPixels
            >=MiddleDetailRadiusPixels?1:2;
    }
    /// <summary>
    /// Each pending slot of the chunk is completed, which also disposes its iterator.
    /// </summary>
    private static void CancelDetailBuilds(Chunk chunk) {
        foreach(var pending in chunk.PendingDetails) {
            if(pending!=null)CompleteDetailBuild(pending);
        }
    }
    /// <summary>
    /// Starts a new revision, so older meshes count as stale and in-flight builds are cancelled. It
    /// then recomputes bounds from the chunk's node centers and joints, padded by the widest cross
    /// section over all levels.
    /// </summary>
    private static void InvalidateDetailMeshes(Chunk chunk) {
        chunk.Revision++;
        CancelDetailBuilds(chunk);
        // Every visual profile and wall is inside this exact shape envelope, so
        // a continuous track curve cannot leave its chunk through an end joint.
        var chunkOrigin=Origin(chunk.Key);
        var bounds=new Bounds();
        var hasBounds=false;
        foreach(var entityId in ChunkEntities(chunk)) {
            var shape=geometry[entityId];
            var relative=shape.Position-chunkOrigin;
            if(!hasBounds) {
                bounds=new Bounds(relative+shape.Center,Vector3.zero);
                hasBounds=true;
            }
            else bounds.Encapsulate(relative+shape.Center);
            foreach(var end in shape.Ends)bounds.Encapsulate(relative+end);
        }
        var definition=GetDefinition(chunk.Key.ItemId);
        var corridorRadius=definition.WallRadius;
        for(var lod=0;lod<DetailLevelCount;lod++)corridorRadius=Mathf
            .Max(corridorRadius,TrackModelAssets.Get(definition.ItemId,lod)
                .CrossSectionRadius);
        // Expand grows the size, so each side moves out by corridorRadius + 0.8.
        bounds.Expand(2f*(corridorRadius+0.7f)+0.2f);
        // The earlier bounds stay inside, so meshes from the previous revision, still drawn until
        // replaced, remain within them.
        if(chunk.HasBounds)bounds.Encapsulate(chunk.Bounds);
        chunk.Bounds=bounds;
        chunk.HasBounds=true;
    }
    /// <summary>
    /// A structure chunk lists its own entities; a distant chunk, which has none, yields those of
    /// all its children.
    /// </summary>
    private static IEnumerable<int> ChunkEntities(Chunk chunk)=>chunk.Entities
        ??chunk.Children.Values.SelectMany(child=>child.Entities);
    private static void DestroyDetailMeshes(StructureLodMeshes meshes) {
        Object.Destroy(meshes.Wall);
        Object.Destroy(meshes.Core);
    }
    /// <summary>
    /// Cancels builds before destroying meshes and empties every level slot.
    /// </summary>
    private static void FreeDetailMeshes(Chunk chunk) {
        CancelDetailBuilds(chunk);
        foreach(var meshes in chunk.DetailMeshes)if(meshes!=null)DestroyDetailMeshes(meshes);
        Array.Clear(chunk.DetailMeshes,0,DetailLevelCount);
    }
    /// <summary>
    /// Installs a finished mesh set at one level and drops the old set at that level and any level
    /// from an older revision. For structure chunks it also drops the level 2 set once level 0 or 1
    /// arrives. Bounds are then rebuilt from the remaining meshes and padded by 0.2.
    /// </summary>
    private static void PublishDetailMeshes(Chunk chunk,int level
        ,StructureLodMeshes replacement) {
        chunk.HasBounds=false;
        for(var candidate=0;candidate<DetailLevelCount;candidate++) {
            var meshes=chunk.DetailMeshes[candidate];
            var superseded=!chunk.Key.Distant&&level<2&&candidate==2;
            if(meshes!=null&&(candidate==level ||meshes.Revision!=chunk.Revision
                    || superseded)) {
                DestroyDetailMeshes(meshes);
                meshes=null;
            }
            if(candidate==level)meshes=replacement;
            chunk.DetailMeshes[candidate]=meshes;
            if(meshes==null)continue;
            ExpandChunkBounds(chunk,meshes.Wall);ExpandChunkBounds(chunk,meshes.Core);
        }
        if(chunk.HasBounds)chunk.Bounds.Expand(0.2f);
    }
    /// <summary>
    /// Mesh bounds share the chunk-origin-relative space of the stored chunk bounds, because
    /// samples are built with offsets from that origin.
    /// </summary>
    private static void ExpandChunkBounds(Chunk chunk,Mesh mesh) {
        if(mesh==null)return;
        if(chunk.HasBounds)chunk.Bounds.Encapsulate(mesh.bounds);
        else {
            chunk.Bounds=mesh.bounds;
            chunk.HasBounds=true;
        }
    }
    /// <summary>
    /// Resumable build of one chunk level; it yields after each node and between mesh finalisation
    /// steps so AdvanceDetailBuilds can spread it over frames. Straight through nodes are collected
    /// and merged into chains, and other nodes are appended one by one. The result is published
    /// only if the chunk revision is unchanged; otherwise, or if the iterator is disposed early,
    /// the finally block destroys it.
    /// </summary>
    private static IEnumerable<object> BuildDetailMeshes(PlanetFactory factory
        ,Chunk chunk,int detailLevel) {
        var key = chunk.Key;
        var revision=chunk.Revision;
        var origin=Origin(key);
        var definition=GetDefinition(key.ItemId);
        // Items without a glass wall get no wall mesh.
        var walls=definition.HasGlassWall
            ?new TrackMesh(definition.WallRadius,origin,detailLevel)
            :null;
        var core=new TrackMesh(0.32f,default,0);
        var eligible=new HashSet<int>();
        foreach(var entityId in ChunkEntities(chunk)) {
            var shape=GetNodeShape(factory,entityId);
            if(shape.IsThroughNode&&Vector3.Dot((shape
                            .Ends[0]-shape.Center).normalized,(shape.Ends[1]
                        -shape.Center).normalized)<MergeTangentDotThreshold)
                eligible.Add(entityId);
            else foreach(var step in AppendNodeModel(factory,key,core,walls,entityId
                    ,detailLevel))yield return step;
            yield return null;
        }
        // The first pass starts a chain at each eligible node whose input neighbor is not
        // eligible. The second pass covers loops in which every node has an eligible predecessor,
        // and visited keeps nodes from being emitted twice.
        var visited=new HashSet<int>();
        foreach(var entityId in eligible) {
            var shape=GetNodeShape(factory,entityId);
            if(eligible.Contains(shape.InputNeighbor))continue;
            foreach(var step in AppendModelChain(factory,key,core,walls
                    ,eligible,visited,entityId,detailLevel))yield return step;
        }
        foreach(var entityId in eligible)
            foreach(var step in AppendModelChain(factory,key,core,walls,eligible,visited,entityId,detailLevel))
                yield return step;
        // Wall and core are built separately, so either stays null when it has no vertices.
        var candidate=new StructureLodMeshes { Revision=revision };
        try {
            if(walls!=null&&walls.VertexCount>0)
                candidate.Wall=walls.Build("OrbitalRing.TrackLOD.Wall");
            yield return null;
            if(core.VertexCount>0) {
                // Only distant meshes get the shadow surface that DrawStructureShadows draws.
                if(key.Distant)core.AddShadowSurface(!definition.HasGlassWall);
                candidate.Core=core.Build("OrbitalRing.TrackLOD.Core");
            }
            yield return null;
            // A chunk invalidated while this build ran discards the result here.
            if(revision!=chunk.Revision)yield break;
            // Selection and hover use the exact current node definitions, not
            // this immutable per-chunk mesh cache.
            PublishDetailMeshes(chunk,detailLevel,candidate);candidate=null;
        }
        finally {
            if(candidate!=null)DestroyDetailMeshes(candidate);
        }
    }
    /// <summary>
    /// Walks output neighbors from start while they are eligible and unvisited, producing one path:
    /// the first node's input joint, each node's center, then the last node's output joint. Only
    /// nodes of the chunk being built are eligible, so a chain ends at the chunk edge.
    /// </summary>
    private static IEnumerable<object> AppendModelChain(PlanetFactory factory
        ,ChunkKey key,TrackMesh target,TrackMesh walls,HashSet<int> eligible
        ,HashSet<int> visited,int start,int detailLevel) {
        if(visited.Contains(start))yield break;
        var origin = Origin(key);
        var samples=new List<TrackSample>();
        NodeShape last=null;
        var offset=Vector3.zero;
        for(var entityId=start;eligible.Contains(entityId)&&visited.Add(entityId);) {
            var shape=GetNodeShape(factory,entityId);
            offset=factory.entityPool[entityId].pos-origin;
            // The first sample's axis points into the node, hence the negated end axis.
            if(last==null) samples.Add(new TrackSample(shape.Ends[shape
                .InputEnd]+offset,-shape.EndAxis(shape.InputEnd),shape.EndUp(shape
                .InputEnd)));
            // The tangent at a center runs from the input joint to the output joint.
            samples.Add(new TrackSample(shape.Center+offset,(shape.Ends[shape
                    .OutputEnd]-shape.Ends[shape.InputEnd]).normalized,shape.Up));
            last=shape;entityId=shape.OutputNeighbor;
        }
        samples.Add(new TrackSample(last.Ends[last.OutputEnd]+offset,last.EndAxis(last
            .OutputEnd),last.EndUp(last.OutputEnd)));
        foreach(var step in AppendPath(factory,key,target,walls,detailLevel,samples
                ))yield return step;
    }
    /// <summary>
    /// Appends one node on its own. Two ends form a single path through the center, and no ends
    /// form a straight piece of twice IsolatedHalfLength along the node's forward, capped at both
    /// ends. Any other count gives each end a spoke from the center, capped at its start only when
    /// there is a single end.
    /// </summary>
    private static IEnumerable<object> AppendNodeModel(PlanetFactory factory,ChunkKey key
        ,TrackMesh target,TrackMesh walls,int entityId,int detailLevel) {
        var origin = Origin(key);
        var shape=GetNodeShape(factory,entityId);
        var offset=factory.entityPool[entityId].pos-origin;
        if(shape.Ends.Count==2) {
            foreach(var step in AppendPath(factory,key,target,walls,detailLevel,[
                                new TrackSample(shape.Ends[0]+offset,-shape.EndAxis(0)
                                    ,shape.EndUp(0)),
                                new TrackSample(shape.Center+offset
                                    ,(shape.Ends[1]-shape.Ends[0]).normalized
                                    ,shape.Up),
                                new TrackSample(shape.Ends[1]+offset
                                    ,shape.EndAxis(1),shape.EndUp(1))]))
                yield return step;
        }
        else if(shape.Ends.Count==0) {
            var direction = shape.Forward.normalized;
            foreach (var step in AppendPath(factory, key, target, walls, detailLevel,
                         [
                             new TrackSample(shape.Center + offset - direction * TrackDefinition.IsolatedHalfLength
                                 , direction, shape.Up),
                             new TrackSample(shape.Center + offset + direction * TrackDefinition.IsolatedHalfLength
                                 , direction , shape.Up)
                         ], capStart: true, capEnd: true)) yield return step;
        }
        else for(var end=0;end<shape.Ends.Count;end++) {
            var axis = shape.EndAxis(end);
            var isolatedOpenEnd=shape.Ends.Count==1;
            foreach (var step in AppendPath(factory, key, target, walls, detailLevel,
                         [
                             new TrackSample(shape.Center + offset, axis, shape.Up),
                             new TrackSample(shape.Ends[end] + offset, axis
                                 , shape.EndUp(end))
                         ], capStart: isolatedOpenEnd)) yield return step;
        }
    }
    /// <summary>
    /// Computes a texture phase per sample from its planet position and unwraps it so each phase
    /// differs from the previous one by at most half a station capacity. Example: with capacity 40,
    /// phases 39.5 then 0.5 give round(39/40) = 1, so the second becomes 40.5. Walls and the core
    /// model then receive the same samples and phases.
    /// </summary>
    private static IEnumerable<object> AppendPath(PlanetFactory factory, ChunkKey key
        , TrackMesh target, TrackMesh walls, int detailLevel
        , IList<TrackSample> samples, bool capStart = false
        , bool capEnd = false) {
        // Facility positions which differ by one complete Ring circuit name the
        // same texture coordinates. Choose the nearest equivalent so no wall
        // billboards across the ring; the texture still wraps exactly.
        var origin = Origin(key);var phases=new float[samples.Count];
        var capacity = PosTool
            .GetLayout(factory.planet).StationCapacity;
        for(var index=0;index<samples.Count;index++) {
            var phase=OrbitalTextureLayout.FacilityCoordinate(factory.planet,samples[index]
                .Position+origin);
            if(index>0)phase+=Mathf.Round((phases[index-1]-phase)/capacity)*capacity;
            phases[index]=phase;
        }
        // textureScale relates the coordinate period to one capacity step.
        var textureScale=OrbitalTextureLayout.CoordinatePeriod/capacity;
        walls?.Path(samples,phases,textureScale,capStart,capEnd);
        foreach(var step in TrackModelWarp.Append(target,key.ItemId,detailLevel,samples
            ,phases,textureScale))yield return step;
    }
    /// <summary>
    /// Records a selection state; a different factory first becomes the owner, discarding all
    /// previous states and meshes. State 0 removes the entity instead.
    /// </summary>
    internal static void SetSelection(PlanetFactory factory,int entityId,int state) {
        if(selectionFactory!=factory) {
            ResetSelection();
            selectionFactory=factory;
        }
        if(state==0)ForgetSelection(factory,entityId);
        else selectionStates[entityId]=state;
    }
    /// <summary>
    /// Meshes are kept here; DrawSelection expires them on its next run because their states are
    /// gone.
    /// </summary>
    internal static void ClearSelection(PlanetFactory factory) {
        if(selectionFactory==factory)selectionStates.Clear();
    }
    /// <summary>
    /// Ignored for a factory that does not own the selection.
    /// </summary>
    internal static void ForgetSelection(PlanetFactory factory,int entityId) {
        if(selectionFactory!=factory)return;
        selectionStates.Remove(entityId);
        if(!selectionMeshes.TryGetValue(entityId,out var cached))return;
        DestroyDetailMeshes(cached.Meshes);
        selectionMeshes.Remove(entityId);
    }
    /// <summary>
    /// Expires meshes of deselected or removed nodes. It then builds the highlight mesh of each
    /// visible selected node if it is missing or out of date, and draws it tinted by its state.
    /// </summary>
    private static void DrawSelection(PlanetFactory factory,Camera camera,int itemId) {
        if(selectionFactory!=factory)return;
        expiredSelections.Clear();
        foreach(var pair in selectionMeshes) {
            if(!selectionStates.ContainsKey(pair.Key)||!TrackTopology.IsNode(factory
                    ,pair.Key))expiredSelections.Add(pair.Key);
        }
        foreach(var entityId in expiredSelections)ForgetSelection(factory,entityId);
        foreach(var selected in selectionStates) {
            var entityId=selected.Key;
            if(!TrackTopology.IsNode(factory,entityId))continue;
            var shape=GetNodeShape(factory,entityId);
            if(itemId>0&&shape.ItemId!=itemId)continue;
            var origin=Origin(shape.Key);
            var definition=GetDefinition(shape.ItemId);
            // Visibility uses the node's world bounds, padded by the track diameter.
            var bounds=new Bounds(shape.Position+shape.Center,Vector3.one
                *definition.Radius*2f);
            foreach(var end in shape.Ends)bounds.Encapsulate(shape.Position+end);
            bounds.Expand(definition.Radius*2f);
            if(!OrbitalRenderBounds.IsVisible(camera,bounds,factory.planet.realRadius-2f))
                continue;
            if(!selectionMeshes.TryGetValue(entityId,out var cachedSelection)
                    ||cachedSelection.Shape!=shape) {
                // When the build budget is spent, one build per frame still goes through.
                if(!OrbitalMeshBuildBudget.HasBuildBudget&&selectionBuildFrame==Time
                        .frameCount)continue;
                selectionBuildFrame=Time.frameCount;
                var buildStart=Stopwatch.GetTimestamp();
                try {
                    if(cachedSelection!=null) {
                        DestroyDetailMeshes(cachedSelection.Meshes);
                        selectionMeshes.Remove(entityId);
                    }
                    cachedSelection=new SelectionMesh {Shape=shape
                        ,Meshes=BuildSelectionMesh(factory,entityId,shape)};
                    selectionMeshes.Add(entityId,cachedSelection);
                }
                finally {
                    OrbitalMeshBuildBudget.RecordBuildTime(buildStart);
                }
            }
            if(selectionMaterial==null) {
                selectionMaterial=new Material(Configs.builtin.previewGizmoMat);
                selectionMaterial.name="OrbitalRing.TrackSelection";
                selectionMaterial.DisableKeyword("_ENABLE_VFINST");
                selectionMaterial.SetFloat("_ToggleVerta",0f);
            }
            var belt=factory.cargoTraffic.beltPool[factory.entityPool[entityId].beltId];
            // State 1000 uses the delete color, 100 the preselect color and ten times the belt
            // speed the selected color; anything else is white. Alpha is then fixed at 0.45.
            Color color=selected.Value==1000?Configs.builtin.copyDeleteColor:selected.Value
                ==100?Configs.builtin.copyPreselectColor:selected.Value==belt.speed*10
                ?Configs.builtin.copySelectedColor:(Color32)Color.white;
            color.a=0.45f;
            selectionProperties.SetColor("_Color",color);
            selectionProperties.SetColor("_NotVisibleColor",color);
            selectionProperties.SetColor("_HoloColor",color);
            // Selection meshes are built relative to the node's chunk origin, like chunk meshes.
            var transform=Matrix4x4.Translate(origin);
            DrawSelectionSubmesh(cachedSelection.Meshes.Wall,0,camera,transform);
            DrawSelectionSubmesh(cachedSelection.Meshes.Core,0,camera,transform);
            DrawSelectionSubmesh(cachedSelection.Meshes.Core,1,camera,transform);
            DrawSelectionSubmesh(cachedSelection.Meshes.Core,4,camera,transform);
        }
    }
    /// <summary>
    /// Builds a highlight for one node at detail level 1, running the iterator to completion at
    /// once. Any mesh already built is destroyed if building throws.
    /// </summary>
    private static StructureLodMeshes BuildSelectionMesh(PlanetFactory factory
        ,int entityId,NodeShape shape) {
        var core=new TrackMesh(0.32f,default,0);
        var definition=GetDefinition(shape.ItemId);
        var walls=definition.HasGlassWall?new TrackMesh(definition.WallRadius
            ,Origin(shape.Key),1):null;
        var meshes=new StructureLodMeshes();
        try {
            foreach(var _ in AppendNodeModel(factory,shape.Key,core,walls,entityId,1)) {
                // The interactive range is one conveyor by choice.
            }
            meshes.Core=core.VertexCount>0?core.Build
                ("OrbitalRing.TrackSelection.Core"):null;
            meshes.Wall=walls?.VertexCount>0?walls.Build
                ("OrbitalRing.TrackSelection.Wall"):null;
            return meshes;
        }
        catch {
            DestroyDetailMeshes(meshes);
            throw;
        }
    }
    /// <summary>
    /// Missing meshes and empty submeshes are skipped.
    /// </summary>
    private static void DrawSelectionSubmesh(Mesh mesh,int submesh,Camera camera
        ,Matrix4x4 transform) {
        if(mesh==null||mesh.GetIndexCount(submesh)==0)return;
        Graphics.DrawMesh(mesh,transform,selectionMaterial,0,camera,submesh
            ,selectionProperties,ShadowCastingMode.Off,false);
    }
    private static void ClearSelectionMeshes() {
        foreach(var cached in selectionMeshes.Values)DestroyDetailMeshes(cached.Meshes);
        selectionMeshes.Clear();
    }
    private static void ResetSelection() {
        ClearSelectionMeshes();
        selectionStates.Clear();
        selectionFactory=null;
    }
    /// <summary>
    /// Identifies a chunk by cell, item, batch group and whether it is a distant cell, so structure
    /// and distant cells with the same numbers stay distinct.
    /// </summary>
    private readonly struct ChunkKey(Vector3Int cell,int itemId,int group,bool
        distant=false):IEquatable<ChunkKey> {
        internal readonly Vector3Int Cell=cell;
        internal readonly int ItemId=itemId,Group=group;
        internal readonly bool Distant=distant;
        public bool Equals(ChunkKey other) => Cell==other.Cell&&ItemId==other.ItemId
            &&Group==other.Group&&Distant==other.Distant;
        public override bool Equals(object other) => other is ChunkKey key&&Equals(key);
        public override int GetHashCode() => (((Cell.GetHashCode()*397^ItemId)*397
            ^Group)*397) ^Distant.GetHashCode();
    }
    private readonly struct EffectKey(int itemId,int group,TrackSurfaceRole role)
        :IEquatable<EffectKey> {
        private readonly int itemId=itemId,group=group;
        private readonly TrackSurfaceRole role=role;
        public bool Equals(EffectKey other) => itemId==other.itemId&&group==other.group
            &&role==other.role;
        public override bool Equals(object other) => other is EffectKey key&&Equals(key);
        public override int GetHashCode() => (itemId*397^group)*397^(int)role;
    }
    /// <summary>
    /// Frame -1 forces a fill on first use.
    /// </summary>
    private sealed class EffectState {
        internal readonly
            MaterialPropertyBlock Properties=new MaterialPropertyBlock();
        internal int Frame=-1;
    }
    /// <summary>
    /// A distant chunk has Children and no Entities, and a structure chunk the reverse, chosen by
    /// the key. Revision increases on each invalidation, and DetailMeshes and PendingDetails hold
    /// one slot per level.
    /// </summary>
    private sealed class Chunk {
        internal readonly ChunkKey Key;
        internal readonly Chunk Parent;
        internal readonly Dictionary<ChunkKey, Chunk> Children;
        internal readonly HashSet<int> Entities;
        internal int Revision;
        internal Bounds Bounds;internal bool HasBounds;
        internal readonly StructureLodMeshes[]
            DetailMeshes = new StructureLodMeshes[DetailLevelCount];
        internal readonly LinkedListNode<DetailBuild>[] PendingDetails =
            new LinkedListNode<DetailBuild>[DetailLevelCount];
        internal Chunk(ChunkKey key,Chunk parent=null) {
            Key=key;
            Parent=parent;
            if(key.Distant)Children=[];
            else Entities=[];
        }
    }
    /// <summary>
    /// Geometry of one node, with Center and Ends relative to Position; Ends and Neighbors are
    /// parallel lists.
    /// </summary>
    private sealed class NodeShape {
        internal readonly List<Vector3> Ends = new List<Vector3>
            (TrackTopology.MaxEndpoints);
        internal readonly List<int> Neighbors = new List<int>
            (TrackTopology.MaxEndpoints);
        internal ChunkKey Key;
        internal int ItemId;
        internal Vector3 Position;
        internal Vector3 Center;
        internal Vector3 Up;
        internal Vector3 Forward;
        internal int InputEnd;
        internal int OutputEnd;
        /// <summary>
        /// Only a node with exactly two joints, one input and one output, can join a merged chain.
        /// </summary>
        internal bool IsThroughNode => Ends.Count==2
            &&InputEnd>=0&&OutputEnd>=0;
        internal int InputNeighbor => Neighbors[InputEnd];
        internal int OutputNeighbor => Neighbors[OutputEnd];
        internal Vector3 EndAxis(int end) => (Ends[end] -
                Center).normalized;
        /// <summary>
        /// Up at a joint is the radial direction of its planet position.
        /// </summary>
        internal Vector3 EndUp(int end) => (Position + Ends[end])
            .normalized;
        /// <summary>
        /// Forward is compared only for nodes without ends, the only ones whose model uses it.
        /// </summary>
        internal bool Matches(NodeShape other) {
            if(other==null||ItemId!=other.ItemId||!Position.Equals(other.Position)
                    ||!Center.Equals(other.Center)||!Up.Equals(other.Up)
                    ||InputEnd!=other.InputEnd||OutputEnd!=other.OutputEnd
                    ||Ends.Count!=other.Ends.Count||Ends.Count==0
                    &&!Forward.Equals(other.Forward))return false;
            for(var end=0;end<Ends.Count;end++) {
                if(!Ends[end].Equals(other.Ends[end])||Neighbors[end]
                        !=other.Neighbors[end])return false;
            }
            return true;
        }
    }
    /// <summary>
    /// Revision is the chunk revision the meshes were built from.
    /// </summary>
    private sealed class StructureLodMeshes {
        internal int Revision;
        internal Mesh Wall, Core;
    }
    /// <summary>
    /// Shape is the object the meshes were built from; DrawSelection rebuilds when the current
    /// shape is a different object.
    /// </summary>
    private sealed class SelectionMesh {
        internal NodeShape Shape;
        internal StructureLodMeshes Meshes;
    }
    /// <summary>
    /// Priorities in increasing urgency; only Background appends to the back of the queue.
    /// </summary>
    private enum DetailPriority {Background,VisibleUpgrade,VisibleGeometry}
    /// <summary>
    /// Queue entry for one chunk level. Work is the resumable build, and LastVisibleGeometryFrame
    /// is the last frame it was requested as visible geometry, or -1.
    /// </summary>
    private struct DetailBuild {
        internal Chunk Chunk;
        internal int Level,LastVisibleGeometryFrame;
        internal IEnumerator<object> Work;
    }
}
