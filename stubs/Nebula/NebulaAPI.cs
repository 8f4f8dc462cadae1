// Stand-in for the Nebula multiplayer API (NebulaAPI), in-process: this game is one peer; remote
// peers are connection objects that record what is sent to them, and a packet "from" a peer goes to
// the processors that RegisterPackets registered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using NebulaAPI.DataStructures;
using NebulaAPI.GameState;
using NebulaAPI.Interfaces;
using NebulaAPI.Networking;
using NebulaAPI.Packets;

namespace NebulaAPI.Interfaces
{
    public interface IMultiplayerMod { string Version { get; } bool CheckVersion(string hostVersion, string clientVersion); }
    public interface IMultiplayerModWithSettings : IMultiplayerMod { void Export(BinaryWriter w); void Import(BinaryReader r); }
}

namespace NebulaAPI.Packets
{
    [AttributeUsage(AttributeTargets.Class)] public class RegisterPacketProcessorAttribute : Attribute { }
    public abstract class BasePacketProcessor<T> { public abstract void ProcessPacket(T packet, INebulaConnection conn); }
}

namespace NebulaAPI.Networking
{
    public enum EConnectionStatus { Undefined, Pending, Syncing, Connected }
    public interface INebulaConnection { void SendPacket<T>(T packet) where T : class, new(); }
    /// <summary>A remote peer's connection: it records every packet sent to it.</summary>
    public sealed class Connection : INebulaConnection
    {
        public readonly List<object> Sent = new List<object>();
        /// <summary>
        /// Keeps the packet object itself, unlike the real connection, which serializes the packet
        /// and sends it over the network. Because Sent holds the reference, later changes to the
        /// object show up in it.
        /// </summary>
        public void SendPacket<T>(T packet) where T : class, new() => Sent.Add(packet);
        public IEnumerable<T> Received<T>() => Sent.OfType<T>();
    }
    public interface INetworkProvider
    {
        void SendPacket<T>(T packet) where T : class, new();
        void SendPacketToPlanet<T>(T packet, int planetId) where T : class, new();
        void SendToMatching<T>(T packet, Predicate<INebulaPlayer> condition) where T : class, new();
    }
}

namespace NebulaAPI.GameState
{
    public interface IMechaData { StorageComponent Inventory { get; } StorageComponent ReactorStorage { get; } StorageComponent WarpStorage { get; } }
    public interface IPlayerData { ushort PlayerId { get; } string Username { get; } int LocalPlanetId { get; } IMechaData Mecha { get; } }
    public interface INebulaPlayer { ushort Id { get; } IPlayerData Data { get; } INebulaConnection Connection { get; } }
    public interface ILocalPlayer { ushort Id { get; } IPlayerData Data { get; } }
    public sealed class ToggleSwitch { public bool Value { get; set; } }
    public interface IFactoryManager { int PacketAuthor { get; set; } ToggleSwitch IsIncomingRequest { get; } int TargetPlanet { get; set; } }
    public interface IMultiplayerSession
    {
        bool IsServer { get; } bool IsClient { get; } bool IsGameLoaded { get; }
        ILocalPlayer LocalPlayer { get; } INetworkProvider Network { get; } IFactoryManager Factories { get; }
    }
}

namespace NebulaAPI.DataStructures
{
    public sealed class ConcurrentPlayerCollection
    {
        internal readonly List<Peer> peers = new List<Peer>();
        public INebulaPlayer Get(INebulaConnection conn, EConnectionStatus status) { lock (peers) return peers.FirstOrDefault(p => p.Connection == conn && p.Status == status); }
        public IEnumerable<IPlayerData> GetAllPlayerData() { lock (peers) return peers.Select(p => (IPlayerData)p.Data).ToArray(); }
    }
}

namespace NebulaAPI
{
    public sealed class MechaData : IMechaData
    {
        public StorageComponent Inventory { get; } = new StorageComponent(40);
        public StorageComponent ReactorStorage { get; } = new StorageComponent(4);
        public StorageComponent WarpStorage { get; } = new StorageComponent(1);
    }
    public sealed class PlayerData : IPlayerData
    {
        public ushort PlayerId { get; set; } public string Username { get; set; } public int LocalPlanetId { get; set; }
        public IMechaData Mecha { get; } = new MechaData();
    }
    /// <summary>A player on another machine, seen through its connection.</summary>
    public sealed class Peer : INebulaPlayer, ILocalPlayer
    {
        public ushort Id => Data.PlayerId;
        public PlayerData Data { get; set; }
        IPlayerData INebulaPlayer.Data => Data; IPlayerData ILocalPlayer.Data => Data;
        public Connection Connection { get; } = new Connection();
        INebulaConnection INebulaPlayer.Connection => Connection;
        public EConnectionStatus Status { get; set; } = EConnectionStatus.Connected;
    }

    internal sealed class FactoryManager : IFactoryManager
    {
        public int PacketAuthor { get; set; } = -1;
        public ToggleSwitch IsIncomingRequest { get; } = new ToggleSwitch();
        public int TargetPlanet { get; set; } = -2;
    }

