// The UI job: a complete ring with a Tianshu, inspected as the player does, and the ring storage window used
// through its own widgets; the power band's node window; the generator window's full-power switch; and the
// build menu's module checkbox with the dismantle and upgrade tools.
using System;
using System.Linq;
using ProjectOrbitalRing.Patches.Logic.AssemblerModule;
using ProjectOrbitalRing.Patches.Logic.FullPowerMode;
using ProjectOrbitalRing.Patches.UI.UIOrbitalRingStorageWindow;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

static class Interface
{
    /// <summary>
    /// Item proto ids shared by the entities Run builds and the protos it registers, so each entity
    /// has a matching ItemProto in LDB.items.
    /// </summary>
    const int Track = 6515, PowerTrack = 6517, Tianshu = 6259, Assembler = 2303, IronIngot = 1101, CopperIngot = 1104;

    /// <summary>
    /// Maps a latitude in grid units and a longitude in degrees to a point at radius 201. Latitude
    /// in radians is units × 1.25 / 200, so BuildRing's 12 units give 0.075 rad. y is the sine of
    /// latitude, and x and z split its cosine by longitude, so At(0, 0) is (0, 0, 201), the
    /// player's start in Run.
    /// </summary>
    static Vector3 At(double latitudeUnits, double longitudeDegrees)
    {
        double latitude = latitudeUnits * 1.25 / 200, longitude = longitudeDegrees * Math.PI / 180;
        return new Vector3((float)(Math.Cos(latitude) * Math.Sin(longitude)), (float)Math.Sin(latitude), (float)(Math.Cos(latitude) * Math.Cos(longitude))) * 201f;
    }

    /// <summary>Thirty-six tracks around the planet, each linked to the next; returns the first and the last.</summary>
    internal static (int First, int Last) BuildRing(PlanetFactory factory, int item, double latitudeUnits)
    {
        // previous stays 0 until the first track exists, which is how the loop tells the first
        // step apart; this relies on entity ids being nonzero.
        int first = 0, previous = 0;
        for (int step = 0; step < 36; step++)
        {
            // Tracks sit every 10 degrees of longitude, from 0 to 350, all at the same latitude.
            int track = factory.AddEntityDataWithComponents(new EntityData { protoId = (short)item, pos = At(latitudeUnits, step * 10), rot = Quaternion.identity }, 0);
            // Links the previous track's slot 0, as an output, to this track's slot 1, so the
            // chain runs in building order.
            if (previous != 0) factory.WriteObjectConn(previous, 0, true, track, 1);
            else first = track;
            previous = track;
        }
        // The closing link from the last track (at 350 degrees) back to the first turns the 36
        // tracks into a loop. Run later clears exactly this link with ClearObjectConn(Last, 0) to
        // break the ring.
        factory.WriteObjectConn(previous, 0, true, first, 1);
        return (first, previous);
    }

    /// <summary>The player's dismantle tool with its cursor on the entity.</summary>
    internal static BuildTool_Dismantle DismantleTool(PlanetFactory factory, Player player, int entityId)
    {
        // The tool reads its target from the controller's raycast results. Filling entry 0 with
        // the entity and setting the count to 1 puts the cursor on it without a real raycast.
        var tool = new BuildTool_Dismantle { factory = factory, player = player };
        tool.controller.cmd.raycast.castAll[0] = new RCHCPU { objType = EObjectType.Entity, objId = entityId };
        tool.controller.cmd.raycast.castAllCount = 1;
        return tool;
    }

    /// <summary>Puts the track's belt on a closed cargo path, as a finished ring's belts are.</summary>
    internal static void ClosePath(PlanetFactory factory, int track) =>
        factory.cargoTraffic.beltPool[factory.entityPool[track].beltId].segPathId = factory.cargoTraffic.NewCargoPath(true, 40).id;

    /// <summary>
    /// One host frame: the frame counter advances first, then the plug-in updates, then the game
    /// UI. Run calls this after each change it wants the plug-in and the windows to act on before
    /// it reads them back.
    /// </summary>
    static void Frame(ProjectOrbitalRing.ProjectOrbitalRing plugin)
    {
        Time.frameCount++;
        plugin.Update();
        UIRoot.instance.uiGame._Update();
    }

