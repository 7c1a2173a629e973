/*
 * Packets for one item transaction and its outcome, with their handlers. The host runs each
 * request with a positive RequestId through Execute and replies only to the sender. A non-host
 * hands each result to Receive.
 */
using NebulaAPI.Networking;
using NebulaAPI.Packets;

namespace ProjectOrbitalRing.Utils
{
    /// <summary>A client's request to install, remove or replace a module, or to deposit or withdraw ring storage.</summary>
    public sealed class OrbitalRingItemRequest
    {
        public long RequestId { get; set; }
        /// <summary>
        /// One of the MultiplayerTransfers kind constants.
        /// </summary>
        public int Kind { get; set; }
        public int PlanetId { get; set; }
        /// <summary>
        /// Assembler id for module kinds; ring index for storage kinds.
        /// </summary>
        public int TargetId { get; set; }
        /// <summary>
        /// Compared with the assembler's current entity id to reject requests whose assembler has
        /// been replaced.
        /// </summary>
        public int EntityId { get; set; }
        public int ItemId { get; set; }
        public int Count { get; set; }
        public int Inc { get; set; }
        /// <summary>
        /// Used only by ReplaceModule.
        /// </summary>
        public int LevelDelta { get; set; }
        /// <summary>
        /// When true, Deliver puts the items into an empty hand; otherwise into the package.
        /// </summary>
        public bool ToHand { get; set; }
    }

    /// <summary>What the host's authoritative transaction actually gave back.</summary>
    public sealed class OrbitalRingItemResult
    {
        public long RequestId { get; set; }
        public int ItemId { get; set; }
        /// <summary>
        /// Number of items given back to the requester; 0 means nothing.
        /// </summary>
        public int Count { get; set; }
        public int Inc { get; set; }
        public bool ToHand { get; set; }
    }

    [RegisterPacketProcessor]
    public sealed class OrbitalRingItemRequestProcessor
        : BasePacketProcessor<OrbitalRingItemRequest>
    {
        public override void ProcessPacket(OrbitalRingItemRequest packet, INebulaConnection connection)
        {
            // Requests with RequestId 0 or below, which Submit never produces, are ignored.
            if (IsHost && packet != null && packet.RequestId > 0)
                connection.SendPacket(MultiplayerTransfers.Execute(packet));
        }
    }

    [RegisterPacketProcessor]
    public sealed class OrbitalRingItemResultProcessor
        : BasePacketProcessor<OrbitalRingItemResult>
    {
        public override void ProcessPacket(OrbitalRingItemResult packet, INebulaConnection connection)
        {
            if (!IsHost && packet != null)
                MultiplayerTransfers.Receive(packet);
        }
    }
}