    /// <summary>The host's network: sends to its players' connections.</summary>
    internal sealed class Server : INetworkProvider
    {
        internal ConcurrentPlayerCollection Players { get; } = new ConcurrentPlayerCollection();
        IEnumerable<Peer> All { get { lock (Players.peers) return Players.peers.ToArray(); } }
        public void SendPacket<T>(T packet) where T : class, new() { foreach (var p in All) p.Connection.SendPacket(packet); }
        public void SendPacketToPlanet<T>(T packet, int planetId) where T : class, new() { foreach (var p in All.Where(p => p.Data.LocalPlanetId == planetId)) p.Connection.SendPacket(packet); }
        public void SendToMatching<T>(T packet, Predicate<INebulaPlayer> condition) where T : class, new() { foreach (var p in All.Where(p => condition(p))) p.Connection.SendPacket(packet); }
    }

    /// <summary>A client's network: everything goes to the server's connection.</summary>
    internal sealed class Client : INetworkProvider
    {
        internal Connection serverConnection = new Connection();
        public void SendPacket<T>(T packet) where T : class, new() => serverConnection.SendPacket(packet);
        public void SendPacketToPlanet<T>(T packet, int planetId) where T : class, new() => serverConnection.SendPacket(packet);
        public void SendToMatching<T>(T packet, Predicate<INebulaPlayer> condition) where T : class, new() => serverConnection.SendPacket(packet);
    }

    internal sealed class Session : IMultiplayerSession
    {
        public bool IsServer { get; set; } public bool IsClient => !IsServer; public bool IsGameLoaded { get; set; }
        public Peer Local { get; set; } public ILocalPlayer LocalPlayer => Local;
        public INetworkProvider Network { get; set; } public IFactoryManager Factories { get; } = new FactoryManager();
    }

    public static class NebulaModAPI
    {
        public static bool IsMultiplayerActive { get; private set; }
        public static IMultiplayerSession MultiplayerSession => session;
        static Session session;
        static readonly Dictionary<Type, object> processors = new Dictionary<Type, object>();
        public static event Action OnMultiplayerGameStarted, OnMultiplayerGameEnded;
        public static event Action<IPlayerData> OnPlayerJoinedGame, OnPlayerLeftGame;
        /// <summary>Nebula's own processors serve its own packets.</summary>
        static NebulaModAPI() { RegisterPackets(typeof(NebulaModAPI).Assembly); }

        /// <summary>Registers every [RegisterPacketProcessor] class of the assembly for its packet type.</summary>
        public static void RegisterPackets(Assembly assembly)
        {
            foreach (var t in assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(RegisterPacketProcessorAttribute), false).Length > 0))
                for (var b = t.BaseType; b != null; b = b.BaseType)
                    if (b.IsGenericType && b.GetGenericTypeDefinition() == typeof(BasePacketProcessor<>)) { processors[b.GetGenericArguments()[0]] = Activator.CreateInstance(t); break; }
        }

        static IEnumerable<IMultiplayerMod> Mods => Chainloader.PluginInfos.Values.Select(i => i.Instance).OfType<IMultiplayerMod>();

        /// <summary>Hosts a multiplayer game with the local player as player 1.</summary>
        public static void Host(string name = "Host")
        {
            session = new Session { IsServer = true, Network = new Server(), Local = new Peer { Data = new PlayerData { PlayerId = 1, Username = name, LocalPlanetId = GameMain.localPlanet?.id ?? 0 } }, IsGameLoaded = true };
            IsMultiplayerActive = true; OnMultiplayerGameStarted?.Invoke();
        }

        /// <summary>
        /// A remote player joins the host: every mod's CheckVersion must accept the client's version,
        /// then the host's settings (Export) go to the player's connection. Returns null when refused.
        /// </summary>
        public static Peer Join(ushort id, string name, int planetId, string clientVersion)
        {
            foreach (var mod in Mods) if (!mod.CheckVersion(mod.Version, clientVersion)) return null;
            var peer = new Peer { Data = new PlayerData { PlayerId = id, Username = name, LocalPlanetId = planetId } };
            foreach (var mod in Mods.OfType<IMultiplayerModWithSettings>())
            {
                var ms = new MemoryStream(); using (var w = new BinaryWriter(ms)) mod.Export(w);
                peer.Connection.Sent.Add(ms.ToArray());
            }
            var players = ((Server)session.Network).Players; lock (players.peers) players.peers.Add(peer);
            OnPlayerJoinedGame?.Invoke(peer.Data);
            return peer;
        }
        public static void Leave(Peer peer)
        {
            var players = ((Server)session.Network).Players; lock (players.peers) players.peers.Remove(peer);
            OnPlayerLeftGame?.Invoke(peer.Data);
        }

        /// <summary>
        /// Joins a host as a client: CheckVersion with the host's version, then each mod's Import of
        /// the host's settings, then the game starts.
        /// </summary>
        public static bool JoinAsClient(ushort id, string hostVersion, byte[] hostSettings)
        {
            foreach (var mod in Mods) if (!mod.CheckVersion(hostVersion, mod.Version)) return false;
            session = new Session { IsServer = false, Network = new Client(), Local = new Peer { Data = new PlayerData { PlayerId = id, Username = "Client", LocalPlanetId = GameMain.localPlanet?.id ?? 0 } } };
            IsMultiplayerActive = true;
            foreach (var mod in Mods.OfType<IMultiplayerModWithSettings>()) using (var r = new BinaryReader(new MemoryStream(hostSettings))) mod.Import(r);
            session.IsGameLoaded = true; OnMultiplayerGameStarted?.Invoke();
            return true;
        }
        /// <summary>The client's link to its server.</summary>
        public static Connection ServerConnection => (session?.Network as Client)?.serverConnection;

        /// <summary>A packet arriving from a connection, handed to its registered processor.</summary>
        public static void Receive<T>(T packet, INebulaConnection from)
        {
            if (!processors.TryGetValue(typeof(T), out var p)) return;
            ((BasePacketProcessor<T>)p).ProcessPacket(packet, from);
        }

        public static void EndGame()
        {
            IsMultiplayerActive = false; session = null; OnMultiplayerGameEnded?.Invoke();
        }
    }
}

