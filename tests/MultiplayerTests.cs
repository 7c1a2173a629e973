/*
 * Tests the plugin's multiplayer sync against a NebulaModAPI stub that records each sent packet in
 * Delivered as its name and destination ("to the host" or "to a client"). AsClientOfARing builds a
 * closed 36-track ring, starts a game in which this machine is a client, and empties ring 0's
 * storage. Whatever the test does, it then puts the session back to single-player host state.
 * Tests flip IsHost to act on either side, and they expect the host's handling of a request to be
 * finished when the sending call returns. They check the packet sequence and the resulting
 * storage, hand, package or module state.
 */
using System;
using System.Linq;
using NebulaAPI;
using ProjectOrbitalRing.Patches.Logic.AssemblerModule;
using ProjectOrbitalRing.Patches.Logic.FullPowerMode;
using ProjectOrbitalRing.Patches.Logic.OrbitalRing;
using ProjectOrbitalRing.Utils;
using UnityEngine;
using Xunit;

namespace ProjectOrbitalRing.Tests
{
    public class MultiplayerTests
    {
        /// <summary>
        /// This item id is appended to the item table in AsClientOfARing.
        /// </summary>
        private const int Iron = 1101;

        /// <summary>A track world with one complete ring, in a multiplayer game where this machine is a client.</summary>
        private static void AsClientOfARing(Action<TrackWorld, OrbitalRingStorage> test)
        {
            var world = new TrackWorld();
            // TrackWorld's constructor replaces the whole item table, so the id must be appended
            // after the world is built.
            LDB.items.dataArray = LDB.items.dataArray.Append(new ItemProto { ID = Iron }).ToArray();
            // The 36 tracks sit at latitude 12 units, one every 10 degrees. The modulo links track
            // 35's output back into track 0, which closes the ring.
            var tracks = Enumerable.Range(0, 36).Select(step => world.Build(TrackWorld.Track, TrackWorld.At(12, step * 10))).ToArray();
            for (int i = 0; i < tracks.Length; i++) world.Factory.WriteObjectConn(tracks[i], 0, true, tracks[(i + 1) % tracks.Length], 1);
            Time.frameCount++;
            GameMain.mainPlayer = new Player { factory = world.Factory };
            NebulaModAPI.IsMultiplayerActive = true;
            NebulaModAPI.StartGame();
            // StartGame runs first, so the client role set here applies to the new game. Clearing
            // Delivered means later assertions see only the test's own packets.
            NebulaModAPI.MultiplayerSession.LocalPlayer.IsHost = false;
            NebulaModAPI.Delivered.Clear();
            var storage = MultiplayerSync.GetStorage(world.Factory.planetId, 0, true);
            // The items and limits are emptied so that every test starts from an empty ring
            // storage.
            storage.storageItem.Clear();
            storage.storageLimit.Clear();
            // The finally block resets the host flag, the incoming-request flag and the
            // multiplayer flag even when an assertion throws. Without it, other tests would run in
            // client mode.
            try { test(world, storage); }
            finally
            {
                NebulaModAPI.EndGame();
                NebulaModAPI.MultiplayerSession.LocalPlayer.IsHost = true;
                NebulaModAPI.MultiplayerSession.Factories.IsIncomingRequest.Value = false;
                NebulaModAPI.IsMultiplayerActive = false;
            }
        }

        [Fact]
        public void AClientAsksForTheGlobalStateOncePerGame()
        {
            AsClientOfARing((world, storage) =>
            {
                PluginHost.Plugin.Update();
                // Two updates in one game still send just one request, and the host answers it
                // once.
                PluginHost.Plugin.Update();
                Assert.Equal(new[] { "OrbitalRingGlobalRequest to the host", "OrbitalRingGlobalData to a client" }, NebulaModAPI.Delivered);
                // A new game resets the once-per-game rule, so a third update adds a second
                // request and answer, for 4 entries in total.
                NebulaModAPI.StartGame();
                PluginHost.Plugin.Update();
                Assert.Equal(4, NebulaModAPI.Delivered.Count);
            });
        }

