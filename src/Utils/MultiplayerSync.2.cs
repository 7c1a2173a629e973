using System;
using System.IO;
using NebulaAPI;
using NebulaAPI.GameState;
using NebulaAPI.Interfaces;
using NebulaAPI.Networking;
using NebulaAPI.Packets;
using ProjectOrbitalRing.Patches.Logic;
using ProjectOrbitalRing.Patches.Logic.AssemblerModule;
using ProjectOrbitalRing.Patches.Logic.Farm;
using ProjectOrbitalRing.Patches.Logic.MathematicalRateEngine;
using ProjectOrbitalRing.Patches.Logic.ModifyUpgradeTech;
using ProjectOrbitalRing.Patches.Logic.MegaAssembler;
using ProjectOrbitalRing.Patches.Logic.OrbitalRing;
using ProjectOrbitalRing.Patches.Logic.PlanetFocus;
using ProjectOrbitalRing.Patches.UI;
using UnityEngine;

namespace ProjectOrbitalRing.Utils;

/// <summary>
/// OrbitalRing 可联机修改采用房主权威:现有补丁继续修改房主本地状态,
/// 本类通过 Nebula 官方公开接口把所需用例广播给其他玩家。
/// </summary>
internal static class MultiplayerSync
{
    internal const int ProtocolVersion = 1;
    /// <summary>
    /// Makes a client request global state only once per session. Reset clears it when a game
    /// starts or ends.
    /// </summary>
    private static bool requestedGlobal;

    internal static bool IsHost => NebulaModAPI.IsMultiplayerActive && NebulaModAPI.MultiplayerSession.LocalPlayer.IsHost;
    internal static bool IsClient => NebulaModAPI.IsMultiplayerActive && NebulaModAPI.MultiplayerSession.LocalPlayer.IsClient;

    /// <summary>
    /// True only while Nebula replays a factory action authored by another player. Local actions
    /// and single player give false.
    /// </summary>
    internal static bool IsRemoteFactoryRequest =>
        NebulaModAPI.IsMultiplayerActive &&
        NebulaModAPI.MultiplayerSession.Factories.IsIncomingRequest.Value &&
        NebulaModAPI.MultiplayerSession.Factories.PacketAuthor !=
        NebulaModAPI.MultiplayerSession.LocalPlayer.Id;

    internal static void Initialize()
    {
        NebulaModAPI.OnMultiplayerGameStarted += Reset;
        NebulaModAPI.OnMultiplayerGameEnded += Reset;
        NebulaModAPI.OnPlanetLoadRequest += RequestPlanet;
        NebulaModAPI.OnPlanetLoadFinished += OrbitalRingPlanetDataProcessor.PlanetLoaded;
    }

    internal static void Shutdown()
    {
        NebulaModAPI.OnMultiplayerGameStarted -= Reset;
        NebulaModAPI.OnMultiplayerGameEnded -= Reset;
        NebulaModAPI.OnPlanetLoadRequest -= RequestPlanet;
        NebulaModAPI.OnPlanetLoadFinished -= OrbitalRingPlanetDataProcessor.PlanetLoaded;
        // Reset runs after unsubscribing, so no loading state or pending transfers outlive the
        // session.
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
        // Waits until the galaxy exists, because the imported state is applied to it.
        if (IsClient && !requestedGlobal && GameMain.isRunning && GameMain.galaxy != null)
        {
            requestedGlobal = true;
            Send(new OrbitalRingGlobalRequest());
        }
    }

    internal static void RequestPlanet(int planetId)
    {
        if (!IsClient)
            return;
        OrbitalRingPlanetDataProcessor.Loading(planetId);
        Send(new OrbitalRingPlanetLoadRequest(planetId));
    }

    /// <summary>
    /// Does nothing outside multiplayer, so callers need not check the session.
    /// </summary>
    internal static void Send<T>(T packet) where T : class, new()
    {
        if (NebulaModAPI.IsMultiplayerActive)
            NebulaModAPI.MultiplayerSession.Network.SendPacket(packet);
    }

