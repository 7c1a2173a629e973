// Stand-in for the multiplayer mod's API: one machine plays both sides. A packet that is sent is written to
// bytes, read back into a new packet, and handed to the processor registered for its type, with the local
// player's role switched to the receiving side's (a host's packet reaches a client and the other way
// round) for as long as the processor runs. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using NebulaAPI.Interfaces;
using NebulaAPI.Networking;
using NebulaAPI.Packets;

namespace NebulaAPI
{
    public static class NebulaModAPI
    {
        private static readonly Dictionary<Type, object> processors = new();

        public static bool IsMultiplayerActive { get; set; }
        /// <summary>Each packet handed to a processor: its type and the side that received it.</summary>
        public static readonly List<string> Delivered = new();
        public static Session MultiplayerSession { get; } = new();

        public static event Action OnMultiplayerGameStarted;
        public static event Action OnMultiplayerGameEnded;
        public static event Action<int> OnPlanetLoadRequest;
        public static event Action<int> OnPlanetLoadFinished;

        /// <summary>Registers every class of the assembly marked [RegisterPacketProcessor] for its packet type.</summary>
        public static void RegisterPackets(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(type => type.IsDefined(typeof(RegisterPacketProcessorAttribute), false)))
                for (var baseType = type.BaseType; baseType != null; baseType = baseType.BaseType)
                    if (baseType.IsGenericType && baseType.GetGenericTypeDefinition() == typeof(BasePacketProcessor<>))
                        processors[baseType.GetGenericArguments()[0]] = Activator.CreateInstance(type);
        }

        public static IWriterProvider GetBinaryWriter() => new BinaryProvider(new MemoryStream());

        public static IReaderProvider GetBinaryReader(byte[] data) => new BinaryProvider(new MemoryStream(data));

        public static void StartGame() => OnMultiplayerGameStarted?.Invoke();
        public static void EndGame() => OnMultiplayerGameEnded?.Invoke();
        public static void RequestPlanetLoad(int planetId) => OnPlanetLoadRequest?.Invoke(planetId);
        public static void FinishPlanetLoad(int planetId) => OnPlanetLoadFinished?.Invoke(planetId);

        /// <summary>Writes the packet's public properties to bytes, reads them into a new packet, and runs its processor as the other side.</summary>
        internal static void Deliver<T>(T packet, Connection from) where T : class, new()
        {
            if (!processors.TryGetValue(typeof(T), out var processor)) return;
            var properties = typeof(T).GetProperties().Where(property => property.CanRead && property.CanWrite).ToArray();
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            foreach (var property in properties) Write(writer, property.GetValue(packet));
            stream.Position = 0;
            var reader = new BinaryReader(stream);
            var copy = new T();
            foreach (var property in properties) property.SetValue(copy, Read(reader, property.PropertyType));
            var local = MultiplayerSession.LocalPlayer;
            local.IsHost = !local.IsHost;
            Delivered.Add(typeof(T).Name + (local.IsHost ? " to the host" : " to a client"));
            try { ((BasePacketProcessor<T>)processor).ProcessPacket(copy, from); }
            finally { local.IsHost = !local.IsHost; }
        }

        private static void Write(BinaryWriter writer, object value)
        {
            switch (value)
            {
                case int number: writer.Write(number); break;
                case long number: writer.Write(number); break;
                case bool flag: writer.Write(flag); break;
                case byte[] bytes: writer.Write(bytes.Length); writer.Write(bytes); break;
                case null: writer.Write(-1); break;
                default: throw new NotSupportedException("Packet property type " + value.GetType());
            }
        }

        private static object Read(BinaryReader reader, Type type)
        {
            if (type == typeof(int)) return reader.ReadInt32();
            if (type == typeof(long)) return reader.ReadInt64();
            if (type == typeof(bool)) return reader.ReadBoolean();
            int length = reader.ReadInt32();
            return length < 0 ? null : reader.ReadBytes(length);
        }

        private sealed class BinaryProvider : IWriterProvider, IReaderProvider
        {
            private readonly MemoryStream stream;

            internal BinaryProvider(MemoryStream stream)
            {
                this.stream = stream;
                BinaryWriter = new BinaryWriter(stream);
                BinaryReader = new BinaryReader(stream);
            }

            public BinaryWriter BinaryWriter { get; }
            public BinaryReader BinaryReader { get; }

            public byte[] CloseAndGetBytes()
            {
                BinaryWriter.Flush();
                return stream.ToArray();
            }

            public void Dispose() => stream.Dispose();
        }
    }

    /// <summary>A player of the session; the local one is the host or a client.</summary>
    public class NebulaPlayer
    {
        public ushort Id { get; set; }
        public bool IsHost { get; set; }
        public bool IsClient => !IsHost;
    }

    /// <summary>Whether the factory action being run was received from another player, and from whom.</summary>
    public class Factories
    {
        public ToggleSwitch IsIncomingRequest { get; } = new();
        public ushort PacketAuthor { get; set; }
    }

    public class ToggleSwitch
    {
        public bool Value { get; set; }
    }

    /// <summary>The other side of this machine: packets reach the processors here.</summary>
    public class Network
    {
        public void SendPacket<T>(T packet) where T : class, new() => NebulaModAPI.Deliver(packet, Connection.Other);

        /// <summary>To every player but the one of the connection: on this machine the other side is that player.</summary>
        public void SendPacketExclude<T>(T packet, INebulaConnection exclude) where T : class, new()
        {
            if (exclude != Connection.Other) NebulaModAPI.Deliver(packet, Connection.Other);
        }

        public void SendToMatching<T>(T packet, Predicate<NebulaPlayer> condition) where T : class, new()
        {
            if (condition(Connection.Other.Player)) NebulaModAPI.Deliver(packet, Connection.Other);
        }
    }

    public class Session
    {
        public NebulaPlayer LocalPlayer { get; } = new() { Id = 1, IsHost = true };
        public Factories Factories { get; } = new();
        public Network Network { get; } = new();
    }

    /// <summary>The connection to the other player (id 2).</summary>
    public sealed class Connection : INebulaConnection
    {
        public static readonly Connection Other = new();
        public NebulaPlayer Player { get; } = new() { Id = 2 };

        public void SendPacket<T>(T packet) where T : class, new() => NebulaModAPI.Deliver(packet, this);
    }
}

namespace NebulaAPI.Interfaces
{
    public interface IWriterProvider : IDisposable
    {
        BinaryWriter BinaryWriter { get; }
        byte[] CloseAndGetBytes();
    }

    public interface IReaderProvider : IDisposable
    {
        BinaryReader BinaryReader { get; }
    }
}

namespace NebulaAPI.Networking
{
    public interface INebulaConnection
    {
        void SendPacket<T>(T packet) where T : class, new();
    }
}

namespace NebulaAPI.Packets
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterPacketProcessorAttribute : Attribute
    {
    }

    public abstract class BasePacketProcessor<T>
    {
        /// <summary>Whether this machine is the host while the packet is processed.</summary>
        protected bool IsHost => NebulaModAPI.MultiplayerSession.LocalPlayer.IsHost;
        protected bool IsClient => !IsHost;

        public abstract void ProcessPacket(T packet, INebulaConnection connection);
    }
}
