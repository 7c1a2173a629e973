/*
 * Two ring-storage packets with their handlers. SyncOrbitalStorageSetting changes either a
 * per-item storage limit or a station's per-slot share flag. The host applies it with checks and
 * forwards it, and clients apply it through ApplyStorageUpdate. SyncOrbitalStorageItem carries one
 * item's balance from the host, which replaces the client's entry.
 */
using System;
using NebulaAPI.Networking;
using NebulaAPI.Packets;
using ProjectOrbitalRing.Patches.Logic.OrbitalRing;

namespace ProjectOrbitalRing.Utils
{
    public sealed class SyncOrbitalStorageSetting
    {
        /// <summary>
        /// 1 sets an item limit and 0 sets a share flag; any other value is rejected.
        /// </summary>
        public int Kind { get; set; }
        public int PlanetId { get; set; }
        public int RingId { get; set; }
        /// <summary>
        /// Station and slot are used only for share flags.
        /// </summary>
        public int StationId { get; set; }
        public int Slot { get; set; }
        public int ItemId { get; set; }
        /// <summary>
        /// For limits this is the limit, or -1 for the item's default. For share flags it must be 0
        /// or 1.
        /// </summary>
        public int Value { get; set; }

        internal bool Apply(bool validateAgainstStock)
        {
            // A complete ring is required only when the host validates a limit change.
            var storage = MultiplayerSync.GetStorage(
                PlanetId, RingId, validateAgainstStock && Kind == 1);
            if (storage == null) return false;
            if (Kind == 1)
            {
                // Value must lie between -1 and StorageHardLimit.
                if (LDB.items.Select(ItemId) == null || Value < -1 ||
                    Value > OrbitalRingStorageCalculate.StorageHardLimit)
                    return false;
                int limit = Value == -1
                    ? OrbitalRingStorageCalculate.GetDefaultItemStorageLimit(ItemId)
                    : Value;
                // Only the host passes validateAgainstStock, so only it can refuse a limit because
                // of the current stock.
                return OrbitalRingStorageCalculate.TrySetItemStorageLimit(
                    storage, ItemId, limit, validateAgainstStock);
            }
            if (Kind != 0 || Slot < 0 || Slot >= StationStoreIsShares.SlotCount || (Value != 0 && Value != 1) ||
                !storage.storageShare.TryGetValue(StationId, out StationStoreIsShares shares))
                return false;
            shares[Slot] = Value == 1;
            // GetStorage has already found this planet and ring index, so this lookup is in range.
            var ring = OrbitalStationManager.Instance.GetPlanetOrbitalRingData(PlanetId).Rings[RingId];
            // The flag is copied to the station at the other end of each edge that touches
            // StationId. Example: with edge (3, 7) and StationId 7, reverse is 3, and station 3's
            // same slot gets the flag. Ids of 0 or below are skipped.
            for (int edge = 0; edge < ring.Capacity; edge++)
            {
                var (from, to, _, _) = ring.GetPair(edge);
                int reverse = from == StationId ? to : to == StationId ? from : -1;
                if (reverse > 0 && storage.storageShare.TryGetValue(
                        reverse, out StationStoreIsShares reverseShares))
                    reverseShares[Slot] = Value == 1;
            }
            return true;
        }
    }

    [RegisterPacketProcessor]
    public sealed class SyncOrbitalStorageSettingProcessor
        : BasePacketProcessor<SyncOrbitalStorageSetting>
    {
        public override void ProcessPacket(SyncOrbitalStorageSetting packet, INebulaConnection connection)
        {
            if (packet == null) return;
            if (!IsHost)
            {
                // Clients apply the setting without the stock check.
                OrbitalRingPlanetDataProcessor.ApplyStorageUpdate(
                    packet.PlanetId, () => packet.Apply(false));
                return;
            }
            // The host applies the setting with checks first and drops any packet it rejects.
            if (!packet.Apply(true)) return;
            // A limit change goes to every peer including the sender. A share change goes to all
            // peers except the sender.
            if (packet.Kind == 1) MultiplayerSync.Send(packet);
            else MultiplayerSync.Relay(packet, connection);
        }
    }

    public sealed class SyncOrbitalStorageItem
    {
        public int PlanetId { get; set; }
        public int RingId { get; set; }
        public int ItemId { get; set; }
        public int Count { get; set; }
        public int Inc { get; set; }
    }

    [RegisterPacketProcessor]
    public sealed class SyncOrbitalStorageItemProcessor
        : BasePacketProcessor<SyncOrbitalStorageItem>
    {
        public override void ProcessPacket(SyncOrbitalStorageItem packet, INebulaConnection connection)
        {
            // The host keeps its own balance. Negative values and unknown items are dropped.
            if (IsHost || packet == null || packet.Count < 0 || packet.Inc < 0 ||
                LDB.items.Select(packet.ItemId) == null) return;
            OrbitalRingPlanetDataProcessor.ApplyStorageUpdate(packet.PlanetId, () =>
            {
                var storage = MultiplayerSync.GetStorage(packet.PlanetId, packet.RingId);
                if (storage == null) return;
                lock (storage.storageItem)
                {
                    // Count 0 removes the entry. Otherwise the entry is replaced with the host's
                    // values, not added to.
                    if (packet.Count == 0) storage.storageItem.Remove(packet.ItemId);
                    else storage.storageItem[packet.ItemId] = new[] { packet.Count, packet.Inc };
                }
            });
        }
    }
}
