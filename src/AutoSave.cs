using System;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using BiggerLobbies.Utils;

namespace BiggerLobbies.Integrations
{
    // Creates the settings category and runs two autosaves. They only run while hosting:
    // in a co-op session the host is where the true game state lives.
    //  World: the game's normal save once AutoSaveMinutes have passed since the last save.
    //  Players: each client's money, inventory and position every PlayerSaveSeconds.
    public static class AutoSave
    {
        static MelonPreferences_Category _cat;
        static MelonPreferences_Entry<bool> _enabled;
        static MelonPreferences_Entry<int> _minutes;
        static MelonPreferences_Entry<bool> _playerSaveEnabled;
        static MelonPreferences_Entry<int> _playerSaveSeconds;
        static float _nextCheck;
        static float _nextPlayerSave;

        /// <summary>
        /// Creates the one "BiggerLobbies" category every other module's Init receives, so this
        /// must run before any of them.
        /// </summary>
        public static void Init()
        {
            _cat = MelonPreferences.CreateCategory("BiggerLobbies");
            Log.Init(_cat);
            LobbySize.Init(_cat);
            DebugDummies.Init(_cat);
            LobbyPrivacy.Init(_cat);
            BanList.Init(_cat);
            Whitelist.Init(_cat);
            Crews.Init(_cat);
            ModHandshake.Init(_cat);
            DiscordPresence.Init(_cat);
            HostSettingsMenu.Init(_cat);
            _enabled = _cat.CreateEntry("AutoSaveEnabled", true, "Host autosave enabled",
                "As host, periodically run the game's normal save so a crash doesn't lose progress since the last sleep.");
            _minutes = _cat.CreateEntry("AutoSaveMinutes", 5, "Autosave interval (minutes)");
            _playerSaveEnabled = _cat.CreateEntry("PlayerSaveEnabled", true, "Client player saves enabled",
                "As host, save each connected client's money, inventory and position more often than the full autosave.");
            _playerSaveSeconds = _cat.CreateEntry("PlayerSaveSeconds", 30, "Client player save interval (seconds)");
            GrowSyncFix.Init(_cat);
            LateJoinFix.Init(_cat);
            AlwaysHostLobby.Init(_cat);
        }

        /// <summary>
        /// Before Init, getters return defaults and setters do nothing. Setters clamp (1–60 min,
        /// 10–300 s), but getters only enforce the floor, so a larger value edited into the prefs
        /// file is used as is. For example, a stored 5 seconds reads back as 10.
        /// </summary>
        public static bool WorldEnabled { get => _enabled?.Value ?? false; set { if (_enabled != null) _enabled.Value = value; } }
        public static int WorldMinutes { get => Math.Max(1, _minutes?.Value ?? 5); set { if (_minutes != null) _minutes.Value = Math.Clamp(value, 1, 60); } }
        public static bool PlayersEnabled { get => _playerSaveEnabled?.Value ?? false; set { if (_playerSaveEnabled != null) _playerSaveEnabled.Value = value; } }
        public static int PlayerSeconds { get => Math.Max(10, _playerSaveSeconds?.Value ?? 30); set { if (_playerSaveSeconds != null) _playerSaveSeconds.Value = Math.Clamp(value, 10, 300); } }

        /// <summary>
        /// The host is the server in the "Main" scene. In menus there is no world to save.
        /// </summary>
        static bool Hosting() => SceneManager.GetActiveScene().name == "Main" && InstanceFinder.IsServer;

        // How long since this host last completed any save (its own autosave or the game's own event save).
        public static float? SecondsSinceLastSave()
        {
            // Returns null when not hosting, when there's no SaveManager, or on any error.
            try
            {
                if (!Hosting()) return null;
                var save = Singleton<SaveManager>.Instance;
                return save != null ? (float?)save.SecondsSinceLastSave : null;
            }
            catch { return null; }
        }

        // Saves now if it's safe: a host already in a save, not mid-save, and not while a bed sleep is
        // running (a fresh save then would be the same day). Returns a message for the host.
        public static string SaveNow()
        {
            try
            {
                if (!Hosting()) return "Load a save as host to save";
                var save = Singleton<SaveManager>.Instance;
                if (save == null) return "The game isn't ready to save";
                if (save.IsSaving) return "Already saving";
                var sleep = NetworkSingleton<SleepController>.Instance;
                if (sleep != null && sleep.IsSleepInProgress) return "Can't save while everyone's sleeping";
                save.Save();
                return "Saved";
            }
            catch (Exception e) { MelonLogger.Error($"Save now failed: {e}"); return "Save failed. See the log"; }
        }

