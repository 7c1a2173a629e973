/*
 * Checks the plug-in's patched game UI frame by frame: the orbital ring storage window opened from
 * a complete track ring, with deposit, search, taking back by split and Escape handling, then the
 * storage limits, the power node window of a power band, the full-power switch on the generator
 * window and the module checkbox of the upgrade and dismantle tools. Each test builds its world
 * with World, which adds the test items to the item table and sets the main player. Ring wires 36
 * tracks into a loop. Frame advances the frame counter and runs the plug-in's Update before the
 * game UI's update, so each assert sees the state after one simulated frame. Windows and tiles are
 * found by their scene paths and child names.
 */
using System.Linq;
using ProjectOrbitalRing.Patches.Logic.AssemblerModule;
using ProjectOrbitalRing.Patches.Logic.FullPowerMode;
using ProjectOrbitalRing.Patches.Logic.OrbitalRing;
using ProjectOrbitalRing.Patches.UI.UIOrbitalRingStorageWindow;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace ProjectOrbitalRing.Tests
{
    public class InterfaceTests
    {
        /// <summary>
        /// Item ids the tests add to the item table; PowerTrack is registered as a belt item named
        /// "Power track", and Tianshu as an item with a plain prefab.
        /// </summary>
        private const int PowerTrack = 6517, Tianshu = 6259, Iron = 1101, Copper = 1104;

        /// <summary>A track world whose player stands on the planet, with the game's data and UI loaded.</summary>
        private static TrackWorld World()
        {
            var world = new TrackWorld();
            // Appends to the static item table rather than replacing it.
            LDB.items.dataArray = LDB.items.dataArray.Concat(new[]
            {
                new ItemProto { ID = PowerTrack, name = "Power track", prefabDesc = new PrefabDesc { isBelt = true } },
                new ItemProto { ID = Tianshu, prefabDesc = new PrefabDesc() },
                new ItemProto { ID = Iron, name = "Iron ingot" }, new ItemProto { ID = Copper, name = "Copper ingot" },
                new ItemProto { ID = 7617 }, new ItemProto { ID = 7618 }
            }).ToArray();
            GameMain.mainPlayer = new Player { factory = world.Factory };
            LDB.models.dataArray = new[] { 68, 808, 820, 802 }.Select(id => new ModelProto { ID = id, prefabDesc = new PrefabDesc() }).ToArray();
            // The load-ended hooks fire only after both the item and model tables are set, so they
            // run on the full data.
            VFPreload.InvokeOnLoadWorkEnded();
            return world;
        }

        /// <summary>A closed band of 36 tracks; the first one's belt lies on a closed path. Returns the first and the last.</summary>
        private static (int First, int Last) Ring(TrackWorld world, int item, double latitude)
        {
            // The second argument to At runs 0, 10, … 350 over the 36 steps, all at the same
            // latitude.
            var tracks = Enumerable.Range(0, 36).Select(step => world.Build(item, TrackWorld.At(latitude, step * 10))).ToArray();
            // Links each track's slot 0 to the next track's slot 1; the modulo links track 35 back
            // to track 0, which closes the band, and the first test clears ring.Last's slot 0 to
            // open it again.
            for (int i = 0; i < tracks.Length; i++) world.Factory.WriteObjectConn(tracks[i], 0, true, tracks[(i + 1) % tracks.Length], 1);
            world.Factory.cargoTraffic.beltPool[world.Factory.entityPool[tracks[0]].beltId].segPathId = world.Factory.cargoTraffic.NewCargoPath(true, 40).id;
            // The frame runs before the storage reset below, so the rings being cleared are the
            // ones this band gives.
            Frame();
            // The planet's rings keep their storage from earlier tests: start empty.
            OrbitalStationManager.Instance.GetPlanetOrbitalRingData(world.Factory.planetId).Rings.ForEach(each => { each.orbitalRingStorage.storageItem.Clear(); each.orbitalRingStorage.storageLimit.Clear(); });
            return (tracks[0], tracks[35]);
        }

        /// <summary>
        /// The counter goes up first, then the plug-in's Update, then the game UI update, in that
        /// order, so per-frame code sees a new frame number.
        /// </summary>
        private static void Frame()
        {
            Time.frameCount++;
            PluginHost.Plugin.Update();
            UIRoot.instance.uiGame._Update();
        }

        /// <summary>
        /// Looked up by scene path on each use; gives null when no object has that path.
        /// </summary>
        private static UIOrbitalRingStorageWindow Window =>
            GameObject.Find("UI Root/Overlay Canvas/In Game/Windows/UIOrbitalRingStorageWindow")?.GetComponent<UIOrbitalRingStorageWindow>();

        /// <summary>
        /// Lists the shown tiles in child order as item id, "x", amount text, such as 1101x50;
        /// inactive tiles and other children are skipped, so tiles hidden by the search filter drop
        /// out of the list.
        /// </summary>
        private static string[] Tiles(UIOrbitalRingStorageWindow window)
        {
            var list = window.transform.Find("inventory-list");
            return Enumerable.Range(0, list.childCount).Select(list.GetChild).Where(tile => tile.name.StartsWith("item-tile") && tile.gameObject.activeSelf)
                .Select(tile => tile.Find("cargo-slot").GetComponent<UIControlPanelStorageItem>())
                .Select(slot => slot.itemButton.tips.itemId + "x" + slot.itemAmountText.text).ToArray();
        }

        /// <summary>A complete ring with a Tianshu beside it, whose first track the player inspects.</summary>
        private static (TrackWorld World, (int First, int Last) Ring, UIOrbitalRingStorageWindow Window) InspectRingWithTianshu()
        {
            var world = World();
            var ring = Ring(world, TrackWorld.Track, 12);
            // The Tianshu is built after the band, and a frame runs before the inspection, so the
            // plug-in has seen both.
            world.Build(Tianshu, TrackWorld.At(10, 90), assemblerId: 3);
            Frame();
            // Inspecting the first track is what opens the storage window that Window then finds.
            UIRoot.instance.uiGame.OnPlayerInspecteeChange(EObjectType.Entity, ring.First);
            return (world, ring, Window);
        }

        [Fact]
        public void InspectingACompleteRingsTrackOpensItsStorageToDepositAndTakeBack()
        {
            var (world, ring, window) = InspectRingWithTianshu();
            var ui = UIRoot.instance.uiGame;
            Assert.True(window.active);
            // The storage window shows in place of the game's belt window.
            Assert.False(ui.beltWindow.active);

            var player = GameMain.mainPlayer;
            // The vacant slot takes what the player holds: a left press deposits the whole hand,
            // as the empty hand checked below shows.
            var held = window.transform.Find("vacant-slot").Find("cargo-slot").GetComponent<UIControlPanelStorageItem>().itemButton;
            foreach (var (item, count) in new[] { (Iron, 50), (Copper, 30) })
            {
                (player.inhandItemId, player.inhandItemCount) = (item, count);
                Frame();
                held.Press(PointerEventData.InputButton.Left);
            }
            // Tiles keep deposit order: iron first, then copper.
            Assert.Equal(new[] { Iron + "x50", Copper + "x30" }, Tiles(window));
            Assert.Equal(0, player.inhandItemCount);

            var search = window.transform.Find("item-search").GetComponentInChildren<InputField>(true);
            // Setting text runs the change listeners, so the filter applies with no frame;
            // "copper" matches the item named "Copper ingot" even though the case differs.
            search.text = "copper";
            Assert.Equal(new[] { Copper + "x30" }, Tiles(window));
            search.text = "";

            // A right press on the first tile (iron) opens a split; Return held through the next
            // frame confirms it and all 50 iron go back to the hand. The key is cleared after that
            // frame so later frames do not confirm again.
            window.transform.Find("inventory-list").Find("item-tile-0").Find("cargo-slot").GetComponent<UIControlPanelStorageItem>().itemButton.Press(PointerEventData.InputButton.Right);
            Input.keysDown.Add(KeyCode.Return);
            Frame();
            Input.keysDown.Clear();
            Assert.Equal((Iron, 50), (player.inhandItemId, player.inhandItemCount));
            Assert.Equal(new[] { Copper + "x30" }, Tiles(window));

            // Clearing the last track's slot 0 breaks the link back to track 0; the band is no
            // longer complete, and the window closes on the next frame.
            world.Factory.ClearObjectConn(ring.Last, 0);
            Frame();
            Assert.False(window.active);
            // Even with a new cargo path on the last track's belt, inspecting the open band does
            // not reopen the window.
            world.Factory.cargoTraffic.beltPool[world.Factory.entityPool[ring.Last].beltId].segPathId = world.Factory.cargoTraffic.NewCargoPath(true, 40).id;
            ui.OnPlayerInspecteeChange(EObjectType.Entity, ring.Last);
            Assert.False(window.active);
        }

        [Fact]
        public void EscapeDuringASplitCancelsTheSplitAndKeepsTheWindowOpen()
        {
            var (_, _, window) = InspectRingWithTianshu();
            var ui = UIRoot.instance.uiGame;
            (GameMain.mainPlayer.inhandItemId, GameMain.mainPlayer.inhandItemCount) = (Iron, 50);
            Frame();
            window.transform.Find("vacant-slot").Find("cargo-slot").GetComponent<UIControlPanelStorageItem>().itemButton.Press(PointerEventData.InputButton.Left);
            // Deposit 50 iron, then a right press on its tile to open the split.
            window.transform.Find("inventory-list").Find("item-tile-0").Find("cargo-slot").GetComponent<UIControlPanelStorageItem>().itemButton.Press(PointerEventData.InputButton.Right);
            Assert.True(ui.gridSplit.active);
            // The first Escape closes only the split and is used up, since the flag reads false
            // after the frame; the iron stays stored at 50. A second Escape then closes the
            // window.
            VFInput.escape = true;
            Frame();
            Assert.False(ui.gridSplit.active);
            Assert.True(window.active);
            Assert.False(VFInput.escape);
            Assert.Equal(new[] { Iron + "x50" }, Tiles(window));
            VFInput.escape = true;
            Frame();
            Assert.False(window.active);
        }

        [Fact]
        public void StorageKeepsEachItemWithinItsLimit()
        {
            var storage = new OrbitalRingStorage();
            Assert.True(OrbitalRingStorageCalculate.TrySetItemStorageLimit(storage, Iron, 40, true));
            var player = new Player { inhandItemId = Iron, inhandItemCount = 50, inhandItemInc = 100 };
            // A limit of 40 lets 40 of the 50 in hand go in and keeps 10 in hand; the hand's 100
            // spray points split in proportion, so 100 × 10 / 50 = 20 stay and 80 go with the
            // stored iron.
            Assert.Equal(40, OrbitalRingStorageCalculate.DepositHandItems(storage, player));
            Assert.Equal((Iron, 10, 20), (player.inhandItemId, player.inhandItemCount, player.inhandItemInc));
            // Once iron reaches its limit, nothing more goes in.
            Assert.Equal(0, OrbitalRingStorageCalculate.DepositHandItems(storage, player));

            // Asking for 60 gives only the 40 stored, with their 80 points, and the iron's entry
            // is removed once it reaches zero.
            Assert.Equal(40, OrbitalRingStorageCalculate.WithdrawItem(storage, Iron, 60, out int inc));
            Assert.Equal(80, inc);
            Assert.False(storage.storageItem.ContainsKey(Iron));
            // The default limit removes the custom one; a limit past the hard limit is refused.
            Assert.True(OrbitalRingStorageCalculate.TrySetItemStorageLimit(storage, Iron, OrbitalRingStorageCalculate.GetDefaultItemStorageLimit(Iron), true));
            Assert.Empty(storage.storageLimit);
            // One past the hard limit is refused.
            Assert.False(OrbitalRingStorageCalculate.TrySetItemStorageLimit(storage, Iron, OrbitalRingStorageCalculate.StorageHardLimit + 1, true));
        }

        [Fact]
        public void ACompletePowerBandOpensTheGlobalNodeTitledAsItsTrack()
        {
            var world = World();
            var ring = Ring(world, PowerTrack, 8);
            var power = world.Factory.powerSystem;
            int pole = world.Build(TrackWorld.PlainBelt, TrackWorld.At(0, 0));
            // Node 1 stands for the pole entity built just above; node 2 has no entity. The cursor
            // is set past slot 2.
            power.nodePool[1] = new PowerNodeComponent { id = 1, entityId = pole };
            power.nodePool[2] = new PowerNodeComponent { id = 2 };
            power.nodeCursor = 3;
            var ui = UIRoot.instance.uiGame;
            // Inspecting a track of the complete power band opens the node window on node 2, the
            // node with no entity, titled with the track item's name.
            ui.OnPlayerInspecteeChange(EObjectType.Entity, ring.First);
            Assert.True(ui.nodeWindow.active);
            Assert.Equal((2, 2, "Power track"), (ui.inspectNodeId, ui.nodeWindow.nodeId, ui.nodeWindow.titleText));
            // A node that an entity stands for keeps its own item's title.
            LDB.items.Select(TrackWorld.PlainBelt).name = "Pole";
            ui.nodeWindow.nodeId = 1;
            ui.nodeWindow.OnNodeIdChange();
            Assert.Equal("Pole", ui.nodeWindow.titleText);
            // Closes the windows so later tests start with none open.
            ui.ShutAllFunctionWindow();
        }

        [Fact]
        public void TheFullPowerSwitchTogglesSupportedGeneratorsOnly()
        {
            var world = World();
            var power = world.Factory.powerSystem;
            int generator = world.Build(TrackWorld.PlainBelt, TrackWorld.At(0, 0));
            // Both generators use the same entity and belong to network 1; generator 1 has a fuel
            // mask and generator 2 is a wind generator.
            power.genPool[1] = new PowerGeneratorComponent { id = 1, entityId = generator, networkId = 1, fuelMask = 1 };
            power.genPool[2] = new PowerGeneratorComponent { id = 2, entityId = generator, networkId = 1, wind = true };
            power.netPool[1] = new PowerNetwork { id = 1 };
            var window = UIRoot.instance.uiGame.generatorWindow;
            (window.factory, window.powerSystem, window.generatorId) = (world.Factory, power, 1);
            window._Open();
            Frame();
            var fullPower = GameObject.Find("UI Root/Overlay Canvas/In Game/Windows/Power Generator Window/FullPowerMode");
            Assert.True(fullPower.activeSelf);
            // The click turns full power on for network 1 of this planet, and the switch then
            // shows on.
            fullPower.transform.Find("boost-switch").GetComponent<UIButton>().Click();
            Assert.True(FullPowerModePatches.IsFullPowerMode(world.Factory.planetId, 1));
            Assert.True(fullPower.transform.Find("boost-switch").GetComponent<UISwitch>().isOn);

            window.generatorId = 2;
            // The wind generator hides the full-power panel.
            window.OnGeneratorIdChange();
            Assert.False(fullPower.activeSelf);
            // With its network gone, the window closes on the next frame.
            power.netPool[1] = null;
            Frame();
            Assert.False(window.active);
        }

        [Fact]
        public void WithTheModuleCheckboxTheToolsActOnTheInstalledModule()
        {
            var world = World();
            var player = GameMain.mainPlayer;
            int assembler = world.Assembler(player.position);
            var system = world.Factory.factorySystem;
            var module = new AssemblerModuleData { ItemId = 7617, ItemCount = 1, NeedCount = 1 };
            // Installs module item 7617, one of one needed, on assembler 1 of the factory system.
            AssemblerModulePatches.SetAssemblerModuleData(system, 1, module);
            var dismantle = world.DismantleTool(assembler);
            // Build confirm reads as pressed for both tools; the finally block resets it so later
            // tests do not see it held.
            VFInput._buildConfirm = new VFInput.InputValue { onDown = true, pressing = true };
            try
            {
                // One 7618 for the upgrade to use.
                player.package.AddItem(7618, 1, 0);
                // The upgrade tool borrows the dismantle tool's controller.
                var upgrade = new BuildTool_Upgrade { factory = world.Factory, player = player, upgradeLevel = 1, controller = dismantle.controller };
                upgrade.DeterminePreviews();
                upgrade.UpgradeAction();
                // The upgrade swaps the installed module to 7618, returns the 7617 to the package
                // and uses up the 7618.
                Assert.Equal(7618, AssemblerModulePatches.GetAssemblerModuleData(system, 1).ItemId);
                Assert.Equal((1, 0), (player.package.GetItemCount(7617), player.package.GetItemCount(7618)));

                dismantle.DeterminePreviews();
                dismantle.DismantleAction();
                // Without a click on the checkbox, dismantling takes only the module: its count
                // drops to 0, the 7618 goes back to the package and no building is dismantled.
                Assert.Equal(0, AssemblerModulePatches.GetAssemblerModuleData(system, 1).ItemCount);
                Assert.Equal(1, player.package.GetItemCount(7618));
                Assert.Empty(dismantle.dismantled);

                var checkbox = GameObject.Find("UI Root/Overlay Canvas/In Game/Function Panel/Build Menu/ux-group/MoudleCheckbox/checkbox-facilities");
                // One click switches the tools to the building, and the click after the dismantle
                // switches back. With the module put back in between, the building is dismantled
                // and the module data stays 7617.
                checkbox.GetComponent<UIButton>().Click();
                AssemblerModulePatches.SetAssemblerModuleData(system, 1, module);
                dismantle.DeterminePreviews();
                dismantle.DismantleAction();
                checkbox.GetComponent<UIButton>().Click();
                Assert.Equal(new[] { assembler }, dismantle.dismantled);
                Assert.Equal(7617, AssemblerModulePatches.GetAssemblerModuleData(system, 1).ItemId);
            }
            finally { VFInput._buildConfirm = default; }
        }
    }
}
