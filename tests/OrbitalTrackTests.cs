/*
 * Tests the structural orbital track rules on a test planet prepared by TrackWorld. TrackWorld
 * resets the item table, makes a fresh planet and factory the local planet, and places entities by
 * latitude in grid units and longitude in degrees. Its link, belt and setting helpers let each
 * test inspect or change one piece of state. The tests cover which track links are kept and in
 * which direction they run, band lookup, Update's repair of chains written with the rules off,
 * refusal of build and paste previews, and track paths refusing cargo. They also cover the belt
 * window staying closed for tracks, every rule lifting when the setting is off, and ring data
 * recognizing closed rings and station facilities.
 */
using System;
using BepInEx.Configuration;
using ProjectOrbitalRing.Patches.Logic.OrbitalRing;
using UnityEngine;
using Xunit;

namespace ProjectOrbitalRing.Tests
{
    /// <summary>A radius-200 planet with a factory, set as the game's local planet.</summary>
    internal sealed class TrackWorld
    {
        /// <summary>
        /// All three items are belts, so each built entity gets a belt component that the link and
        /// path tests can read.
        /// </summary>
        internal const int Track = 6515, Accelerator = 6516, PlainBelt = 2001;
        internal readonly PlanetFactory Factory;

        internal TrackWorld()
        {
            _ = PluginHost.Plugin;
            // The whole table is replaced on every construction, so items added by earlier tests
            // are dropped.
            LDB.items.dataArray = new[]
            {
                new ItemProto { ID = Track, prefabDesc = new PrefabDesc { isBelt = true } },
                new ItemProto { ID = Accelerator, prefabDesc = new PrefabDesc { isBelt = true } },
                new ItemProto { ID = PlainBelt, prefabDesc = new PrefabDesc { isBelt = true } }
            };
            var planet = new PlanetData { id = 7 };
            Factory = new PlanetFactory(planet);
            // The planet is the galaxy's only planet and also the local planet.
            GameMain.galaxy.planets = new[] { planet };
            GameMain.localPlanet = planet;
            GameMain.isRunning = true;
            Time.frameCount++;
        }

        /// <summary>Latitude in grid units (1.25 along the surface), longitude in degrees.</summary>
        internal static Vector3 At(double latitudeUnits, double longitudeDegrees)
        {
            // Latitude units × 1.25 give a surface distance, and dividing by the radius of 200
            // gives radians: 12 units → 15 / 200 = 0.075 rad. Longitude 0 lies on +Z and 90 on +X,
            // so growing longitude runs from +Z toward +X. The 201 scale puts the point one unit
            // above the surface.
            double latitude = latitudeUnits * 1.25 / 200, longitude = longitudeDegrees * Math.PI / 180;
            return new Vector3((float)(Math.Cos(latitude) * Math.Sin(longitude)), (float)Math.Sin(latitude), (float)(Math.Cos(latitude) * Math.Cos(longitude))) * 201f;
        }

        internal int Build(int item, Vector3 pos, int assemblerId = 0) =>
            Factory.AddEntityDataWithComponents(new EntityData { protoId = (short)item, pos = pos, rot = Quaternion.identity, assemblerId = assemblerId }, 0);

        /// <summary>Assembler 1, standing at pos; returns its entity.</summary>
        internal int Assembler(Vector3 pos)
        {
            // The assembler is built from the plain belt item and always takes assembler id 1,
            // with cursor 2. A second call overwrites slot 1.
            int entity = Build(PlainBelt, pos, assemblerId: 1);
            Factory.factorySystem.assemblerPool[1] = new AssemblerComponent { id = 1, entityId = entity };
            Factory.factorySystem.assemblerCursor = 2;
            return entity;
        }

