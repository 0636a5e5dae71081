// Stand-in for FishNet (Il2CppFishNet) and its Steam transport FishySteamworks
// (Il2CppFishySteamworks): a server with a table of client connections, and a Steam server socket
// that refuses connections past its maximum, as the game's transport does at its usual 4.
using System;
using System.Linq;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing.Server;
using Il2CppFishNet.Managing.Transporting;
using Il2CppSteamworks;
using StandIns;
using UnityEngine;

namespace Il2CppFishNet
{
    public static class InstanceFinder
    {
        internal static ServerManager _server;
        internal static TransportManager _transport;

        public static bool IsServer => _server != null && _server.Started;
        public static ServerManager ServerManager => _server;
        public static TransportManager TransportManager => _transport;
    }
}

namespace Il2CppFishNet.Connection
{
    public class NetworkConnection : Il2CppSystem.Object
    {
        internal ServerManager _manager;

        public int ClientId { get; internal set; }
        public bool IsActive { get; internal set; } = true;
        public bool IsLocalClient { get; internal set; }
        public bool Authenticated { get; internal set; }
        /// <summary>Stand-in: the Steam account on the other end of the connection.</summary>
        public ulong RemoteSteamId { get; internal set; }

        /// <summary>Ends the connection; the server then hears that it stopped.</summary>
        public void Disconnect(bool immediately)
        {
            // The immediately argument is ignored, so the connection stops at once either way,
            // while FishNet with false lets pending data go out first.
            if (!IsActive) return;
            IsActive = false;
            Console.WriteLine($"[fishnet] connection {ClientId} disconnected");
            _manager?.Transport_OnRemoteConnectionState(
                new Transporting.RemoteConnectionStateArgs(Transporting.RemoteConnectionState.Stopped, ClientId));
        }
    }
}

namespace Il2CppFishNet.Transporting
{
    public enum RemoteConnectionState { Stopped = 0, Started = 2 }

    public struct RemoteConnectionStateArgs
    {
        public RemoteConnectionState ConnectionState;
        public int ConnectionId;

        public RemoteConnectionStateArgs(RemoteConnectionState connectionState, int connectionId)
        {
            ConnectionState = connectionState;
            ConnectionId = connectionId;
        }
    }

    public abstract class Transport : MonoBehaviour { }
}

namespace Il2CppFishNet.Transporting.Multipass
{
    public class Multipass : Transporting.Transport
    {
        public Il2CppSystem.Collections.Generic.List<Transporting.Transport> _transports = new Il2CppSystem.Collections.Generic.List<Transporting.Transport>();
    }
}

namespace Il2CppFishNet.Managing.Transporting
{
    public class TransportManager : MonoBehaviour
    {
        public Il2CppFishNet.Transporting.Transport Transport { get; set; }
    }
}

namespace Il2CppFishNet.Managing.Server
{
    public class ServerManager : MonoBehaviour
    {
        private int _nextClientId;

        public Il2CppSystem.Collections.Generic.Dictionary<int, NetworkConnection> Clients { get; } = new Il2CppSystem.Collections.Generic.Dictionary<int, NetworkConnection>();
        public bool Started { get; private set; }
        /// <summary>Stand-in: the connection just accepted, for the game to log in.</summary>
        public event Action<NetworkConnection> Connected;
        /// <summary>Stand-in: a connection that stopped, after the server forgot it.</summary>
        public event Action<NetworkConnection> Stopped;

        public void StartServer()
        {
            Started = true;
            _nextClientId = 0;
            Steamworks()?.StartServer();
            Console.WriteLine("[fishnet] server started");
        }

        public void StopServer()
        {
            if (!Started) return;
            for (int id = 0; id < _nextClientId; id++)
                if (Clients.TryGetValue(id, out var c)) c.Disconnect(true);
            Started = false;
            Steamworks()?.StopServer();
            Console.WriteLine("[fishnet] server stopped");
        }

        /// <summary>The host's own client, which doesn't go through Steam.</summary>
        public NetworkConnection ConnectLocal(ulong steamId) => Add(steamId, true);

        /// <summary>A remote player connects through the Steam transport; null when it refuses.</summary>
        public NetworkConnection ConnectRemote(ulong steamId, int ping)
        {
            var socket = Steamworks()?._server;
            if (!Started || socket == null) return null;
            var conn = Add(steamId, false);
            if (!socket.Accept(steamId, conn.ClientId, ping)) { Clients.Remove(conn.ClientId); return null; }
            Console.WriteLine($"[fishnet] connection {conn.ClientId} started ({Steam.NameOf(steamId)})");
            Connected?.Invoke(conn);
            return conn;
        }