namespace NebulaModel.Packets.Factory
{
    public class DestructEntityRequest
    {
        public int PlanetId { get; set; } public int ObjId { get; set; } public int ProtoId { get; set; } public int AuthorId { get; set; }
        public DestructEntityRequest() { }
        public DestructEntityRequest(int planetId, int objId, int protoId, int authorId) { PlanetId = planetId; ObjId = objId; ProtoId = protoId; AuthorId = authorId; }
    }
}

namespace NebulaNetwork.PacketProcessors.Factory
{
    using NebulaModel.Packets.Factory;
    /// <summary>The host dismantles on the request's planet as that player's own dismantle would.</summary>
    public class DestructEntityRequestProcessor : BasePacketProcessor<DestructEntityRequest>
    {
        bool isHost;
        public void Initialize(bool host) { isHost = host; }
        public override void ProcessPacket(DestructEntityRequest packet, INebulaConnection conn)
        {
            var factory = GameMain.galaxy?.PlanetById(packet.PlanetId)?.factory;
            if (!isHost || factory == null) return;
            var f = NebulaAPI.NebulaModAPI.MultiplayerSession.Factories;
            f.TargetPlanet = packet.PlanetId; f.PacketAuthor = packet.AuthorId; f.IsIncomingRequest.Value = true;
            try
            {
                var build = GameMain.mainPlayer.controller.actionBuild;
                build.factory = factory; build.noneTool.factory = factory; GameMain.gpuiManager.specifyPlanet = packet.PlanetId;
                build.DoDismantleObject(packet.ObjId);
            }
            finally { f.IsIncomingRequest.Value = false; }
        }
    }
}

namespace NebulaModel.Packets.Logistics
{
    /// <summary>The host's slots of one station, sent when a client opens its window.</summary>
    public class StationUIInitialSync { public int PlanetId { get; set; } public int StationId { get; set; } public int[] ItemId { get; set; } public int[] ItemCount { get; set; } }
    /// <summary>The host's slots of interstellar stations, StorageLength entries each, one after another.</summary>
    public class ILSArriveStarPlanetResponse { public int[] StationGId { get; set; } public int[] StorageLength { get; set; } public int[] ItemId { get; set; } public int[] ItemCount { get; set; } }
}

namespace NebulaNetwork.PacketProcessors.Logistics
{
    using NebulaModel.Packets.Logistics;
    /// <summary>A client writes the host's items and counts into the station's slots, one slot per entry.</summary>
    [RegisterPacketProcessor]
    public class StationUIInitialSyncProcessor : BasePacketProcessor<StationUIInitialSync>
    {
        public override void ProcessPacket(StationUIInitialSync packet, INebulaConnection conn)
        {
            var station = GameMain.galaxy?.PlanetById(packet.PlanetId)?.factory?.transport?.stationPool[packet.StationId];
            if (station == null) return;
            for (int i = 0; i < packet.ItemId.Length; i++) { station.storage[i].itemId = packet.ItemId[i]; if (packet.ItemCount != null) station.storage[i].count = packet.ItemCount[i]; }
        }
    }
    /// <summary>A client writes each listed interstellar station's slots from the packet's item arrays.</summary>
    [RegisterPacketProcessor]
    public class ILSArriveStarPlanetResponseProcessor : BasePacketProcessor<ILSArriveStarPlanetResponse>
    {
        public override void ProcessPacket(ILSArriveStarPlanetResponse packet, INebulaConnection conn)
        {
            var pool = GameMain.data.galacticTransport.stationPool;
            for (int k = 0, offset = 0; k < packet.StationGId.Length; offset += packet.StorageLength[k++])
            {
                var station = pool[packet.StationGId[k]];
                for (int i = 0; station != null && i < packet.StorageLength[k]; i++) { station.storage[i].itemId = packet.ItemId[offset + i]; station.storage[i].count = packet.ItemCount[offset + i]; }
            }
        }
    }
}