        /// <summary>The main player's dismantle tool with its cursor on the entity.</summary>
        internal BuildTool_Dismantle DismantleTool(int entityId)
        {
            var tool = new BuildTool_Dismantle { factory = Factory, player = GameMain.mainPlayer };
            // A single fake raycast hit puts the tool's cursor on the entity.
            tool.controller.cmd.raycast.castAll[0] = new RCHCPU { objType = EObjectType.Entity, objId = entityId };
            tool.controller.cmd.raycast.castAllCount = 1;
            return tool;
        }

        internal (bool Output, int Other, int OtherSlot) Link(int objId, int slot)
        {
            // An Other of 0 means the slot has no link, which the tests use to detect a refused
            // link.
            Factory.ReadObjectConn(objId, slot, out var output, out var other, out var otherSlot);
            return (output, other, otherSlot);
        }

        internal BeltComponent Belt(int entityId) => Factory.cargoTraffic.beltPool[Factory.entityPool[entityId].beltId];

        internal static void WithTracks(bool enabled, Action action)
        {
            var config = new ConfigFile();
            // Setting the bound value decides whether the policy reads the rules as on or off.
            config.Bind("Orbital tracks", "StructuralTracks", true, "").Value = enabled;
            StructuralTrackPolicy.Configure(config);
            try { action(); }
            finally { StructuralTrackPolicy.Configure(new ConfigFile()); }
        }
    }

    public class OrbitalTrackTests
    {
        [Fact]
        public void LinksStayInOneBandAndRunEastward()
        {
            var world = new TrackWorld();
            // West and east lie in the band at latitude 8, one degree apart. The outside track
            // sits at latitude 12, and the plain belt sits on the equator.
            int west = world.Build(TrackWorld.Track, TrackWorld.At(8, 0)), east = world.Build(TrackWorld.Track, TrackWorld.At(8, 1));
            int outside = world.Build(TrackWorld.Track, TrackWorld.At(12, 1)), plain = world.Build(TrackWorld.PlainBelt, TrackWorld.At(0, 5));
            // Both links are refused: one into the other band, and one into a plain belt even when
            // written directly.
            world.Factory.WriteObjectConn(west, 0, true, outside, 1);
            world.Factory.WriteObjectConnDirect(west, 0, true, plain, 1);
            Assert.Equal(0, world.Link(west, 0).Other);
            // Asked the other way round, the east track's slot 1 takes the west track's output.
            world.Factory.WriteObjectConn(east, 0, true, west, 1);
            Assert.Equal((false, west, 0), world.Link(east, 1));
            Assert.Equal((true, east, 1), world.Link(west, 0));
            Assert.Equal(0, world.Link(east, 0).Other);
            // A third peer in the same direction is refused.
            int further = world.Build(TrackWorld.Track, TrackWorld.At(8, 2));
            // West's output already feeds east, so a second peer asking for west's slot 0 is
            // refused.
            world.Factory.WriteObjectConn(further, 1, false, west, 0);
            Assert.Equal(0, world.Link(further, 1).Other);

            var traffic = world.Factory.cargoTraffic;
            // Only the link from east survives the change to west's belt. The requested output and
            // the plain belt's input are dropped, and east ends up as the back input.
            traffic.AlterBeltConnections(world.Factory.entityPool[west].beltId, world.Factory.entityPool[outside].beltId,
                world.Factory.entityPool[plain].beltId, world.Factory.entityPool[east].beltId, 0, false);
            Assert.Equal((0, 0, world.Factory.entityPool[east].beltId), (world.Belt(west).outputId, world.Belt(west).rightInputId, world.Belt(west).backInputId));
        }

