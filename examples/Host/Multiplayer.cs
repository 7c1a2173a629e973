// The multiplayer job: this machine plays a client and the host in turn (the multiplayer stand-in hands each
// packet to the other side's processor), and prints the packets and their effect on the ring storage,
// the module data and the global state.
using System;
using NebulaAPI;
using ProjectOrbitalRing.Patches.Logic.AssemblerModule;
using ProjectOrbitalRing.Patches.Logic.FullPowerMode;
using ProjectOrbitalRing.Utils;
using UnityEngine;

static class Multiplayer
{
    const int Track = 6515, Tianshu = 6259, IronIngot = 1101, CopperIngot = 1104;

    /// <summary>
    /// Flipping IsHost on the local player is all that separates the two roles; Run switches it
    /// around each step that has to come from the host.
    /// </summary>
    static void AsClient() => NebulaModAPI.MultiplayerSession.LocalPlayer.IsHost = false;
    static void AsHost() => NebulaModAPI.MultiplayerSession.LocalPlayer.IsHost = true;

    /// <summary>
    /// Returns the packets delivered since the last call, joined by commas, and empties the list,
    /// so each print shows only what its own step sent. An empty list prints as "no packet".
    /// </summary>
    static string Packets()
    {
        var text = string.Join(", ", NebulaModAPI.Delivered);
        NebulaModAPI.Delivered.Clear();
        return text.Length == 0 ? "no packet" : text;
    }

