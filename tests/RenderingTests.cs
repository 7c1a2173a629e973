/*
 * Tests how the plug-in takes track belts and air belts out of the game's belt rendering. Tracks
 * get no game batch and no path caps, and placed tracks are re-turned with no tilt. Air belts move
 * to an appended rail batch with its own selection state, unless the AirRail remodel is off. A
 * per-frame track renderer builds and drops geometry as belts change and as games switch. Each
 * test builds a fresh TrackWorld over a three-item proto table and reads private batch arrays and
 * renderer caches by reflection. Changes to static settings and game state are undone in finally
 * blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using ProjectOrbitalRing.Patches.Logic.OrbitalRing;
using ProjectOrbitalRing.Rendering;
using UnityEngine;
using Xunit;

namespace ProjectOrbitalRing.Tests
{
    public class RenderingTests
    {
        private const int AirBelt = 6235;
        /// <summary>
        /// modelBatchIndex is one-based into this private array, with 0 meaning no batch; BatchOf
        /// relies on that.
        /// </summary>
        private static readonly AccessTools.FieldRef<CargoTraffic, BeltRenderingBatch[]> beltBatches =
            AccessTools.FieldRefAccess<CargoTraffic, BeltRenderingBatch[]>("beltRenderingBatch");

        /// <summary>A track world with fast belts: tracks, air belts (model 829) and plain belts.</summary>
        private static TrackWorld World()
        {
            var world = new TrackWorld();
            // Replaces the global item table on every World call. Air and plain belts share
            // beltSpeed 5, so only modelIndex 829 tells air belts apart.
            LDB.items.dataArray = new[]
            {
                new ItemProto { ID = TrackWorld.Track, prefabDesc = new PrefabDesc { isBelt = true, beltSpeed = 1 } },
                new ItemProto { ID = AirBelt, prefabDesc = new PrefabDesc { isBelt = true, beltSpeed = 5, modelIndex = 829 } },
                new ItemProto { ID = TrackWorld.PlainBelt, prefabDesc = new PrefabDesc { isBelt = true, beltSpeed = 5 } }
            };
            return world;
        }

        /// <summary>Links a into b and lets the game redraw both belts.</summary>
        private static void Chain(TrackWorld world, int a, int b)
        {
            var traffic = world.Factory.cargoTraffic;
            // The object connection and the belt component connections are kept separately, so
            // both are written. The two AlterBeltConnections calls refresh each end of the link,
            // which re-runs the batch assignment the tests inspect.
            world.Factory.WriteObjectConn(a, 0, true, b, 1);
            traffic.AlterBeltConnections(world.Belt(a).id, world.Belt(b).id, 0, 0, 0, true);
            traffic.AlterBeltConnections(world.Belt(b).id, 0, 0, world.Belt(a).id, 0, true);
        }

        /// <summary>
        /// Tracks left out of the game's batches keep index 0 and give null here; otherwise the
        /// one-based index is shifted down to the array slot.
        /// </summary>
        private static BeltRenderingBatch BatchOf(TrackWorld world, int entityId) =>
            world.Belt(entityId).modelBatchIndex == 0 ? null : beltBatches(world.Factory.cargoTraffic)[world.Belt(entityId).modelBatchIndex - 1];

        [Fact]
        public void TrackBeltsLeaveTheGameBatchesWhilePlainBeltsStay()
        {
            var world = World();
            int a = world.Build(TrackWorld.Track, TrackWorld.At(8, 30)), b = world.Build(TrackWorld.Track, TrackWorld.At(8, 31));
            // The plain belts are placed well apart from the tracks, so their batch serves as an
            // unaffected baseline.
            int plain = world.Build(TrackWorld.PlainBelt, TrackWorld.At(0, 60)), next = world.Build(TrackWorld.PlainBelt, TrackWorld.At(0, 61));
            Chain(world, a, b);
            Chain(world, plain, next);

            Assert.Null(BatchOf(world, a));
            Assert.Null(BatchOf(world, b));
            // 9 is the plain fast belt's game batch, array slot 8; air belts are compared against
            // this value below.
            Assert.Equal(9, world.Belt(plain).modelBatchIndex);

            var traffic = world.Factory.cargoTraffic;
            // A cargo path over the two tracks: after AlterPathRenderer no path batch holds a
            // node, so tracks also get no path caps.
            var path = traffic.NewCargoPath(false, 20);
            path.AddRelatedBelt(world.Belt(a).id);
            path.AddRelatedBelt(world.Belt(b).id);
            traffic.AlterPathRenderer(path.id);
            var caps = AccessTools.FieldRefAccess<CargoTraffic, PathRenderingBatch[]>("pathRenderingBatch")(traffic);
            Assert.All(caps, cap => Assert.Equal(0, cap.nodeCount));
        }

        [Fact]
        public void PlacedTracksAreTurnedToTheRingAndKeepNoTilt()
        {
            var world = World();
            var pos = TrackWorld.At(8, 45);
            var turned = Quaternion.AngleAxis(70f, pos.normalized);
            // The entity is given a 70° turn about its radial axis and a tilt of 3; the assertions
            // show both are replaced on placement.
            int track = world.Factory.AddEntityDataWithComponents(new EntityData { protoId = TrackWorld.Track, pos = pos, rot = turned, tilt = 3f }, 0);

            var entity = world.Factory.entityPool[track];
            Assert.Equal(0f, entity.tilt);
            // Unity's Quaternion == compares within a small tolerance, so the recomputed rotation
            // need only match closely.
            Assert.True(entity.rot == PosTool.TrackRotation(pos, turned, Vector3.zero));
            Assert.False(entity.rot == turned);
        }

        [Fact]
        public void AFacilityCoordinateJustBelowZeroWrapsToTheFirstSlot()
        {
            var planet = World().Factory.planet;
            // A longitude of -1e-7 must land in the same slot as 0 rather than wrapping to the
            // last slot.
            Assert.Equal(OrbitalTextureLayout.FacilityLongitude(planet, 0f), OrbitalTextureLayout.FacilityLongitude(planet, -1e-7f));
        }

        [Fact]
        public void AirBeltsTakeRailBatchesCapsAndSelection()
        {
            var world = World();
            int a = world.Build(AirBelt, new Vector3(0, 0, 205)), b = world.Build(AirBelt, new Vector3(1, 0, 205));
            int plain = world.Build(TrackWorld.PlainBelt, new Vector3(5, 0, 205)), next = world.Build(TrackWorld.PlainBelt, new Vector3(6, 0, 205));
            Chain(world, a, b);
            Chain(world, plain, next);

            // The fast batch 8 of air belts is routed to the first appended batch, 12.
            Assert.Equal(13, world.Belt(a).modelBatchIndex);
            // The rail batch is a subclass of BeltRenderingBatch, so BatchOf can still return it
            // and the test tells them apart by type.
            Assert.NotEqual(typeof(BeltRenderingBatch), BatchOf(world, a).GetType());
            Assert.Equal(9, world.Belt(plain).modelBatchIndex);

            var traffic = world.Factory.cargoTraffic;
            traffic.SetBeltSelected(world.Belt(a).id);
            traffic.SetBeltSelected(world.Belt(plain).id);
            // The selection slot is found as modelIndex / nodeWidth; the rail batch records 5
            // where the game batch records 50.
            Assert.Equal(5, BatchOf(world, a).nodeStates[world.Belt(a).modelIndex / BatchOf(world, a).nodeWidth]);
            Assert.Equal(50, BatchOf(world, plain).nodeStates[world.Belt(plain).modelIndex / BatchOf(world, plain).nodeWidth]);

            int drawn = Graphics.DrawCalls;
            traffic.Draw(new Camera());
            // With one plain chain and one air chain present, a traffic draw adds exactly two
            // calls.
            Assert.Equal(2, Graphics.DrawCalls - drawn);

            var rail = BatchOf(world, a);
            traffic.RemoveBeltComponent(world.Belt(b).id);
            // Removing b goes through the rail batch too, leaving one node out of two.
            Assert.Equal(1, rail.nodeCount);
        }

        /// <summary>
        /// Counts a private static collection of TrackRenderer by field name; a renamed field makes
        /// GetField return null and the count throw.
        /// </summary>
        private static int Cached(string field) => ((ICollection)typeof(TrackRenderer).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Count;

        /// <summary>
        /// The track models are art not in the repo: the test hands the renderer a plain square tube as
        /// each item's model at each detail level, as the bundle's manifest would. A model spans one
        /// repeat along z, from 0 to its reference arc length.
        /// </summary>
        private static void SupplyTrackModels()
        {
            // Eight corners with z from 0 to 2 and 24 indices give eight triangles, the four sides
            // of an open-ended square tube; its length 2 matches the 2f reference arc length
            // passed below.
            var tube = new Mesh
            {
                vertices = new[] { new Vector3(-1, -1, 0), new Vector3(1, -1, 0), new Vector3(1, 1, 0), new Vector3(-1, 1, 0),
                    new Vector3(-1, -1, 2), new Vector3(1, -1, 2), new Vector3(1, 1, 2), new Vector3(-1, 1, 2) },
                triangles = new[] { 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7 }
            };
            // Normals copy the vertex positions, pointing outward from the tube's axis; the uvs
            // are all zero.
            tube.normals = tube.vertices;
            tube.uv = new Vector2[8];
            // Keys are item * 3 + lod, so three items at three detail levels fill nine entries.
            var models = (IDictionary)typeof(TrackModelAssets).GetField("models", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            foreach (int item in new[] { 6515, 6516, 6517 })
                for (int lod = 0; lod < 3; lod++)
                    models[item * 3 + lod] = new TrackModelTemplate(tube, 2f, 0.01f);
        }

        [Fact]
        public void EachFrameTheLocalTracksAreShapedAndAGameSwitchResetsThem()
        {
            var world = World();
            int a = world.Build(TrackWorld.Track, TrackWorld.At(8, 10)), b = world.Build(TrackWorld.Track, TrackWorld.At(8, 11));
            Chain(world, a, b);
            PluginHost.Plugin.Update();
            // The plug-in loaded without the models: the track renderer stayed idle, and a draw of the
            // traffic, whose only belts are tracks, draws nothing.
            Assert.Equal(0, Cached("geometry"));
            // Gives the planet a factory model with a GPU instancing manager for the traffic draw
            // to use.
            world.Factory.planet.factoryModel = new FactoryModel { gpuiManager = new GPUInstancingManager() };
            // Scaling track a's position by 1.1 puts the camera on the same outward ray, just
            // above the track.
            var camera = new Camera { transform = { position = TrackWorld.At(8, 10) * 1.1f } };
            int drawn = Graphics.DrawCalls;
            world.Factory.cargoTraffic.Draw(camera);
            Assert.Equal(drawn, Graphics.DrawCalls);

            SupplyTrackModels();
            try
            {
                OrbitalTrackVisuals.Register();
                GameMain.data = new GameData();
                // Time.frameCount is advanced before each Update so every call sees a new frame.
                Time.frameCount++;
                PluginHost.Plugin.Update();
                // One geometry entry per track belt: two tracks give 2.
                Assert.Equal(2, Cached("geometry"));
                Assert.True(Cached("distantChunks") > 0);
                // The game draws the traffic each frame; the chunk meshes are built within a budget a frame and
                // then drawn. The game's batches hold none of the tracks: each draw call is a track chunk's.
                int trackDraws = 0;
                // Chunk meshes are built within a per-frame budget, so frames are stepped, up to
                // 100, until a draw issues a call.
                for (int frame = 0; frame < 100 && trackDraws == 0; frame++)
                {
                    Time.frameCount++;
                    PluginHost.Plugin.Update();
                    drawn = Graphics.DrawCalls;
                    world.Factory.cargoTraffic.Draw(camera);
                    trackDraws = Graphics.DrawCalls - drawn;
                }
                Assert.True(trackDraws > 0);

                world.Factory.cargoTraffic.RemoveBeltComponent(world.Belt(b).id);
                PluginHost.Plugin.Update();
                // Removing b leaves one track, so its geometry entry is dropped on the next
                // Update.
                Assert.Equal(1, Cached("geometry"));

                // A new GameData with no local planet counts as a game switch: both caches must
                // empty.
                GameMain.data = new GameData();
                GameMain.localPlanet = null;
                PluginHost.Plugin.Update();
                Assert.Equal(0, Cached("geometry"));
                Assert.Equal(0, Cached("distantChunks"));
            }
            finally { OrbitalTrackVisuals.Dispose(); }
        }

        [Fact]
        public void WithAirRailOffAirBeltsStayWithTheGame()
        {
            var world = World();
            var config = new ConfigFile();
            // AirRail off while Accelerator keeps its default.
            config.Bind("Remodels", "AirRail", true, "").Value = false;
            RemodelSettings.Configure(config);
            try
            {
                int a = world.Build(AirBelt, new Vector3(0, 0, 205)), b = world.Build(AirBelt, new Vector3(1, 0, 205));
                Chain(world, a, b);
                // With AirRail off the air belt stays in game batch 9 like a plain belt, and its
                // selection state is the game's 50.
                Assert.Equal(9, world.Belt(a).modelBatchIndex);
                world.Factory.cargoTraffic.SetBeltSelected(world.Belt(a).id);
                Assert.Equal(50, BatchOf(world, a).nodeStates[world.Belt(a).modelIndex / BatchOf(world, a).nodeWidth]);
            }
            finally { RemodelSettings.Configure(new ConfigFile()); }
        }
    }
}
