using System;
using DiscordRPC;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;

namespace BiggerLobbies.Integrations
{
    /// <summary>Rich presence under the game on the player's Discord profile: what they're doing and,
    /// as chosen on the Lobby tab, the party size, who can join and the organisation's name. Sent
    /// when it changes, cleared when turned off.</summary>
    public static class DiscordPresence
    {
        /// <summary>The mod's Discord application, whose name Discord shows above the presence.</summary>
        private const string ApplicationId = "0000000000000000000";

        private static MelonPreferences_Entry<bool> _enabled;
        private static MelonPreferences_Entry<bool> _players;
        private static MelonPreferences_Entry<bool> _lobbyType;
        private static MelonPreferences_Entry<bool> _saveName;
        private static DiscordRpcClient _client;
        /// <summary>
        /// True from Discord's Ready until a connection attempt fails.
        /// </summary>
        private static bool _connected;
        /// <summary>
        /// The presence last handed to Discord, as text; "" once cleared, null to send again.
        /// </summary>
        private static string _sent;
        private static float _nextUpdate;

        public static void Init(MelonPreferences_Category cat)
        {
            _enabled = cat.CreateEntry("DiscordPresence", true, "Discord rich presence",
                "Show what you're doing in the game on your Discord profile while Discord runs on this PC.");
            _players = cat.CreateEntry("DiscordShowPlayers", true, "Discord: player count",
                "Show how many players are in your lobby, out of its size.");
            _lobbyType = cat.CreateEntry("DiscordShowLobbyType", true, "Discord: lobby type",
                "Show who can join your lobby.");
            _saveName = cat.CreateEntry("DiscordShowSaveName", false, "Discord: save name",
                "Show the name of the organisation you're playing. Anyone who can see your profile sees it.");
        }

        public static bool Enabled { get => _enabled?.Value ?? false; set => Set(_enabled, value); }
        public static bool ShowPlayers { get => _players?.Value ?? false; set => Set(_players, value); }
        public static bool ShowLobbyType { get => _lobbyType?.Value ?? false; set => Set(_lobbyType, value); }
        public static bool ShowSaveName { get => _saveName?.Value ?? false; set => Set(_saveName, value); }

        /// <summary>"Connected" while Discord answers.</summary>
        public static string Status => _client == null ? "Off" : _connected ? "Connected" : "Not running";

        private static void Set(MelonPreferences_Entry<bool> entry, bool value)
        {
            if (entry == null || entry.Value == value) return;
            entry.Value = value;
            MelonPreferences.Save();
        }

        /// <summary>Once a second: hand Discord's answers to this thread, then send the presence if it
        /// changed. The client is made on first use and reconnects by itself.</summary>
        public static void Update()
        {
            if (Time.unscaledTime < _nextUpdate) return;
            _nextUpdate = Time.unscaledTime + 1f;
            try
            {
                if (_client == null)
                {
                    if (!Enabled) return;
                    _client = new DiscordRpcClient(ApplicationId, -1, null, false) { SkipIdenticalPresence = false };
                    // A reconnect doesn't restore the presence, so Ready sends it again.
                    _client.OnReady += (_, _) => { _connected = true; _sent = null; };
                    _client.OnConnectionFailed += (_, _) => _connected = false;
                    _client.Initialize();
                }
                _client.Invoke();
                if (!Enabled)
                {
                    if (_sent != "") _client.ClearPresence();
                    _sent = "";
                    return;
                }
                var presence = Build();
                string text = $"{presence.Details}|{presence.State}|{presence.Party?.Size}/{presence.Party?.Max}";
                if (text == _sent) return;
                _client.SetPresence(presence);
                _sent = text;
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Discord presence failed: " + e.Message);
                _nextUpdate = Time.unscaledTime + 30f;
            }
        }

        /// <summary>What the player is doing now, with the parts they chose to show.</summary>
        private static RichPresence Build()
        {
            bool inGame = SceneManager.GetActiveScene().name == "Main";
            bool hosting = HostLobby.TryGet(out var lobby);
            string org = ShowSaveName ? Singleton<LoadManager>.Instance?.ActiveSaveInfo?.OrganisationName : null;
            string doing = inGame && InstanceFinder.IsServer ? "Hosting a game"
                : inGame ? "Playing in a friend's game"
                : hosting ? "Hosting a lobby"
                : HostLobby.Service()?.IsInLobby == true ? "In a friend's lobby"
                : "In the menu";
            var p = new RichPresence { Details = string.IsNullOrEmpty(org) || !inGame ? doing : $"{doing}: {org}" };
            if (hosting && ShowLobbyType) p.State = LobbyPrivacy.Label(LobbyPrivacy.Current);
            if (hosting && ShowPlayers)
                p.Party = new Party { ID = lobby.m_SteamID.ToString(), Size = HostLobby.MemberCount(), Max = LobbySize.MaxPlayers };
            return p;
        }

        /// <summary>On quit: closing the connection takes the presence off the profile.</summary>
        public static void Shutdown()
        {
            try { _client?.Dispose(); }
            catch (Exception e) { MelonLogger.Warning("Couldn't close the Discord connection: " + e.Message); }
            _client = null;
            _connected = false;
        }
    }
}
