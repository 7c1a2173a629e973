/*
 * Defines the global state request and reply packets with their handlers. A client's request makes
 * the host send ExportGlobal output back on the same connection. A non-host that receives the
 * bytes imports them, logging IO and argument errors instead of passing them on.
 */
using System;
using NebulaAPI.Networking;
using NebulaAPI.Packets;

namespace ProjectOrbitalRing.Utils
{
    // Client asks the host for the current authoritative global state.
    public sealed class OrbitalRingGlobalRequest
    {
    }

    // The host's global mod state as written by MultiplayerSync.ExportGlobal.
    public sealed class OrbitalRingGlobalData
    {
        /// <summary>
        /// Bytes in ExportGlobal's write order, read back by ImportGlobal.
        /// </summary>
        public byte[] Data { get; set; }
    }

    [RegisterPacketProcessor]
    public sealed class OrbitalRingGlobalRequestProcessor
        : BasePacketProcessor<OrbitalRingGlobalRequest>
    {
        public override void ProcessPacket(OrbitalRingGlobalRequest packet, INebulaConnection connection)
        {
            // The reply goes only to the connection that asked.
            if (IsHost && GameMain.galaxy != null)
                connection.SendPacket(MultiplayerSync.ExportGlobal());
        }
    }

    [RegisterPacketProcessor]
    public sealed class OrbitalRingGlobalDataProcessor
        : BasePacketProcessor<OrbitalRingGlobalData>
    {
        public override void ProcessPacket(OrbitalRingGlobalData packet, INebulaConnection connection)
        {
            // The host ignores this packet, as does any peer with no data or no galaxy loaded yet.
            if (IsHost || packet?.Data == null || GameMain.galaxy == null) return;
            try
            {
                MultiplayerSync.ImportGlobal(packet.Data);
            }
            catch (Exception ex) when (ex is System.IO.IOException ||
                ex is ArgumentException)
            {
                ProjectOrbitalRing.LogError(
                    "Cannot import OrbitalRing global multiplayer data: " + ex.Message);
            }
        }
    }
}
