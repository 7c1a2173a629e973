// The host: loads the plug-in as the loader would, then drives the game stand-in the way the game runs it.
// "dotnet run --project examples/Host": every job; with the argument "tracks-off" it loads the plug-in with
// the orbital-track and air-rail settings off and runs the track and rendering jobs alone (the host starts
// itself so once).
using System;
using System.Diagnostics;
using HarmonyLib;

var tracksOff = args.Length > 0 && args[0] == "tracks-off";
if (!tracksOff) LogicPatches.Run("the game alone");
var plugin = new ProjectOrbitalRing.ProjectOrbitalRing();
if (tracksOff) plugin.Config.Bind("Orbital tracks", "StructuralTracks", true, "").Value = false;
if (tracksOff) plugin.Config.Bind("Remodels", "AirRail", true, "").Value = false;
plugin.Awake();
plugin.Update();

if (!tracksOff)
{
    foreach (var method in Harmony.GetAllPatchedMethods())
        Console.WriteLine($"patched: {method.DeclaringType?.Name}.{method.Name}");

    var factory = new FactorySystem(new PlanetData { id = 1, waterItemId = 1000 });
    var pump = new PrefabDesc { minerType = EMinerType.Water, minerPeriod = 60 };
    int id = factory.NewMinerComponent(1, pump);
    Console.WriteLine($"water pump {id}: period {factory.minerPool[id].period} (prefab period {pump.minerPeriod})");
    LogicPatches.Run("with the plug-in");
}

Console.WriteLine(tracksOff ? "-- orbital tracks, setting StructuralTracks off" : "-- orbital tracks, setting StructuralTracks on");
OrbitalTracks.Run(plugin);
Console.WriteLine(tracksOff ? "-- rendering, setting AirRail off" : "-- rendering");
Rendering.Run(plugin);

if (!tracksOff)
{
    Console.WriteLine("-- interface");
    Interface.Run(plugin);
    Console.WriteLine("-- multiplayer");
    Multiplayer.Run(plugin);
}

if (!tracksOff)
{
    var restart = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "tracks-off") { UseShellExecute = false });
    restart!.WaitForExit();
}