        [Fact]
        public void PositionsOutsideEveryBandAreNoTrackBand()
        {
            var layout = PosTool.GetLayout(new PlanetData { radius = 200 });
            // Latitude 9 maps to (1, 0) and latitude -12 to (2, 1). The equator and the planet
            // centre both map to (-1, -1).
            Assert.Equal((1, 0), PosTool.CalculateRingPosMark(TrackWorld.At(9, 40), layout));
            Assert.Equal((2, 1), PosTool.CalculateRingPosMark(TrackWorld.At(-12, 40), layout));
            Assert.Equal((-1, -1), PosTool.CalculateRingPosMark(TrackWorld.At(0, 40), layout));
            Assert.Equal((-1, -1), PosTool.CalculateRingPosMark(Vector3.zero, layout));
            // A small planet has one ring across the equator: band 1 north, band 2 south.
            var small = PosTool.GetLayout(new PlanetData { radius = 100 });
            // The point is 3 units south of the equator; without normalizing, its direction is
            // almost the same as a unit vector.
            Assert.Equal((2, 0), PosTool.CalculateRingPosMark(new Vector3(0f, -Mathf.Sin(3 * 1.25f / 100), 1f), small));
        }

        [Fact]
        public void UpdateNormalizesChainsAndRemembersFailures()
        {
            var world = new TrackWorld();
            // First, second and the plain belt lie in one band at longitudes 0, 1 and 3.
            int first = world.Build(TrackWorld.Track, TrackWorld.At(8, 0)), second = world.Build(TrackWorld.Track, TrackWorld.At(8, 1));
            int plain = world.Build(TrackWorld.PlainBelt, TrackWorld.At(8, 3));
            // Written with the rules off: backwards, and into a plain belt.
            TrackWorld.WithTracks(false, () =>
            {
                world.Factory.WriteObjectConn(second, 0, true, first, 1);
                world.Factory.WriteObjectConn(second, 2, true, plain, 1);
            });
            // Update must reverse the link so that first feeds second, remove the link to the
            // plain belt, wire the belts to match, and turn first to face east. At longitude 0 the
            // position is on +Z, so east is +X.
            PluginHost.Plugin.Update();
            Assert.Equal((true, second, 1), world.Link(first, 0));
            Assert.Equal((false, first, 0), world.Link(second, 1));
            Assert.Equal(0, world.Link(second, 2).Other);
            Assert.Equal(0, world.Link(plain, 1).Other);
            Assert.Equal(world.Factory.entityPool[second].beltId, world.Belt(first).outputId);
            Assert.Equal(world.Factory.entityPool[first].beltId, world.Belt(second).mainInputId);
            Assert.Equal(0f, Vector3.Angle(world.Factory.entityPool[first].rot * Vector3.forward, Vector3.right), 2);

            // Cargo on the chain's path stops normalization, and the failure is kept until a link changes.
            int third = world.Build(TrackWorld.Track, TrackWorld.At(8, 2));
            TrackWorld.WithTracks(false, () => world.Factory.WriteObjectConn(third, 0, true, second, 1));
            // The new path is set as third's belt's segment path, with a non-zero cargo byte in
            // its buffer.
            var path = world.Factory.cargoTraffic.NewCargoPath(false, 30);
            world.Factory.cargoTraffic.beltPool[world.Factory.entityPool[third].beltId].segPathId = path.id;
            path.buffer[8] = 250;
            Assert.False(StructuralTrackConstruction.NormalizeComponent(world.Factory, third));
            path.buffer[8] = 0;
            // After the cargo is cleared, normalization still fails, because the failure is
            // remembered.
            Assert.False(StructuralTrackConstruction.NormalizeComponent(world.Factory, third));
            world.Factory.ClearObjectConn(third, 0);
            // Changing one of third's links drops the remembered failure, so normalization can
            // succeed.
            Assert.True(StructuralTrackConstruction.NormalizeComponent(world.Factory, third));
        }

