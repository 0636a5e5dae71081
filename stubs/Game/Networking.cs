// Stand-in for the game's networking (Il2CppScheduleOne.Networking): the Lobby and its Steam lobby
// service, which asks Steam for a friends-only lobby of the game's 4 players, keeps the member list
// and handles the lobby's callbacks, and the FishNet login over Steam.
using System;
using System.Linq;
using System.Text;
using Il2CppFishNet.Connection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Platform;
using Il2CppScheduleOne.UI.Multiplayer;
using Il2CppSteamworks;
using StandIns;
using UnityEngine;

namespace Il2CppScheduleOne.Networking
{
    public abstract class LobbyService : Il2CppSystem.Object { }

    public class Lobby : Singleton<Lobby>
    {
        public LobbyService _lobbyService;

        private SteamLobbyService Service => _lobbyService?.TryCast<SteamLobbyService>();
        public bool IsInLobby => Service?.IsInLobby ?? false;
        public int PlayerCount => Service?.PlayerCount ?? 0;

        public override void Awake()
        {
            base.Awake();
            DontDestroyOnLoad(gameObject);
        }

        public void Start() => CreateLobbyService();

        public void CreateLobbyService()
        {
            var service = new SteamLobbyService();
            _lobbyService = service;
            service.Initialize();
        }

        public void CreateLobby() => Service?.CreateLobby(4);
        public void LeaveLobby() => Service?.LeaveLobby();

        public void TryOpenInviteInterface()
        {
            // Only creates a lobby if there is none and then logs a line; Steam's invite dialog is
            // not opened here, unlike the game, which shows it.
            if (!IsInLobby) CreateLobby();
            Steam.Print("invite overlay opened");
        }

        public void SendLobbyMessage(string message) => Service?.SendMessage(message);
        public void SetLobbyData(string key, string value) => Service?.SetLobbyData(key, value);

        /// <summary>Tells the lobby screen that the members changed.</summary>
        internal static void Changed()
        {
            foreach (var screen in FindObjectsOfType<LobbyInterface>(false)) screen.UpdatePlayers();
        }
    }

    public class SteamLobbyService : LobbyService
    {
        public CSteamID _lobbySteamID;
        public Il2CppStructArray<CSteamID> _players = new Il2CppStructArray<CSteamID>(0);

        public bool IsInLobby { get; private set; }
        public bool IsHost => IsInLobby && SteamMatchmaking.GetLobbyOwner(_lobbySteamID).m_SteamID == SteamUser.GetSteamID().m_SteamID;
        public int PlayerCount => _players.Count(p => p.m_SteamID != 0);

        public void Initialize()
        {
            Steam.LobbyCreated += OnLobbyCreated;
            Steam.LobbyEntered += OnLobbyEntered;
            Steam.LobbyChatUpdated += PlayerEnterOrLeave;
            Steam.LobbyChatMessage += OnLobbyChatMessage;
        }

        public void CreateLobby(int maxPlayers) =>
            SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, maxPlayers);

        public void JoinLobby(CSteamID lobby) => SteamMatchmaking.JoinLobby(lobby);

        public void LeaveLobby()
        {
            if (!IsInLobby) return;
            SteamMatchmaking.LeaveLobby(_lobbySteamID);
            IsInLobby = false;
            _lobbySteamID = default;
            _players = new Il2CppStructArray<CSteamID>(0);
            Lobby.Changed();
        }

        public void OnLobbyCreated(LobbyCreated_t result)
        {
            if (result.m_eResult == EResult.k_EResultOK) _lobbySteamID = new CSteamID(result.m_ulSteamIDLobby);
            else Console.WriteLine($"[game] couldn't create a lobby: {result.m_eResult}");
        }