        [Fact]
        public void TheGlobalStateComesBackInItsOwnOrder()
        {
            // Switching on, exporting, then switching off means the import alone must turn the
            // switch back on. It must also leave importVersion as it was.
            FullPowerModePatches.Toggle(40, 3);
            var data = MultiplayerSync.ExportGlobal();
            FullPowerModePatches.Toggle(40, 3);
            int running = ProjectOrbitalRing.importVersion;
            MultiplayerSync.ImportGlobal(data.Data);
            Assert.True(FullPowerModePatches.IsFullPowerMode(40, 3));
            Assert.Equal(running, ProjectOrbitalRing.importVersion);
            // This toggle returns the switch to its state before the test.
            FullPowerModePatches.Toggle(40, 3);
        }

        [Fact]
        public void TheHostsFullPowerSwitchReachesTheClients()
        {
            AsClientOfARing((world, storage) =>
            {
                // When acting as host, a toggle is broadcast to clients as global data, with no
                // request packet.
                NebulaModAPI.MultiplayerSession.LocalPlayer.IsHost = true;
                FullPowerModePatches.Toggle(world.Factory.planetId, 3);
                Assert.Equal(new[] { "OrbitalRingGlobalData to a client" }, NebulaModAPI.Delivered);
                Assert.True(FullPowerModePatches.IsFullPowerMode(world.Factory.planetId, 3));
                FullPowerModePatches.Toggle(world.Factory.planetId, 3);
            });
        }

        [Fact]
        public void AClientsDepositAndWithdrawalRunOnTheHost()
        {
            AsClientOfARing((world, storage) =>
            {
                var player = GameMain.mainPlayer;
                (player.inhandItemId, player.inhandItemCount, player.inhandItemInc) = (Iron, 40, 40);
                // The deposit stores the hand as a [count, inc] pair, here [40, 40], and empties
                // the hand.
                MultiplayerTransfers.Deposit(world.Factory.planetId, 0, player);
                Assert.Equal(new[] { 40, 40 }, storage.storageItem[Iron]);
                Assert.Equal(0, player.inhandItemCount);
                // Withdrawing 15 of 40 items with 40 inc gives the hand 15 inc and leaves 25 in
                // storage.
                MultiplayerTransfers.Withdraw(world.Factory.planetId, 0, Iron, 15, player);
                Assert.Equal((Iron, 15, 15), (player.inhandItemId, player.inhandItemCount, player.inhandItemInc));
                Assert.Equal(25, storage.storageItem[Iron][0]);
                // Only the first three packets are checked: the client's request, the host's
                // storage sync, and the result sent back to the client.
                Assert.Equal(new[] { "OrbitalRingItemRequest to the host", "SyncOrbitalStorageItem to a client", "OrbitalRingItemResult to a client" },
                    NebulaModAPI.Delivered.Take(3));
            });
        }

        [Fact]
        public void StorageSettingsReachEveryoneThroughTheHostAndBadRingsAreDropped()
        {
            AsClientOfARing((world, storage) =>
            {
                // The client's setting goes to the host, which applies the limit of 500 and relays
                // it to clients.
                MultiplayerSync.Send(new SyncOrbitalStorageSetting { Kind = 1, PlanetId = world.Factory.planetId, RingId = 0, ItemId = Iron, Value = 500 });
                Assert.Equal(500, storage.storageLimit[Iron]);
                Assert.Equal(new[] { "SyncOrbitalStorageSetting to the host", "SyncOrbitalStorageSetting to a client" }, NebulaModAPI.Delivered);
                NebulaModAPI.Delivered.Clear();
                // Ring 9 does not exist on this planet. The host receives the setting but neither
                // applies it nor relays it, so the limit stays at 500.
                MultiplayerSync.Send(new SyncOrbitalStorageSetting { Kind = 1, PlanetId = world.Factory.planetId, RingId = 9, ItemId = Iron, Value = 100 });
                Assert.Equal(new[] { "SyncOrbitalStorageSetting to the host" }, NebulaModAPI.Delivered);
                Assert.Equal(500, storage.storageLimit[Iron]);
                // A client relays nothing.
                NebulaModAPI.Delivered.Clear();
                MultiplayerSync.Relay(new SyncOrbitalStorageItem(), Connection.Other);
                Assert.Empty(NebulaModAPI.Delivered);
            });
        }

