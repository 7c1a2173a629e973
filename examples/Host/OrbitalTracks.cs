// The orbital-track job: a chain of track belts on a radius-200 planet, linked and inspected as the game does.
using System;
using UnityEngine;

static class OrbitalTracks
{
    /// <summary>
    /// 6515 is the track item and 2001 a belt with no track behaviour, both registered as belts in
    /// Run.
    /// </summary>
    const int Track = 6515, PlainBelt = 2001;

    /// <summary>A point of the planet at latitude given in grid units (1.25 along the surface) and longitude in degrees.</summary>
    static Vector3 At(double latitudeUnits, double longitudeDegrees)
    {
        // Worked example: latitude 8 units is 8 × 1.25 / 200 = 0.05 rad, so At(8, 0) is (0, 201
        // sin 0.05 ≈ 10.05, 201 cos 0.05 ≈ 200.75). Radius 201 is one above the planet's 200.
        double latitude = latitudeUnits * 1.25 / 200, longitude = longitudeDegrees * Math.PI / 180;
        return new Vector3((float)(Math.Cos(latitude) * Math.Sin(longitude)), (float)Math.Sin(latitude), (float)(Math.Cos(latitude) * Math.Cos(longitude))) * 201f;
    }

    /// <summary>
    /// Reads what is attached to one slot. other 0 means nothing is attached; otherwise it gives
    /// the direction and the other end's slot, e.g. "out to 4 slot 1".
    /// </summary>
    static string Link(PlanetFactory factory, int objId, int slot)
    {
        factory.ReadObjectConn(objId, slot, out bool isOutput, out int other, out int otherSlot);
        return other == 0 ? "none" : $"{(isOutput ? "out to" : "in from")} {other} slot {otherSlot}";
    }

    internal static void Run(ProjectOrbitalRing.ProjectOrbitalRing plugin)
    {
        LDB.items.dataArray = new[]
        {
            new ItemProto { ID = Track, prefabDesc = new PrefabDesc { isBelt = true } },
            new ItemProto { ID = PlainBelt, prefabDesc = new PrefabDesc { isBelt = true } }
        };
        var planet = new PlanetData { id = 2 };
        var factory = new PlanetFactory(planet);
        GameMain.galaxy.planets = new[] { planet };
        GameMain.localPlanet = planet;
        int Build(int item, Vector3 pos) => factory.AddEntityDataWithComponents(new EntityData { protoId = (short)item, pos = pos, rot = Quaternion.identity }, 0);
        // a, b and c sit one degree apart at latitude 8 units. outside is at 12 units with b's
        // longitude, and plain is on the equator at longitude 10.
        int a = Build(Track, At(8, 0)), b = Build(Track, At(8, 1)), c = Build(Track, At(8, 2));
        int outside = Build(Track, At(12, 1)), plain = Build(PlainBelt, At(0, 10));

        // Each WriteObjectConn is followed by a Link read, so the print shows what was stored for
        // the slot. a's slot 0 is requested twice: first to the outside track, then to the plain
        // belt.
        factory.WriteObjectConn(a, 0, true, outside, 1);
        Console.WriteLine($"track {a} (inside band) to track {outside} (outside band): {Link(factory, a, 0)}");
        factory.WriteObjectConn(a, 0, true, plain, 1);
        Console.WriteLine($"track {a} to plain belt {plain}: {Link(factory, a, 0)}");
        // b and c each request a slot in one direction (b slot 1 as input, c slot 0 as output).
        // Both slots of each are printed, with b's slot 0 after c's request, to show where the
        // links settled.
        factory.WriteObjectConn(b, 1, false, a, 0);
        Console.WriteLine($"track {b} asked slot 1 in from {a}: slot 0 {Link(factory, b, 0)}, slot 1 {Link(factory, b, 1)}");
        factory.WriteObjectConn(c, 0, true, b, 1);
        Console.WriteLine($"track {c} asked slot 0 out to {b}: slot 0 {Link(factory, c, 0)}, slot 1 {Link(factory, c, 1)}; track {b} slot 0 {Link(factory, b, 0)}");

        // One plug-in frame with the game running. Each track's slots, its belt's output and main
        // input ids, and its heading (rotation applied to forward) show what the frame left.
        GameMain.isRunning = true;
        plugin.Update();
        var traffic = factory.cargoTraffic;
        foreach (var track in new[] { a, b, c })
        {
            var belt = traffic.beltPool[factory.entityPool[track].beltId];
            Console.WriteLine($"after a frame, track {track}: slot 0 {Link(factory, track, 0)}, slot 1 {Link(factory, track, 1)}; " +
                              $"belt {belt.id} output {belt.outputId} main input {belt.mainInputId}; heading {factory.entityPool[track].rot * Vector3.forward}");
        }

        // Two previews with the held track item: across sits at longitude 3 and outputs to the
        // outside track; along sits at 3.5 and takes input from c. Conditions and along's ids are
        // read after DeterminePreviews and CheckBuildConditions.
        var tool = new BuildTool_Path { factory = factory, handItem = LDB.items.Select(Track) };
        var across = new BuildPreview { item = tool.handItem, lpos = At(8, 3), outputObjId = outside };
        var along = new BuildPreview { item = tool.handItem, lpos = At(8, 3.5), inputObjId = c };
        tool.buildPreviews.AddRange(new[] { across, along });
        tool.DeterminePreviews();
        bool allowed = tool.CheckBuildConditions();
        Console.WriteLine($"path tool: preview to the outside band {across.condition}, preview after track {c} {along.condition} " +
                          $"(input {along.inputObjId}, output {along.outputObjId}); build allowed {allowed}");

        // Each path of length 50 holds one belt. Item 1101 is inserted at position 0 and then
        // picked over 0 to 50, once on the track's path and once on the plain belt's.
        var trackPath = traffic.NewCargoPath(false, 50);
        trackPath.AddRelatedBelt(factory.entityPool[a].beltId);
        var plainPath = traffic.NewCargoPath(false, 50);
        plainPath.AddRelatedBelt(factory.entityPool[plain].beltId);
        Console.WriteLine($"insert item 1101 on the track path: {trackPath.TryInsertItem(0, 1101, 1, 0)}; on the plain belt's path: {plainPath.TryInsertItem(0, 1101, 1, 0)}");
        Console.WriteLine($"pick from the track path: item {trackPath.TryPickItem(0, 50, 0, out _, out _)}; from the plain path: item {plainPath.TryPickItem(0, 50, 0, out _, out _)}");

        // A fresh UIGame inspects a and then the plain belt. Each print shows the belt window's
        // state and the belt id it inspects.
        var ui = new UIGame();
        ui.OnPlayerInspecteeChange(EObjectType.Entity, a);
        Console.WriteLine($"inspect track {a}: belt window open {ui.beltWindow.active}, inspected belt {ui.inspectBeltId}");
        ui.OnPlayerInspecteeChange(EObjectType.Entity, plain);
        Console.WriteLine($"inspect plain belt {plain}: belt window open {ui.beltWindow.active}, inspected belt {ui.inspectBeltId}");
    }
}
