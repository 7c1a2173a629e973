using System;
using System.Collections.Generic;
using NebulaAPI;
using NebulaAPI.Networking;
using NebulaAPI.Packets;
using ProjectOrbitalRing.Patches.Logic;
using ProjectOrbitalRing.Patches.Logic.AssemblerModule;
using ProjectOrbitalRing.Patches.Logic.OrbitalRing;
using ProjectOrbitalRing.Patches.UI;

namespace ProjectOrbitalRing.Utils;

/// <summary>
/// 安装、取回与存储存入不能分别按客户端与房主处理。
/// 客户端先移动自己的实际手持物·房主执行权威扣除或入库·结果可能不同于
/// 发送前请求,故由结果包把多余/缺额归还客户端。这样既可先占用输入槽以避免
/// 延迟中重复安装,也不会在请求下落后制造或吞没物品。
/// </summary>
internal static class MultiplayerTransfers
{
    /// <summary>
    /// Sent as plain ints in Kind, so host and client must agree on these values.
    /// </summary>
    internal const int InstallModule = 0;
    internal const int RemoveModule = 1;
    internal const int DepositStorage = 2;

    /// <summary>
    /// Pre-incremented, so the first id is 1. The host's processor drops ids of 0 or less, and
    /// Receive treats 0 as a result with no pending request.
    /// </summary>
    private static long nextRequest;
    /// <summary>
    /// Client side only: requests waiting for the host's result. A result whose id is missing here
    /// is dropped, so a duplicate result cannot deliver items twice.
    /// </summary>
    private static readonly Dictionary<long, OrbitalRingItemRequest> Pending = new Dictionary<long, OrbitalRingItemRequest>();

    internal static void Reset()
    {
        Pending.Clear();
    }

    /// <summary>
    /// Returns true when the multiplayer path handled the click and the local logic must not run. A
    /// null player still consumes the click. An empty hand means removal to the hand.
    /// </summary>
    internal static bool ClickModule(FactorySystem factory, int assemblerId, Player player)
    {
        if (!NebulaModAPI.IsMultiplayerActive)
            return false;
        if (player == null)
            return true;
        if (player.inhandItemId == 0 || player.inhandItemCount <= 0)
            Remove(factory, assemblerId, player, true);
        else
            Install(factory, assemblerId, player, false, null);
        return true;
    }

    internal static void Install(FactorySystem factory, int assemblerId, Player player,
        bool fromPackage, ItemBundle bundle)
    {
        // Skipped while another player's factory action is being replayed, so the install is not
        // performed a second time here.
        if (MultiplayerSync.IsRemoteFactoryRequest || !TryGetAssembler(factory?.planet.id ?? 0, assemblerId, out _))
            return;
        ref AssemblerComponent assembler = ref factory.assemblerPool[assemblerId];
        AssemblerModuleData data = AssemblerModulePatches.GetAssemblerModuleData(factory, assemblerId);
        int moduleId = AssemblerModulePatches.GetModuleId(assembler.recipeId);
        int item = player.inhandItemId;
        // Item 7618 is also accepted where the recipe asks for module 7617.
        if (item != moduleId && !(moduleId == 7617 && item == 7618))
        {
            UIRealtimeTip.Popup("不相符的物品".TranslateFromJson(), true, 0);
            return;
        }
        if (data.ItemCount > 0)
        {
            UIRealtimeTip.Popup("栏位已满".TranslateFromJson(), true, 0);
            return;
        }
        int count = 1;
        int inc = 0;
        // The item leaves the hand before the host answers, so the slot cannot be filled twice
        // during latency. If the host rejects the request, its result returns the item.
        player.TakeItemFromPlayer(ref item, ref count, ref inc, fromPackage, bundle);
        if (count <= 0)
            return;
        Submit(new OrbitalRingItemRequest
        {
            Kind = InstallModule,
            PlanetId = factory.planet.id,
            TargetId = assemblerId,
            EntityId = assembler.entityId,
            ItemId = item,
            Count = count,
            Inc = inc,
            ToHand = true
        }, player);
    }

    internal static void Remove(FactorySystem factory, int assemblerId, Player player, bool toHand)
    {
        if (!TryGetAssembler(factory?.planet.id ?? 0, assemblerId, out _))
            return;
        var request = new OrbitalRingItemRequest
        {
            Kind = RemoveModule,
            PlanetId = factory.planet.id,
            TargetId = assemblerId,
            EntityId = factory.assemblerPool[assemblerId].entityId,
            ToHand = toHand
        };
        // Another player's removal replayed here. Only the host executes it and sends the items to
        // that author alone. Other clients receive the new grid through BroadcastModule in
        // Execute.
        if (MultiplayerSync.IsRemoteFactoryRequest)
        {
            int author = NebulaModAPI.MultiplayerSession.Factories.PacketAuthor;
            if (!MultiplayerSync.IsHost)
                return;
            // This request carries RequestId 0, so the author's Receive delivers it without
            // matching a pending entry.
            OrbitalRingItemResult result = Execute(request);
            NebulaModAPI.MultiplayerSession.Network.SendToMatching(result,
                p => p.Id == author);
            return;
        }
        Submit(request, player);
    }

