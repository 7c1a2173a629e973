/*
 * Builds and draws brace meshes between orbital stations and completed ring bands. Update first
 * calls Synchronize, which reads ring completion for the current planet and keeps one RingPair per
 * ring and band, each owning a Build coroutine. It then steps those coroutines within a
 * one-millisecond deadline and the shared OrbitalMeshBuildBudget, serving pairs with nothing
 * drawable before deepening the others. Build makes detail levels from coarsest (2) to finest (0),
 * each as chunks of four anchors plus one ring-wide mesh. Draw picks a level per chunk from its
 * projected pixel size and draws either the ring-wide mesh or the visible chunks. Clear releases
 * pair meshes; Dispose also releases templates and materials.
 */
using ProjectOrbitalRing.Patches.Logic.OrbitalRing;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
namespace ProjectOrbitalRing.Rendering
{
    internal static class OrbitalRingBraces
    {
        /// <summary>
        /// The factory whose pairs are held; a different factory clears all pairs first.
        /// </summary>
        private static PlanetFactory observedFactory;
        private const int DetailCount = 3;
        /// <summary>
        /// Index 2 is the coarsest level, built first and always used for the shadow pass.
        /// </summary>
        private const int CoarseDetail = 2;
        private const int AnchorsPerChunk = 4;
        /// <summary>
        /// Keyed by ring * 4 + band.
        /// </summary>
        private static readonly Dictionary<int, RingPair> pairs = new();
        /// <summary>
        /// Templates are shared by every ring of the same band kind and level, and only Dispose
        /// releases them.
        /// </summary>
        private static readonly BraceDetail[] acceleratorTemplates = new BraceDetail[DetailCount];
        private static readonly BraceDetail[] powerTemplates = new BraceDetail[DetailCount];
        private static readonly MaterialPropertyBlock lighting = new();
        private static readonly MaterialPropertyBlock signalProperties = new();
        /// <summary>
        /// Scratch list reused by each DrawPair call.
        /// </summary>
        private static readonly List<BraceChunk> visibleChunks = new();
        private static Material metal;
        private static Material signal;
        private static Material simplifiedMetal;
        private sealed class BraceChunk
        {
            internal Bounds Bounds;
            internal readonly BraceDetail[] Details = new BraceDetail[DetailCount];
            /// <summary>
            /// Starts coarse and is re-chosen each draw with hysteresis.
            /// </summary>
            internal int DetailLevel = CoarseDetail;
        }

        private sealed class RingPair
        {
            internal PlanetFactory Factory;
            internal int Ring;
            internal int Band;
            internal bool Active;
            internal IEnumerator<object> Work;
            /// <summary>
            /// Finest fully built level; DetailCount means none is complete yet, so Draw skips the
            /// pair.
            /// </summary>
            internal int AvailableDetail = DetailCount;
            internal readonly BraceDetail[] Details = new BraceDetail[DetailCount];
            internal readonly List<BraceChunk> Chunks = new();
        }

        private struct BraceDetail
        {
            internal Mesh Mesh;
            internal Mesh Lights;
        }
        private static void SetActive(PlanetFactory factory, int ring, int band, bool active)
        {
            // Ring 3, band 2 gives key 14; only bands 1 and 2 are passed here.
            int key = ring * 4 + band;
            // An existing pair is only toggled, keeping its meshes and unfinished work for
            // reactivation; an inactive pair that was never created is not made.
            if (pairs.TryGetValue(key, out var pair))
                pair.Active = active;
            else if (active)
            {
                pair = new RingPair
                {
                    Factory = factory,
                    Ring = ring,
                    Band = band,
                    Active = true,
                };
                pair.Work = Build(pair).GetEnumerator();
                pairs.Add(key, pair);
            }
        }
        private static void Synchronize(PlanetFactory factory)
        {
            var disabled = factory == null
                || !RemodelSettings.RingBraces || !RemodelSettings.Structure;
            if (disabled)
            {
                // Nothing is cleared when nothing is held.
                if (observedFactory != null) Clear();
                return;
            }
            if (factory != observedFactory) { Clear(); observedFactory = factory; }
            var data = OrbitalStationManager.Instance.GetPlanetOrbitalRingData(factory.planetId);
            if (data == null) { Clear(); return; }
            for (int i = 0; i < data.Rings.Count; i++)
            {
                var ring = data.Rings[i];
                // Band 1 needs the accelerator setting and both inside rings complete; band 2
                // needs the power setting and both outside rings complete.
                SetActive(factory, i, 1,
                    RemodelSettings.Accelerator && ring.isInsideRingComplete && ring.isLowInsideRingComplete);
                SetActive(factory, i, 2,
                    RemodelSettings.Power && ring.isOutsideRingComplete && ring.isLowOutsideRingComplete);
            }
        }