    /// <summary>
    /// Only the host forwards, to every player except the sender. On clients this does nothing, so
    /// received packets are never re-broadcast.
    /// </summary>
    internal static void Relay<T>(T packet, INebulaConnection connection) where T : class, new()
    {
        if (IsHost)
            NebulaModAPI.MultiplayerSession.Network.SendPacketExclude(packet, connection);
    }

    /// <summary>
    /// The write order must match ImportGlobal exactly: the version number first, then the five
    /// patches in the same sequence.
    /// </summary>
    internal static OrbitalRingGlobalData ExportGlobal()
    {
        using IWriterProvider provider = NebulaModAPI.GetBinaryWriter();
        BinaryWriter writer = provider.BinaryWriter;
        writer.Write(ProjectOrbitalRing.VersionNumber());
        Unlock_Save_Load.Export(writer);
        StarGate.Export(writer);
        EnergyCalculate.Export(writer);
        GlobalPowerSupplyPatches.Export(writer);
        MoonPatch.Export(writer);
        return new OrbitalRingGlobalData { Data = provider.CloseAndGetBytes() };
    }

    internal static void BroadcastGlobal()
    {
        if (IsHost && GameMain.isRunning)
            Send(ExportGlobal());
    }

    internal static void ImportGlobal(byte[] data)
    {
        using IReaderProvider provider = NebulaModAPI.GetBinaryReader(data);
        BinaryReader reader = provider.BinaryReader;
        // importVersion is shared state. The host's version is placed there only for the length of
        // the import, and the finally block restores it even if reading throws.
        int version = ProjectOrbitalRing.importVersion;
        try
        {
            ProjectOrbitalRing.importVersion = reader.ReadInt32();
            Unlock_Save_Load.Import(reader);
            StarGate.Import(reader);
            EnergyCalculate.Import(reader);
            GlobalPowerSupplyPatches.Import(reader);
            MoonPatch.Import(reader);
            Unlock_Save_Load.ApplyImportedLuminosity();
        }
        finally
        {
            ProjectOrbitalRing.importVersion = version;
        }
    }

    /// <summary>
    /// Returns null for an unknown planet or a ring index out of range, so packet handlers can drop
    /// bad ids.
    /// </summary>
    internal static OrbitalRingStorage GetStorage(int planetId, int ringId)
    {
        if (OrbitalStationManager.Instance.GetPlanetOrbitalRingData(planetId) is { } data &&
            ringId >= 0 && ringId < data.Rings.Count)
            return data.Rings[ringId].orbitalRingStorage;
        return null;
    }
}

/// <summary>客户端请求房主发送全部轨道环全局状态。</summary>
public sealed class OrbitalRingGlobalRequest { }

/// <summary>OrbitalRing 全局补丁使用的变长二进制快照。</summary>
public sealed class OrbitalRingGlobalData
{
    public byte[] Data { get; set; }
}

[RegisterPacketProcessor]
public sealed class OrbitalRingGlobalRequestProcessor : BasePacketProcessor<OrbitalRingGlobalRequest>
{
    public override void ProcessPacket(OrbitalRingGlobalRequest packet, INebulaConnection connection)
    {
        if (IsHost && GameMain.galaxy != null)
            connection.SendPacket(MultiplayerSync.ExportGlobal());
    }
}

[RegisterPacketProcessor]
public sealed class OrbitalRingGlobalDataProcessor : BasePacketProcessor<OrbitalRingGlobalData>
{
    public override void ProcessPacket(OrbitalRingGlobalData packet, INebulaConnection connection)
    {
        // The host is the source of this data and ignores copies of it. Clients import only once
        // the galaxy exists.
        if (IsHost || packet?.Data == null || GameMain.galaxy == null)
            return;
        try
        {
            MultiplayerSync.ImportGlobal(packet.Data);
        }
        catch (Exception ex) when (ex is IOException || ex is ArgumentException)
        {
            ProjectOrbitalRing.LogError("Cannot import OrbitalRing global multiplayer data: " + ex.Message);
        }
    }
}
