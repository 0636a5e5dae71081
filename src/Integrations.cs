/*
 * Wraps Steam and FishNet for the host's lobby tools: reading Steam friends and their presence,
 * loading avatars into UI images, labelling ban lengths, and building the list of connected
 * players that the host can kick or ban. HostPlayers.List turns each remote Player's connection
 * into a Row, with a SteamID from BanList and a ping from the FishySteamworks server socket, then
 * appends test rows. Kick and DisconnectSteamId act on those rows through BanList and KickNotice.
 * Avatars keeps static caches and a pending list, so Show can leave an image grey and Update must
 * be called repeatedly to fill it in once Steam delivers the picture. Steam calls sit inside
 * try/catch, so a failure gives an empty list, Offline, -1 or the raw SteamID instead of an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppSteamworks;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using BiggerLobbies.Utils;

namespace BiggerLobbies.Integrations
{
    // Steam friends, read from the Steam client.
    public static class Friends
    {
        /// <summary>
        /// Result of StateOf: Offline wins over everything, and Playing applies only when the
        /// friend's running game has this game's app ID.
        /// </summary>
        public enum Presence { Offline, Online, Playing }

        /// <summary>
        /// Snapshot taken by List: Online is any persona state other than offline, and InThisGame
        /// means the friend's current game has this game's app ID.
        /// </summary>
        public struct Friend
        {
            public ulong SteamId;
            public string Name;
            public bool Online;
            public bool InThisGame;
        }

        // Sorted: in this game first, then online, then the rest alphabetically.
        public static List<Friend> List()
        {
            var friends = new List<Friend>();
            try
            {
                // The running game's app ID, compared against each friend's game so that only
                // friends in this same game count as InThisGame.
                uint appId = SteamUtils.GetAppID().m_AppId;
                // Only immediate friends are counted, and the same flag is passed to
                // GetFriendByIndex so that the indexes line up with this count.
                int n = SteamFriends.GetFriendCount(EFriendFlags.k_EFriendFlagImmediate);
                for (int i = 0; i < n; i++)
                {
                    var id = SteamFriends.GetFriendByIndex(i, EFriendFlags.k_EFriendFlagImmediate);
                    var state = SteamFriends.GetFriendPersonaState(id);
                    bool inGame = false;
                    // Separate try, so a failure reading one friend's game only leaves InThisGame
                    // false instead of aborting the whole list.
                    try
                    {
                        var info = new FriendGameInfo_t();
                        inGame = SteamFriends.GetFriendGamePlayed(id, ref info) && info.m_gameID.AppID().m_AppId == appId;
                    }
                    catch { }
                    friends.Add(new Friend
                    {
                        SteamId = id.m_SteamID,
                        Name = SteamFriends.GetFriendPersonaName(id) ?? id.m_SteamID.ToString(),
                        Online = state != EPersonaState.k_EPersonaStateOffline,
                        InThisGame = inGame
                    });
                }
            }
            catch (Exception e)
            {
                // Friends read before the failure are kept and still sorted below.
                MelonLogger.Warning("Couldn't read your Steam friends: " + e.Message);
            }
            // Descending order on a bool puts true first. For example, an in-game "zed" sorts
            // before an online "Amy", who sorts before an offline "bob"; ties fall back to a
            // case-insensitive name order.
            return friends.OrderByDescending(f => f.InThisGame)
                          .ThenByDescending(f => f.Online)
                          .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                          .ToList();
        }

        public static Presence StateOf(ulong steamId)
        {
            // Any Steam error is reported as Offline.
            try
            {
                var id = new CSteamID(steamId);
                if (SteamFriends.GetFriendPersonaState(id) == EPersonaState.k_EPersonaStateOffline)
                    return Presence.Offline;
                var info = new FriendGameInfo_t();
                if (SteamFriends.GetFriendGamePlayed(id, ref info)
                    && info.m_gameID.AppID().m_AppId == SteamUtils.GetAppID().m_AppId)
                    return Presence.Playing;
                return Presence.Online;
            }
            catch { return Presence.Offline; }
        }

        // Steam name if Steam has one, otherwise the SteamID.
        public static string NameOf(ulong steamId)
        {
            try
            {
                string n = SteamFriends.GetFriendPersonaName(new CSteamID(steamId));
                // An empty name or the literal "[unknown]" counts as no name, so the caller gets
                // the decimal SteamID instead.
                if (!string.IsNullOrEmpty(n) && n != "[unknown]") return n;
            }
            catch { }
            return steamId.ToString();
        }
    }

    /// <summary>
    /// Loads each SteamID's medium avatar into a Texture2D once and hands it to RawImages, queuing
    /// images whose avatar isn't available yet for Update to retry.
    /// </summary>
    public static class Avatars
    {
        /// <summary>
        /// Textures by SteamID; Get reloads an entry whose native object has been collected.
        /// </summary>
        static readonly Dictionary<ulong, Texture2D> _cache = new Dictionary<ulong, Texture2D>();
        /// <summary>
        /// Makes RequestUserInformation go out at most once per SteamID for the life of the
        /// process, even though Get is retried every half second.
        /// </summary>
        static readonly HashSet<ulong> _requested = new HashSet<ulong>();
        /// <summary>
        /// Images still waiting for an avatar; Update removes an entry once it is applied or once
        /// its image is gone.
        /// </summary>
        static readonly List<(RawImage img, ulong id)> _pending = new List<(RawImage img, ulong id)>();
        /// <summary>
        /// Unscaled time before which Update does nothing, limiting retries to one pass every 0.5
        /// s.
        /// </summary>
        static float _nextTry;

        // Grey until Steam hands the image over, which takes a moment for anyone we haven't cached yet.
        public static void Show(RawImage img, ulong id)
        {
            // Reset first so that a reused row never shows the previous player's avatar while it
            // waits.
            img.color = new Color(0.25f, 0.25f, 0.25f, 1f);
            img.texture = null;
            // SteamID 0, as on a test row built without friends, leaves the image grey and is not
            // queued.
            if (id == 0) return;
            var tex = Get(id);
            if (tex != null) Apply(img, tex);
            else _pending.Add((img, id));
        }

        // Steam images come back with row 0 at the top, Unity's convention is bottom-up.
        static void Apply(RawImage img, Texture2D tex)
        {
            img.texture = tex;
            img.color = Color.white;
            // A height of -1 starting at v = 1 samples the texture upside down, turning Steam's
            // top-down rows the right way up.
            img.uvRect = new Rect(0, 1, 1, -1);
        }

        // Poll for avatars that weren't ready when the row was built.
        public static void Update()
        {
            // unscaledTime keeps the polling going even when timeScale is 0.
            if (_pending.Count == 0 || Time.unscaledTime < _nextTry) return;
            _nextTry = Time.unscaledTime + 0.5f;
            // Walks backwards so that RemoveAt doesn't shift entries not yet visited.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                var (img, id) = _pending[i];
                // Destroyed or collected images are dropped instead of being written to.
                if (img == null || img.WasCollected) { _pending.RemoveAt(i); continue; }
                var tex = Get(id);
                if (tex == null) continue;
                Apply(img, tex);
                _pending.RemoveAt(i);
            }
        }

        static Texture2D Get(ulong id)
        {
            // A cached texture is reused only while both its managed wrapper and its native object
            // are alive.
            if (_cache.TryGetValue(id, out var cached) && cached != null && !cached.WasCollected) return cached;
            try
            {
                var sid = new CSteamID(id);
                int handle = SteamFriends.GetMediumFriendAvatar(sid); // 64px
                // A handle of 0 or below means there is no usable image yet. Steam is asked once
                // to fetch the user's info, and a later Update call retries.
                if (handle <= 0)
                {
                    if (_requested.Add(id)) SteamFriends.RequestUserInformation(sid, false);
                    return null;
                }
                if (!SteamUtils.GetImageSize(handle, out uint w, out uint h) || w == 0 || h == 0) return null;
                // Four bytes per RGBA pixel, so a 64×64 avatar needs 64 * 64 * 4 = 16384 bytes.
                int size = (int)(w * h) * 4;
                var data = new Il2CppStructArray<byte>(size);
                if (!SteamUtils.GetImageRGBA(handle, data, size)) return null;
                var tex = new Texture2D((int)w, (int)h, TextureFormat.RGBA32, false);
                tex.LoadRawTextureData(data);
                tex.Apply();
                // Keeps Unity's unused-asset cleanup from freeing the cached texture while no
                // RawImage references it.
                tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _cache[id] = tex;
                return tex;
            }
            catch { return null; }
        }
    }

    // Ban lengths to choose from.
    public static class BanLength
    {
        /// <summary>
        /// A null length is a permanent ban.
        /// </summary>
        public static readonly (string label, TimeSpan? length)[] Options =
        {
            ("1 hour", TimeSpan.FromHours(1)),
            ("1 day", TimeSpan.FromDays(1)),
            ("1 week", TimeSpan.FromDays(7)),
            ("Permanent", null)
        };

        /// <summary>
        /// An exact match with an option returns that option's label, and null gives "Permanent".
        /// Any other length is shown rounded to whole hours, e.g. 90 minutes gives "2 h" and 36
        /// hours gives "36 h".
        /// </summary>
        public static string Label(TimeSpan? length)
        {
            foreach (var o in Options) if (o.length == length) return o.label;
            return length.HasValue ? string.Format("{0:0} h", length.Value.TotalHours) : "Permanent";
        }
    }

    // The host's own view of who is connected. Rows are built fresh every call.
    public static class HostPlayers
    {
        /// <summary>
        /// One line of the host's player list, either a real remote connection or a test row. Kick
        /// uses ClientId to find the connection again.
        /// </summary>
        public struct Row
        {
            public string Name;
            public ulong SteamId;
            public int Ping;      // ms, -1 when unknown
            public int ClientId;
            public bool Fake;     // DebugFakePlayers, not a real connection
        }

        // Test rows so the list can be checked without real players. Names come from your Steam friends list
        // when there are any. They have no connection, so kicking one does nothing.
        static List<Row> _fakes;
        /// <summary>
        /// Rebuilds the test rows only when the wanted count changes, so their names and SteamIDs
        /// stay stable across calls. With 2 friends and 5 wanted, the names are A, B, "A 2", "B 2",
        /// "A 3", reusing the friends' SteamIDs. ClientIds count down from -1000, so they never
        /// match a real connection.
        /// </summary>
        static void AddFakes(List<Row> rows)
        {
            int want = LobbySize.FakePlayers;
            if (want <= 0) return;
            if (_fakes == null || _fakeCount != want)
            {
                _fakeCount = want;
                _fakes = new List<Row>();
                var friends = Friends.List();
                for (int i = 0; i < want; i++)
                {
                    bool any = friends.Count > 0;
                    var f = any ? friends[i % friends.Count] : default;
                    _fakes.Add(new Row
                    {
                        Name = !any ? "Test player " + (i + 1)
                             : i < friends.Count ? f.Name : f.Name + " " + (i / friends.Count + 1),
                        SteamId = any ? f.SteamId : 0,
                        ClientId = -1000 - i,
                        Fake = true
                    });
                }
            }
            float now = Time.unscaledTime;
            for (int i = 0; i < _fakes.Count; i++)
            {
                // r is a copy of the struct, so the stored row keeps Ping 0 and each call computes
                // it afresh. For i = 1 the base is 30 + 37 = 67, and the noise adds roughly 0 to
                // 25 on top.
                var r = _fakes[i];
                // Pings wander slightly so the refreshing is visible without re-rolling the whole list.
                r.Ping = 30 + (i * 37 % 140) + (int)(Mathf.PerlinNoise(i * 0.7f, now * 0.3f) * 25);
                rows.Add(r);
            }
        }
        /// <summary>
        /// Starts at -1, so the first call with a positive count always builds the list.
        /// </summary>
        static int _fakeCount = -1;

        public static List<Row> List()
        {
            var rows = new List<Row>();
            try
            {
                // Only the server holds the other players' connections, so clients get an empty
                // list.
                if (!InstanceFinder.IsServer) return rows;
                var players = Player.PlayerList;
                if (players == null) return rows;

                // Looked up once per call and shared by every PingOf call in the loop; null just
                // makes every ping -1.
                var server = SteamServer();
                for (int i = 0; i < players.Count; i++)
                {
                    var p = players[i];
                    // Skips the host's own player and any connection belonging to the host's local
                    // client, leaving only remote players.
                    if (p == null || p.IsLocalPlayer) continue;
                    var conn = p.Connection;
                    if (conn == null || conn.IsLocalClient) continue;
                    // The SteamID comes from BanList's mapping by client ID rather than from the
                    // Player. PingOf treats 0 as unknown.
                    ulong sid = BanList.VerifiedSteamId(conn.ClientId);
                    rows.Add(new Row
                    {
                        Name = string.IsNullOrEmpty(p.PlayerName) ? "Unnamed player" : p.PlayerName,
                        SteamId = sid,
                        Ping = PingOf(server, sid),
                        ClientId = conn.ClientId
                    });
                }
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Couldn't read the player list: " + e.Message);
            }
            // Test rows are added in their own try, so a failed player read still shows them, and
            // a failure here keeps the real rows.
            try
            {
                if (InstanceFinder.IsServer) AddFakes(rows);
            }
            catch { }
            return rows;
        }

        // Kicks or bans someone. Returns what to show the host.
        public static string Kick(Row r, bool ban, TimeSpan? length = null, string reason = "")
        {
            // Test rows have no connection to remove, so nothing further is called.
            if (r.Fake) return r.Name + " is a test player (DebugFakePlayers). Nothing to " + (ban ? "ban" : "kick");
            try
            {
                if (ban)
                {
                    // The ban goes through BanList using only the row's SteamId; no connection is
                    // looked up in this branch.
                    BanList.Ban(r.SteamId, r.Name, length, reason);
                    return "Banned " + r.Name + " (" + BanLength.Label(length).ToLowerInvariant() + ")";
                }
                // The connection is looked up again by ClientId because the row may be stale; a
                // missing or inactive one means the player has left.
                var conn = FindConnection(r.ClientId);
                if (conn == null) return r.Name + " has already left";
                // The host's own connection is never kicked, and an empty message is returned.
                if (conn.IsLocalClient) return "";
                KickNotice.Remove(conn, r.SteamId, KickNotice.Kind.Kick);
                Log.Info("Kicked " + r.Name + (r.SteamId != 0 ? " (" + r.SteamId + ")" : ""));
                return "Kicked " + r.Name + ". They can rejoin unless you ban them";
            }
            catch (Exception e)
            {
                return "Couldn't remove " + r.Name + ": " + e.Message;
            }
        }

        // Removes a banned player's connection right now.
        public static void DisconnectSteamId(ulong id, TimeSpan? length = null, string reason = "")
        {
            try
            {
                // A zero id, or running on a peer that isn't the server, does nothing.
                if (id == 0 || !InstanceFinder.IsServer) return;
                var players = Player.PlayerList;
                if (players == null) return;
                for (int i = 0; i < players.Count; i++)
                {
                    var conn = players[i]?.Connection;
                    if (conn == null || conn.IsLocalClient || !conn.IsActive) continue;
                    // Every active remote connection mapped to this SteamID is removed, not just
                    // the first one.
                    if (BanList.VerifiedSteamId(conn.ClientId) != id) continue;
                    KickNotice.Remove(conn, id, KickNotice.Kind.Ban, length, reason);
                    Log.Info(string.Format("Disconnected {0} ({1}): banned", players[i].PlayerName, id));
                }
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Couldn't disconnect banned player: " + e.Message);
            }
        }

        static NetworkConnection FindConnection(int clientId)
        {
            var players = Player.PlayerList;
            if (players == null) return null;
            for (int i = 0; i < players.Count; i++)
            {
                var conn = players[i]?.Connection;
                // Requires IsActive, so a connection that is closing counts as gone.
                if (conn != null && conn.ClientId == clientId && conn.IsActive) return conn;
            }
            return null;
        }

        // The FishySteamworks server socket, also when it sits behind a Multipass transport.
        static Il2CppFishySteamworks.Server.ServerSocket SteamServer()
        {
            try
            {
                var t = InstanceFinder.TransportManager?.Transport;
                if (t == null) return null;
                // TryCast gives null when the transport is not a Multipass, leaving the
                // single-transport case to the direct FishySteamworks check below.
                var multipass = t.TryCast<Il2CppFishNet.Transporting.Multipass.Multipass>();
                if (multipass?._transports != null)
                {
                    for (int i = 0; i < multipass._transports.Count; i++)
                    {
                        var fishy = multipass._transports[i]?.TryCast<Il2CppFishySteamworks.FishySteamworks>();
                        // The first FishySteamworks transport that has a server socket is used.
                        if (fishy?._server != null) return fishy._server;
                    }
                }
                return t.TryCast<Il2CppFishySteamworks.FishySteamworks>()?._server;
            }
            catch { return null; }
        }

        // Ping of a connected Steam player, or -1 when it isn't available.
        static int PingOf(Il2CppFishySteamworks.Server.ServerSocket server, ulong sid)
        {
            if (server == null || sid == 0) return -1;
            try
            {
                // Maps the SteamID to a FishNet connection ID, then that ID to a Steam networking
                // connection handle; a miss at either step gives -1.
                if (!server._steamIds.First.TryGetValue(new CSteamID(sid), out int cid)) return -1;
                if (!server._steamConnections.Second.TryGetValue(cid, out var hconn)) return -1;
                var status = new SteamNetConnectionRealTimeStatus_t { reserved = new Il2CppStructArray<uint>(16) };
                var lanes = new SteamNetConnectionRealTimeLaneStatus_t { reserved = new Il2CppStructArray<uint>(10) };
                // The structs' reserved arrays are allocated before the native call fills them in;
                // a lane count of 0 asks for no per-lane status.
                var r = SteamNetworkingSockets.GetConnectionRealTimeStatus(hconn, ref status, 0, ref lanes);
                return r == EResult.k_EResultOK ? status.m_nPing : -1;
            }
            catch (Exception e)
            {
                // Warns only on the first failure, since PingOf runs for every row on every
                // refresh.
                if (!_pingWarned)
                {
                    _pingWarned = true;
                    MelonLogger.Warning("Couldn't read ping: " + e.Message);
                }
                return -1;
            }
        }
        /// <summary>
        /// Set once and never cleared, so later ping failures stay silent for the rest of the
        /// session.
        /// </summary>
        static bool _pingWarned;
    }
}
