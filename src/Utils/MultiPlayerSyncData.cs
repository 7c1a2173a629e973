/*
 * Carries one assembler module's item state to non-host peers, which check every field against
 * their own factory before passing it to AssemblerModulePatches.ApplyNetworkData.
 */
using NebulaAPI.Networking;
using NebulaAPI.Packets;
using ProjectOrbitalRing.Patches.Logic.AssemblerModule;

namespace ProjectOrbitalRing.Utils
{
    /// <summary>单个增产模块网格发生变化时立即广播。</summary>
    public sealed class SyncAssemblerModuleData
    {
        public int PlanetId { get; set; }
        public int AssemblerId { get; set; }
        public int EntityId { get; set; }
        public int ItemId { get; set; }
        public int Count { get; set; }
        public int Inc { get; set; }
        public int Need { get; set; }
    }

    [RegisterPacketProcessor]
    public sealed class SyncAssemblerModuleDataProcessor : BasePacketProcessor<SyncAssemblerModuleData>
    {
        public override void ProcessPacket(SyncAssemblerModuleData packet, INebulaConnection connection)
        {
            // Hosts ignore the packet. Count and Need must be 0 or 1, and Inc may be at most ten
            // per counted item, so Count 1 allows Inc 0 to 10 and Count 0 forces Inc 0. The
            // EntityId match rejects data for an assembler slot that now holds a different entity.
            if (IsHost || packet == null || packet.Count < 0 || packet.Count > 1 ||
                packet.Inc < 0 || packet.Inc > packet.Count * 10 ||
                packet.Need < 0 || packet.Need > 1 ||
                !MultiplayerTransfers.TryGetAssembler(packet.PlanetId, packet.AssemblerId, out FactorySystem factory) ||
                factory.assemblerPool[packet.AssemblerId].entityId != packet.EntityId)
                return;
            AssemblerModulePatches.ApplyNetworkData(factory, packet.AssemblerId,
                new AssemblerModuleData
                {
                    ItemId = packet.ItemId,
                    ItemCount = packet.Count,
                    ItemInc = packet.Inc,
                    NeedCount = packet.Need
                });
        }
    }
}