        public NetworkConnection ConnectionOf(ulong steamId)
        {
            for (int id = 0; id < _nextClientId; id++)
                if (Clients.TryGetValue(id, out var c) && c.IsActive && c.RemoteSteamId == steamId && !c.IsLocalClient) return c;
            return null;
        }

        private NetworkConnection Add(ulong steamId, bool local)
        {
            var conn = new NetworkConnection { ClientId = _nextClientId++, IsLocalClient = local, RemoteSteamId = steamId, _manager = this };
            Clients[conn.ClientId] = conn;
            return conn;
        }

        /// <summary>The transport reports a remote connection starting or stopping.</summary>
        public void Transport_OnRemoteConnectionState(Il2CppFishNet.Transporting.RemoteConnectionStateArgs args)
        {
            // Only Stopped is handled and a Started report is dropped, whereas FishNet's
            // ServerManager adds a client connection for it; here connections are made only by
            // ConnectLocal and ConnectRemote.
            if (args.ConnectionState != Il2CppFishNet.Transporting.RemoteConnectionState.Stopped) return;
            if (!Clients.TryGetValue(args.ConnectionId, out var conn)) return;
            conn.IsActive = false;
            Clients.Remove(args.ConnectionId);
            Steamworks()?._server?.Drop(args.ConnectionId);
            Stopped?.Invoke(conn);
        }

        private static Il2CppFishySteamworks.FishySteamworks Steamworks()
        {
            var t = InstanceFinder.TransportManager?.Transport;
            var multi = t as Il2CppFishNet.Transporting.Multipass.Multipass;
            if (multi == null) return t as Il2CppFishySteamworks.FishySteamworks;
            for (int i = 0; i < multi._transports.Count; i++)
                if (multi._transports[i] is Il2CppFishySteamworks.FishySteamworks f) return f;
            return null;
        }
    }
}

namespace Il2CppFishySteamworks
{
    public class BidirectionalDictionary<T1, T2>
    {
        public Il2CppSystem.Collections.Generic.Dictionary<T1, T2> First { get; } = new Il2CppSystem.Collections.Generic.Dictionary<T1, T2>();
        public Il2CppSystem.Collections.Generic.Dictionary<T2, T1> Second { get; } = new Il2CppSystem.Collections.Generic.Dictionary<T2, T1>();

        public void Add(T1 a, T2 b) { First[a] = b; Second[b] = a; }

        public void RemoveSecond(T2 b)
        {
            if (Second.TryGetValue(b, out var a)) First.Remove(a);
            Second.Remove(b);
        }
    }

    public class FishySteamworks : Il2CppFishNet.Transporting.Transport
    {
        /// <summary>The game sets 4; the server socket takes it when it starts.</summary>
        public ushort _maximumClients = 4;
        public Server.ServerSocket _server;

        public void SetMaximumClients(int value)
        {
            _maximumClients = (ushort)Math.Clamp(value, 0, ushort.MaxValue);
            _server?.SetMaximumClients(value);
        }

        internal void StartServer() => _server = new Server.ServerSocket(_maximumClients);

        internal void StopServer() => _server = null;
    }
}

namespace Il2CppFishySteamworks.Server
{
    public class ServerSocket
    {
        private static uint _nextHandle = 100;
        private int _maximumClients;

        public BidirectionalDictionary<CSteamID, int> _steamIds = new BidirectionalDictionary<CSteamID, int>();
        public BidirectionalDictionary<HSteamNetConnection, int> _steamConnections = new BidirectionalDictionary<HSteamNetConnection, int>();

        public ServerSocket(int maximumClients) => _maximumClients = maximumClients;

        public void SetMaximumClients(int value) => _maximumClients = Math.Max(0, value);
        public int GetMaximumClients() => _maximumClients;

        /// <summary>Takes a Steam connection unless the server is already at its maximum.</summary>
        internal bool Accept(ulong steamId, int connectionId, int ping)
        {
            if (_steamIds.First.Count >= _maximumClients)
            {
                Steam.Print($"server full ({_maximumClients}): {Steam.NameOf(steamId)} refused");
                return false;
            }
            var handle = new HSteamNetConnection(_nextHandle++);
            _steamIds.Add(new CSteamID(steamId), connectionId);
            _steamConnections.Add(handle, connectionId);
            Steam.Pings[handle.m_HSteamNetConnection] = ping;
            return true;
        }

        internal void Drop(int connectionId)
        {
            if (_steamConnections.Second.TryGetValue(connectionId, out var h)) Steam.Pings.Remove(h.m_HSteamNetConnection);
            _steamIds.RemoveSecond(connectionId);
            _steamConnections.RemoveSecond(connectionId);
        }
    }
}
