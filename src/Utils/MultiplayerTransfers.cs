/*
 * Turns module clicks, module swaps and ring storage deposits and withdrawals into
 * OrbitalRingItemRequest packets. Entry methods that hand over items take them from the player
 * first. Submit then numbers the request. On a client the request is kept in Pending and sent to
 * the host; otherwise Execute runs at once and Deliver gives the result to the player. Execute
 * checks the request against the host's current assembler or storage and fills an
 * OrbitalRingItemResult with the items to give back. Receive matches each result to its Pending
 * entry before delivering it.
 */
using System.Collections.Generic;
using NebulaAPI.Networking;
using ProjectOrbitalRing.Patches.Logic;
using ProjectOrbitalRing.Patches.Logic.AssemblerModule;
using ProjectOrbitalRing.Patches.Logic.OrbitalRing;
using ProjectOrbitalRing.Patches.UI;

namespace ProjectOrbitalRing.Utils
{
    /// <summary>
    /// Installs, removals and storage deposits are not done apart on the client and the host: the
    /// client first moves its own hand items, the host runs the authoritative transaction, and as the
    /// outcome may differ from the request, the result packet returns any surplus to the client. So
    /// the slot is taken before latency can let it be filled twice, and no item is made or lost.
    /// </summary>
    internal static partial class MultiplayerTransfers
    {
        /// <summary>
        /// Codes for OrbitalRingItemRequest.Kind. Execute branches on them, and any other value
        /// sends the request's own items back unchanged.
        /// </summary>
        internal const int InstallModule = 0;
        internal const int RemoveModule = 1;
        internal const int DepositStorage = 2;
        internal const int WithdrawStorage = 3;
        internal const int ReplaceModule = 4;

        /// <summary>
        /// Client requests still waiting for a result, keyed by RequestId. Receive drops a result
        /// whose id is not here, so a repeated result is delivered only once.
        /// </summary>
        private static readonly Dictionary<long, OrbitalRingItemRequest> Pending =
            new Dictionary<long, OrbitalRingItemRequest>();
        /// <summary>
        /// Pre-incremented in Submit, so ids start at 1. Receive delivers a result with id 0
        /// without checking Pending.
        /// </summary>
        private static long nextRequest;

        /// <summary>
        /// Only the pending map is cleared; request ids keep counting across sessions.
        /// </summary>
        internal static void Reset() => Pending.Clear();

        /// <summary>
        /// Returns false only in single player, so the caller runs its own logic. In multiplayer
        /// the click is always consumed, even with no player. An empty hand removes the module into
        /// the hand; a held item is installed.
        /// </summary>
        internal static bool ClickModule(
            FactorySystem factory, int assemblerId, Player player)
        {
            if (!NebulaAPI.NebulaModAPI.IsMultiplayerActive) return false;
            if (player == null) return true;
            if (player.inhandItemId == 0 || player.inhandItemCount <= 0)
                Remove(factory, assemblerId, player, true);
            else
                Install(factory, assemblerId, player, false, null);
            return true;
        }

        internal static void Install(FactorySystem factory, int assemblerId,
            Player player, bool fromPackage, ItemBundle bundle)
        {
            // Nothing is done while another player's action is replayed, so only the acting client
            // takes the item and sends the request. A null factory gives planet id 0, which
            // TryGetAssembler rejects.
            if (MultiplayerSync.IsRemoteFactoryRequest ||
                !TryGetAssembler(factory?.planet.id ?? 0, assemblerId, out _))
                return;
            ref var assembler = ref factory.assemblerPool[assemblerId];
            var data = AssemblerModulePatches.GetAssemblerModuleData(factory, assemblerId);
            int expected = AssemblerModulePatches.GetModuleId(assembler.recipeId);
            int itemId = player.inhandItemId;
            // The held item must match the module for the recipe. The single extra id pair lets
            // one other item stand in for that module.
            if (itemId != expected && !(expected == 7617 && itemId == 7618))
            {
                UIRealtimeTip.Popup(TranslateUtils.TranslateFromJson("不相符的物品"));
                return;
            }
            // This check uses local data; the host checks the slot again in Execute.
            if (data.ItemCount > 0)
            {
                UIRealtimeTip.Popup(TranslateUtils.TranslateFromJson("栏位已满"));
                return;
            }
            int count = 1;
            // Takes one item from the hand or the package. count comes back as the number actually
            // taken, and inc as that item's Inc; zero ends here without a request.
            player.TakeItemFromPlayer(ref itemId, ref count, out int inc, fromPackage, bundle);
            if (count <= 0) return;
            Submit(new OrbitalRingItemRequest
            {
                Kind = InstallModule,
                PlanetId = factory.planet.id,
                TargetId = assemblerId,
                EntityId = assembler.entityId,
                ItemId = itemId,
                Count = count,
                Inc = inc,
                ToHand = true
            }, player);
        }