        [Fact]
        public void PreviewsThatCrossBandsOrTakeAFullSlotAreRefused()
        {
            var world = new TrackWorld();
            int west = world.Build(TrackWorld.Track, TrackWorld.At(8, 0)), east = world.Build(TrackWorld.Track, TrackWorld.At(8, 1));
            int outside = world.Build(TrackWorld.Track, TrackWorld.At(12, 0.5));
            world.Factory.WriteObjectConn(west, 0, true, east, 1);
            var item = LDB.items.Select(TrackWorld.Track);
            // The four previews are: a track taking input from the other band; a track taking
            // input from west, whose output is already used; a track east of east that asks to
            // feed east; and a plain belt taking input from a track.
            var across = new BuildPreview { item = item, lpos = TrackWorld.At(8, 2), inputObjId = outside };
            var taken = new BuildPreview { item = item, lpos = TrackWorld.At(8, 0.5), inputObjId = west };
            var along = new BuildPreview { item = item, lpos = TrackWorld.At(8, 3), outputObjId = east, lrot = Quaternion.Euler(0, 40, 0) };
            var plain = new BuildPreview { item = LDB.items.Select(TrackWorld.PlainBelt), lpos = TrackWorld.At(8, 4), inputObjId = east };
            var tool = new BuildTool_Path { factory = world.Factory, handItem = item };
            tool.buildPreviews.AddRange(new[] { across, taken, along, plain });
            // One refused preview makes the whole check fail, and each preview also records its
            // own condition.
            Assert.False(tool.CheckBuildConditions());
            Assert.Equal(EBuildCondition.OutOfDistance, across.condition);
            Assert.Equal(EBuildCondition.Replicate, taken.condition);
            Assert.Equal(EBuildCondition.OutOfDistance, plain.condition);
            // East of the east track, the link becomes its input, whatever the preview asked.
            Assert.Equal((EBuildCondition.Ok, east, 0), (along.condition, along.inputObjId, along.outputObjId));
            // The accepted preview's second rotation is set to its first.
            Assert.Equal(along.lrot, along.lrot2);

            // A blueprint paste applies the band rule too, and refuses an input from the other
            // band.
            var paste = new BuildTool_BlueprintPaste { factory = world.Factory, bpPool = new[] { new BuildPreview { item = item, lpos = TrackWorld.At(8, 5), inputObjId = outside } }, bpCursor = 1 };
            paste.DeterminePreviews();
            Assert.Equal(EBuildCondition.OutOfDistance, paste.bpPool[0].condition);
        }

        [Fact]
        public void TrackPathsCarryNoCargo()
        {
            var world = new TrackWorld();
            int track = world.Build(TrackWorld.Track, TrackWorld.At(8, 0)), plain = world.Build(TrackWorld.PlainBelt, TrackWorld.At(0, 0));
            var traffic = world.Factory.cargoTraffic;
            var trackPath = traffic.NewCargoPath(false, 40);
            var plainPath = traffic.NewCargoPath(false, 40);
            plainPath.AddRelatedBelt(world.Factory.entityPool[plain].beltId);
            // A path with no belts counts as holding a track.
            Assert.False(trackPath.TryInsertItem(0, 1101, 1, 0));
            trackPath.AddRelatedBelt(world.Factory.entityPool[track].beltId);
            // Once a track belt is added, the path still refuses cargo and reports no cargo at its
            // rear.
            Assert.False(trackPath.TryInsertItem(0, 1101, 1, 0));
            Assert.Equal(-1, trackPath.GetCargoIdAtRear());
            // A path on a plain belt behaves normally: a stack of 2 inserted at 30 is picked back
            // as item 1101 with stack 2.
            Assert.True(plainPath.TryInsertItem(30, 1101, 2, 0));
            Assert.Equal(1101, plainPath.TryPickItem(30, 10, 0, out var stack, out _));
            Assert.Equal(2, stack);
        }

        [Fact]
        public void NoCargoWindowOpensForATrack()
        {
            var world = new TrackWorld();
            int track = world.Build(TrackWorld.Track, TrackWorld.At(8, 0)), plain = world.Build(TrackWorld.PlainBelt, TrackWorld.At(0, 0));
            var ui = new UIGame();
            // Inspecting a track leaves the window closed, with both inspected belt ids at 0.
            ui.OnPlayerInspecteeChange(EObjectType.Entity, track);
            Assert.False(ui.beltWindow.active);
            Assert.Equal((0, 0), (ui.inspectBeltId, ui.beltWindow.beltId));
            ui.OnPlayerInspecteeChange(EObjectType.Entity, plain);
            Assert.True(ui.beltWindow.active);
        }

