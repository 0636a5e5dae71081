using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BiggerLobbies.Utils;
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using MelonLoader;
using UnityEngine;

namespace BiggerLobbies.Integrations
{
    /// <summary>
    /// Bans are kept in memory and mirrored into the BannedPlayers setting. Every change goes
    /// through Store, which rewrites the whole line and saves.
    /// </summary>
    public static class BanList
    {
        private static readonly List<Entry> _bans = new List<Entry>();
        /// <summary>
        /// Maps a connection's client id to the Steam ID it logged in with. An entry stays until
        /// ForgetLogin removes it.
        /// </summary>
        private static readonly Dictionary<int, ulong> _verified = new Dictionary<int, ulong>();
        /// <summary>
        /// Seconds since startup when each player's last refusal was logged, so refusals are logged
        /// at most once a minute.
        /// </summary>
        private static readonly Dictionary<ulong, float> _lastRefusedLog = new Dictionary<ulong, float>();

        public readonly struct Entry
        {
            public readonly ulong SteamId;
            public readonly string Name;
            public readonly DateTime? Until;
            public readonly string Reason;
            public Entry(ulong steamId, string name, DateTime? until = null, string reason = "")
            {
                SteamId = steamId;
                Name = name;
                Until = until;
                Reason = reason ?? "";
            }

            public bool Permanent => !Until.HasValue;
        }

        private static MelonPreferences_Entry<string> _entry;

        /// <summary>
        /// Reading this prunes ended bans first, which can rewrite and save the setting.
        /// </summary>
        public static IReadOnlyList<Entry> Bans => Prune();

        public static void Init(MelonPreferences_Category cat)
        {
            _entry = cat.CreateEntry("BannedPlayers", "",
                "Banned players",
                "Steam IDs that can't join your games, separated by commas. " +
                "A name in round brackets and a reason in square brackets are just reminders; " +
                "'until' and a UTC time make the ban end then. " +
                "Easiest to manage in Host settings.",
                false, false, null, null);
            // Parsing the new setting first means that on a duplicate ID its entry wins, because
            // the merge below only adds IDs not yet present.
            Parse(_entry.Value);

            // The ban list is new; entries saved earlier went into the Blacklist string
            var old = cat.CreateEntry<string>("Blacklist", "",
                "Blacklist (old)", "Moved to BannedPlayers.", true);
            if (!string.IsNullOrWhiteSpace(old.Value))
            {
                int before = _bans.Count;
                foreach (var e in ParseList(old.Value))
                    if (_bans.All(b => b.SteamId != e.SteamId))
                        _bans.Add(e);
                // The old value is cleared before Store so one save persists both settings and the
                // merge never runs twice.
                old.Value = "";
                Store();
                Log.Info($"Moved {_bans.Count - before} ban(s) from the old Blacklist setting to BannedPlayers");
            }

            // Bans that ended while the game was closed are dropped before the count is logged.
            Prune();
            if (_bans.Count > 0) Log.Info($"Banned players: {_bans.Count}");
        }

        private static void Parse(string raw)
        {
            _bans.Clear();
            _bans.AddRange(ParseList(raw));
        }