        internal static void Remove(FactorySystem factory, int assemblerId,
            Player player, bool toHand)
        {
            // A null factory gives planet id 0, which TryGetAssembler rejects.
            if (!TryGetAssembler(factory?.planet.id ?? 0, assemblerId, out _)) return;
            var request = new OrbitalRingItemRequest
            {
                Kind = RemoveModule,
                PlanetId = factory.planet.id,
                TargetId = assemblerId,
                EntityId = factory.assemblerPool[assemblerId].entityId,
                ToHand = toHand
            };
            // When the host replays another player's removal, it executes the request at once and
            // sends the result only to that player, who receives the module. A client that sees
            // such a replay does nothing.
            if (MultiplayerSync.IsRemoteFactoryRequest)
            {
                if (!MultiplayerSync.IsHost) return;
                int author = NebulaAPI.NebulaModAPI.MultiplayerSession.Factories.PacketAuthor;
                var result = Execute(request);
                NebulaAPI.NebulaModAPI.MultiplayerSession.Network.SendToMatching(
                    result, p => p.Id == author);
                return;
            }
            Submit(request, player);
        }

        internal static void SwapModule(FactorySystem factory, int assemblerId,
            Player player, int levelDelta)
        {
            // Needs exactly one installed module and an entry in ModuleUpgradeTable for
            // levelDelta. Otherwise nothing is taken and nothing is sent.
            if (MultiplayerSync.IsRemoteFactoryRequest || player == null ||
                !TryGetAssembler(factory?.planet.id ?? 0, assemblerId, out _) ||
                !AssemblerModulePatches.TryGetAssemblerModuleData(
                    factory, assemblerId, out var data) || data.ItemId == 0 ||
                data.ItemCount != 1 ||
                !ModuleUpgradeTable.TryGetTarget(data.ItemId, levelDelta, out int itemId))
                return;
            int count = 1;
            // The replacement comes from the tail of the package, not the hand. ToHand is false,
            // so the old module returns to the package.
            player.package.TakeTailItems(ref itemId, ref count, out int inc, false);
            if (count < 1) return;
            Submit(new OrbitalRingItemRequest
            {
                Kind = ReplaceModule,
                PlanetId = factory.planet.id,
                TargetId = assemblerId,
                EntityId = factory.assemblerPool[assemblerId].entityId,
                ItemId = itemId,
                Count = count,
                Inc = inc,
                LevelDelta = levelDelta,
                ToHand = false
            }, player);
        }

        internal static void Deposit(int planetId, int ringId, Player player)
        {
            if (MultiplayerSync.IsRemoteFactoryRequest) return;
            int itemId = player.inhandItemId;
            // The whole hand stack is offered. TryGetItemFromPlayer leaves in count only what it
            // took, and the request carries that number.
            int count = player.inhandItemCount;
            player.TakeItemFromPlayer(ref itemId, ref count, out int inc, false, null);
            if (count <= 0) return;
            Submit(new OrbitalRingItemRequest
            {
                Kind = DepositStorage,
                PlanetId = planetId,
                TargetId = ringId,
                ItemId = itemId,
                Count = count,
                Inc = inc,
                ToHand = true
            }, player);
        }

        internal static void Withdraw(int planetId, int ringId, int itemId, int count, Player player)
        {
            // Nothing is taken from the player here; withdrawn items arrive only through the
            // result. The host decides how many can actually be taken.
            if (count <= 0) return;
            Submit(new OrbitalRingItemRequest
            {
                Kind = WithdrawStorage,
                PlanetId = planetId,
                TargetId = ringId,
                ItemId = itemId,
                Count = count,
                ToHand = true
            }, player);
        }

        private static void Submit(OrbitalRingItemRequest request, Player player)
        {
            // Ids are assigned on both the client path and the local path.
            request.RequestId = ++nextRequest;
            if (MultiplayerSync.IsClient)
            {
                // The request is stored before it is sent, so the result can be matched however
                // fast it returns.
                Pending.Add(request.RequestId, request);
                MultiplayerSync.Send(request);
            }
            else
            {
                // Host or single player: the request runs locally and the result goes straight to
                // the given player.
                Deliver(Execute(request), player);
            }
        }