    internal static void Run(ProjectOrbitalRing.ProjectOrbitalRing plugin)
    {
        LDB.items.dataArray = new[]
        {
            new ItemProto { ID = Track, prefabDesc = new PrefabDesc { isBelt = true } },
            new ItemProto { ID = Tianshu, prefabDesc = new PrefabDesc() },
            new ItemProto { ID = IronIngot, name = "Iron ingot" },
            new ItemProto { ID = CopperIngot, name = "Copper ingot" },
            new ItemProto { ID = 7617, name = "Module I" }
        };
        // Planet 6 gets one transport ring at latitude 12. The ring's return value is unused,
        // because storage is looked up by planet id and ring index 0.
        var planet = new PlanetData { id = 6 };
        var factory = new PlanetFactory(planet);
        GameMain.galaxy.planets = new[] { planet };
        GameMain.localPlanet = planet;
        GameMain.isRunning = true;
        var player = GameMain.mainPlayer = new Player { factory = factory };
        Interface.BuildRing(factory, Track, 12);
        Time.frameCount++;
        // storage holds the ring-0 storage object for the whole job. Stored reads the first count
        // of iron and copper, or 0 when an item has no entry.
        var storage = MultiplayerSync.GetStorage(planet.id, 0, true);
        string Stored() => $"iron {(storage.storageItem.TryGetValue(IronIngot, out var iron) ? iron[0] : 0)}, copper {(storage.storageItem.TryGetValue(CopperIngot, out var copper) ? copper[0] : 0)}";

        // Multiplayer is switched on and the game started before the first client frames. The two
        // updates perform no action, so any packets printed come from the frames alone.
        NebulaModAPI.IsMultiplayerActive = true;
        NebulaModAPI.StartGame();
        AsClient();
        plugin.Update();
        plugin.Update();
        Console.WriteLine($"client, first frames: {Packets()}");

        (player.inhandItemId, player.inhandItemCount) = (IronIngot, 40);
        // The hand holds 40 iron. A 15-iron withdrawal follows the deposit, and each print shows
        // the packets, the ring's counts and the hand count.
        MultiplayerTransfers.Deposit(planet.id, 0, player);
        Console.WriteLine($"client deposits 40 iron: {Packets()}; ring holds {Stored()}; hand {player.inhandItemCount}");
        MultiplayerTransfers.Withdraw(planet.id, 0, IronIngot, 15, player);
        Console.WriteLine($"client takes 15 iron: {Packets()}; ring holds {Stored()}; hand {player.inhandItemCount} iron");
        (player.inhandItemId, player.inhandItemCount) = (0, 0);

        // Kind 1 with value 500 targets copper on ring 0. The second packet names ring 9 with
        // value 100, and the print reads the ring 0 limit afterwards.
        MultiplayerSync.Send(new SyncOrbitalStorageSetting { Kind = 1, PlanetId = planet.id, RingId = 0, ItemId = CopperIngot, Value = 500 });
        Console.WriteLine($"client sets the copper limit to 500: {Packets()}; limit {storage.storageLimit[CopperIngot]}");
        MultiplayerSync.Send(new SyncOrbitalStorageSetting { Kind = 1, PlanetId = planet.id, RingId = 9, ItemId = CopperIngot, Value = 100 });
        Console.WriteLine($"client sends a limit for ring 9, which the planet lacks: {Packets()}; limit {storage.storageLimit[CopperIngot]}");

        // Loading order: the client starts loading, and the host sends copper 12 while the load is
        // in progress. The client's storage is emptied before the first print, and only
        // FinishPlanetLoad completes the load.
        NebulaModAPI.RequestPlanetLoad(planet.id);
        Console.WriteLine($"client starts loading the planet: {Packets()}");
        AsHost();
        MultiplayerSync.Send(new SyncOrbitalStorageItem { PlanetId = planet.id, RingId = 0, ItemId = CopperIngot, Count = 12 });
        AsClient();
        storage.storageItem.Clear();
        Console.WriteLine($"host updates copper meanwhile: {Packets()}; the client's freshly loaded ring holds {Stored()}");
        NebulaModAPI.FinishPlanetLoad(planet.id);
        Console.WriteLine($"the planet has loaded: the ring holds {Stored()}, the host's totals and then its update");

        // As host: an entity with the iron ingot proto id serves as the assembler, in pool slot 1
        // with assemblerCursor 2, and is fitted with one Module I.
        AsHost();
        var system = factory.factorySystem;
        int assembler = factory.AddEntityDataWithComponents(new EntityData { protoId = IronIngot, assemblerId = 1 }, 0);
        system.assemblerPool[1] = new AssemblerComponent { id = 1, entityId = assembler };
        system.assemblerCursor = 2;
        AssemblerModulePatches.SetAssemblerModuleData(system, 1, new AssemblerModuleData { ItemId = 7617, ItemCount = 1, NeedCount = 1 });
        Console.WriteLine($"host fits Module I: {Packets()}; module {AssemblerModulePatches.GetAssemblerModuleData(system, 1).ItemId}");

        // Generator 3 burns fuel (fuelMask 1) on network 1. The window opens on it, the UI updates
        // once before the switch is looked up, clicked and the window closed.
        var power = factory.powerSystem;
        power.genPool[3] = new PowerGeneratorComponent { id = 3, entityId = assembler, networkId = 1, fuelMask = 1 };
        power.netPool[1] = new PowerNetwork { id = 1 };
        var generatorWindow = UIRoot.instance.uiGame.generatorWindow;
        (generatorWindow.factory, generatorWindow.powerSystem, generatorWindow.generatorId) = (factory, power, 3);
        generatorWindow._Open();
        UIRoot.instance.uiGame._Update();
        GameObject.Find("UI Root/Overlay Canvas/In Game/Windows/Power Generator Window/FullPowerMode/boost-switch").GetComponent<UIButton>().Click();
        generatorWindow._Close();
        Console.WriteLine($"host clicks generator 3's full-power switch: {Packets()}; full power {FullPowerModePatches.IsFullPowerMode(planet.id, 3)}");

        // Back as client: DismantleTool aims at the assembler, and the confirm input is held only
        // around DeterminePreviews and DismantleAction.
        AsClient();
        var dismantle = Interface.DismantleTool(factory, player, assembler);
        VFInput._buildConfirm = new VFInput.InputValue { onDown = true, pressing = true };
        dismantle.DeterminePreviews();
        dismantle.DismantleAction();
        VFInput._buildConfirm = default;
        Console.WriteLine($"client dismantles the module: {Packets()}; module {AssemblerModulePatches.GetAssemblerModuleData(system, 1).ItemId}, Module I in the client's package {player.package.GetItemCount(7617)}");

        // Ends the session, turns multiplayer off and drops leftover packets, so any job run after
        // this one starts with an empty list.
        NebulaModAPI.EndGame();
        NebulaModAPI.IsMultiplayerActive = false;
        NebulaModAPI.Delivered.Clear();
    }
}