        /// <summary>
        /// Each comma-separated token reads "id (name) [reason] until yyyy-MM-ddTHH:mm:ssZ", and
        /// every part after the id is optional. Empty tokens are skipped silently. Tokens without a
        /// leading nonzero id are skipped with a warning. On a repeated id the first token wins.
        /// </summary>
        private static List<Entry> ParseList(string raw)
        {
            var result = new List<Entry>();
            if (string.IsNullOrWhiteSpace(raw)) return result;
            foreach (var token in raw.Split(','))
            {
                string t = token.Trim();
                int i = 0;
                while (i < t.Length && char.IsDigit(t[i])) i++;
                // A digit run too long for a ulong fails TryParse and is skipped like a missing
                // id.
                if (i == 0 || !ulong.TryParse(t.Substring(0, i), out ulong id) || id == 0)
                {
                    if (t.Length > 0) MelonLogger.Warning($"Banned players: '{t}' doesn't start with a Steam ID; skipped");
                    continue;
                }
                string rest = t.Substring(i).Trim();
                // A trailing 'until <UTC time>' ends the ban at that moment
                DateTime? until = null;
                string untilText = null;
                // The last match is used, and only at the start or after a space or ')', so a word
                // merely ending in "until" stays part of the name. Clean and CleanReason keep
                // "until " out of names and reasons.
                int u = rest.LastIndexOf("until ", StringComparison.OrdinalIgnoreCase);
                if (u >= 0 && (u == 0 || rest[u - 1] == ' ' || rest[u - 1] == ')'))
                {
                    untilText = rest.Substring(u + 6);
                    rest = rest.Substring(0, u);
                }
                if (untilText != null)
                {
                    // A time without a zone is read as UTC, and one with an offset is converted to
                    // UTC. An unreadable time keeps the ban but makes it permanent.
                    if (DateTime.TryParse(untilText.Trim(), CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
                        until = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
                    else
                        MelonLogger.Warning($"Banned players: couldn't read the end time '{untilText.Trim()}' for {id}; treating the ban as permanent");
                }
                // An optional name in round brackets, then an optional reason in square brackets
                string reason = "";
                rest = rest.Trim();
                // The '[' search starts after the ')' that closes the name, so a '[' inside the
                // name isn't taken as the reason. With no name, or no ')', open is -1 and the
                // search starts at 0.
                int open = rest.StartsWith("(") ? rest.IndexOf(')') : -1;
                int bo = rest.IndexOf('[', open + 1);
                // A reason is taken only when the text ends in ']'; otherwise the brackets stay in
                // the name.
                if (bo >= 0 && rest.EndsWith("]"))
                {
                    // Drops both brackets: "(A) [x]" has bo = 4 and length 7, giving Substring(5,
                    // 1) = "x".
                    reason = rest.Substring(bo + 1, rest.Length - bo - 2).Trim();
                    rest = rest.Substring(0, bo);
                }
                string name = rest.Trim().Trim('(', ')').Trim();
                if (result.All(b => b.SteamId != id))
                    result.Add(new Entry(id, name, until, reason));
            }
            return result;
        }

        private static void Store()
        {
            if (_entry == null) return;
            var sb = new StringBuilder();
            foreach (var b in _bans)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(b.SteamId);
                string n = Clean(b.Name);
                if (n.Length > 0) sb.Append(" (").Append(n).Append(')');
                string r = CleanReason(b.Reason);
                if (r.Length > 0) sb.Append(" [").Append(r).Append(']');
                // The trailing Z makes Parse read the time back as the same UTC instant. The
                // invariant culture keeps the separators independent of the machine's locale.
                if (b.Until != null) sb.Append(" until ").Append(b.Until.Value.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            }
            _entry.Value = sb.ToString();
            MelonPreferences.Save();
        }

        /// <summary>Drop bans that have ended. Called before reading the list so
        /// expired bans disappear as soon as somebody looks at them again.</summary>
        private static List<Entry> Prune()
        {
            var now = DateTime.UtcNow;
            // Ended bans are collected before removal so they can be logged. A ban whose end
            // equals now counts as ended.
            var ended = _bans.Where(b => b.Until.HasValue && b.Until.Value <= now).ToList();
            // When nothing ended there is no Store, so plain reads don't save the file.
            if (ended.Count == 0) return _bans;
            _bans.RemoveAll(b => b.Until.HasValue && b.Until.Value <= now);
            foreach (var b in ended)
                Log.Info($"Ban ended for {(b.Name.Length > 0 ? b.Name + " " : "")}({b.SteamId})");
            Store();
            return _bans;
        }

        /// <summary>Drop characters that would break the config line</summary>
        private static string Clean(string n) =>
            new string((n ?? "").Where(c => c != ',' && c != '(' && c != ')' && !char.IsControl(c)).ToArray()).Replace(" until ", " ", StringComparison.OrdinalIgnoreCase).Trim();

        /// <summary>Reasons sit inside square brackets in the config line</summary>
        public static string CleanReason(string r)
        {
            string s = new string((r ?? "").Where(c => c != ',' && c != '[' && c != ']' && !char.IsControl(c)).ToArray());
            // A time like 19:00 would read as another "until" on the next load
            s = Regex.Replace(s, "until ", "till ", RegexOptions.IgnoreCase).Trim();
            // Reasons are capped at 40 characters and trimmed again after the cut, so no space is
            // left before ']'.
            return s.Length > 40 ? s.Substring(0, 40).Trim() : s;
        }

        public static bool IsBanned(ulong id)
        {
            // 0 stands for an unknown ID and is never banned.
            if (id == 0) return false;
            Prune();
            return _bans.Any(b => b.SteamId == id);
        }

        /// <summary>How long is left on this ban, for the kick text</summary>
        public static string Remaining(Entry e)
        {
            if (!e.Until.HasValue) return "Permanent";
            var left = e.Until.Value - DateTime.UtcNow;
            // Values round up: 61 min shows "2 h left", 47.5 h shows "48 h left", and 49 h shows
            // "3 days left".
            if (left.TotalMinutes < 1) return "Ending";
            if (left.TotalMinutes < 60) return $"{Math.Ceiling(left.TotalMinutes)} min left";
            if (left.TotalHours < 48) return $"{Math.Ceiling(left.TotalHours)} h left";
            return $"{Math.Ceiling(left.TotalDays)} days left";
        }

        /// <summary>Remember the Steam ID this connection logged in with.</summary>
        public static void RecordLogin(int clientId, ulong steamId) => _verified[clientId] = steamId;

        /// <summary>The Steam ID a connection logged in with, or 0 if the login
        /// hasn't been seen yet.</summary>
        public static ulong VerifiedSteamId(int clientId) => _verified.TryGetValue(clientId, out var s) ? s : 0;

        public static void ForgetLogin(int clientId) => _verified.Remove(clientId);

        /// <summary>Whether a Steam ID is connected right now, judged by the
        /// Steam ID the connection logged in with</summary>
        public static bool IsConnected(ulong steamId)
        {
            if (steamId == 0) return false;
            Il2CppSystem.Collections.Generic.Dictionary<int, NetworkConnection> clients = null;
            // ServerManager can throw when networking isn't running; clients then stays null.
            try { clients = InstanceFinder.ServerManager?.Clients; } catch { }
            foreach (var kv in _verified)
            {
                if (kv.Value != steamId) continue;
                // Without the server's client table, any recorded login counts as connected.
                if (clients == null) return true;
                try
                {
                    if (clients.TryGetValue(kv.Key, out var conn) && conn != null && conn.IsActive) return true;
                }
                catch { return true; }
            }
            return false;
        }

        /// <summary>The host's Steam ID, so the host can't ban themselves and lock
        /// everyone out (or be logged as a ban on themselves). Returns 0 if unknown.</summary>
        public static ulong HostSteamId()
        {
            // GetSteamID throws when Steam isn't running. The result is then 0, which blocks no
            // ban because id 0 is rejected first.
            try { return Il2CppSteamworks.SteamUser.GetSteamID().m_SteamID; }
            catch { return 0; }
        }

        /// <summary>Bans persist until unbanned; with a length they lift after
        /// that long, with a reason they note why.</summary>
        public static void Ban(ulong id, string name, TimeSpan? length = null, string reason = "")
        {
            if (id == 0) return;
            if (id == HostSteamId())
            {
                MelonLogger.Warning("Refused to ban your own Steam ID");
                return;
            }
            // The until time is fixed when the ban goes in
            DateTime? until = length is TimeSpan span ? DateTime.UtcNow + span : (DateTime?)null;
            // Re-banning replaces the earlier entry, so the new length and reason apply and each
            // ID has one entry.
            _bans.RemoveAll(b => b.SteamId == id);
            // Whitelist.Add and Replace also refuse banned IDs, which keeps an ID off both lists
            // at once.
            Whitelist.Remove(id);
            // The reason is cleaned before both storing and logging, so the log shows what was
            // saved.
            reason = CleanReason(reason);
            _bans.Add(new Entry(id, Clean(name), until, reason));
            Store();
            Log.Info($"Banned {Clean(name)} ({id}) {(until.HasValue ? "until " + until.Value.ToString("u", CultureInfo.InvariantCulture) : "permanently")}{(reason.Length > 0 ? ": " + reason : "")}");
            // Anyone connected and logged in under this Steam ID is removed at
            // once instead of keeping their session until they come back
            HostPlayers.DisconnectSteamId(id, length, reason);
        }

        public static void Unban(ulong id)
        {
            int removed = _bans.RemoveAll(b => b.SteamId == id);
            // Unbanning an ID that isn't banned saves nothing.
            if (removed == 0) return;
            Store();
            Log.Info($"Unbanned {id}");
        }

        /// <summary>Drops a connection that's on the persistent blacklist. Returns
        /// true if it was refused. Called from the host login hook; for a
        /// mid-session join the host's HostPlayers.EnforceBans does the same.</summary>
        public static bool RejectIfBanned(NetworkConnection conn, ulong steamId)
        {
            // IsBanned prunes first, so the First below always finds a live entry.
            if (!IsBanned(steamId)) return false;
            // One log line a minute per player, the corner is the real notice
            var entry = _bans.First(b => b.SteamId == steamId);
            var now = Time.realtimeSinceStartup;
            if (!_lastRefusedLog.TryGetValue(steamId, out var last) || now - last > 60f)
            {
                _lastRefusedLog[steamId] = now;
                Log.Info($"Refused {(entry.Name.Length > 0 ? entry.Name + " " : "")}({steamId}): banned, {Remaining(entry).ToLowerInvariant()}");
            }
            // Time left on the ban, or null when it is permanent.
            TimeSpan? length = entry.Until.HasValue ? entry.Until.Value - DateTime.UtcNow : (TimeSpan?)null;
            KickNotice.Remove(conn, steamId, KickNotice.Kind.Ban, length, entry.Reason, conn.Authenticated ? KickNotice.DisconnectDelay : KickNotice.QuickDelay);
            return true;
        }
    }
}