    /// <summary>
    /// The whole hand stack is taken at once. Whatever the storage cannot hold comes back in the
    /// result.
    /// </summary>
    internal static void Deposit(int planetId, int ringId, Player player)
    {
        int item = player.inhandItemId;
        int count = player.inhandItemCount;
        int inc = 0;
        player.TakeItemFromPlayer(ref item, ref count, ref inc, false, null);
        if (count <= 0)
            return;
        Submit(new OrbitalRingItemRequest
        {
            Kind = DepositStorage,
            PlanetId = planetId,
            TargetId = ringId,
            ItemId = item,
            Count = count,
            Inc = inc,
            ToHand = true
        }, player);
    }

    private static void Submit(OrbitalRingItemRequest request, Player player)
    {
        request.RequestId = ++nextRequest;
        if (MultiplayerSync.IsClient)
        {
            Pending.Add(request.RequestId, request);
            MultiplayerSync.Send(request);
            return;
        }
        // On the host, and outside multiplayer, the request runs and delivers immediately.
        Deliver(Execute(request), player);
    }

    /// <summary>
    /// Runs where the state is authoritative. The result starts as a full refund of what was sent.
    /// Each successful branch lowers it to what the player keeps, so any rejection returns the
    /// items unchanged.
    /// </summary>
    internal static OrbitalRingItemResult Execute(OrbitalRingItemRequest request)
    {
        var result = new OrbitalRingItemResult
        {
            RequestId = request.RequestId,
            ItemId = request.ItemId,
            Count = request.Count,
            Inc = request.Inc,
            ToHand = request.ToHand
        };
        // Allows at most 10 points per item. For example, Count 3 allows Inc up to 30. The long
        // cast keeps Count * 10 from overflowing. Such a request refunds nothing.
        if (request.Count < 0 || request.Inc < 0 || request.Inc > (long)request.Count * 10)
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
        // The entity id check rejects a request whose assembler slot now holds a different
        // building.
        if (!TryGetAssembler(request.PlanetId, request.TargetId, out FactorySystem factory) ||
            factory.assemblerPool[request.TargetId].entityId != request.EntityId)
            return result;
        AssemblerModuleData data = AssemblerModulePatches.GetAssemblerModuleData(factory, request.TargetId);
        if (request.Kind == InstallModule)
        {
            ref AssemblerComponent component = ref factory.assemblerPool[request.TargetId];
            int moduleId = AssemblerModulePatches.GetModuleId(component.recipeId);
            // The client's checks are repeated here, because the slot may have changed while the
            // request was in flight.
            if (request.Count != 1 || data.ItemCount != 0 ||
                !UIAssemblerWindowPatch.ShouldModuleButtonActive(component.recipeType, component.recipeId, component.speed) ||
                (request.ItemId != moduleId &&
                 !(moduleId == 7617 &&
                   request.ItemId == 7618)))
                return result;
            AssemblerModulePatches.ApplyNetworkData(factory, request.TargetId,
                new AssemblerModuleData
                {
                    ItemId = request.ItemId,
                    ItemCount = 1,
                    ItemInc = request.Inc,
                    NeedCount = 1
                });
            // The item is installed, so nothing returns to the player.
            result.Count = 0;
            result.Inc = 0;
        }
        else if (request.Kind == RemoveModule)
        {
            // Removal hands back whatever the slot held and keeps only its need count.
            result.ItemId = data.ItemId;
            result.Count = data.ItemCount;
            result.Inc = data.ItemInc;
            AssemblerModulePatches.ApplyNetworkData(factory, request.TargetId,
                new AssemblerModuleData { NeedCount = data.NeedCount });
        }
        else
        {
            return result;
        }
        // Every change is pushed to all players so their module grids match.
        AssemblerModulePatches.BroadcastModule(factory, request.TargetId);
        return result;
    }