        internal static void Update(PlanetFactory factory)
        {
            Synchronize(factory);
            // Stopwatch.Frequency is ticks per second, so dividing by 1000 gives a one-millisecond
            // deadline for this frame's work.
            long deadline = Stopwatch.GetTimestamp()
                + Stopwatch.Frequency / 1000L;
            // The first pass serves only pairs with no drawable level, so newly completed rings
            // appear before existing ones gain detail.
            foreach (var pair in pairs)
                AdvanceBuild(pair.Key, pair.Value, deadline, true);
            foreach (var pair in pairs) // residual idle time may deepen already visible rings
                AdvanceBuild(pair.Key, pair.Value, deadline, false);
        }

        private static void AdvanceBuild(
            int key, RingPair pair, long deadline, bool coarseOnly)
        {
            while (pair.Active && pair.Work != null
                && (!coarseOnly || pair.AvailableDetail == DetailCount)
                && OrbitalMeshBuildBudget.HasBuildBudget
                && Stopwatch.GetTimestamp() < deadline)
            {
                long slice = Stopwatch.GetTimestamp();
                try
                {
                    // One MoveNext runs Build up to its next yield; once it ends, Work is nulled
                    // so the loop stops and Release does not dispose it again.
                    if (!pair.Work.MoveNext())
                    {
                        pair.Work.Dispose();
                        pair.Work = null;
                    }
                }
                catch
                {
                    // never let one bad bank revisit it every frame
                    pairs.Remove(key);
                    Release(pair);
                    throw;
                }
                finally
                {
                    // Elapsed time is charged to the shared budget even when a step throws.
                    OrbitalMeshBuildBudget.RecordBuildTime(slice);
                }
            }
        }

        private static void Release(RingPair pair)
        {
            pair.Work?.Dispose();
            ReleaseDetails(pair.Details);
            foreach (var chunk in pair.Chunks) ReleaseDetails(chunk.Details);
        }

        private static void ReleaseDetails(BraceDetail[] details)
        {
            for (int i = 0; i < details.Length; i++)
            {
                UnityEngine.Object.Destroy(details[i].Mesh);
                UnityEngine.Object.Destroy(details[i].Lights);
                // Clearing the slot lets later checks see the mesh as absent.
                details[i] = default;
            }
        }

        internal static void Draw(PlanetFactory factory, Camera camera)
        {
            var factoryModel = factory?.planet?.factoryModel;
            if (camera == null || factoryModel == null || factoryModel.disableFactoryEntities
                || factoryModel.gpuiManager == null || !factoryModel.gpuiManager.renderEntity) return;
            TrackLighting.Apply(lighting);
            foreach (var pair in pairs.Values)
            {
                if (pair.Factory != factory || !pair.Active) continue;
                // Pairs with no complete level are not drawn at all.
                if (pair.AvailableDetail == DetailCount) continue;
                Color bandColor = pair.Band == 1
                    ? new Color(0.64f, 0.36f, 0.95f)
                    : new Color(0.1f, 0.9f, 0.28f);
                // The pulse swings between 0.8 and 1.4 with a three-second period, offset by 0.4
                // radians per ring index.
                var pulse = 1.1f + Mathf.Sin(Time.time * Mathf.PI * 2f / 3f + pair.Ring * 0.4f) * 0.3f;
                // emission keeps the indicator readable without making it a point light
                signalProperties.SetColor("_Color", Color.Lerp(bandColor, Color.white, 0.35f) * 0.4f);
                signalProperties.SetColor("_EmissionColor", bandColor * pulse);
                DrawPair(pair, camera);
            }
        }

