/*
 * Keeps named crews, each a snapshot of whitelist members, in one preference string that Parse
 * reads at Init and Store rewrites and saves after every change. SaveCurrent copies the current
 * Whitelist players into a crew, Load hands a crew's members to Whitelist.Replace and switches the
 * whitelist on, and Delete drops one. The in-memory list is the working copy, so Init must run
 * before the other calls write anything back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BiggerLobbies.Utils;
using MelonLoader;

namespace BiggerLobbies.Integrations
{
    /// <summary>Saved crews: named whitelists you can load when playing with a crew.</summary>
    public static class Crews
    {
        private static MelonPreferences_Entry<string> _entry;
        /// <summary>
        /// Crew names stay unique ignoring case, since both Parse and SaveCurrent check for that.
        /// </summary>
        private static readonly List<Crew> _crews = new List<Crew>();

        public sealed class Crew
        {
            public string Name = "";
            public List<BanList.Entry> Members = new List<BanList.Entry>();
        }

        public static IReadOnlyList<Crew> All => _crews;

        public static void Init(MelonPreferences_Category cat)
        {
            _entry = cat.CreateEntry("SavedCrews", "",
                "Saved crews",
                "Named whitelists you can load in Host settings. Easiest to manage there.");
            Parse(_entry.Value);
        }

        private static void Parse(string raw)
        {
            _crews.Clear();
            if (string.IsNullOrWhiteSpace(raw)) return;
            // The stored text reads like "Friday=123 (Ann)|456; Sat=789". Crews are split on ';',
            // the name sits before the first '=', and members are split on '|'.
            foreach (var part in raw.Split(';'))
            {
                int eq = part.IndexOf('=');
                // A part with no '=', or with '=' as its first character, has no name and is
                // skipped.
                if (eq <= 0) continue;
                var name = CleanName(part.Substring(0, eq));
                if (name.Length == 0) continue;
                var crew = new Crew { Name = name };
                foreach (var tok in part.Substring(eq + 1).Split('|'))
                {
                    string t = tok.Trim();
                    int i = 0;
                    while (i < t.Length && char.IsDigit(t[i])) i++;
                    // Unlike the ban list, a token without a leading nonzero Steam ID is dropped
                    // without a warning.
                    if (i == 0 || !ulong.TryParse(t.Substring(0, i), out ulong id) || id == 0) continue;
                    string mname = t.Substring(i).Trim().Trim('(', ')').Trim();
                    if (crew.Members.All(e => e.SteamId != id))
                        crew.Members.Add(new BanList.Entry(id, mname));
                }
                // If two crews share a name ignoring case, only the first one read is kept.
                if (_crews.All(c => !c.Name.Equals(crew.Name, StringComparison.OrdinalIgnoreCase)))
                    _crews.Add(crew);
            }
        }

        private static void Store()
        {
            if (_entry == null) return;
            var sb = new StringBuilder();
            foreach (var c in _crews)
            {
                if (sb.Length > 0) sb.Append("; ");
                sb.Append(c.Name).Append('=');
                // A member with no name is still written as "456 ()", and Parse trims the brackets
                // back to an empty name.
                sb.Append(string.Join("|", c.Members.Select(m => $"{m.SteamId} ({CleanMember(m.Name)})")));
            }
            _entry.Value = sb.ToString();
            MelonPreferences.Save();
        }

        /// <summary>
        /// Removes the separators the stored line uses, so a name can't split a crew or a member.
        /// Commas are removed as well.
        /// </summary>
        public static string CleanName(string s) =>
            new string((s ?? "").Where(c => c != ';' && c != '=' && c != '|' && c != ',' && !char.IsControl(c)).ToArray()).Trim();
        private static string CleanMember(string s) =>
            new string((s ?? "").Where(c => c != ';' && c != '=' && c != '|' && c != '(' && c != ')' && !char.IsControl(c)).ToArray()).Trim();

        /// <summary>Save (or overwrite) the crew under a name. The whitelist itself becomes those players.</summary>
        public static string SaveCurrent(string name)
        {
            name = CleanName(name);
            if (name.Length == 0) return "Type a name for the crew first";
            // Players is sorted by friend state and then by name, so the crew keeps that order.
            var members = Whitelist.Players.ToList();
            if (members.Count == 0) return "Add players to the whitelist first";
            int existing = _crews.FindIndex(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            // The cap only blocks new names; a crew can still be overwritten when 12 are saved.
            if (existing < 0 && _crews.Count >= MaxCrews) return $"You can keep up to {MaxCrews} crews. Delete one first";
            var crew = new Crew { Name = name, Members = members };
            if (existing >= 0) _crews[existing] = crew; else _crews.Add(crew);
            Store();
            return existing >= 0 ? $"Updated {name} ({members.Count})" : $"Saved {name} ({members.Count})";
        }

        /// <summary>How many crews one host can keep saved.</summary>
        public const int MaxCrews = 12;

        /// <summary>Load a saved crew as the whitelist, and switch it on. The host is always added by HostPlayers.</summary>
        public static string Load(string name)
        {
            // Unlike SaveCurrent, Load and Delete match names case-sensitively, so callers must
            // pass the stored Name.
            var crew = _crews.FirstOrDefault(c => c.Name == name);
            if (crew == null) return "That crew no longer exists";
            int added = Whitelist.Replace(crew.Members);
            Whitelist.SetEnabled(true);
            // Members that Replace didn't add are counted here and reported as banned.
            int banned = crew.Members.Count - added;
            return banned > 0
                ? $"Loaded {name}: {added} on the whitelist, {banned} banned and left off"
                : $"Loaded {name}: whitelist on with {added}";
        }

        public static void Delete(string name)
        {
            if (_crews.RemoveAll(c => c.Name == name) > 0) Store();
        }
    }
}
