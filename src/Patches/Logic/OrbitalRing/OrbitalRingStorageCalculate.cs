using System;
using System.Linq;

namespace ProjectOrbitalRing.Patches.Logic.OrbitalRing
{
    /// <summary>
    /// The rules of a ring's storage. An item is stored under its ore (TheMountainMovingMappings.GetOreId).
    /// Each item holds up to its limit: a custom one, else the default, which is the hard limit. A QianKun
    /// item, one that converts to another (GetQianKunItemId), may go over the hard limit up to just below
    /// int.MaxValue, but only one item may be over it at a time.
    /// </summary>
    internal static class OrbitalRingStorageCalculate
    {
        /// <summary>The largest limit: the limit input takes ten digits.</summary>
        internal const int StorageHardLimit = 1_000_000_000;

        /// <summary>Keeps a stored total just below int.MaxValue.</summary>
        private const int QianKunCap = 2_147_480_000;

        internal static int GetDefaultItemStorageLimit(int itemId) => StorageHardLimit;

        internal static int GetEffectiveItemStorageLimit(OrbitalRingStorage storage, int itemId) =>
            storage.storageLimit.TryGetValue(itemId, out int limit) ? limit : GetDefaultItemStorageLimit(itemId);

        internal static bool IsQianKunOverflow(int itemId, int count) => count > StorageHardLimit;

        /// <summary>
        /// How much of a QianKun item the storage may hold: up to the cap, unless another QianKun item is
        /// already over the hard limit, then the hard limit.
        /// </summary>
        internal static int GetQianKunDepositLimit(OrbitalRingStorage storage, int itemId) =>
            storage.storageItem.Any(pair => pair.Key != itemId && IsQianKunOverflow(pair.Key, pair.Value[0])
                && TheMountainMovingMappings.GetQianKunItemId(pair.Key) != pair.Key)
                ? StorageHardLimit : QianKunCap;

        /// <summary>
        /// A new limit between 0 and the hard limit; the default one removes the custom entry. Checked
        /// against the stock, an item over the hard limit keeps its limit.
        /// </summary>
        internal static bool TrySetItemStorageLimit(OrbitalRingStorage storage, int itemId, int limit, bool validateAgainstStock)
        {
            if (limit < 0 || limit > StorageHardLimit) return false;
            lock (storage.storageItem)
            {
                if (validateAgainstStock && storage.storageItem.TryGetValue(itemId, out int[] stack) && IsQianKunOverflow(itemId, stack[0]))
                    return false;
                if (limit == GetDefaultItemStorageLimit(itemId)) storage.storageLimit.Remove(itemId);
                else storage.storageLimit[itemId] = limit;
            }
            return true;
        }

        /// <summary>
        /// Stores what fits of count items under the item's ore, with their share of inc, and returns how
        /// many were stored; count and inc keep the rest.
        /// </summary>
        internal static int DepositItem(OrbitalRingStorage storage, int itemId, ref int count, ref int inc)
        {
            int storedId = TheMountainMovingMappings.GetOreId(itemId);
            lock (storage.storageItem)
            {
                storage.storageItem.TryGetValue(storedId, out int[] stack);
                int current = stack?[0] ?? 0;
                int limit = storedId != itemId ? GetQianKunDepositLimit(storage, storedId) : GetEffectiveItemStorageLimit(storage, storedId);
                int amount = (int)Math.Min(count, Math.Max(0L, (long)limit - current));
                if (amount <= 0) return 0;
                int storedInc = PosTool.split_inc(ref count, ref inc, amount);
                if (stack == null) storage.storageItem[storedId] = new[] { amount, storedInc };
                else
                {
                    stack[0] += amount;
                    stack[1] += storedInc;
                }
                return amount;
            }
        }

        /// <summary>Deposits the player's hand stack; the hand keeps what did not fit.</summary>
        internal static int DepositHandItems(OrbitalRingStorage storage, Player player)
        {
            int count = player.inhandItemCount, inc = player.inhandItemInc;
            int stored = DepositItem(storage, player.inhandItemId, ref count, ref inc);
            if (stored == 0) return 0;
            player.SetHandItemCount_Unsafe(count);
            player.SetHandItemInc_Unsafe(inc);
            if (count == 0) player.SetHandItemId_Unsafe(0);
            return stored;
        }

        /// <summary>Takes up to count of the item and returns how many were taken; inc is their share of the points.</summary>
        internal static int WithdrawItem(OrbitalRingStorage storage, int itemId, int count, out int inc)
        {
            inc = 0;
            lock (storage.storageItem)
            {
                if (count <= 0 || !storage.storageItem.TryGetValue(itemId, out int[] stack) || stack[0] <= 0) return 0;
                int taken = Math.Min(count, stack[0]);
                inc = PosTool.split_inc(ref stack[0], ref stack[1], taken);
                if (stack[0] == 0) storage.storageItem.Remove(itemId);
                return taken;
            }
        }
    }
}
