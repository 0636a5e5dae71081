using System;
using System.Collections.Generic;
using System.Linq;
using BiggerLobbies.Utils;
using Il2CppFishNet.Connection;
using MelonLoader;
using UnityEngine;

namespace BiggerLobbies.Integrations
{
    /// <summary>
    /// The list lives in memory only; only the on/off switch is saved, so every game starts with it
    /// empty.
    /// </summary>
    public static class Whitelist
    {
        private static readonly List<BanList.Entry> _allowed = new List<BanList.Entry>();
        private static readonly Dictionary<ulong, float> _lastRefusedLog = new Dictionary<ulong, float>();
        private static MelonPreferences_Entry<bool> _enabled;

        public static bool Enabled => _enabled?.Value ?? false;
        /// <summary>
        /// Returns a new list sorted by friend state (highest first), then by name ignoring case.
        /// Callers can't change _allowed through it.
        /// </summary>
        public static IReadOnlyList<BanList.Entry> Players =>
            _allowed.OrderByDescending(e => Friends.StateOf(e.SteamId)).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();

        public static void Init(MelonPreferences_Category cat)
        {
            _enabled = cat.CreateEntry("WhitelistEnabled", false,
                "Whitelist",
                "When true, only players you add to the whitelist in Host settings can join. The list starts empty every time you start the game.");
            if (Enabled) Log.Info("Whitelist is on: only players you add in Host settings can join, and the list starts empty");
        }

        /// <summary>Switch the whitelist without changing who's on it</summary>
        public static void SetEnabled(bool on)
        {
            // Before Init or when nothing changes, this neither saves nor logs.
            if (_enabled == null || _enabled.Value == on) return;
            _enabled.Value = on;
            MelonPreferences.Save();
            Log.Info(on ? "Whitelist turned on" : "Whitelist turned off");
        }

        /// <summary>Say something obvious when the whitelist goes live with nobody on it, so nobody is left wondering why nobody joins</summary>
        public static void WarnIfEmpty()
        {
            if (Enabled && _allowed.Count == 0)
                MelonLogger.Warning("Whitelist is on and empty: nobody else can join until you add players in Host settings (pause menu or F6)");
        }

        public static bool Contains(ulong id) => _allowed.Any(e => e.SteamId == id);
        public static bool Add(ulong id, string name)
        {
            // Banned and zero IDs are refused. An ID already listed returns true and keeps its
            // earlier name.
            if (id == 0 || BanList.IsBanned(id)) return false;
            if (Contains(id)) return true;
            _allowed.Add(new BanList.Entry(id, name ?? ""));
            Log.Info($"Whitelisted {name} ({id}) for this session");
            return true;
        }

        /// <summary>Take a crew on as the whitelist, replacing any who was on it by hand. Skips anyone banned and repeats.</summary>
        public static int Replace(IEnumerable<BanList.Entry> members)
        {
            // Cleared first, so a crew with no usable members leaves the whitelist empty.
            _allowed.Clear();
            int added = 0;
            foreach (var m in members)
            {
                // Contains checks the list being filled, so repeats within members are skipped.
                if (m.SteamId == 0 || BanList.IsBanned(m.SteamId) || Contains(m.SteamId)) continue;
                _allowed.Add(new BanList.Entry(m.SteamId, m.Name ?? ""));
                added++;
            }
            return added;
        }

        public static void Remove(ulong id)
        {
            if (_allowed.RemoveAll(e => e.SteamId == id) > 0)
                Log.Info($"Removed {id} from the whitelist");
        }

        /// <summary>Drops a connection that isn't on the whitelist. Returns true
        /// if it was refused. Called from the host login hook; for a
        /// mid-session join the host's HostPlayers.EnforceWhitelist does
        /// the same, since the late message can't be stopped in time.</summary>
        public static bool RejectIfNotListed(NetworkConnection conn, ulong steamId)
        {
            // With the whitelist off everyone passes. The host and an unknown ID (0) always pass.
            if (!Enabled || steamId == 0 || steamId == BanList.HostSteamId() || Contains(steamId)) return false;
            var now = Time.realtimeSinceStartup;
            if (!_lastRefusedLog.TryGetValue(steamId, out var last) || now - last > 60f)
            {
                _lastRefusedLog[steamId] = now;
                Log.Info($"Refused {Friends.NameOf(steamId)} ({steamId}): not on the whitelist");
            }
            KickNotice.Remove(conn, steamId, KickNotice.Kind.Whitelist, null, "", conn.Authenticated ? KickNotice.DisconnectDelay : KickNotice.QuickDelay);
            return true;
        }
    }
}