        private static void DrawPair(RingPair pair, Camera camera)
        {
            visibleChunks.Clear();
            int commonDetail = -1;
            bool common = true;
            bool orthographic = camera.orthographic;
            Vector3 viewPosition = orthographic ? Vector3.zero : camera.transform.position;
            // Pixels per world unit at distance 1: pixelHeight / (2 tan(fov/2)) for perspective,
            // pixelHeight / (2 size) for orthographic, where distance is fixed at 1.
            float pixelsPerUnit = orthographic
                ? camera.pixelHeight / (2f * camera.orthographicSize)
                : camera.pixelHeight / (2f * Mathf.Tan(
                    camera.fieldOfView * Mathf.Deg2Rad * 0.5f));
            foreach (var chunk in pair.Chunks)
            {
                // Clamping the squared distance to 1 keeps a camera inside the bounds from
                // dividing by zero.
                float distance = orthographic ? 1f
                    : Mathf.Sqrt(Mathf.Max(1f,
                        chunk.Bounds.SqrDistance(viewPosition)));
                // Projected size of a 0.085-unit feature; with 1000 pixels per unit at distance 50
                // this is 1.7 pixels.
                float collarPixels = 0.085f * pixelsPerUnit / distance;
                // The level is updated before the visibility test, so hidden chunks keep their
                // hysteresis state.
                chunk.DetailLevel = DetailLevel(collarPixels, chunk.DetailLevel);
                if (!OrbitalRenderBounds.IsVisible(camera, chunk.Bounds,
                    pair.Factory.planet.realRadius - 2f)) continue;
                // The larger index, the coarser level, wins; a chunk wanting level 0 while only
                // level 1 is built draws level 1.
                int detail = Math.Max(chunk.DetailLevel, pair.AvailableDetail);
                if (commonDetail < 0) commonDetail = detail;
                // Stays true only while every visible chunk uses the same level.
                common &= commonDetail == detail;
                visibleChunks.Add(chunk);
            }
            // Level 2 is complete whenever AvailableDetail is below DetailCount, since it is built
            // first, so the shadow mesh exists here.
            if (QualitySettings.shadows != ShadowQuality.Disable)
                Graphics.DrawMesh(pair.Details[CoarseDetail].Mesh,
                    Matrix4x4.identity, Metal, 0, camera, 0, lighting,
                    ShadowCastingMode.ShadowsOnly, false);
            // One ring-wide draw replaces per-chunk draws when all visible chunks agree and over a
            // third are visible; with 12 chunks that needs 5. With none visible the count test
            // fails, so commonDetail is never -1 when used.
            if (common && visibleChunks.Count * 3 > pair.Chunks.Count)
                DrawDetail(pair.Details[commonDetail], commonDetail, camera);
            else foreach (var chunk in visibleChunks)
            {
                int detail = Math.Max(chunk.DetailLevel, pair.AvailableDetail);
                DrawDetail(chunk.Details[detail], detail, camera);
            }
        }
        private static int DetailLevel(float collarPixels, int previous)
        {
            // Hysteresis: level 0 is entered above 3.5 pixels but kept down to 2.5; leaving level
            // 2 needs over 1.1, while level 1 holds down to 0.75. From level 2 at 1.0 pixels the
            // result stays 2; from level 1 it stays 1.
            if (collarPixels > (previous == 0 ? 2.5f : 3.5f)) return 0;
            return collarPixels > (previous == CoarseDetail ? 1.1f : 0.75f) ? 1 : CoarseDetail;
        }

        private static void DrawDetail(BraceDetail detail, int detailLevel, Camera camera)
        {
            // Only level 0 uses the full metal material; coarser levels use the simplified one.
            Graphics.DrawMesh(detail.Mesh, Matrix4x4.identity,
                detailLevel == 0 ? Metal : SimplifiedMetal,
                0, camera, 0, lighting, ShadowCastingMode.Off, true);
            Graphics.DrawMesh(detail.Lights, Matrix4x4.identity, Signal,
                0, camera, 0, signalProperties, ShadowCastingMode.Off, false);
        }
        /// <summary>
        /// Created on first use and destroyed by Dispose.
        /// </summary>
        internal static Material Metal
        {
            get
            {
                if (metal == null) metal = TrackModelAssets.CreateMaterial("brace-Metal");
                return metal;
            }
        }

        private static Material SimplifiedMetal
        {
            get
            {
                if (simplifiedMetal == null) simplifiedMetal = TrackModelAssets.CreateMaterial("brace-SimplifiedMetal");
                return simplifiedMetal;
            }
        }

        private static Material Signal
        {
            get
            {
                if (signal == null) signal = TrackModelAssets.CreateMaterial("brace-Signal");
                return signal;
            }
        }