        public static void Update()
        {
            // Real time, so pausing or time scale doesn't stretch the interval. Runs at most every
            // 5 s, and backs off 60 s after an error.
            float now = Time.realtimeSinceStartup;
            if (now < _nextCheck) return;
            _nextCheck = now + 5f;
            try
            {
                if (SceneManager.GetActiveScene().name != "Main") { _remoteCodes.Clear(); return; }
                if (!InstanceFinder.IsServer) return; // clients save themselves
                var save = Singleton<SaveManager>.Instance;
                if (save == null || save.IsSaving) return;
                var sleep = NetworkSingleton<SleepController>.Instance;
                if (sleep != null && sleep.IsSleepInProgress) return; // mid-sleep save = same day

                // A player left: save now so their state isn't lost to a crash.
                if (ClientLeft()) { Log.Info("A player left; saving now"); save.Save(); return; }
                if (TryFullSave(save)) return;
                TrySavePlayers(now);
            }
            catch (Exception e) { MelonLogger.Error($"Autosave failed: {e}"); _nextCheck = now + 60f; }
        }

        // Did a remote client leave since the last tick?
        static readonly System.Collections.Generic.HashSet<string> _remoteCodes = new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// Only departures count. Joins just refresh the snapshot. The first run starts from an
        /// empty set (cleared outside Main), so it never reports a leave. Duplicate codes collapse in the set.
        /// </summary>
        static bool ClientLeft()
        {
            if (_enabled == null || !_enabled.Value) return false;   // gated by the same toggle as autosave
            var list = Player.PlayerList;
            if (list == null) return false;
            var seen = new System.Collections.Generic.HashSet<string>();
            for (int j = 0; j < list.Count; j++)
            {
                var p = list[j];
                // IL2CPP: compare to null before touching members
                if (p == null || p.IsLocalPlayer || string.IsNullOrEmpty(p.PlayerCode)) continue;
                seen.Add(p.PlayerCode);
            }
            bool left = false;
            foreach (var code in _remoteCodes) if (!seen.Contains(code)) { left = true; break; }
            _remoteCodes.Clear();
            _remoteCodes.UnionWith(seen);
            return left;
        }

        static bool TryFullSave(SaveManager save)
        {
            if (_enabled == null || !_enabled.Value) return false;
            // For example, 5 minutes gives 300 s since the last save of any kind.
            float dueInSeconds = Math.Max(1, _minutes.Value) * 60f;
            if (save.SecondsSinceLastSave < dueInSeconds) return false;
            Log.Info($"Autosaving (last save {save.SecondsSinceLastSave / 60f:0.0} min ago)");
            save.Save();
            return true;
        }

        // Rate-limited save of each connected remote player.
        static void TrySavePlayers(float now)
        {
            if (_playerSaveEnabled == null || !_playerSaveEnabled.Value) return;
            if (now < _nextPlayerSave) return;
            // The next slot is booked before the checks, so a missing PlayerManager or list also
            // waits a full interval rather than retrying every 5 s.
            _nextPlayerSave = now + Math.Max(10, _playerSaveSeconds.Value);
            var pm = Singleton<PlayerManager>.Instance;
            var list = Player.PlayerList;
            if (pm == null || list == null) return;
            int count = 0;
            for (int i = 0; i < list.Count; i++)
            {
                var p = list[i];
                // IL2CPP: compare to null before touching members
                if (p == null || p.IsLocalPlayer || string.IsNullOrEmpty(p.PlayerCode)) continue;
                // Each player is tried separately, so one failure doesn't stop the rest. A failed
                // save isn't counted.
                try { pm.SavePlayer(p); count++; }
                catch (Exception e) { MelonLogger.Error($"Saving player {p.PlayerCode} failed: {e}"); }
            }
            // Logs only when the count changes. The -1 start makes the first non-zero count log. A
            // drop to 0 updates silently.
            if (count != _lastPlayerCount)
            {
                if (count > 0) Log.Info($"Saving {count} connected player(s) every {Math.Max(10, _playerSaveSeconds.Value)} s");
                _lastPlayerCount = count;
            }
        }

        static int _lastPlayerCount = -1;
    }
}
