using System;
using System.IO;
using NebulaAPI.Interfaces;
using NebulaAPI.Networking;
using NebulaAPI.Packets;
using ProjectOrbitalRing.Patches.Logic.OrbitalRing;

namespace ProjectOrbitalRing.Utils
{
    internal static class MultiplayerSync
    {
        internal const int ProtocolVersion = 2;
        private static bool requestedGlobal;

        internal static bool IsHost =>
            NebulaAPI.NebulaModAPI.IsMultiplayerActive &&
            NebulaAPI.NebulaModAPI.MultiplayerSession.LocalPlayer.IsHost;

        internal static bool IsClient =>
            NebulaAPI.NebulaModAPI.IsMultiplayerActive &&
            NebulaAPI.NebulaModAPI.MultiplayerSession.LocalPlayer.IsClient;

        internal static bool IsRemoteFactoryRequest =>
            NebulaAPI.NebulaModAPI.IsMultiplayerActive &&
            NebulaAPI.NebulaModAPI.MultiplayerSession.Factories.IsIncomingRequest.Value &&
            NebulaAPI.NebulaModAPI.MultiplayerSession.Factories.PacketAuthor !=
                NebulaAPI.NebulaModAPI.MultiplayerSession.LocalPlayer.Id;

        internal static void Initialize()
        {
            NebulaAPI.NebulaModAPI.OnMultiplayerGameStarted += Reset;
            NebulaAPI.NebulaModAPI.OnMultiplayerGameEnded += Reset;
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
            if (!IsClient || requestedGlobal || !GameMain.isRunning ||
                GameMain.galaxy == null) return;
            requestedGlobal = true;
            Send(new OrbitalRingGlobalRequest());
        }

        internal static void RequestPlanet(int planetId)
        {
            if (!IsClient) return;
            OrbitalRingPlanetDataProcessor.Loading(planetId);
            Send(new OrbitalRingPlanetLoadRequest(planetId));
        }

        internal static void Send<T>(T packet) where T : class, new()
        {
            if (NebulaAPI.NebulaModAPI.IsMultiplayerActive)
                NebulaAPI.NebulaModAPI.MultiplayerSession.Network.SendPacket(packet);
        }

        internal static void Relay<T>(T packet, INebulaConnection connection) where T : class, new()
        {
            if (IsHost)
                NebulaAPI.NebulaModAPI.MultiplayerSession.Network.SendPacketExclude(packet, connection);
        }

        internal static OrbitalRingGlobalData ExportGlobal()
        {
            using (IWriterProvider writer = NebulaAPI.NebulaModAPI.GetBinaryWriter())
            {
                var binary = writer.BinaryWriter;
                binary.Write(ProjectOrbitalRing.VersionNumber());
                Patches.Logic.ModifyUpgradeTech.Unlock_Save_Load.Export(binary);
                Patches.Logic.StarGate.Export(binary);
                Patches.Logic.MathematicalRateEngine.EnergyCalculate.Export(binary);
                Patches.Logic.GlobalPowerSupplyPatches.Export(binary);
                Patches.Logic.PlanetFocus.MoonPatch.Export(binary);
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
                int previousVersion = ProjectOrbitalRing.importVersion;
                try
                {
                    ProjectOrbitalRing.importVersion = binary.ReadInt32();
                    Patches.Logic.ModifyUpgradeTech.Unlock_Save_Load.Import(binary);
                    Patches.Logic.StarGate.Import(binary);
                    Patches.Logic.MathematicalRateEngine.EnergyCalculate.Import(binary);
                    Patches.Logic.GlobalPowerSupplyPatches.Import(binary);
                    Patches.Logic.PlanetFocus.MoonPatch.Import(binary);
                    Patches.Logic.FullPowerMode.FullPowerModePatches.Import(binary);
                    Patches.Logic.ModifyUpgradeTech.Unlock_Save_Load.ApplyImportedLuminosity();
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
            if (planetData == null || ringId < 0 || ringId >= planetData.Rings.Count)
                return null;
            var ring = planetData.Rings[ringId];
            return requireComplete && !ring.IsOneFull() ? null : ring.orbitalRingStorage;
        }
    }
}