        private static Vector3 Center(RingPair pair, float longitude, bool structure)
        {
            // Structure points use the orbital transport track; otherwise the band's own track
            // item is used.
            int itemId = structure ? TrackDefinition.OrbitalTransportId
                : pair.Band == 1 ? TrackDefinition.OrbitalInteriorTransportId
                    : TrackDefinition.OrbitalPhotoncatapultId;
            return OrbitalTextureLayout.TrackCenter(pair.Factory, pair.Ring, pair.Band, longitude, itemId);
        }
        private static IEnumerable<object> Build(RingPair pair)
        {
            bool accelerator = pair.Band == 1;
            var planet = pair.Factory.planet;
            // One anchor per station for the accelerator band, two for the power band, and at
            // least one.
            int anchorCount = Math.Max(1, PosTool.GetLayout(planet).StationCapacity * (accelerator ? 1 : 2));
            Matrix4x4[] transforms = new Matrix4x4[anchorCount];
            for (int index = 0; index < anchorCount; index++)
            {
                float longitude = OrbitalTextureLayout.FacilityLongitude(planet,
                    index * (accelerator ? 1f : 0.5f));
                Vector3 center = Center(pair, longitude, true);
                Vector3 up = center.normalized;
                // Columns map local x to the tangent, y to north and z to the radial up, with the
                // center as translation.
                Vector3 tangent = Vector3.Cross(Vector3.up, up).normalized;
                Vector3 north = Vector3.Cross(up, tangent).normalized;
                transforms[index] = new Matrix4x4(tangent, north, up,
                    new Vector4(center.x, center.y, center.z, 1f));
            }
            // Chunk count is anchorCount / 4 rounded up; 10 anchors give 3 chunks, the last
            // holding 2.
            for (int firstAnchor = 0; firstAnchor < anchorCount; firstAnchor += AnchorsPerChunk)
                pair.Chunks.Add(new BraceChunk());
            yield return null;
            // Coarsest first, so something can be drawn as early as possible.
            for (int detailLevel = CoarseDetail; detailLevel >= 0; detailLevel--)
            {
                string lodSuffix = ".Lod" + detailLevel;
                var template = GetTemplate(pair, detailLevel);
                yield return null;
                for (int chunkIndex = 0; chunkIndex < pair.Chunks.Count; chunkIndex++)
                {
                    var chunk = pair.Chunks[chunkIndex];
                    int firstAnchor = chunkIndex * AnchorsPerChunk;
                    int count = Math.Min(anchorCount - firstAnchor, AnchorsPerChunk);
                    var metalParts = new CombineInstance[count];
                    var lightParts = new CombineInstance[count];
                    for (int index = 0; index < count; index++)
                    {
                        Matrix4x4 transform = transforms[firstAnchor + index];
                        metalParts[index] = new CombineInstance
                        { mesh = template.Mesh, transform = transform };
                        lightParts[index] = new CombineInstance
                        { mesh = template.Lights, transform = transform };
                    }
                    Mesh metalMesh = OrbitalMeshBuffers.Combine("OrbitalRing.BraceMetal" + lodSuffix,
                        metalParts, true, true);
                    chunk.Details[detailLevel].Mesh = metalMesh;
                    yield return null;
                    Mesh lightMesh = OrbitalMeshBuffers.Combine("OrbitalRing.BraceIndicators" + lodSuffix,
                        lightParts, true, true);
                    chunk.Details[detailLevel].Lights = lightMesh;
                    // Bounds come from the coarse level first so early draws can cull, then the
                    // finest level overwrites them.
                    if (detailLevel is 0 or CoarseDetail)
                    {
                        chunk.Bounds = metalMesh.bounds;
                        chunk.Bounds.Encapsulate(lightMesh.bounds);
                    }
                    yield return null;
                }
                string name = "OrbitalRing.Braces" + lodSuffix;
                // The ring-wide mesh is combined from the chunk meshes of the same level, so those
                // must still be readable here.
                pair.Details[detailLevel].Mesh = OrbitalMeshBuffers.Combine(name + ".Metal",
                    pair.Chunks.Select(chunk => chunk.Details[detailLevel].Mesh));
                yield return null; // a lower LOD appears in one visibility step, never as partial rings
                pair.Details[detailLevel].Lights = OrbitalMeshBuffers.Combine(name + ".Lights",
                    pair.Chunks.Select(chunk => chunk.Details[detailLevel].Lights));
                yield return null;
                // UploadMeshData(true) frees the CPU copy, so chunk meshes are uploaded only after
                // the ring-wide combine has read them.
                pair.Details[detailLevel].Mesh.UploadMeshData(true);
                pair.Details[detailLevel].Lights.UploadMeshData(true);
                foreach (var chunk in pair.Chunks)
                {
                    chunk.Details[detailLevel].Mesh.UploadMeshData(true);
                    chunk.Details[detailLevel].Lights.UploadMeshData(true);
                    yield return null; // keep the handoff distributed rather than uploading a whole ring at once
                }
                // Set only after every mesh of the level is built and uploaded, so Draw never sees
                // a partial level.
                pair.AvailableDetail = detailLevel;
                yield return null;
            }
        }

