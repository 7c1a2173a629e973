using NebulaAPI.Networking;
using NebulaAPI.Packets;
using ProjectOrbitalRing.Patches.Logic.OrbitalRing;

namespace ProjectOrbitalRing.Utils;

/// <summary>
/// 轨道环存储设置。
/// Kind 0=共享开关（Slot=下标0~4，Value 为 0/1，同时作用于与该站配对的站）
/// Kind 1=存储上限（ItemId=物品，Value 不超过硬上限，-1 为取消上限）
/// 成功后直接 Relay，无需新增接收类型。
/// </summary>
public sealed class SyncOrbitalStorageSetting
{
    public int Kind { get; set; }
    public int PlanetId { get; set; }
    public int RingId { get; set; }
    public int StationId { get; set; }
    public int Slot { get; set; }
    public int ItemId { get; set; }
    public int Value { get; set; }

    /// <summary>
    /// Returns true only when something changed. The processor relays only then, so an invalid
    /// packet goes no further than its first receiver.
    /// </summary>
    internal bool Apply()
    {
        OrbitalRingStorage storage = MultiplayerSync.GetStorage(PlanetId, RingId);
        if (storage == null)
            return false;
        if (Kind == 1)
        {
            if (LDB.items.Select(ItemId) == null || Value < -1 ||
                Value > OrbitalRingStorageCalculate.StorageHardLimit)
                return false;
            // A value of -1 removes the limit entry.
            if (Value == -1)
                storage.storageLimit.Remove(ItemId);
            else
                storage.storageLimit[ItemId] = Value;
            return true;
        }
        // Only stations already in storageShare can be toggled. Unknown ids are refused, not
        // added.
        if (Kind == 0 && Slot >= 0 && Slot < 5 && (Value == 0 || Value == 1) &&
            storage.storageShare.TryGetValue(StationId, out var share))
        {
            share[Slot] = Value == 1;
            // GetStorage succeeded above, so the planet data and ring index are valid here.
            var ringData = OrbitalStationManager.Instance.GetPlanetOrbitalRingData(PlanetId).Rings[RingId];
            for (int repeat = 0; repeat < ringData.Capacity; repeat++)
            {
                var (a, b, type, _) = ringData.GetPair(repeat);
                // Every pair containing this station passes the same setting to its partner. A
                // result of -1 means the pair does not contain it.
                int other = a == StationId ? b : b == StationId ? a : -1;
                if (other > 0 && storage.storageShare.TryGetValue(other, out var otherShare))
                    otherShare[Slot] = Value == 1;
            }
            return true;
        }
        return false;
    }
}

[RegisterPacketProcessor]
public sealed class SyncOrbitalStorageSettingProcessor : BasePacketProcessor<SyncOrbitalStorageSetting>
{
    public override void ProcessPacket(SyncOrbitalStorageSetting packet, INebulaConnection connection)
    {
        if (packet != null && packet.Apply())
            MultiplayerSync.Relay(packet, connection);
    }
}

/// <summary>
/// 单项存储的当前数量与增产点数。数量为 0 时移除该项。
/// </summary>
public sealed class SyncOrbitalStorageItem
{
    public int PlanetId { get; set; }
    public int RingId { get; set; }
    public int ItemId { get; set; }
    public int Count { get; set; }
    public int Inc { get; set; }
}

[RegisterPacketProcessor]
public sealed class SyncOrbitalStorageItemProcessor : BasePacketProcessor<SyncOrbitalStorageItem>
{
    public override void ProcessPacket(SyncOrbitalStorageItem packet, INebulaConnection connection)
    {
        // Only clients apply this, because the host's storage is authoritative.
        if (IsHost || packet == null || packet.Count < 0 || packet.Inc < 0 || LDB.items.Select(packet.ItemId) == null)
            return;
        OrbitalRingStorage storage = MultiplayerSync.GetStorage(packet.PlanetId, packet.RingId);
        if (storage == null)
            return;
        lock (storage.storageItem)
        {
            // Count 0 removes the entry. Otherwise the received totals replace the stored ones
            // outright.
            if (packet.Count == 0)
                storage.storageItem.Remove(packet.ItemId);
            else
                storage.storageItem[packet.ItemId] = new[] { packet.Count, packet.Inc };
        }
    }
}