        [Fact]
        public void WithTheSettingOffEveryTrackRuleIsOff()
        {
            var world = new TrackWorld();
            int west = world.Build(TrackWorld.Track, TrackWorld.At(8, 0)), outside = world.Build(TrackWorld.Track, TrackWorld.At(12, 1));
            TrackWorld.WithTracks(false, () =>
            {
                // With the rules off, a cross-band link is kept, a track path takes cargo, and the
                // belt window opens for a track.
                world.Factory.WriteObjectConn(outside, 0, true, west, 1);
                Assert.Equal((true, west, 1), world.Link(outside, 0));
                var path = world.Factory.cargoTraffic.NewCargoPath(false, 40);
                path.AddRelatedBelt(world.Factory.entityPool[west].beltId);
                Assert.True(path.TryInsertItem(0, 1101, 1, 0));
                var ui = new UIGame();
                ui.OnPlayerInspecteeChange(EObjectType.Entity, west);
                Assert.True(ui.beltWindow.active);
            });
        }

        [Fact]
        public void RingDataReadsClosedBandsAndSlotFacilities()
        {
            var world = new TrackWorld();
            var layout = PosTool.GetLayout(world.Factory.planet);
            int previous = 0, first = 0;
            // These 35 links form an open chain around latitude 12, so the ring is not yet full.
            for (int step = 0; step < 36; step++)
            {
                int track = world.Build(TrackWorld.Track, TrackWorld.At(12, step * 10));
                if (previous != 0) world.Factory.WriteObjectConn(previous, 0, true, track, 1);
                else first = track;
                previous = track;
            }
            var ring = OrbitalStationManager.Instance.GetPlanetOrbitalRingData(world.Factory.planetId).Rings[0];
            Assert.False(ring.IsOneFull());
            // This link from track 35 back to track 0 closes the ring.
            world.Factory.WriteObjectConn(previous, 0, true, first, 1);
            // Station slot 1 at 30 degrees from +X toward +Z: a collider assembler.
            var seat = new Vector3(Mathf.Cos(30 * Mathf.Deg2Rad), 0f, Mathf.Sin(30 * Mathf.Deg2Rad));
            // The y value is set on an unnormalized x-z unit vector, so after normalizing, the
            // seat lies near latitude 10 units, not exactly on it. It sits on the surface at 200,
            // not at 201.
            seat.y = Mathf.Sin(10 * 1.25f / 200);
            int collider = world.Build(6265, seat.normalized * 200, assemblerId: 4);
            // The frame counter is advanced before ring data is read again after the changes.
            Time.frameCount++;
            var data = OrbitalStationManager.Instance.GetPlanetOrbitalRingData(world.Factory.planetId);
            // The layout has 2 rings and 12 station slots, but only the outside ring of ring 0 is
            // complete.
            Assert.Equal((2, 12), (data.Rings.Count, layout.StationCapacity));
            ring = data.Rings[0];
            Assert.True(ring.isOutsideRingComplete && ring.IsOneFull());
            Assert.False(ring.isInsideRingComplete || ring.IsAllFull() || data.Rings[1].IsOneFull());
            // Slot 1 reports 0, assembler id 4, the Assembler type and the collider's entity. Slot
            // 0's first value is also 4.
            Assert.Equal((0, 4, EquatorRing.StationType.Assembler, collider), ring.GetPair(1));
            Assert.Equal(4, ring.GetPair(0).Item1);
            Assert.Equal(collider, ring.FindParticleColliderEntity(world.Factory));
        }
    }
}