        private static BraceDetail GetTemplate(RingPair pair, int detailLevel)
        {
            bool accelerator = pair.Band == 1;
            var cache = accelerator ? acceleratorTemplates : powerTemplates;
            var template = cache[detailLevel];
            if (template.Mesh != null) return template;
            // Distance between the structure track center and the band track center at longitude
            // 0, used to reach the track anchor.
            float rise = Vector3.Distance(Center(pair, 0f, true), Center(pair, 0f, false));
            var metal = new OrbitalAttachmentMesh(detailLevel);
            var light = new OrbitalAttachmentMesh(detailLevel);
            // In anchor space, forward maps to the radial direction, right to the tangent and down
            // to negative north.
            Vector3 station = Vector3.forward;
            Vector3 side = Vector3.right;
            Vector3 outside = Vector3.down;
            // Lateral offset of the two mirrored braces: ±1.29 for the accelerator, ±0.64 for
            // power.
            float bank = accelerator ? 1.29f : 0.64f;
            for (int sideIndex = 0; sideIndex < 2; sideIndex++)
            {
                float sign = sideIndex == 0 ? -1 : 1;
                Vector3 stationAnchor = -station * (accelerator ? 0.8f : 0.655f)
                    + outside * (sign * bank);
                Vector3 trackAnchor = station * ((accelerator ? 0f : 0.574f) - rise)
                    + outside * (sign * bank);
                AddMount(metal, stationAnchor, -station, outside, side, detailLevel);
                AddMount(metal, trackAnchor, accelerator ? outside * sign : station,
                    accelerator ? station : outside, side, detailLevel);
                metal.AddRod("brace-rod", stationAnchor, trackAnchor);
                Vector3 direction = (trackAnchor - stationAnchor).normalized;
                Vector3 middle = Vector3.Lerp(stationAnchor, trackAnchor, 0.34f);
                metal.AddRod("brace-sleeve",
                    middle - direction * 0.18f, middle + direction * 0.18f);
                metal.AddRod("brace-collar",
                    stationAnchor + direction * 0.09f, stationAnchor + direction * 0.21f);
                metal.AddRod("brace-collar",
                    trackAnchor - direction * 0.21f, trackAnchor - direction * 0.09f);
                light.AddRod("brace-indicator",
                    stationAnchor + direction * 0.22f, stationAnchor + direction * 0.29f);
                light.AddRod("brace-indicator",
                    trackAnchor - direction * 0.29f, trackAnchor - direction * 0.22f);
            }
            // If naming or building the lights throws, both meshes are destroyed and the cache
            // slot stays empty.
            template.Mesh = metal.Build(false);
            try
            {
                template.Mesh.name = "OrbitalRing.BraceMetal.Template" + detailLevel;
                template.Lights = light.Build(false);
                template.Lights.name = "OrbitalRing.BraceIndicators.Template" + detailLevel;
                cache[detailLevel] = template;
                return template;
            }
            catch
            {
                UnityEngine.Object.Destroy(template.Mesh);
                UnityEngine.Object.Destroy(template.Lights);
                throw;
            }
        }

        private static void AddMount(OrbitalAttachmentMesh builder,
            Vector3 anchor, Vector3 normal, Vector3 across, Vector3 along, int detailLevel)
        {
            builder.AddPart("brace-mount-lod" + detailLevel,
                anchor, across, normal, along);
        }
        /// <summary>
        /// Templates and materials survive Clear; only pair meshes and state are released.
        /// </summary>
        internal static void Clear()
        {
            foreach (var pair in pairs.Values) Release(pair);
            pairs.Clear();
            visibleChunks.Clear();
            observedFactory = null;
        }

        internal static void Dispose()
        {
            Clear();
            ReleaseDetails(acceleratorTemplates);
            ReleaseDetails(powerTemplates);
            if (metal != null) { UnityEngine.Object.Destroy(metal); metal = null; }
            if (signal != null) { UnityEngine.Object.Destroy(signal); signal = null; }
            if (simplifiedMetal != null)
            { UnityEngine.Object.Destroy(simplifiedMetal); simplifiedMetal = null; }
        }
    }
}