        internal static OrbitalRingItemResult Execute(OrbitalRingItemRequest request)
        {
            // The result starts as the request's own items, so every early return gives the
            // requester back everything. Only a successful path zeroes or replaces these values.
            var result = new OrbitalRingItemResult
            {
                RequestId = request.RequestId,
                ItemId = request.ItemId,
                Count = request.Count,
                Inc = request.Inc,
                ToHand = request.ToHand
            };
            // Rejects negative values and an Inc above ten per item; the product is taken as long
            // so it cannot overflow. Example: Count 1 with Inc 11 fails, and such a result gives
            // nothing back.
            if (request.Count < 0 || request.Inc < 0 || request.Inc > request.Count * 10L)
            {
                result.Count = 0;
                result.Inc = 0;
                return result;
            }
            if (request.Kind == DepositStorage)
            {
                DepositIntoStorage(request, result);
                return result;
            }
            if (request.Kind == WithdrawStorage)
            {
                WithdrawFromStorage(request, result);
                return result;
            }
            // A missing assembler, or one whose slot now holds a different entity than the client
            // saw, returns the items unchanged.
            if (!TryGetAssembler(request.PlanetId, request.TargetId, out var factory) ||
                factory.assemblerPool[request.TargetId].entityId != request.EntityId)
                return result;
            var data = AssemblerModulePatches.GetAssemblerModuleData(
                factory, request.TargetId);
            if (request.Kind == InstallModule)
            {
                ref var assembler = ref factory.assemblerPool[request.TargetId];
                int expected = AssemblerModulePatches.GetModuleId(assembler.recipeId);
                // The host repeats the client's checks on its own state: a single item, an empty
                // slot, the module button allowed for this recipe and speed, and a matching item.
                if (request.Count != 1 || data.ItemCount != 0 ||
                    !UIAssemblerWindowPatch.ShouldModuleButtonActive(
                        assembler.recipeType, assembler.recipeId, assembler.speed) ||
                    (request.ItemId != expected &&
                     !(expected == 7617 && request.ItemId == 7618)))
                    return result;
                AssemblerModulePatches.ApplyNetworkData(factory, request.TargetId,
                    new AssemblerModuleData
                    {
                        ItemId = request.ItemId,
                        ItemCount = 1,
                        ItemInc = request.Inc,
                        NeedCount = 1
                    });
                // The item is now in the slot, so nothing goes back.
                result.Count = 0;
                result.Inc = 0;
            }
            else if (request.Kind == RemoveModule)
            {
                // Gives back whatever the slot held, which may be a count of 0 that Deliver
                // ignores. NeedCount is kept while the item is cleared.
                result.ItemId = data.ItemId;
                result.Count = data.ItemCount;
                result.Inc = data.ItemInc;
                AssemblerModulePatches.ApplyNetworkData(factory, request.TargetId,
                    new AssemblerModuleData { NeedCount = data.NeedCount });
            }
            else if (request.Kind == ReplaceModule)
            {
                // The host redoes the upgrade lookup, and the target must equal the item the
                // client took. If it does not, the new item goes back.
                if (request.LevelDelta == 0 || request.Count != 1 ||
                    request.ItemId == 0 || data.ItemId == 0 || data.ItemCount != 1 ||
                    !ModuleUpgradeTable.TryGetTarget(data.ItemId, request.LevelDelta, out int target) ||
                    target != request.ItemId)
                    return result;
                int oldId = data.ItemId;
                int oldCount = data.ItemCount;
                int oldInc = data.ItemInc;
                // NeedCount is kept from the old data, or set to 1 if that was 0.
                AssemblerModulePatches.ApplyNetworkData(factory, request.TargetId,
                    new AssemblerModuleData
                    {
                        ItemId = request.ItemId,
                        ItemCount = 1,
                        ItemInc = request.Inc,
                        NeedCount = data.NeedCount > 0 ? data.NeedCount : 1
                    });
                // The result now carries the old module, sent to the package.
                result.ItemId = oldId;
                result.Count = oldCount;
                result.Inc = oldInc;
                result.ToHand = false;
            }
            else
            {
                return result;
            }
            // Reached only after one of the three module changes; each rejection returns before
            // broadcasting.
            AssemblerModulePatches.BroadcastModule(factory, request.TargetId);
            return result;
        }