        public void OnLobbyEntered(LobbyEnter_t result)
        {
            if (result.m_EChatRoomEnterResponse != (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
            {
                Console.WriteLine($"[game] couldn't enter lobby {result.m_ulSteamIDLobby}: {(EChatRoomEnterResponse)result.m_EChatRoomEnterResponse}");
                return;
            }
            _lobbySteamID = new CSteamID(result.m_ulSteamIDLobby);
            _hostId = SteamMatchmaking.GetLobbyOwner(_lobbySteamID).m_SteamID;
            IsInLobby = true;
            UpdateLobbyMembers();
            Lobby.Changed();
        }

        public void PlayerEnterOrLeave(LobbyChatUpdate_t result)
        {
            if (!IsInLobby || result.m_ulSteamIDLobby != _lobbySteamID.m_SteamID) return;
            UpdateLobbyMembers();
            Lobby.Changed();
            bool left = (result.m_rgfChatMemberStateChange & (uint)EChatMemberStateChange.k_EChatMemberStateChangeEntered) == 0;
            if (left && result.m_ulSteamIDUserChanged == _hostId && _hostId != SteamUser.GetSteamID().m_SteamID)
                Singleton<LoadManager>.Instance?.HostLeft();
        }

        /// <summary>The host's "ready" tells a client the game is up and it can connect.</summary>
        public void OnLobbyChatMessage(LobbyChatMsg_t result)
        {
            var buf = new Il2CppStructArray<byte>(4096);
            int n = SteamMatchmaking.GetLobbyChatEntry(_lobbySteamID, (int)result.m_iChatID, out CSteamID sender, buf, buf.Length, out EChatEntryType _);
            string text = Encoding.UTF8.GetString(buf.Take(n).ToArray()).TrimEnd('\0');
            if (text == "ready" && !IsHost && sender.m_SteamID == SteamMatchmaking.GetLobbyOwner(_lobbySteamID).m_SteamID)
                Singleton<LoadManager>.Instance?.LoadAsClient(Steam.NameOf(sender.m_SteamID));
        }

        /// <summary>
        /// Who owned the lobby when this machine entered it.
        /// </summary>
        private ulong _hostId;

        public void UpdateLobbyMembers()
        {
            int n = IsInLobby ? SteamMatchmaking.GetNumLobbyMembers(_lobbySteamID) : 0;
            _players = new Il2CppStructArray<CSteamID>(n);
            for (int i = 0; i < n; i++) _players[i] = SteamMatchmaking.GetLobbyMemberByIndex(_lobbySteamID, i);
        }

        public void SetLobbyData(string key, string value) => SteamMatchmaking.SetLobbyData(_lobbySteamID, key, value);

        public void SendMessage(string message)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(message + "\0");
            SteamMatchmaking.SendLobbyChatMsg(_lobbySteamID, new Il2CppStructArray<byte>(bytes), bytes.Length);
        }
    }

    /// <summary>The host's side of the login: a joining player's connection sends its Steam ticket.</summary>
    public class FishNetSteamAuthenticator : MonoBehaviour
    {
        public void OnSteamAuthBroadcast(NetworkConnection conn, SteamSessionAuthTicket auth)
        {
            var result = PlatformAuth.BeginAuthSession(auth);
            if (result != EBeginAuthSessionResult.k_EBeginAuthSessionResultOK)
            {
                Console.WriteLine($"[game] login of {auth.SteamId} on connection {conn.ClientId} failed: {result}");
                conn.Authenticated = false;
                SendAuthenticationResponse(conn, false);
                return;
            }
            if (!conn.IsLocalClient && !PlatformFriends.IsLocalPlayerFriendsWith(auth.SteamId))
            {
                Console.WriteLine($"[game] {Steam.NameOf(auth.SteamId)} isn't your Steam friend; refused");
                SendAuthenticationResponse(conn, false);
                conn.Disconnect(true);
                return;
            }
            conn.Authenticated = true;
            SendAuthenticationResponse(conn, true);
            Game.Spawn(conn, auth.SteamId);
        }

        /// <summary>
        /// Only logs the result; unlike the game, no response is sent to the client's connection.
        /// </summary>
        public void SendAuthenticationResponse(NetworkConnection conn, bool authenticated) =>
            Console.WriteLine($"[game] connection {conn.ClientId}: login {(authenticated ? "accepted" : "refused")}");
    }
}
