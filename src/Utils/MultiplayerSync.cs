/*
 * Keeps this mod's state in step across a multiplayer session through the multiplayer mod's API.
 * Initialize hooks session start and end to Reset, and sends planet load events to
 * OrbitalRingPlanetDataProcessor. Reset clears the one-shot global request flag along with the
 * planet-data and transfer bookkeeping. Once the game is running, a client's Update sends a single
 * global state request. The host answers with ExportGlobal bytes, which ImportGlobal reads back in
 * the same order. Send and Relay wrap packet sending, and GetStorage finds a ring's storage for
 * the packet handlers.
 */
using System;
using System.IO;
using NebulaAPI.Interfaces;
using NebulaAPI.Networking;
using NebulaAPI.Packets;
using ProjectOrbitalRing.Patches.Logic.OrbitalRing;

namespace ProjectOrbitalRing.Utils
{
    /// <summary>
    /// Host authority: the patches change the host's own state, and this class sends what the other
    /// players need through the multiplayer mod's public API.
    /// </summary>
    internal static partial class MultiplayerSync
    {
        internal const int ProtocolVersion = 2;
        /// <summary>
        /// Set once the client has sent its global request, so Update does not send it again each
        /// frame. Reset clears it so a new session asks again.
        /// </summary>
        private static bool requestedGlobal;

        internal static bool IsHost =>
            NebulaAPI.NebulaModAPI.IsMultiplayerActive &&
            NebulaAPI.NebulaModAPI.MultiplayerSession.LocalPlayer.IsHost;

        internal static bool IsClient =>
            NebulaAPI.NebulaModAPI.IsMultiplayerActive &&
            NebulaAPI.NebulaModAPI.MultiplayerSession.LocalPlayer.IsClient;

        /// <summary>
        /// True only while a factory action authored by another player is replayed. Local actions
        /// and single player give false.
        /// </summary>
        internal static bool IsRemoteFactoryRequest =>
            NebulaAPI.NebulaModAPI.IsMultiplayerActive &&
            NebulaAPI.NebulaModAPI.MultiplayerSession.Factories.IsIncomingRequest.Value &&
            NebulaAPI.NebulaModAPI.MultiplayerSession.Factories.PacketAuthor !=
                NebulaAPI.NebulaModAPI.MultiplayerSession.LocalPlayer.Id;

        internal static void Initialize()
        {
            NebulaAPI.NebulaModAPI.OnMultiplayerGameStarted += Reset;
            NebulaAPI.NebulaModAPI.OnMultiplayerGameEnded += Reset;
            // Each planet load the client starts also goes through RequestPlanet, so the host is
            // asked for that planet's ring data.
            NebulaAPI.NebulaModAPI.OnPlanetLoadRequest += RequestPlanet;
            NebulaAPI.NebulaModAPI.OnPlanetLoadFinished +=
                OrbitalRingPlanetDataProcessor.PlanetLoaded;
        }

        internal static void Shutdown()
        {
            NebulaAPI.NebulaModAPI.OnMultiplayerGameStarted -= Reset;
            NebulaAPI.NebulaModAPI.OnMultiplayerGameEnded -= Reset;
            NebulaAPI.NebulaModAPI.OnPlanetLoadRequest -= RequestPlanet;
            NebulaAPI.NebulaModAPI.OnPlanetLoadFinished -=
                OrbitalRingPlanetDataProcessor.PlanetLoaded;
            // Unhooking is followed by a Reset, so no flag or pending request outlasts the
            // subscriptions.
            Reset();
        }

        internal static void Reset()
        {
            requestedGlobal = false;
            OrbitalRingPlanetDataProcessor.Reset();
            MultiplayerTransfers.Reset();
        }

        internal static void Update()
        {
            // Polled each frame. The request goes out only from a client, only once per session,
            // and only after the galaxy exists.
            if (!IsClient || requestedGlobal || !GameMain.isRunning ||
                GameMain.galaxy == null) return;
            requestedGlobal = true;
            Send(new OrbitalRingGlobalRequest());
        }

        internal static void RequestPlanet(int planetId)
        {
            if (!IsClient) return;
            // The processor is told of the load before the request is sent, so its state for the
            // planet is set before any reply can arrive.
            OrbitalRingPlanetDataProcessor.Loading(planetId);
            Send(new OrbitalRingPlanetLoadRequest(planetId));
        }

        internal static void Send<T>(T packet) where T : class, new()
        {
            // In single player this does nothing, so callers can send without checking the mode
            // first.
            if (NebulaAPI.NebulaModAPI.IsMultiplayerActive)
                NebulaAPI.NebulaModAPI.MultiplayerSession.Network.SendPacket(packet);
        }

        internal static void Relay<T>(T packet, INebulaConnection connection) where T : class, new()
        {
            // Only the host forwards. The packet goes to every peer except the connection it came
            // from.
            if (IsHost)
                NebulaAPI.NebulaModAPI.MultiplayerSession.Network.SendPacketExclude(packet, connection);
        }

        /// <summary>
        /// The write order must match ImportGlobal exactly: the version number first, then each part
        /// in the same sequence.
        /// </summary>
        internal static OrbitalRingGlobalData ExportGlobal()
        {
            using (IWriterProvider writer = NebulaAPI.NebulaModAPI.GetBinaryWriter())
            {
                var binary = writer.BinaryWriter;
                // The version is written first because ImportGlobal reads it into importVersion
                // before the two Import calls read their parts.
                binary.Write(ProjectOrbitalRing.VersionNumber());
                Patches.Logic.GlobalPowerSupplyPatches.Export(binary);
                Patches.Logic.FullPowerMode.FullPowerModePatches.Export(binary);
                return new OrbitalRingGlobalData { Data = writer.CloseAndGetBytes() };
            }
        }

        internal static void BroadcastGlobal()
        {
            if (IsHost && GameMain.isRunning) Send(ExportGlobal());
        }

        internal static void ImportGlobal(byte[] data)
        {
            using (IReaderProvider reader = NebulaAPI.NebulaModAPI.GetBinaryReader(data))
            {
                var binary = reader.BinaryReader;
                // importVersion is swapped for the packet's version only for this read. The
                // finally block restores it even when a read throws.
                int previousVersion = ProjectOrbitalRing.importVersion;
                try
                {
                    ProjectOrbitalRing.importVersion = binary.ReadInt32();
                    Patches.Logic.GlobalPowerSupplyPatches.Import(binary);
                    Patches.Logic.FullPowerMode.FullPowerModePatches.Import(binary);
                }
                finally
                {
                    ProjectOrbitalRing.importVersion = previousVersion;
                }
            }
        }

        internal static OrbitalRingStorage GetStorage(
            int planetId, int ringId, bool requireComplete = false)
        {
            var planetData = OrbitalStationManager.Instance.GetPlanetOrbitalRingData(planetId);
            // An unknown planet or a ring index outside 0..Count-1 gives null.
            if (planetData == null || ringId < 0 || ringId >= planetData.Rings.Count)
                return null;
            var ring = planetData.Rings[ringId];
            // With requireComplete, a ring for which IsOneFull is false also gives null. Storage
            // deposits and withdrawals pass true, so they need a complete ring.
            return requireComplete && !ring.IsOneFull() ? null : ring.orbitalRingStorage;
        }
    }
}