        /// <summary>
        /// Requires a complete ring, a nonzero count and a known item for the mapped ore id. On any
        /// failure the result still holds the whole request, so everything goes back. DepositItem
        /// updates count and inc in place to what is left, and that leftover is returned.
        /// </summary>
        private static void DepositIntoStorage(OrbitalRingItemRequest request,
            OrbitalRingItemResult result)
        {
            var storage = MultiplayerSync.GetStorage(
                request.PlanetId, request.TargetId, true);
            int oreId = TheMountainMovingMappings.GetOreId(request.ItemId);
            if (storage == null || request.Count == 0 ||
                LDB.items.Select(oreId) == null) return;
            int count = request.Count;
            int inc = request.Inc;
            SyncOrbitalStorageItem broadcast;
            // The deposit and the balance read happen under the same lock that the client handler
            // uses. The packet is sent after the lock is released.
            lock (storage.storageItem)
            {
                if (OrbitalRingStorageCalculate.DepositItem(
                        storage, request.ItemId, ref count, ref inc) == 0)
                    return;
                result.Count = count;
                result.Inc = inc;
                // The balance broadcast is the one stored under the mapped ore id, not the
                // deposited item id.
                broadcast = ReadStorageBalance(request, storage, oreId);
            }
            MultiplayerSync.Send(broadcast);
        }

        private static void WithdrawFromStorage(OrbitalRingItemRequest request,
            OrbitalRingItemResult result)
        {
            // Zeroed first, so a failed withdrawal gives nothing back.
            result.Count = 0;
            result.Inc = 0;
            var storage = MultiplayerSync.GetStorage(
                request.PlanetId, request.TargetId, true);
            if (storage == null || request.Count == 0 ||
                LDB.items.Select(request.ItemId) == null) return;
            SyncOrbitalStorageItem broadcast;
            lock (storage.storageItem)
            {
                // WithdrawItem returns how many items were taken and their Inc. A zero leaves the
                // result empty and sends no broadcast.
                result.Count = OrbitalRingStorageCalculate.WithdrawItem(
                    storage, request.ItemId, request.Count, out int inc);
                if (result.Count == 0) return;
                result.Inc = inc;
                broadcast = ReadStorageBalance(request, storage, request.ItemId);
            }
            MultiplayerSync.Send(broadcast);
        }

        private static SyncOrbitalStorageItem ReadStorageBalance(
            OrbitalRingItemRequest request, OrbitalRingStorage storage, int itemId)
        {
            // A missing entry is sent as Count 0, which clients treat as removing the item.
            storage.storageItem.TryGetValue(itemId, out var balance);
            return new SyncOrbitalStorageItem
            {
                PlanetId = request.PlanetId,
                RingId = request.TargetId,
                ItemId = itemId,
                Count = balance != null ? balance[0] : 0,
                Inc = balance != null ? balance[1] : 0
            };
        }

        internal static bool TryGetAssembler(int planetId, int assemblerId,
            out FactorySystem factory)
        {
            // factory may be non-null even when the result is false. Id 0, ids at or past
            // assemblerCursor, and slots whose id differs from their index (free slots) are all
            // rejected.
            factory = GameMain.galaxy?.PlanetById(planetId)?.factory?.factorySystem;
            return factory != null && assemblerId > 0 &&
                   assemblerId < factory.assemblerCursor &&
                   factory.assemblerPool[assemblerId].id == assemblerId;
        }

        internal static void Receive(OrbitalRingItemResult result)
        {
            // A result whose id is not pending is dropped.
            if (result.RequestId != 0 && !Pending.Remove(result.RequestId)) return;
            Deliver(result, GameMain.mainPlayer);
        }

        private static void Deliver(OrbitalRingItemResult result, Player player)
        {
            // An empty result, or a missing player, delivers nothing.
            if (player == null || result.ItemId <= 0 || result.Count <= 0)
                return;
            // Goes into the hand only when the hand is empty; otherwise it goes into the package.
            if (result.ToHand && player.inhandItemCount == 0)
            {
                player.SetHandItemId_Unsafe(result.ItemId);
                player.SetHandItemCount_Unsafe(result.Count);
                player.SetHandItemInc_Unsafe(result.Inc);
                return;
            }
            player.TryAddItemToPackage(result.ItemId, result.Count, result.Inc, true);
        }
    }
}
