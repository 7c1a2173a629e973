/*
 * Keeps orbital track components on each planet factory shaped as a single chain whose links run
 * by longitude, and makes build previews follow the same shape. A component is collected into a
 * Node list by walking outward from one object. NormalizeNodesCore then detaches external ports,
 * clears and rewrites object connections and belt links in a fixed order, and realigns rotations.
 * Failed components are remembered per factory until a track connection changes or a track belt is
 * built. Harmony prefixes on the path and blueprint tools rebuild preview input and output links
 * through the shared previewLinks and previewPorts tables. A WriteObjectConn prefix picks the slot
 * and direction of every structural link made outside normalization.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ProjectOrbitalRing.Patches.Logic.OrbitalRing
{
    [HarmonyPatch]
    internal static partial class StructuralTrackConstruction
    {
        /// <summary>
        /// Per-factory state, keyed by factory reference; an entry lives only as long as its
        /// factory and is removed explicitly after a cargo import.
        /// </summary>
        static readonly ConditionalWeakTable<PlanetFactory, FactoryState> factories = new ConditionalWeakTable<PlanetFactory, FactoryState>();
        /// <summary>
        /// Scratch list of the links that track previews originally declared; NormalizePreviewGraph
        /// clears it at the start and at the end of each run.
        /// </summary>
        static readonly List<(BuildPreview Preview, BuildPreview Other, int OtherObject)> previewLinks = new List<(BuildPreview, BuildPreview, int)>();
        /// <summary>
        /// Scratch table of resolved preview ports, keyed by preview and side, where Forward is the
        /// output side; Declared is false for the reciprocal entry added on the other preview's
        /// opposite side.
        /// </summary>
        static readonly Dictionary<(BuildPreview Preview, bool Forward), (BuildPreview Other, int OtherObject, bool Declared)> previewPorts =
            new Dictionary<(BuildPreview Preview, bool Forward), (BuildPreview Other, int OtherObject, bool Declared)>();
        /// <summary>
        /// Nonzero while NormalizeNodesCore rewrites links, so CanonicalConnection passes those
        /// writes through unchanged and Built does not start a nested normalization.
        /// </summary>
        static int normalizationDepth;

        /// <summary>
        /// Normalizes the local planet's factory the first time this runs for it while the game is
        /// running and the feature is on.
        /// </summary>
        internal static void Update()
        {
            if (StructuralTrackPolicy.Enabled && GameMain.isRunning) EnsureFactory(GameMain.localPlanet?.factory);
        }

        static void EnsureFactory(PlanetFactory factory)
        {
            // Initialized is set only when NormalizeFactory finishes its loops. An exception
            // escaping those loops leaves it false, so the pass is tried again on a later call.
            if (factory?.cargoTraffic != null && StructuralTrackPolicy.Enabled && !factories.GetOrCreateValue(factory).Initialized)
                NormalizeFactory(factory);
        }

        internal static bool NormalizeFactory(PlanetFactory factory)
        {
            if (!StructuralTrackPolicy.Enabled || factory?.cargoTraffic?.beltPool == null) return false;
            var state = factories.GetOrCreateValue(factory);
            // Guards against re-entry from hooks that fire while this pass is rewriting
            // connections.
            if (state.Initializing) return false;
            state.Initializing = true;

            var success = true;
            try
            {
                // Shared across both loops, so each component is normalized once even when it
                // mixes entities and prebuilds.
                var visited = new HashSet<int>();
                // Entities use positive ids and prebuilds negative ids; id 0 means no object, so
                // both loops start at 1.
                for (var objectId = 1; objectId < factory.entityCursor; ++objectId) Normalize(objectId);
                for (var objectId = 1; objectId < factory.prebuildCursor; ++objectId) Normalize(-objectId);

                void Normalize(int objectId)
                {
                    if (visited.Contains(objectId) || !StructuralTrackPolicy.IsTrackObject(factory, objectId)) return;
                    // Results are combined with &=, so one failed component does not stop the rest
                    // from being normalized.
                    success &= NormalizeNodes(factory, CollectNodes(factory, objectId, visited));
                }
                // Set even when some components failed; those failures are kept in FailedNodes
                // rather than blocking the whole factory.
                state.Initialized = true;
                return success;
            }
            finally
            {
                state.Initializing = false;
            }
        }

        /// <summary>
        /// Normalizes the single component containing entityId. It is skipped while that id is in
        /// FailedNodes, so a component that failed is not retried until the marks are cleared.
        /// </summary>
        internal static bool NormalizeComponent(PlanetFactory factory, int entityId)
        {
            return StructuralTrackPolicy.Enabled && StructuralTrackPolicy.IsTrackObject(factory, entityId) &&
                   !factories.GetOrCreateValue(factory).FailedNodes.Contains(entityId) &&
                   NormalizeNodes(factory, CollectNodes(factory, entityId, new HashSet<int>()));
        }

        /// <summary>
        /// Worklist walk: ReadNode fills the node at index and receives the list and visited set,
        /// and nodes.Count is re-read on every pass, so entries added during the walk are also
        /// read. The seed is marked visited before the walk starts.
        /// </summary>
        static List<Node> CollectNodes(PlanetFactory factory, int first, HashSet<int> visited)
        {
            var nodes = new List<Node> { new Node { ObjectId = first } };
            visited.Add(first);
            for (var index = 0; index < nodes.Count; ++index)
            {
                nodes[index] = ReadNode(factory, nodes[index].ObjectId, nodes, visited);
            }
            return nodes;
        }

        /// <summary>
        /// True only when the belt outputs to Next's belt and takes its main input from Previous's
        /// belt. It also needs exactly one side input when a previous belt exists, and none
        /// otherwise. A prebuild neighbor has no belt, so it counts as 0 here.
        /// </summary>
        static bool NativePortsMatch(PlanetFactory factory, Node node)
        {
            if (node.BeltId == 0) return false;
            var belt = factory.cargoTraffic.beltPool[node.BeltId];
            var previousBelt = BeltId(factory, node.Previous);
            var peripheralCount = (belt.rightInputId != 0 ? 1 : 0) + (belt.backInputId != 0 ? 1 : 0) + (belt.leftInputId != 0 ? 1 : 0);
            return belt.outputId == BeltId(factory, node.Next) &&
                   belt.mainInputId == previousBelt &&
                   peripheralCount == (previousBelt != 0 ? 1 : 0);
        }

        /// <summary>
        /// Reads only this object, without collecting neighbors, since no node list or visited set
        /// is passed.
        /// </summary>
        static bool IsCanonical(PlanetFactory factory, int objectId) => ReadNode(factory, objectId, null, null).Canonical;
        /// <summary>
        /// Prebuilds (negative ids) have no belt, so 0 stands for no belt.
        /// </summary>
        static int BeltId(PlanetFactory factory, int objectId) => objectId > 0 ? factory.entityPool[objectId].beltId : 0;

        /// <summary>
        /// Runs the core normalization, logging any exception as a failure. On failure it marks
        /// every node of the component in FailedNodes so NormalizeComponent stops retrying them.
        /// </summary>
        static bool NormalizeNodes(PlanetFactory factory, List<Node> nodes)
        {
            bool success;
            try
            {
                success = NormalizeNodesCore(factory, nodes);
            }
            catch (Exception exception)
            {
                ProjectOrbitalRing.logger?.LogError($"Orbital track normalization failed: planet={factory.planetId}, node={nodes[0].ObjectId}\n{exception}");
                success = false;
            }
            if (!success)
            {
                var state = factories.GetOrCreateValue(factory);
                foreach (var node in nodes) state.FailedNodes.Add(node.ObjectId);
            }
            return success;
        }

        /// <summary>
        /// After any connection write or clear that touches a track object, all failure marks of
        /// that factory are dropped. The changed layout may now normalize, so each component gets
        /// another attempt.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.WriteObjectConn))]
        [HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.WriteObjectConnDirect))]
        [HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.ClearObjectConn), typeof(int), typeof(int))]
        static void ConnectionsChanged(PlanetFactory __instance, int objId)
        {
            if (factories.TryGetValue(__instance, out var state) && state.FailedNodes.Count > 0 &&
                StructuralTrackPolicy.IsTrackObject(__instance, objId)) state.FailedNodes.Clear();
        }

        static bool NormalizeNodesCore(PlanetFactory factory, List<Node> nodes)
        {
            var segments = new HashSet<int>();
            var first = 0;
            var coherent = true;
            var normalizationRequired = false;
            foreach (var node in nodes)
            {
                // The first positive id, an entity, is remembered and handed to OrbitalConnect
                // once the links are rebuilt.
                if (first == 0 && node.ObjectId > 0) first = node.ObjectId;
                // Collects the cargo path id of every belt in the component, so
                // StructuralTrackCargo can veto normalization for those paths.
                if (node.BeltId > 0) segments.Add(factory.cargoTraffic.beltPool[node.BeltId].segPathId);
                coherent &= node.Assignable;
                normalizationRequired |= !node.Canonical;
            }
            // Checked before the canonical early return, so even an already canonical component
            // can report failure here.
            if (!StructuralTrackCargo.CanNormalize(factory.cargoTraffic, segments)) return false;
            if (!normalizationRequired) return true;

            normalizationDepth++;
            try
            {
                foreach (var node in nodes)
                {
                    // ExternalPorts is a slot bitmask filled by ReadNode; these links are cut
                    // before any rewiring.
                    if (node.ExternalPorts != 0) DisconnectExternal(factory, node);
                }
                // For an incoherent component, each belt is re-applied with its current output and
                // side inputs. The FilterBeltConnections prefix can then drop neighbors outside
                // the band, after which normalization stops and reports failure.
                if (!coherent)
                {
                    foreach (var node in nodes)
                    {
                        if (node.BeltId <= 0) continue;
                        var belt = factory.cargoTraffic.beltPool[node.BeltId];
                        factory.cargoTraffic.AlterBeltConnections(node.BeltId, belt.outputId, belt.rightInputId, belt.backInputId, belt.leftInputId, false);
                    }
                    ProjectOrbitalRing.logger?.LogWarning($"Orbital track component has multiple neighbors in one longitude direction: planet={factory.planetId}, node={nodes[0].ObjectId}");
                    return false;
                }
                foreach (var node in nodes)
                {
                    // Every belt link in the component is cleared first, so no belt keeps a stale
                    // link into a belt that is about to be rewired.
                    if (node.BeltId > 0) factory.cargoTraffic.AlterBeltConnections(node.BeltId, 0, 0, 0, 0, false);
                }
                foreach (var node in nodes)
                {
                    // Clearing every slot before aligning means the writes below start from empty
                    // ports.
                    factory.ClearObjectConn(node.ObjectId);
                    AlignObject(factory, node.ObjectId);
                }
                foreach (var node in nodes)
                {
                    // Canonical link: this object's slot 0 is an output to Next's slot 1.
                    // normalizationDepth > 0 lets CanonicalConnection accept it as given.
                    if (node.Next != 0) factory.WriteObjectConn(node.ObjectId, 0, true, node.Next, 1);
                }
                foreach (var node in nodes)
                {
                    // The belt outputs to Next's belt and takes Previous's belt as the second
                    // input argument; a prebuild neighbor gives 0.
                    if (node.BeltId > 0) factory.cargoTraffic.AlterBeltConnections(node.BeltId, BeltId(factory, node.Next), 0, BeltId(factory, node.Previous), 0, false);
                }
            }
            finally { normalizationDepth--; }
            // Runs after normalizationDepth is restored, so hooks it triggers are handled as
            // ordinary changes.
            if (first > 0) OrbitalConnect.OnBeltBuiltPostPatch(ref factory, first);
            return true;
        }

        /// <summary>
        /// Cuts only the slots flagged in ExternalPorts. Entity-side disconnection runs only when
        /// both ends are entities; a link involving a prebuild is just cleared.
        /// </summary>
        static void DisconnectExternal(PlanetFactory factory, Node node)
        {
            for (var slot = 0; slot < 16; ++slot)
            {
                if ((node.ExternalPorts & (1 << slot)) == 0) continue;
                factory.ReadObjectConn(node.ObjectId, slot, out _, out var otherObject, out var otherSlot);
                if (otherObject == 0) continue;
                if (node.ObjectId > 0 && otherObject > 0) factory.ApplyEntityDisconnection(otherObject, node.ObjectId, otherSlot, slot);
                factory.ClearObjectConn(node.ObjectId, slot);
            }
        }

        static Vector3 Position(PlanetFactory factory, int objectId) =>
            objectId > 0 ? factory.entityPool[objectId].pos : factory.prebuildPool[-objectId].pos;

        /// <summary>
        /// Compares longitudes from Atan2(x, z) in degrees, using DeltaAngle for the signed
        /// shortest difference. For example, 170° to -170° gives +20, so forward is true. It
        /// returns false when the two longitudes differ by under 1e-5°, and forward then has no
        /// meaning.
        /// </summary>
        static bool TryGetDirection(Vector3 first, Vector3 last, out bool forward)
        {
            var delta = Mathf.DeltaAngle(Mathf.Atan2(first.x, first.z) * Mathf.Rad2Deg, Mathf.Atan2(last.x, last.z) * Mathf.Rad2Deg);
            forward = delta > 0;
            return Mathf.Abs(delta) >= 1E-05f;
        }

        static void AlignObject(PlanetFactory factory, int objectId)
        {
            // The rotation is derived from position alone, so every object in a component is
            // aligned the same way regardless of its former rotation.
            var rotation = PosTool.TrackRotation(Position(factory, objectId), Quaternion.identity, Vector3.zero);
            if (objectId > 0)
            {
                factory.entityPool[objectId].rot = rotation;
                factory.entityPool[objectId].tilt = 0f;
            }
            else
            {
                // Both rotations of a prebuild are set, and its display is refreshed only when the
                // planet has physics.
                factory.prebuildPool[-objectId].rot = rotation;
                factory.prebuildPool[-objectId].rot2 = rotation;
                factory.prebuildPool[-objectId].tilt = 0f;
                if (factory.planet.physics != null) factory.PostRefreshPrebuildDisplay(-objectId, false);
            }
        }

        /// <summary>
        /// Rebuilds track preview links in three phases. First, non-track previews aimed at a track
        /// are blocked, and each track preview's original links are recorded before its ports,
        /// slots and rotation are reset. Next, every recorded link is re-resolved through
        /// ConnectPreview into previewPorts. Last, the resolved ports are written back.
        /// </summary>
        static void NormalizePreviewGraph(PlanetFactory factory, IReadOnlyList<BuildPreview> previews, int count, bool reciprocalPorts)
        {
            if (factory == null) return;
            previewLinks.Clear();
            previewPorts.Clear();

            for (var index = 0; index < count; ++index)
            {
                var preview = previews[index];
                if (preview?.item == null) continue;
                if (!StructuralTrackPolicy.IsTrackItem(preview.item.ID))
                {
                    // Any non-track preview that feeds into or out of a track is blocked by being
                    // marked OutOfDistance.
                    if (TargetsStructuralTrack(factory, preview.input, preview.inputObjId) ||
                        TargetsStructuralTrack(factory, preview.output, preview.outputObjId)) preview.condition = EBuildCondition.OutOfDistance;
                    continue;
                }
                if (preview.input != null || preview.inputObjId != 0) previewLinks.Add((preview, preview.input, preview.inputObjId));
                if (preview.output != null || preview.outputObjId != 0) previewLinks.Add((preview, preview.output, preview.outputObjId));
                preview.input = null;
                preview.output = null;
                preview.inputObjId = 0;
                preview.outputObjId = 0;
                // Defaults match the canonical layout: output from slot 0, input arriving at slot
                // 1.
                preview.inputToSlot = 1;
                preview.inputFromSlot = 0;
                preview.outputFromSlot = 0;
                preview.outputToSlot = 1;
                preview.inputOffset = 0;
                preview.outputOffset = 0;
                preview.tilt = 0f;
                preview.lrot = PosTool.TrackRotation(preview.lpos, preview.lrot, Vector3.zero);
                preview.lrot2 = preview.lrot;
            }

            foreach (var link in previewLinks) ConnectPreview(factory, link.Preview, link.Other, link.OtherObject);
            foreach (var pair in previewPorts)
            {
                var (preview, forward) = pair.Key;
                var (other, otherObject, declared) = pair.Value;
                // Reciprocal entries are applied only when reciprocalPorts is set and the preview
                // has not already failed. Declared entries are always applied.
                if (!declared && (!reciprocalPorts || preview.condition == EBuildCondition.OutOfDistance || preview.condition == EBuildCondition.Replicate)) continue;
                // With reciprocal ports, a link to another preview keeps only the preview
                // reference.
                if (reciprocalPorts && other != null) otherObject = 0;
                if (forward) { preview.output = other; preview.outputObjId = otherObject; }
                else { preview.input = other; preview.inputObjId = otherObject; }
            }
            previewLinks.Clear();
            previewPorts.Clear();
        }

        /// <summary>
        /// A preview target is judged by its item; otherwise the existing object id is read from
        /// the factory.
        /// </summary>
        static bool TargetsStructuralTrack(PlanetFactory factory, BuildPreview target, int objectId)
        {
            return target?.item != null ? StructuralTrackPolicy.IsTrackItem(target.item.ID) : StructuralTrackPolicy.IsTrackObject(factory, objectId);
        }

        /// <summary>
        /// Resolves the other end's item and position, and blocks the preview when the other end is
        /// unreadable or off this track band. It then orients the link by longitude, checks slots
        /// on existing objects and preview port conflicts, and records the declared port plus a
        /// reciprocal one. When both ends share a longitude it returns without a port, so that link
        /// is simply dropped.
        /// </summary>
        static void ConnectPreview(PlanetFactory factory, BuildPreview preview, BuildPreview other, int otherObject)
        {
            int otherItem;
            Vector3 otherPosition;
            if (other != null)
            {
                otherItem = other.item?.ID ?? 0;
                otherPosition = other.lpos;
            }
            else if (!StructuralTrackPolicy.TryReadObject(factory, otherObject, out otherItem, out otherPosition))
            {
                preview.condition = EBuildCondition.OutOfDistance;
                return;
            }
            if (!StructuralTrackPolicy.CanConnectPreview(factory, preview.item.ID, preview.lpos, otherItem, otherPosition))
            {
                preview.condition = EBuildCondition.OutOfDistance;
                return;
            }
            if (!TryGetDirection(preview.lpos, otherPosition, out var forward)) return;

            var otherId = other != null ? other.coverObjId : otherObject;
            // Forward uses the covered object's output slot 0; otherwise it uses input slot 1. A
            // slot conflict on an existing object is reported as Replicate.
            if (preview.coverObjId != 0 && !CanUseSlot(factory, preview.coverObjId, otherId, forward ? 0 : 1)) { preview.condition = EBuildCondition.Replicate; return; }
            // The existing other object is checked on the opposite slot.
            if (otherObject != 0 && !CanUseSlot(factory, otherObject, preview.coverObjId, forward ? 1 : 0)) { preview.condition = EBuildCondition.Replicate; return; }
            if (!PreviewPortAvailable(preview, forward, other, otherObject, true) ||
                other != null && !PreviewPortAvailable(other, !forward, preview, 0, false)) { preview.condition = EBuildCondition.OutOfDistance; return; }
            previewPorts[(preview, forward)] = (other, otherObject, true);
            // The reciprocal entry never overwrites a port the other preview has already resolved.
            if (other != null && !previewPorts.ContainsKey((other, !forward))) previewPorts.Add((other, !forward), (preview, 0, false));
        }

        /// <summary>
        /// A port is free when it has no entry, or when it already points at the same target and
        /// object. It is also free when both entries resolve to the same nonzero object and at most
        /// one of them is declared. Otherwise the preview is marked OutOfDistance.
        /// </summary>
        static bool PreviewPortAvailable(BuildPreview preview, bool forward, BuildPreview target, int objectId, bool declared)
        {
            if (!previewPorts.TryGetValue((preview, forward), out var existing)) return true;
            var existingObject = existing.Other?.coverObjId ?? existing.OtherObject;
            var candidateObject = target?.coverObjId ?? objectId;
            if (ReferenceEquals(existing.Other, target) && existing.OtherObject == objectId ||
                candidateObject != 0 && existingObject == candidateObject && (!declared || !existing.Declared)) return true;
            preview.condition = EBuildCondition.OutOfDistance;
            return false;
        }

        /// <summary>
        /// A track object carries at most two track neighbors. With two already present and neither
        /// being other, or a prebuild other replaces, the slot is refused. The requested slot must
        /// also be empty, already hold other, or hold a prebuild that other replaces. Example:
        /// track peers on slots 0 and 1 plus a third candidate gives false.
        /// </summary>
        static bool CanUseSlot(PlanetFactory factory, int objectId, int other, int slot)
        {
            var tracks = 0;
            var declaredOther = false;
            for (var portSlot = 0; portSlot < 4; ++portSlot)
            {
                factory.ReadObjectConn(objectId, portSlot, out _, out var peer, out _);
                if (!StructuralTrackPolicy.IsTrackObject(factory, peer)) continue;
                ++tracks;
                declaredOther |= peer == other || ReplacesPrebuild(factory, peer, other);
            }
            if (tracks >= 2 && !declaredOther) return false;

            factory.ReadObjectConn(objectId, slot, out _, out var actual, out _);
            return actual == 0 || other != 0 && actual == other || ReplacesPrebuild(factory, actual, other);
        }

        /// <summary>
        /// True when the entity stands in for the prebuild: both are tracks with the same proto and
        /// lie within 0.001 units, since the squared distance is under 1e-6.
        /// </summary>
        static bool ReplacesPrebuild(PlanetFactory factory, int prebuild, int entity)
        {
            return prebuild < 0 && entity > 0 &&
                   StructuralTrackPolicy.IsTrackObject(factory, prebuild) && StructuralTrackPolicy.IsTrackObject(factory, entity) &&
                   factory.prebuildPool[-prebuild].protoId == factory.entityPool[entity].protoId &&
                   (Position(factory, prebuild) - Position(factory, entity)).sqrMagnitude < 1E-06f;
        }

        /// <summary>
        /// Runs first among prefixes, and returning false skips the original write. Non-structural
        /// links pass unchanged, and structural links across bands are refused. Otherwise the
        /// direction is set by longitude: forward makes objId's slot 0 an output to the other's
        /// slot 1, and backward makes objId's slot 1 an input from the other's slot 0. The ref
        /// parameters change what the original writes.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.WriteObjectConn))]
        [HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.WriteObjectConnDirect))]
        static bool CanonicalConnection(
            PlanetFactory __instance, int objId, ref int slot, ref bool isOutput, int otherObjId, ref int otherSlot)
        {
            if (!StructuralTrackPolicy.Enabled) return true;
            if (!StructuralTrackPolicy.CanConnect(__instance, objId, otherObjId, out var first, out var last, out var structural))
                return false;
            if (!structural || normalizationDepth > 0) return true; // native internal-track transition, or canonical normalization
            // Self-links and links between objects at the same longitude are refused.
            if (objId == otherObjId || !TryGetDirection(first, last, out var forward)) return false;
            isOutput = forward;
            slot = isOutput ? 0 : 1;
            otherSlot = isOutput ? 1 : 0;
            return CanUseSlot(__instance, objId, otherObjId, slot) && CanUseSlot(__instance, otherObjId, objId, otherSlot);
        }

        /// <summary>
        /// Before a track path is previewed, the factory and both path endpoints are normalized, so
        /// new segments attach to canonical components.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(BuildTool_Path), "DeterminePreviews")]
        static void PreparePathFactory(BuildTool_Path __instance)
        {
            if (!StructuralTrackPolicy.Enabled || !StructuralTrackPolicy.IsTrackItem(__instance.handItem?.ID ?? 0)) return;
            EnsureFactory(__instance.factory);
            NormalizeEndpoint(__instance.factory, __instance.startObjectId);
            NormalizeEndpoint(__instance.factory, __instance.castObjectId);
        }

        static void NormalizeEndpoint(PlanetFactory factory, int objectId)
        {
            if (StructuralTrackPolicy.IsTrackObject(factory, objectId) && !IsCanonical(factory, objectId)) NormalizeComponent(factory, objectId);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(BuildTool_Path), "CheckBuildConditions")]
        [HarmonyPatch(typeof(BuildTool_Path), "CreatePrebuilds")]
        static void PreparePath(BuildTool_Path __instance)
        {
            if (!StructuralTrackPolicy.Enabled) return;
            var previews = __instance.buildPreviews;
            // The path tool passes false, so only links a preview declared itself are written
            // back.
            NormalizePreviewGraph(__instance.factory, previews, previews.Count, false);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(BuildTool_BlueprintPaste), "CheckBuildConditions")]
        [HarmonyPatch(typeof(BuildTool_BlueprintPaste), "CreatePrebuilds")]
        static void PrepareBlueprint(BuildTool_BlueprintPaste __instance) => NormalizeBlueprint(__instance);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(BuildTool_BlueprintPaste), "DeterminePreviews")]
        static void AlignBlueprint(BuildTool_BlueprintPaste __instance) => NormalizeBlueprint(__instance);

        static void NormalizeBlueprint(BuildTool_BlueprintPaste tool)
        {
            if (!StructuralTrackPolicy.Enabled || tool.bpPool == null) return;
            EnsureFactory(tool.factory);
            // Caps the count at the pool length in case the cursor runs past it.
            var count = Math.Min(tool.bpCursor, tool.bpPool.Length);
            NormalizePreviewGraph(tool.factory, tool.bpPool, count, true);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.OnBeltBuilt))]
        static void Built(PlanetFactory __instance, int beltEntityId)
        {
            // Skipped during normalization. A newly built track clears all failure marks, since it
            // may resolve an earlier conflict.
            if (StructuralTrackPolicy.Enabled && normalizationDepth == 0 && StructuralTrackPolicy.IsTrackObject(__instance, beltEntityId))
            {
                factories.GetOrCreateValue(__instance).FailedNodes.Clear();
                EnsureFactory(__instance); NormalizeEndpoint(__instance, beltEntityId);
            }
        }

        /// <summary>
        /// Dropping the state makes the imported factory normalize again on its next EnsureFactory.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CargoTraffic), nameof(CargoTraffic.Import))]
        static void Imported(CargoTraffic __instance) { if (__instance.factory != null) factories.Remove(__instance.factory); }

        sealed class FactoryState
        {
            internal bool Initialized;
            internal bool Initializing;
            internal readonly HashSet<int> FailedNodes = new HashSet<int>();
        }

        /// <summary>
        /// ObjectId, Previous and Next use the entity-positive, prebuild-negative scheme, with 0
        /// for none. BeltId, Assignable, Canonical and ExternalPorts come from ReadNode, and
        /// ExternalPorts is a bitmask over slots 0–15.
        /// </summary>
        struct Node
        {
            internal int ObjectId;
            internal int BeltId;
            internal int Previous;
            internal int Next;
            internal bool Assignable;
            internal bool Canonical;
            internal int ExternalPorts;
        }
    }
}