    private static void DepositIntoStorage(OrbitalRingItemRequest request, OrbitalRingItemResult result)
    {
        OrbitalRingStorage storage = MultiplayerSync.GetStorage(request.PlanetId, request.TargetId);
        // Only items with an ore mapping are stored, and they are stored under the mapped id. An
        // item that maps to itself is refused and refunded in full.
        int mappedItemId = TheMountainMovingMappings.GetOreId(request.ItemId);
        if (storage == null || request.Count == 0 || mappedItemId == request.ItemId ||
            LDB.items.Select(mappedItemId) == null)
            return;
        SyncOrbitalStorageItem sync;
        // The item sync processor locks the same dictionary.
        lock (storage.storageItem)
        {
            storage.storageItem.TryGetValue(mappedItemId, out int[] existing);
            int current = existing?[0] ?? 0;
            // Keeps the total just below int.MaxValue. For example, with 2,147,479,000 stored, at
            // most 1,000 more fit.
            int amount = (int)Math.Min(request.Count, 2_147_480_000L - current);
            if (amount <= 0)
                return;
            // Going over the hard limit is refused if any other item, whose GetQianKunItemId
            // differs from its own id, is already above it.
            if ((long)current + amount > OrbitalRingStorageCalculate.StorageHardLimit)
            {
                foreach (var pair in storage.storageItem)
                    if (pair.Key != mappedItemId &&
                        pair.Value[0] > OrbitalRingStorageCalculate.StorageHardLimit &&
                        TheMountainMovingMappings.GetQianKunItemId(pair.Key) != pair.Key)
                        return;
            }
            int remainingCount = request.Count;
            int remainingInc = request.Inc;
            // split_inc takes the points belonging to amount items. What stays in remainingCount
            // and remainingInc goes back to the player.
            int storedInc = PosTool.split_inc(ref remainingCount, ref remainingInc, amount);
            if (existing == null)
                storage.storageItem[mappedItemId] = new[] { amount, storedInc };
            else
            {
                existing[0] += amount;
                existing[1] += storedInc;
            }
            result.Count = remainingCount;
            result.Inc = remainingInc;
            // The sync carries absolute totals rather than the delta, so a client that missed an
            // earlier update is corrected.
            int[] stored = storage.storageItem[mappedItemId];
            sync = new SyncOrbitalStorageItem
            {
                PlanetId = request.PlanetId,
                RingId = request.TargetId,
                ItemId = mappedItemId,
                Count = stored[0],
                Inc = stored[1]
            };
        }
        MultiplayerSync.Send(sync);
    }

    /// <summary>
    /// Index 0 is never a valid assembler. The id comparison rejects slots below the cursor whose
    /// stored id no longer matches.
    /// </summary>
    internal static bool TryGetAssembler(int planetId, int assemblerId, out FactorySystem factory)
    {
        factory = GameMain.galaxy?.PlanetById(planetId)?.factory?.factorySystem;
        return factory != null && assemblerId > 0 && assemblerId < factory.assemblerCursor &&
               factory.assemblerPool[assemblerId].id == assemblerId;
    }

    internal static void Receive(OrbitalRingItemResult result)
    {
        if (result.RequestId != 0 && !Pending.Remove(result.RequestId))
            return;
        Deliver(result, GameMain.mainPlayer);
    }

    /// <summary>
    /// Items go to the hand only if it is empty, otherwise into the package. Empty or zero results
    /// are skipped.
    /// </summary>
    private static void Deliver(OrbitalRingItemResult result, Player player)
    {
        if (player == null || result.ItemId <= 0 || result.Count <= 0)
            return;
        if (result.ToHand && player.inhandItemId == 0)
            player.SetHandItems(result.ItemId, result.Count, result.Inc);
        else
            player.TryAddItemToPackage(result.ItemId, result.Count, result.Inc, true);
    }
}

/// <summary>客户端安装/取回模块的权威修改请求。</summary>
public sealed class OrbitalRingItemRequest
{
    public long RequestId { get; set; }
    public int Kind { get; set; }
    public int PlanetId { get; set; }
    public int TargetId { get; set; }
    public int EntityId { get; set; }
    public int ItemId { get; set; }
    public int Count { get; set; }
    public int Inc { get; set; }
    public bool ToHand { get; set; }
}

/// <summary>房主权威事务的实际结果。</summary>
public sealed class OrbitalRingItemResult
{
    public long RequestId { get; set; }
    public int ItemId { get; set; }
    public int Count { get; set; }
    public int Inc { get; set; }
    public bool ToHand { get; set; }
}

[RegisterPacketProcessor]
public sealed class OrbitalRingItemRequestProcessor : BasePacketProcessor<OrbitalRingItemRequest>
{
    public override void ProcessPacket(OrbitalRingItemRequest packet, INebulaConnection connection)
    {
        if (IsHost && packet != null && packet.RequestId > 0)
            connection.SendPacket(MultiplayerTransfers.Execute(packet));
    }
}

[RegisterPacketProcessor]
public sealed class OrbitalRingItemResultProcessor : BasePacketProcessor<OrbitalRingItemResult>
{
    public override void ProcessPacket(OrbitalRingItemResult packet, INebulaConnection connection)
    {
        if (!IsHost && packet != null)
            MultiplayerTransfers.Receive(packet);
    }
}
