using System;
using System.Collections.Generic;
using System.IO;
using NebulaAPI.Networking;
using NebulaAPI.Packets;
using ProjectOrbitalRing.Patches.Logic.OrbitalRing;

namespace ProjectOrbitalRing.Utils
{
    /// <summary>A client asks the host for the ring storages of a planet it loads.</summary>
    public sealed class OrbitalRingPlanetLoadRequest
    {
        public OrbitalRingPlanetLoadRequest() { }
        public OrbitalRingPlanetLoadRequest(int planetId) => PlanetId = planetId;
        public int PlanetId { get; set; }
    }

    /// <summary>The host's ring storages of a planet: the ring count, then each ring's storage.</summary>
    public sealed class OrbitalRingPlanetData
    {
        public int PlanetId { get; set; }
        public byte[] Data { get; set; }
    }

    [RegisterPacketProcessor]
    public sealed class OrbitalRingPlanetLoadRequestProcessor : BasePacketProcessor<OrbitalRingPlanetLoadRequest>
    {
        public override void ProcessPacket(OrbitalRingPlanetLoadRequest packet, INebulaConnection connection)
        {
            if (!IsHost || packet == null) return;
            var rings = OrbitalStationManager.Instance.GetPlanetOrbitalRingData(packet.PlanetId)?.Rings;
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            writer.Write(rings?.Count ?? 0);
            if (rings != null)
                foreach (var ring in rings) ring.orbitalRingStorage.Export(writer);
            writer.Flush();
            connection.SendPacket(new OrbitalRingPlanetData { PlanetId = packet.PlanetId, Data = stream.ToArray() });
        }
    }

    /// <summary>
    /// A client applies the host's ring storages of a planet. From Loading until both the data has come
    /// and the planet has loaded, storage updates for it wait, then run in order after the data.
    /// </summary>
    [RegisterPacketProcessor]
    public sealed class OrbitalRingPlanetDataProcessor : BasePacketProcessor<OrbitalRingPlanetData>
    {
        private sealed class Waiting
        {
            internal byte[] Data;
            internal bool Loaded;
            internal readonly List<Action> Updates = new();
        }

        private static readonly Dictionary<int, Waiting> waiting = new();

        internal static void Loading(int planetId) => waiting[planetId] = new Waiting();

        internal static void PlanetLoaded(int planetId)
        {
            if (!waiting.TryGetValue(planetId, out var state)) return;
            state.Loaded = true;
            Complete(planetId, state);
        }

        internal static void Reset() => waiting.Clear();

        /// <summary>Runs the update now, or after the planet's data when that is still awaited.</summary>
        internal static void ApplyStorageUpdate(int planetId, Action apply)
        {
            if (waiting.TryGetValue(planetId, out var state)) state.Updates.Add(apply);
            else apply();
        }

        public override void ProcessPacket(OrbitalRingPlanetData packet, INebulaConnection connection)
        {
            if (IsHost || packet?.Data == null) return;
            if (!waiting.TryGetValue(packet.PlanetId, out var state))
            {
                Apply(packet.PlanetId, packet.Data);
                return;
            }
            state.Data = packet.Data;
            Complete(packet.PlanetId, state);
        }

        private static void Complete(int planetId, Waiting state)
        {
            if (state.Data == null || !state.Loaded) return;
            waiting.Remove(planetId);
            Apply(planetId, state.Data);
            foreach (var update in state.Updates) update();
        }

        /// <summary>A ring the client does not have is read past.</summary>
        private static void Apply(int planetId, byte[] data)
        {
            try
            {
                using var reader = new BinaryReader(new MemoryStream(data));
                for (int ring = 0, count = reader.ReadInt32(); ring < count; ring++)
                    (MultiplayerSync.GetStorage(planetId, ring) ?? new OrbitalRingStorage()).Import(reader);
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException)
            {
                ProjectOrbitalRing.LogError("Cannot import OrbitalRing planet data: " + ex.Message);
            }
        }
    }
}