    /// <summary>
    /// Reads the storage window as a player sees it. In child order, every active child of
    /// inventory-list whose name starts with item-tile gives its item's name (from the slot
    /// tooltip's item id) and its amount text, then the footer text follows, e.g. "[Iron ingot ×50,
    /// Copper ingot ×30] …". An id missing from LDB.items prints an empty name.
    /// </summary>
    static string Listing(UIOrbitalRingStorageWindow window)
    {
        var list = window.transform.Find("inventory-list");
        var tiles = Enumerable.Range(0, list.childCount).Select(list.GetChild).Where(tile => tile.name.StartsWith("item-tile") && tile.gameObject.activeSelf)
            .Select(tile => tile.Find("cargo-slot").GetComponent<UIControlPanelStorageItem>())
            .Select(slot => $"{LDB.items.Select(slot.itemButton.tips.itemId)?.name} ×{slot.itemAmountText.text}");
        return $"[{string.Join(", ", tiles)}] {window.transform.Find("cargo-footer").Find("text").GetComponent<Text>().text}";
    }

    /// <summary>
    /// Steps build on each other in order: the ring's storage window, deposits, the split dialog,
    /// search, the broken ring, the power band, the generator switch, then module dismantle and
    /// upgrade on one assembler.
    /// </summary>
    internal static void Run(ProjectOrbitalRing.ProjectOrbitalRing plugin)
    {
        // Registers only the protos this job uses; 7617 and 7618 are the two module items that the
        // assembler steps move between the module slot and the package.
        LDB.items.dataArray = new[]
        {
            new ItemProto { ID = Track, name = "Orbital transport track", prefabDesc = new PrefabDesc { isBelt = true } },
            new ItemProto { ID = PowerTrack, name = "Orbital power track", prefabDesc = new PrefabDesc { isBelt = true } },
            new ItemProto { ID = Tianshu, name = "Tianshu", prefabDesc = new PrefabDesc() },
            new ItemProto { ID = Assembler, name = "Assembler", prefabDesc = new PrefabDesc() },
            new ItemProto { ID = IronIngot, name = "Iron ingot" },
            new ItemProto { ID = CopperIngot, name = "Copper ingot" },
            new ItemProto { ID = 7617, name = "Module I" },
            new ItemProto { ID = 7618, name = "Module II" }
        };
        // Planet 5 becomes the galaxy's only planet and the local one, with the player standing on
        // it at At(0, 0).
        var planet = new PlanetData { id = 5 };
        var factory = new PlanetFactory(planet);
        GameMain.galaxy.planets = new[] { planet };
        GameMain.localPlanet = planet;
        GameMain.isRunning = true;
        var player = GameMain.mainPlayer = new Player { factory = factory, position = At(0, 0) };
        var ui = UIRoot.instance.uiGame;
        // Fires the load-ended callbacks after the protos and the planet are set, so anything
        // hooked there sees this job's data.
        VFPreload.InvokeOnLoadWorkEnded();

        // The transport ring runs at latitude 12 units. The Tianshu at latitude 10 and longitude
        // 90 stands beside it with assembler id 2.
        var ring = BuildRing(factory, Track, 12);
        factory.AddEntityDataWithComponents(new EntityData { protoId = Tianshu, pos = At(10, 90), assemblerId = 2 }, 0);
        // Only the first track's belt gets a closed path before the first frame and the inspection
        // of that track.
        ClosePath(factory, ring.First);
        Frame(plugin);
        ui.OnPlayerInspecteeChange(EObjectType.Entity, ring.First);
        // Found by its scene path; printing both windows' active flags shows which window the
        // inspection opened.
        var window = GameObject.Find("UI Root/Overlay Canvas/In Game/Windows/UIOrbitalRingStorageWindow").GetComponent<UIOrbitalRingStorageWindow>();
        Console.WriteLine($"inspect a track of the complete ring: storage window open {window.active}, belt window open {ui.beltWindow.active}: {Listing(window)}");

        // The vacant slot's button takes what the hand holds. Each pass sets the hand to one item,
        // with inc equal to the count, runs a frame and then presses it, so iron goes in first and
        // copper second.
        var heldSlot = window.transform.Find("vacant-slot").Find("cargo-slot").GetComponent<UIControlPanelStorageItem>().itemButton;
        foreach (var (item, count) in new[] { (IronIngot, 50), (CopperIngot, 30) })
        {
            (player.inhandItemId, player.inhandItemCount, player.inhandItemInc) = (item, count, count);
            Frame(plugin);
            heldSlot.Press(PointerEventData.InputButton.Left);
            Console.WriteLine($"deposit {LDB.items.Select(item).name} ×{count}: hand holds {player.inhandItemCount}; {Listing(window)}");
        }

        // item-tile-0 is the first tile in the list. A right press on it opens the split dialog,
        // which the next two steps close in different ways.
        var firstTile = window.transform.Find("inventory-list").Find("item-tile-0").Find("cargo-slot").GetComponent<UIControlPanelStorageItem>();
        firstTile.itemButton.Press(PointerEventData.InputButton.Right);
        // Escape is set before the frame and counts as used if the frame has cleared it. The print
        // shows whether the dialog or the storage window took it.
        VFInput.escape = true;
        Frame(plugin);
        Console.WriteLine($"Escape with the split dialog open: split dialog open {ui.gridSplit.active}, storage window open {window.active}, escape used {!VFInput.escape}; {Listing(window)}");
        firstTile.itemButton.Press(PointerEventData.InputButton.Right);
        // Return is held for exactly one frame and then cleared, so it cannot confirm anything in
        // a later frame.
        Input.keysDown.Add(KeyCode.Return);
        Frame(plugin);
        Input.keysDown.Clear();
        Console.WriteLine($"take the iron out through the split dialog: hand holds {LDB.items.Select(player.inhandItemId)?.name} ×{player.inhandItemCount}; {Listing(window)}");
        (player.inhandItemId, player.inhandItemCount, player.inhandItemInc) = (0, 0, 0);

        // The search field is found even while inactive. Each text change is listed right away
        // with no frame in between, and the text is reset to empty so later listings are
        // unfiltered.
        var search = window.transform.Find("item-search").GetComponentInChildren<InputField>(true);
        search.text = "copper";
        Console.WriteLine($"search 'copper': {Listing(window)}");
        search.text = "iron";
        Console.WriteLine($"search 'iron': {Listing(window)}");
        search.text = "";

        // Clears the closing link that BuildRing wrote from the last track's slot 0 to the first
        // track, so the ring is no longer a loop.
        factory.ClearObjectConn(ring.Last, 0);
        Frame(plugin);
        Console.WriteLine($"the ring is broken: storage window open {window.active}");
        // The last track also gets a closed path, as the first did, before it is inspected.
        ClosePath(factory, ring.Last);
        ui.OnPlayerInspecteeChange(EObjectType.Entity, ring.Last);
        Console.WriteLine($"inspect a track of the broken ring: storage window open {window.active}");

        // The power band is a second ring at latitude 8 units, inside the transport ring's 12.
        var power = BuildRing(factory, PowerTrack, 8);
        ClosePath(factory, power.First);
        // Slot 1 with entity 0 and nodeCursor 2 put one node in the pool: slot 0 is unused and the
        // cursor sits one past the last used slot. The print reads back which node id the node
        // window shows.
        factory.powerSystem.nodePool[1] = new PowerNodeComponent { id = 1, entityId = 0 };
        factory.powerSystem.nodeCursor = 2;
        Frame(plugin);
        ui.OnPlayerInspecteeChange(EObjectType.Entity, power.First);
        Console.WriteLine($"inspect the complete power band: node window open {ui.nodeWindow.active} on node {ui.nodeWindow.nodeId}, titled '{ui.nodeWindow.titleText}'");

        // An assembler-proto entity owns both generators. Generator 1 has fuelMask 1 and generator
        // 2 is photovoltaic, both on network 1 in netPool slot 1.
        int burner = factory.AddEntityDataWithComponents(new EntityData { protoId = Assembler }, 0);
        var generators = factory.powerSystem;
        generators.genPool[1] = new PowerGeneratorComponent { id = 1, entityId = burner, networkId = 1, fuelMask = 1 };
        generators.genPool[2] = new PowerGeneratorComponent { id = 2, entityId = burner, networkId = 1, photovoltaic = true };
        generators.netPool[1] = new PowerNetwork { id = 1 };
        var generatorWindow = ui.generatorWindow;
        (generatorWindow.factory, generatorWindow.powerSystem, generatorWindow.generatorId) = (factory, generators, 1);
        // The window's factory, power system and generator id are set before _Open. One frame runs
        // before the FullPowerMode group is looked up by its scene path.
        generatorWindow._Open();
        Frame(plugin);
        var fullPower = GameObject.Find("UI Root/Overlay Canvas/In Game/Windows/Power Generator Window/FullPowerMode");
        var fullPowerSwitch = fullPower.transform.Find("boost-switch");
        // Clicks through the UIButton. The print shows the label (the switch's second child),
        // whether the group is shown, the switch's isOn, and the stored state for planet 5,
        // generator 1.
        fullPowerSwitch.GetComponent<UIButton>().Click();
        Console.WriteLine($"fuel generator: switch '{fullPowerSwitch.GetChild(1).GetComponent<Text>().text}' shown {fullPower.activeSelf}, " +
            $"clicked on {fullPowerSwitch.GetComponent<UISwitch>().isOn}, full power {FullPowerModePatches.IsFullPowerMode(planet.id, 1)}");
        // Moving the window to photovoltaic generator 2 calls OnGeneratorIdChange directly,
        // without a frame, then reports whether the switch group is still shown.
        generatorWindow.generatorId = 2;
        generatorWindow.OnGeneratorIdChange();
        Console.WriteLine($"solar generator: switch shown {fullPower.activeSelf}");
        // genPool holds nothing at index 9, so this frame runs the window on a generator that does
        // not exist.
        generatorWindow.generatorId = 9;
        Frame(plugin);
        Console.WriteLine($"a generator that is gone: window open {generatorWindow.active}");

        // The assembler stands at the player's position, with entity assembler id 1, pool slot 1
        // with recipe 1, and assemblerCursor 2 so slot 1 is in range. Its module slot starts
        // holding one Module I, with one needed.
        int assembler = factory.AddEntityDataWithComponents(new EntityData { protoId = Assembler, pos = player.position, assemblerId = 1 }, 0);
        var system = factory.factorySystem;
        system.assemblerPool[1] = new AssemblerComponent { id = 1, entityId = assembler, recipeId = 1 };
        system.assemblerCursor = 2;
        AssemblerModulePatches.SetAssemblerModuleData(system, 1, new AssemblerModuleData { ItemId = 7617, ItemCount = 1, NeedCount = 1 });
        // The build menu's checkbox is found by scene path. Child 1 holds its label, and child 0's
        // Image.enabled is read as the ticked state.
        var checkbox = GameObject.Find("UI Root/Overlay Canvas/In Game/Function Panel/Build Menu/ux-group/MoudleCheckbox/checkbox-facilities");
        Console.WriteLine($"module checkbox '{checkbox.transform.GetChild(1).GetComponent<Text>().text}' ticked {checkbox.transform.GetChild(0).GetComponent<Image>().enabled}");
        var dismantle = DismantleTool(factory, player, assembler);
        // Confirm is set as both just pressed and held; the dismantle and upgrade actions below
        // act while it is set, and it stays set until after the checkbox step.
        VFInput._buildConfirm = new VFInput.InputValue { onDown = true, pressing = true };
        dismantle.DeterminePreviews();
        // Line breaks in the cursor text are replaced with " / " so it prints on one line.
        Console.Write($"dismantle the assembler: cursor '{dismantle.actionBuild.model.cursorText.Replace("\r\n", " / ")}'; ");
        dismantle.DismantleAction();
        Console.WriteLine($"module {AssemblerModulePatches.GetAssemblerModuleData(system, 1).ItemId}, Module I in the package {player.package.GetItemCount(7617)}, assembler dismantled {dismantle.dismantled.Contains(assembler)}");

        AssemblerModulePatches.SetAssemblerModuleData(system, 1, new AssemblerModuleData { ItemId = 7617, ItemCount = 1, NeedCount = 1 });
        int moduleI = 7617, one = 1;
        player.package.TakeTailItems(ref moduleI, ref one, out _);
        player.package.AddItem(7618, 1, 0);
        // upgradeLevel 1, sharing the dismantle tool's controller, so the upgrade aims at the same
        // raycast hit: the assembler.
        var upgrade = new BuildTool_Upgrade { factory = factory, player = player, upgradeLevel = 1, controller = dismantle.controller };
        upgrade.DeterminePreviews();
        Console.Write($"upgrade the assembler: cursor '{upgrade.actionBuild.model.cursorText}'; ");
        upgrade.UpgradeAction();
        Console.WriteLine($"module {LDB.items.Select(AssemblerModulePatches.GetAssemblerModuleData(system, 1).ItemId).name}, package: Module I {player.package.GetItemCount(7617)}, Module II {player.package.GetItemCount(7618)}");

        // The first click changes the checkbox from the state printed above. The same dismantle
        // tool and confirm input then run again, and the print shows whether the assembler entity
        // itself is now in dismantled.
        checkbox.GetComponent<UIButton>().Click();
        dismantle.DeterminePreviews();
        dismantle.DismantleAction();
        Console.WriteLine($"checkbox unticked: dismantle takes the assembler itself {dismantle.dismantled.Contains(assembler)}, module {AssemblerModulePatches.GetAssemblerModuleData(system, 1).ItemId}");
        // Releases the confirm input and clicks the checkbox once more, so it is clicked twice in
        // this job in all.
        VFInput._buildConfirm = default;
        checkbox.GetComponent<UIButton>().Click();
    }
}
