// The rendering job: track belts, air belts and a plain belt on the local planet, drawn through the game's
// belt and path batches as the game draws them, then a frame of the plug-in and a belt removed.
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

static class Rendering
{
    const int Track = 6515, AirBelt = 6235, PlainBelt = 2001;
    /// <summary>
    /// Harmony field refs read CargoTraffic's beltRenderingBatch and pathRenderingBatch arrays by
    /// name, so the job can count and inspect the game's own batches.
    /// </summary>
    static readonly AccessTools.FieldRef<CargoTraffic, BeltRenderingBatch[]> beltBatches = AccessTools.FieldRefAccess<CargoTraffic, BeltRenderingBatch[]>("beltRenderingBatch");
    static readonly AccessTools.FieldRef<CargoTraffic, PathRenderingBatch[]> pathBatches = AccessTools.FieldRefAccess<CargoTraffic, PathRenderingBatch[]>("pathRenderingBatch");

    internal static void Run(ProjectOrbitalRing.ProjectOrbitalRing plugin)
    {
        // The track has speed 1. The air belt has speed 5 and model 829; the plain belt has speed
        // 5 and no model index set.
        LDB.items.dataArray = new[]
        {
            new ItemProto { ID = Track, prefabDesc = new PrefabDesc { isBelt = true, beltSpeed = 1 } },
            new ItemProto { ID = AirBelt, prefabDesc = new PrefabDesc { isBelt = true, beltSpeed = 5, modelIndex = 829 } },
            new ItemProto { ID = PlainBelt, prefabDesc = new PrefabDesc { isBelt = true, beltSpeed = 5 } }
        };
        var planet = new PlanetData { id = 3 };
        var factory = new PlanetFactory(planet);
        var traffic = factory.cargoTraffic;
        GameMain.galaxy.planets = new[] { planet };
        GameMain.localPlanet = planet;
        GameMain.isRunning = true;
        int Build(int item, Vector3 pos) => factory.AddEntityDataWithComponents(new EntityData { protoId = (short)item, pos = pos, rot = Quaternion.identity }, 0);
        int Belt(int entityId) => factory.entityPool[entityId].beltId;
        // Belts are laid along x at z 205. The tracks placed at (0, 11, 200) and (5, 11, 200) sit
        // at a distance of about 200.3 from the centre.
        Vector3 Surface(float x) => new Vector3(x, 0, 205);

        int track1 = Build(Track, new Vector3(0, 11, 200)), track2 = Build(Track, new Vector3(5, 11, 200));
        int air1 = Build(AirBelt, Surface(0)), air2 = Build(AirBelt, Surface(1)), air3 = Build(AirBelt, Surface(2)), plain = Build(PlainBelt, Surface(6));
        Console.WriteLine($"track {track1} placed with heading {factory.entityPool[track1].rot * Vector3.forward}");
        factory.WriteObjectConn(track1, 0, true, track2, 1);
        factory.WriteObjectConn(air1, 0, true, air2, 1);
        factory.WriteObjectConn(air2, 0, true, air3, 1);
        // The three air belts share one path of length 30: segIndex 0, 10 and 20 with segLength 10
        // each, so the segments follow in order and fill the path exactly.
        var path = traffic.NewCargoPath(false, 30);
        foreach (int entity in new[] { air1, air2, air3 })
        {
            ref var belt = ref traffic.beltPool[Belt(entity)];
            belt.segPathId = path.id;
            belt.segIndex = path.belts.Count * 10;
            belt.segLength = 10;
            path.AddRelatedBelt(belt.id);
        }
        // Sets each belt's output and upstream belt to match the object links: track1 to track2,
        // air1 to air2 to air3, and none for the plain belt. The fourth argument names the belt
        // that feeds it.
        traffic.AlterBeltConnections(Belt(track1), Belt(track2), 0, 0, 0, true);
        traffic.AlterBeltConnections(Belt(track2), 0, 0, Belt(track1), 0, true);
        traffic.AlterBeltConnections(Belt(air1), Belt(air2), 0, 0, 0, true);
        traffic.AlterBeltConnections(Belt(air2), Belt(air3), 0, Belt(air1), 0, true);
        traffic.AlterBeltConnections(Belt(air3), 0, 0, Belt(air2), 0, true);
        traffic.AlterBeltConnections(Belt(plain), 0, 0, 0, 0, true);
        // The path renderer is refreshed once, after all the belts are connected.
        traffic.AlterPathRenderer(path.id);

        // modelBatchIndex is one-based, with 0 meaning no batch, so 1 is subtracted to index the
        // array. The result names the batch's type, node count and anchors per node.
        string Batch(int entity)
        {
            var belt = traffic.beltPool[Belt(entity)];
            if (belt.modelBatchIndex == 0) return "in no game batch";
            var batch = beltBatches(traffic)[belt.modelBatchIndex - 1];
            return $"batch {belt.modelBatchIndex - 1} ({batch.GetType().Name}, {batch.nodeCount} nodes of {batch.nodeWidth} anchors)";
        }
        foreach (var (name, entity) in new[] { ("track", track1), ("track", track2), ("air belt", air1), ("air belt", air3), ("plain belt", plain) })
            Console.WriteLine($"{name} {entity}: {Batch(entity)}");
        var caps = pathBatches(traffic);
        Console.Write($"air path caps: {caps.Length} cap batches;");
        for (int i = 0; i < caps.Length; i++)
            if (caps[i].nodeCount > 0) Console.Write($" batch {i} ({caps[i].GetType().Name}) {caps[i].nodeCount} caps at speed {caps[i].nodeSpeeds[0]};");
        Console.WriteLine();

        // Selects the air belt and the plain belt. State divides the belt's modelIndex by its
        // batch's nodeWidth to find its node, so it is valid only for a belt whose modelBatchIndex
        // is nonzero.
        traffic.SetBeltSelected(Belt(air1));
        traffic.SetBeltSelected(Belt(plain));
        int State(int entity)
        {
            var belt = traffic.beltPool[Belt(entity)];
            var batch = beltBatches(traffic)[belt.modelBatchIndex - 1];
            return batch.nodeStates[belt.modelIndex / batch.nodeWidth];
        }
        Console.WriteLine($"selected: air belt state {State(air1)}, plain belt state {State(plain)}");

        // The camera sits at z 230, 25 beyond the belts. The draw-call difference across one Draw
        // is split into the non-empty game batches and the draws beyond them.
        var camera = new Camera { transform = { position = new Vector3(0, 0, 230) } };
        int drawn = Graphics.DrawCalls;
        traffic.Draw(camera);
        int ownBatches = beltBatches(traffic).Count(batch => batch.nodeCount > 0) + pathBatches(traffic).Count(batch => batch.nodeCount > 0);
        Console.WriteLine($"one draw of the traffic: {Graphics.DrawCalls - drawn} draw calls, {ownBatches} of them the game's own batches, " +
            $"{Graphics.DrawCalls - drawn - ownBatches} beyond them (the tracks draw none while their models are the blank placeholder)");
        // Each plug-in frame advances Time.frameCount first, as the other jobs do.
        for (int frame = 0; frame < 3; frame++)
        {
            Time.frameCount++;
            plugin.Update();
        }
        Console.WriteLine("three frames of the plug-in: the track renderer is idle without the track models");

        // Removes the last air belt and prints air1's batch again, to show the batch after a belt
        // of its path is gone.
        traffic.RemoveBeltComponent(Belt(air3));
        Console.WriteLine($"air belt {air3} removed: air belt {air1} {Batch(air1)}");
    }
}
