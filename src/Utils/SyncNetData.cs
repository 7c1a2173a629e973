/*
 * Serializes a mega assembler's slot array into a byte blob and sends it during a multiplayer
 * session. On receipt, the blob is validated, decoded and passed to
 * MegaAssemblerPatches.SyncSlots. The constructor and OnReceive must agree on the same
 * 16-byte-per-slot layout. The processor hands each packet that passes its size check to
 * MultiplayerSync.Relay after decoding.
 */
using System.IO;
using NebulaAPI;
using NebulaAPI.Networking;
using NebulaAPI.Packets;
using ProjectOrbitalRing.Patches.Logic.MegaAssembler;

namespace ProjectOrbitalRing.Utils
{
    public class SyncSlotsData
    {
        public SyncSlotsData() { }
        public SyncSlotsData(int planetId, int entityId, SlotData[] data)
        {
            PlanetId = planetId;
            EntityId = entityId;
            using var writerProvider = NebulaModAPI.GetBinaryWriter();
            var writer = writerProvider.BinaryWriter;
            // Layout is the Int32 slot count, then four Int32 values per slot in the order dir,
            // beltId, storageIdx, counter, 16 bytes each.
            writer.Write(data.Length);
            for (int i = 0; i < data.Length; i++)
            {
                writer.Write((int)data[i].dir);
                writer.Write(data[i].beltId);
                writer.Write(data[i].storageIdx);
                writer.Write(data[i].counter);
            }
            SlotsData = writerProvider.CloseAndGetBytes();
        }

        public int PlanetId { get; set; }
        public int EntityId { get; set; }
        public byte[] SlotsData { get; set; }

        internal static void Sync(int planetId, int entityId, SlotData[] slotsData)
        {
            // Nothing is sent outside a multiplayer session or while
            // MultiplayerSync.IsRemoteFactoryRequest is set.
            if(NebulaModAPI.IsMultiplayerActive && !MultiplayerSync.IsRemoteFactoryRequest)
                NebulaModAPI.MultiplayerSession.Network.SendPacket(new SyncSlotsData(planetId, entityId, slotsData));
        }

        internal static void OnReceive(int planetId, int entityId, byte[] data)
        {
            SlotData[] slots;
            using (var readerProvider = NebulaModAPI.GetBinaryReader(data))
            using (var reader = readerProvider.BinaryReader)
            {
                int length = reader.ReadInt32();
                // Example: 3 slots need exactly 4 + 3 * 16 = 52 bytes. A count over 16 or any size
                // mismatch ends the method without applying anything.
                if (length < 0 || length > 16 ||
                    data.Length != 4 + length * 16)
                    return;
                slots = new SlotData[length];
                for (int i = 0; i < length; i++)
                {
                    slots[i] = new SlotData
                    {
                        dir = (IODir)reader.ReadInt32(),
                        beltId = reader.ReadInt32(),
                        storageIdx = reader.ReadInt32(),
                        counter = reader.ReadInt32()
                    };
                }
                readerProvider.BinaryReader.Close();
            }
            // Slots are keyed by the (planetId, entityId) pair taken from the packet.
            MegaAssemblerPatches.SyncSlots((planetId, entityId), slots);
        }
    }

    [RegisterPacketProcessor]
    public class SyncSlotsDataProcessor : BasePacketProcessor<SyncSlotsData>
    {
        public override void ProcessPacket(SyncSlotsData packet, INebulaConnection conn)
        {
            // 4 bytes is the bare count and 4 + 16 * 16 = 260 bytes is the largest 16-slot blob,
            // so data outside that range is dropped before any reading.
            if (packet?.SlotsData == null || packet.SlotsData.Length < 4 ||
                packet.SlotsData.Length > 4 + 16 * 16)
                return;
            SyncSlotsData.OnReceive(packet.PlanetId, packet.EntityId, packet.SlotsData);
            MultiplayerSync.Relay(packet, conn);
        }
    }
}