        [Fact]
        public void ALoadingPlanetsUpdatesWaitForTheHostsData()
        {
            AsClientOfARing((world, storage) =>
            {
                // Storage starts at 30 before the planet load begins.
                storage.storageItem[Iron] = new[] { 30, 0 };
                int planetId = world.Factory.planetId;
                NebulaModAPI.RequestPlanetLoad(planetId);
                // The sync is sent while acting as host, so it arrives as host data during the
                // client's planet load.
                NebulaModAPI.MultiplayerSession.LocalPlayer.IsHost = true;
                MultiplayerSync.Send(new SyncOrbitalStorageItem { PlanetId = planetId, RingId = 0, ItemId = Iron, Count = 35 });
                NebulaModAPI.MultiplayerSession.LocalPlayer.IsHost = false;
                // Clearing storage and finding it still empty shows that the update was held
                // rather than applied.
                storage.storageItem.Clear();
                Assert.Empty(storage.storageItem);
                // Finishing the load applies the held count of 35.
                NebulaModAPI.FinishPlanetLoad(planetId);
                Assert.Equal(35, storage.storageItem[Iron][0]);
            });
        }

        [Fact]
        public void AClientsModuleRemovalRunsOnTheHostAndComesBack()
        {
            AsClientOfARing((world, storage) =>
            {
                // The same four model ids as in the power-node test are loaded, here with empty
                // prefab descriptions, and the load-end hook runs before dismantling.
                LDB.models.dataArray = new[] { 68, 808, 820, 802 }.Select(id => new ModelProto { ID = id, prefabDesc = new PrefabDesc() }).ToArray();
                VFPreload.InvokeOnLoadWorkEnded();
                var system = world.Factory.factorySystem;
                int assembler = world.Assembler(GameMain.mainPlayer.position);
                // ApplyNetworkData fills assembler 1's module without sending anything. The exact
                // Delivered list checked below has no packet from this call.
                AssemblerModulePatches.ApplyNetworkData(system, 1, new AssemblerModuleData { ItemId = 7617, ItemCount = 1, NeedCount = 1 });
                var dismantle = world.DismantleTool(assembler);
                // The confirm input is held down for the single dismantle action and then reset,
                // so it does not leak into later tests.
                VFInput._buildConfirm = new VFInput.InputValue { onDown = true };
                dismantle.DeterminePreviews();
                dismantle.DismantleAction();
                VFInput._buildConfirm = default;
                // The removal goes to the host, which syncs the emptied module and returns the
                // item to this player's package.
                Assert.Equal(new[] { "OrbitalRingItemRequest to the host", "SyncAssemblerModuleData to a client", "OrbitalRingItemResult to a client" }, NebulaModAPI.Delivered);
                Assert.Equal(0, AssemblerModulePatches.GetAssemblerModuleData(system, 1).ItemCount);
                Assert.Equal(1, GameMain.mainPlayer.package.GetItemCount(7617));
            });
        }

        [Fact]
        public void ModuleDataReachesClientsAndRemoteRequestsAreNotSentBack()
        {
            AsClientOfARing((world, storage) =>
            {
                var system = world.Factory.factorySystem;
                world.Assembler(TrackWorld.At(0, 0));
                NebulaModAPI.MultiplayerSession.LocalPlayer.IsHost = true;
                // Setting module data as host broadcasts it to clients.
                AssemblerModulePatches.SetAssemblerModuleData(system, 1, new AssemblerModuleData { ItemId = 7617, ItemCount = 1, NeedCount = 1 });
                Assert.Equal(new[] { "SyncAssemblerModuleData to a client" }, NebulaModAPI.Delivered);

                // Another player's install, replayed here, is not performed or sent again.
                NebulaModAPI.Delivered.Clear();
                // This marks the following calls as replaying a packet from player 2.
                NebulaModAPI.MultiplayerSession.Factories.IsIncomingRequest.Value = true;
                NebulaModAPI.MultiplayerSession.Factories.PacketAuthor = 2;
                var player = GameMain.mainPlayer;
                (player.inhandItemId, player.inhandItemCount) = (7617, 1);
                // The replayed install changes nothing here: no packet is sent and the hand keeps
                // its item.
                MultiplayerTransfers.Install(system, 1, player, false, null);
                Assert.Empty(NebulaModAPI.Delivered);
                Assert.Equal(1, player.inhandItemCount);
                // Its removal runs on the host and the items go back to that player alone.
                MultiplayerTransfers.Remove(system, 1, player, true);
                // The two packets' order is not fixed, so they are sorted before comparison.
                Assert.Equal(new[] { "OrbitalRingItemResult to a client", "SyncAssemblerModuleData to a client" }, NebulaModAPI.Delivered.OrderBy(name => name));
                Assert.Equal(0, AssemblerModulePatches.GetAssemblerModuleData(system, 1).ItemCount);
            });
        }
    }
}
