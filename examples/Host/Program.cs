// The host: loads the plug-in as the loader would, then drives the game stand-in the way the game runs it.
using System;
using HarmonyLib;

var plugin = new ProjectOrbitalRing.ProjectOrbitalRing();
plugin.Awake();
plugin.Update();

foreach (var method in Harmony.GetAllPatchedMethods())
    Console.WriteLine($"patched: {method.DeclaringType?.Name}.{method.Name}");

var factory = new FactorySystem(new PlanetData { id = 1, waterItemId = 1000 });
var pump = new PrefabDesc { minerType = EMinerType.Water, minerPeriod = 60 };
int id = factory.NewMinerComponent(1, pump);
Console.WriteLine($"water pump {id}: period {factory.minerPool[id].period} (prefab period {pump.minerPeriod})");
