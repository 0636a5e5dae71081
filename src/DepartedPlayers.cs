using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Il2CppFishNet;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using BiggerLobbies.Utils;

namespace BiggerLobbies.Integrations;

/// <summary>
/// The saved characters in the loaded save whose players aren't in the game right now. The host can take
/// what such a character carried (items and cash) into their own inventory. Each take keeps a copy of the
/// original Inventory.json, a record of what was taken and a line in the take log, and can later be given
/// back into that character's save file while the player is still away.
/// </summary>
public static class DepartedPlayers
{
    /// <summary>How long a player's inventory file must have stayed unchanged before it is read or written.</summary>
    const double SettleSeconds = 10.0;

    /// <summary>Names seen for verified Steam IDs, kept in a file so they're known after the player leaves.</summary>
    static Dictionary<ulong, string> _names;
    static float _nextNameScan;
    static bool _namesWarned;

    /// <summary>The loaded save's folder name, which ties takes to the save they came from.</summary>
    static string SaveName()
    {
        // Gives "" when nothing is loaded or the path can't be read.
        try
        {
            return Path.GetFileName((Singleton<LoadManager>.Instance?.LoadedGameFolderPath ?? "")
                .TrimEnd('/', '\\'));
        }
        catch { return ""; }
    }
    static string TakenDir => Path.Combine(MelonEnvironment.UserDataDirectory, "BiggerLobbies", "Taken");
    static string NamesFile => Path.Combine(MelonEnvironment.UserDataDirectory, "BiggerLobbies", "PlayerNames.tsv");

    static Dictionary<ulong, string> Names()
    {
        if (_names != null) return _names;
        _names = new Dictionary<ulong, string>();
        try
        {
            if (File.Exists(NamesFile))
                foreach (var line in File.ReadAllLines(NamesFile))
                {
                    var p = line.Split('\t');
                    // One "id<TAB>name" per line. Zero IDs and blank names are skipped, and a
                    // later line for an ID overrides an earlier one.
                    if (p.Length >= 2 && ulong.TryParse(p[0], out var id) && id != 0 && p[1].Trim().Length > 0)
                        _names[id] = p[1].Trim();
                }
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't read saved player names: " + e.Message); }
        return _names;
    }

    /// <summary>Every few seconds on the host, remembers the names of connected remote players by their
    /// verified Steam ID, and saves the list when it changed.</summary>
    public static void Update()
    {
        // Scans at most every five seconds of real time.
        if (Time.unscaledTime < _nextNameScan) return;
        _nextNameScan = Time.unscaledTime + 5f;
        try
        {
            if (!InstanceFinder.IsServer || Player.PlayerList == null) return;
            var names = Names();
            bool changed = false;
            for (int i = 0; i < Player.PlayerList.Count; i++)
            {
                var p = Player.PlayerList[i];
                if (p == null || p.IsLocalPlayer) continue;
                var connection = p.Connection;
                if (connection == null || connection.IsLocalClient) continue;
                ulong id = BanList.VerifiedSteamId(connection.ClientId);
                // Tabs and line ends are removed so a name can't shift the file's columns.
                string name = Tsv(p.PlayerName ?? "").Trim();
                // Unchanged names cause no write.
                if (id == 0 || name.Length == 0 || (names.TryGetValue(id, out var existing) && existing == name))
                    continue;
                names[id] = name;
                changed = true;
            }
            if (!changed) return;
            Directory.CreateDirectory(Path.GetDirectoryName(NamesFile));
            File.WriteAllLines(NamesFile, names.Select(kv => kv.Key + "\t" + kv.Value));
        }
        catch (Exception e)
        {
            // Only the first failure is logged, so a failure repeating every five seconds doesn't
            // flood the log.
            if (_namesWarned) return;
            _namesWarned = true;
            MelonLogger.Warning("Couldn't save player names: " + e.Message);
        }
    }

    public static string NameOf(ulong steamId)
    {
        try
        {
            if (Names().TryGetValue(steamId, out var n) && n.Length > 0) return n;
        }
        catch { /* fall through */ }
        // Used when no name was remembered for this ID.
        return Friends.NameOf(steamId);
    }

    public sealed class Slot
    {
        public int Index;
        /// <summary>The slot's own saved text, so what gets taken keeps all of its data.</summary>
        public string Json = "";
        public string Id = "";
        public int Quantity;
        public ItemInstance Item;
    }

    public sealed class Info
    {
        public ulong SteamId;
        public string Name = "";
        public string Folder = "";
        public DateTime SavedUtc;
        public List<Slot> Items = new();
        public float Cash;
    }

    static List<Info> _cache = new();
    static float _cacheUntil;
    static bool _givingBack;

    /// <summary>The loaded save's Players folder, or null if there isn't one.</summary>
    static string PlayersFolder()
    {
        try
        {
            var path = Singleton<LoadManager>.Instance?.LoadedGameFolderPath;
            if (string.IsNullOrEmpty(path)) return null;
            var players = Path.Combine(path, "Players");
            return Directory.Exists(players) ? players : null;
        }
        catch { return null; }
    }

    static HashSet<string> OnlineCodes()
    {
        var set = new HashSet<string>();
        if (Player.PlayerList != null)
            for (int i = 0; i < Player.PlayerList.Count; i++)
                if (Player.PlayerList[i] != null && !string.IsNullOrEmpty(Player.PlayerList[i].PlayerCode))
                    set.Add(Player.PlayerList[i].PlayerCode);
        return set;
    }

    /// <summary>Whether the character with this Steam ID is in the game: by player code or by connection.</summary>
    static bool IsHere(ulong id, HashSet<string> online = null)
        => (online ?? OnlineCodes()).Contains(id.ToString()) || BanList.IsConnected(id);

    /// <summary>What's saved but isn't here. A character with nothing on it is not worth offering.</summary>
    public static List<Info> List()
    {
        // The listing is rebuilt at most every two seconds. Invalidate forces the next call to
        // rebuild it.
        if (Time.unscaledTime < _cacheUntil) return _cache;
        _cacheUntil = Time.unscaledTime + 2f;
        var found = new List<Info>();
        try
        {
            if (!InstanceFinder.IsServer) { _cache = found; return found; } // client mirrors have no save files

            var root = PlayersFolder();
            if (root == null) { _cache = found; return found; }
            var online = OnlineCodes();

            foreach (var dir in Directory.GetDirectories(root, "Player_*"))
            {
                var digits = Path.GetFileName(dir).Substring("Player_".Length);
                // Only folders named by a Steam ID.
                if (!ulong.TryParse(digits, out var steamId) || steamId == 0) continue;
                if (IsHere(steamId, online)) continue;
                if (steamId == BanList.HostSteamId()) continue; // the host's own character never departs

                var file = Path.Combine(dir, "Inventory.json");
                if (!File.Exists(file)) continue;
                var text = File.ReadAllText(file);
                var items = ReadItems(text, out var all);
                float cash = CashOf(all, out _);
                // Under a cent of cash with no items counts as carrying nothing.
                if (items.Count == 0 && cash < 0.01f) continue;

                found.Add(new Info
                {
                    SteamId = steamId,
                    Name = NameOf(steamId),
                    Folder = dir,
                    SavedUtc = File.GetLastWriteTimeUtc(file),
                    Items = items,
                    Cash = cash,
                });
            }
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't read saved players: " + e.Message); }

        // The most recently saved characters come first.
        _cache = found.OrderByDescending(r => r.SavedUtc).ToList();
        return _cache;
    }

    public static void Invalidate() => _cacheUntil = 0;

    // Read straight out of each slot's JSON text, so a slot can be rewritten in the file without a full rebuild.
    static readonly Regex IdRx = new("\"ID\"\\s*:\\s*\"([^\"]*)\"");
    static readonly Regex QtyRx = new("\"Quantity\"\\s*:\\s*(\\d+)");
    static readonly Regex TypeRx = new("\"DataType\"\\s*:\\s*\"([^\"]*)\"");
    static readonly Regex CashRx = new("\"CashBalance\"\\s*:\\s*(-?[0-9.eE+-]+)");

    static List<Slot> ReadItems(string text, out List<Literal> literals)
    {
        literals = ParseItemsArray(text);
        var slots = new List<Slot>();
        for (int i = 0; i < literals.Count; i++)
        {
            var json = literals[i].Value;
            var type = TypeRx.Match(json).Groups[1].Value;
            var id = IdRx.Match(json).Groups[1].Value;
            int.TryParse(QtyRx.Match(json).Groups[1].Value, out var quantity);

            // Cash is handled through its balance, not as an item slot; empty slots are skipped.
            if (type == "CashData" || id.Length == 0 || id == "cash" || quantity <= 0) continue;

            // If the item can't be built, the slot is still listed; its own text is what gets taken.
            ItemInstance item = null;
            try { item = ItemDeserializer.LoadItem(json); } catch { }
            slots.Add(new Slot { Index = i, Json = json, Id = id, Quantity = quantity, Item = item });
        }
        return slots;
    }

    /// <returns>the cash balance of the first CashData slot, with that slot's index</returns>
    static float CashOf(List<Literal> literals, out int index)
    {
        index = -1;
        for (int i = 0; i < literals.Count; i++)
        {
            var json = literals[i].Value;
            // Only the first CashData slot counts. If its balance is missing or unparsable, it
            // reads as 0.
            if (TypeRx.Match(json).Groups[1].Value != "CashData") continue;
            index = i;
            var m = CashRx.Match(json);
            return m.Success && float.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0f;
        }
        return 0f;
    }

    sealed class Literal
    {
        public int Start;
        public int End;
        public string Value = "";
    }

    /// <summary>The string literals inside "Items":[ ... ], in order, each with where in the text it sits and
    /// what it decodes to. Slot N of the file is literal N here, so a slot can be rewritten by replacing
    /// exactly its own text without disturbing the characters around it.</summary>
    static List<Literal> ParseItemsArray(string s)
    {
        var list = new List<Literal>();
        // The first "Items" key in the text is used, and the array is taken to start at the next
        // '['.
        int at = s.IndexOf("\"Items\"", StringComparison.Ordinal);
        if (at < 0) return list;
        at = s.IndexOf('[', at);
        if (at < 0) return list;
        int i = at + 1;
        while (i < s.Length)
        {
            char c = s[i];
            // A ']' ends the array only between literals; one inside a literal is read as part of
            // its text.
            if (c == ']') break;          // end of the array
            if (c != '"') { i++; continue; }
            int start = i;
            var value = new StringBuilder();
            i++;
            // An escaped quote falls to the default case and is skipped together with its
            // backslash, so only an unescaped quote ends the literal.
            while (i < s.Length && s[i] != '"')
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char e = s[i + 1];
                    switch (e)
                    {
                        case 'n': value.Append('\n'); i += 2; continue;
                        case 't': value.Append('\t'); i += 2; continue;
                        case 'r': value.Append('\r'); i += 2; continue;
                        case 'b': value.Append('\b'); i += 2; continue;
                        case 'f': value.Append('\f'); i += 2; continue;
                        case 'u':
                            // Four hex digits become one UTF-16 unit. Anything else breaks out of
                            // the switch, and the backslash is kept as plain text.
                            if (i + 5 < s.Length && int.TryParse(s.Substring(i + 2, 4),
                                    NumberStyles.HexNumber, null, out int cp))
                            { value.Append((char)cp); i += 6; continue; }
                            break;
                        default: value.Append(e); i += 2; continue;
                    }
                }
                value.Append(s[i]);
                i++;
            }
            // Start is the opening quote and End is one past the closing quote. Splice therefore
            // replaces the quotes along with the contents, so every replacement must already be
            // quoted (MiniJson.Quote).
            list.Add(new Literal { Start = start, End = i + 1, Value = value.ToString() });
            i++; // past the closing quote
        }
        return list;
    }

    /// <summary>Replaces the given literals in the text and leaves everything else as it was.</summary>
    static string Splice(string text, List<Literal> literals, Dictionary<int, string> replace)
    {
        var sb = new StringBuilder();
        int from = 0;
        // Literals must be in text order, which ParseItemsArray gives, and indices not in replace
        // are copied through as they are. Example: in {"Items":["a","b"]} literal 1 spans 14..17,
        // so replacing it with "c" gives {"Items":["a","c"]}.
        for (int i = 0; i < literals.Count; i++)
        {
            if (!replace.TryGetValue(i, out var with)) continue;
            sb.Append(text, from, literals[i].Start - from).Append(with);
            from = literals[i].End;
        }
        sb.Append(text, from, text.Length - from);
        return sb.ToString();
    }

    static string EmptySlot(string sample)
    {
        // Keep whatever version this game writes, so a reader doesn't see a save "from" an older build than
        // everything around the slot.
        var v = Regex.Match(sample, "\"GameVersion\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;
        // Used when the sample slot carries no GameVersion.
        if (v.Length == 0) v = Application.version;
        return "{\"DataType\":\"ItemData\",\"DataVersion\":0,\"GameVersion\":\"" + v + "\",\"ID\":\"\",\"Quantity\":0}";
    }

    static string Stamp() => DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);

    /// <summary>Moves what a departed character carried into the host's inventory and empties those slots
    /// in their save. Returns a line for the Departed page.</summary>
    public static string Take(ulong steamId)
    {
        try
        {
            if (!InstanceFinder.IsServer) return "Only the host can take items";
            if (_givingBack) return "Wait for the give back to finish";

            string id = steamId.ToString();
            if (IsHere(steamId)) return "They're in the game. Items can only be taken after they leave";

            var root = PlayersFolder();
            if (root == null) return "Couldn't find this save's player folders";
            var dir = Path.Combine(root, "Player_" + id);
            var file = Path.Combine(dir, "Inventory.json");
            if (!File.Exists(file)) return "Nothing saved for that player";

            // A file written less than SettleSeconds ago is left alone. Example: age 3.2 s gives
            // "Try again in 7 s".
            var age = (DateTime.UtcNow - File.GetLastWriteTimeUtc(file)).TotalSeconds;
            if (age < SettleSeconds)
                return "They only just left. Try again in " + Math.Ceiling(SettleSeconds - age) + " s";

            var player = PlayerSingleton<PlayerInventory>.Instance;
            if (player == null) return "Your inventory isn't ready";

            // Read the raw file, not what was listed a moment ago: the scan can be up to two seconds old.
            var text = File.ReadAllText(file);
            var items = ReadItems(text, out var literals);
            float cash = CashOf(literals, out var cashIndex);
            if (items.Count == 0 && cash < 0.01f) { Invalidate(); return "They aren't carrying anything"; }

            Directory.CreateDirectory(TakenDir);
            var stamp = Stamp();
            var copy = id + "_" + stamp + "_Inventory.json";
            // The untouched file is copied before anything changes. A later take in the same
            // second overwrites this copy.
            File.Copy(file, Path.Combine(TakenDir, copy), true);

            // The record of what was taken, so it can be given back later.
            string name = NameOf(steamId);
            var record = new TakeRecord { Save = SaveName(), SteamId = steamId, Name = name, Utc = DateTime.UtcNow, Backup = copy };

            var replace = new Dictionary<int, string>();
            var taken = new List<string>();
            int left = 0;
            // literals[0] exists here, because either an item slot or a cash slot was found among
            // them.
            var empty = MiniJson.Quote(EmptySlot(literals[0].Value));
            foreach (var s in items)
            {
                ItemInstance item = null;
                try { item = ItemDeserializer.LoadItem(s.Json); } catch { }
                if (item == null) { left++; continue; }

                int needs = Math.Max(1, s.Quantity);
                if (!player.CanItemFitInInventory(item, needs)) { left++; continue; }

                // The item goes in as it was saved, with its own data.
                player.AddItemToInventory(item);
                // Only slots that actually went into the host's inventory are emptied in the file.
                // The others stay as they were and are counted in left.
                replace[s.Index] = empty;
                taken.Add(needs + "x " + SafeName(item, s.Id));
                record.Slots.Add(new TakenSlot { Index = s.Index, Literal = s.Json, Id = s.Id, Quantity = needs, Returned = 0 });
            }

            if (cash >= 0.01f && cashIndex >= 0 && player.cashInstance != null)
            {
                player.cashInstance.ChangeBalance(cash);
                // Only the first CashBalance is rewritten, and it keeps a decimal form. The rest
                // of the slot's text is unchanged.
                replace[cashIndex] = MiniJson.Quote(CashRx.Replace(literals[cashIndex].Value, "\"CashBalance\":0.0", 1));
                taken.Add("$" + cash.ToString("N0") + " cash");
                record.Cash = cash;
            }

            if (replace.Count > 0)
            {
                // The file is written only after the host has received the items and cash. The
                // record follows, and if it fails this take can't be given back.
                File.WriteAllText(file, Splice(text, literals, replace));

                string recordName = null;
                try
                {
                    recordName = id + "_" + stamp + ".take.json";
                    // Takes within the same second get -2, -3 and so on instead of overwriting an
                    // earlier record.
                    for (int n = 2; File.Exists(Path.Combine(TakenDir, recordName)); n++)
                        recordName = id + "_" + stamp + "-" + n + ".take.json";
                    record.Path = Path.Combine(TakenDir, recordName);
                    WriteRecord(record);
                }
                catch (Exception e)
                {
                    recordName = "";
                    MelonLogger.Warning("Couldn't write the take record, so this take can't be given back: " + e.Message);
                }
                Log.Info("Took from " + name + " (" + steamId + "): " + string.Join(", ", taken)
                    + ". Their original inventory is saved in UserData/BiggerLobbies/Taken");
                // The log keeps only the record's file name. History joins it with TakenDir.
                AppendLog(steamId, name, string.Join(", ", taken), recordName);
            }
            Invalidate();

            if (replace.Count == 0) return "Your inventory is full. Make room and try again";
            return left > 0
                ? "Took " + string.Join(", ", taken) + " from " + name + ". " + left + " stack" + (left == 1 ? "" : "s") + " left: make room to take the rest"
                : "Took everything from " + name + ": " + string.Join(", ", taken);
        }
        catch (Exception e)
        {
            MelonLogger.Error("Take items failed: " + e);
            return "Couldn't take the items. See the log";
        }
    }

    public sealed class Taken
    {
        public DateTime Utc;
        public ulong SteamId;
        public string Name = "", Summary = "", Save = "";
        /// <summary>Null for takes logged before Give back existed: the file they'd need was never written.</summary>
        public TakeRecord Record;
        public bool GiveBack;
    }

    /// <summary>Newest first, for this save only. A take from another save can't be given back into this one.</summary>
    public static List<Taken> History(int max = 8)
    {
        // Re-read only when the log file has changed.
        try
        {
            if (!File.Exists(LogFile)) return new List<Taken>();
            var at = File.GetLastWriteTimeUtc(LogFile);
            // Re-read when the log's write time changes. AppendLog also clears _log, so a write
            // within the same timestamp is still picked up.
            if (_log == null || at != _logStamp)
            {
                _logStamp = at;
                _log = new List<Taken>();
                foreach (var line in File.ReadAllLines(LogFile))
                {
                    var p = line.Split('\t');
                    // five columns, and an optional sixth naming this take's record file
                    if (p.Length < 5 || !ulong.TryParse(p[2], out var id)) continue;
                    if (!DateTime.TryParse(p[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t)) continue;
                    var e = new Taken { Utc = t.ToUniversalTime(), Save = p[1], SteamId = id, Name = p[3], Summary = p[4] };
                    e.GiveBack = e.Summary.StartsWith("Gave back", StringComparison.Ordinal);
                    if (p.Length >= 6 && p[5].Trim().Length > 0)
                        e.Record = ReadRecord(Path.Combine(TakenDir, Path.GetFileName(p[5].Trim())));
                    _log.Add(e);
                }
            }
            var save = SaveName();
            // Compared with SaveName, so a take whose save name differs isn't listed.
            return _log.Where(e => e.Save == save).OrderByDescending(e => e.Utc).Take(max).ToList();
        }
        catch { return new List<Taken>(); }
    }

    /// <summary>Writes a take record as JSON (version 1) to its own file.</summary>
    static void WriteRecord(TakeRecord r)
    {
        var sb = new StringBuilder();
        sb.Append("{\n");
        sb.Append("  \"version\": 1,\n");
        sb.Append("  \"save\": ").Append(MiniJson.Quote(r.Save)).Append(",\n");
        // Written as a string and parsed back with ulong.TryParse, so the full 64-bit ID survives
        // whatever number type the JSON reader uses.
        sb.Append("  \"steamId\": ").Append(MiniJson.Quote(r.SteamId.ToString())).Append(",\n");
        sb.Append("  \"name\": ").Append(MiniJson.Quote(r.Name)).Append(",\n");
        sb.Append("  \"utc\": ").Append(MiniJson.Quote(r.Utc.ToString("o", CultureInfo.InvariantCulture))).Append(",\n");
        sb.Append("  \"backup\": ").Append(MiniJson.Quote(r.Backup)).Append(",\n");
        sb.Append("  \"slots\": [");
        for (int i = 0; i < r.Slots.Count; i++)
        {
            var s = r.Slots[i];
            sb.Append(i == 0 ? "\n" : ",\n");
            sb.Append("    {\"index\": ").Append(s.Index)
              .Append(", \"id\": ").Append(MiniJson.Quote(s.Id))
              .Append(", \"quantity\": ").Append(s.Quantity)
              .Append(", \"returned\": ").Append(s.Returned)
              .Append(", \"literal\": ").Append(MiniJson.Quote(s.Literal)).Append('}');
        }
        sb.Append(r.Slots.Count > 0 ? "\n  ],\n" : "],\n");
        sb.Append("  \"cash\": ").Append(MiniJson.Number(r.Cash)).Append(",\n");
        sb.Append("  \"cashReturned\": ").Append(MiniJson.Number(r.CashReturned)).Append('\n');
        sb.Append("}\n");
        File.WriteAllText(r.Path, sb.ToString());
    }

    /// <returns>null if the file can't be trusted as a record; a slot with no literal is left out</returns>
    static TakeRecord ReadRecord(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            if (!(MiniJson.Parse(File.ReadAllText(path)) is Dictionary<string, object> o)) return null;
            if (!ulong.TryParse(MiniJson.Str(o, "steamId"), out var steamId) || steamId == 0) return null;
            DateTime.TryParse(MiniJson.Str(o, "utc"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var utc);

            var r = new TakeRecord
            {
                Path = path, Save = MiniJson.Str(o, "save"), SteamId = steamId,
                Name = MiniJson.Str(o, "name"), Utc = utc.ToUniversalTime(),
                Backup = MiniJson.Str(o, "backup"), Cash = MiniJson.Num(o, "cash"), CashReturned = MiniJson.Num(o, "cashReturned"),
            };
            if (o.TryGetValue("slots", out var raw) && raw is List<object> slots)
                foreach (var v in slots)
                {
                    if (!(v is Dictionary<string, object> so)) continue;
                    var s = new TakenSlot
                    {
                        Index = (int)MiniJson.Num(so, "index"), Id = MiniJson.Str(so, "id"),
                        Quantity = (int)MiniJson.Num(so, "quantity"), Returned = (int)MiniJson.Num(so, "returned"),
                        Literal = MiniJson.Str(so, "literal"),
                    };
                    // A slot without a literal or ID, or with a quantity of zero or less, is
                    // dropped and can't be given back.
                    if (s.Literal.Length == 0 || s.Id.Length == 0 || s.Quantity <= 0) continue;
                    r.Slots.Add(s);
                }
            return r;
        }
        catch (Exception e)
        {
            MelonLogger.Warning("Couldn't read the take record " + Path.GetFileName(path) + ": " + e.Message);
            return null;
        }
    }

    public sealed class TakeRecord
    {
        public string Path = "", Save = "", Name = "", Backup = "";
        public ulong SteamId;
        public DateTime Utc;
        public double Cash, CashReturned;
        public List<TakenSlot> Slots = new List<TakenSlot>();
        /// <summary>
        /// Cash counts as returned once less than a cent is still owed.
        /// </summary>
        public bool AllReturned => Slots.All(s => s.Returned >= s.Quantity) && Cash - CashReturned < 0.01;
    }

    public sealed class TakenSlot
    {
        public int Index, Quantity, Returned;
        /// <summary>The slot's text as it was taken, so a give back puts back the same item with its own data.</summary>
        public string Literal = "", Id = "";
    }

    /// <summary>Identifies an item by its saved data, ignoring quantity and game version.</summary>
    static string DataKey(string json)
    {
        try
        {
            if (!(MiniJson.Parse(json) is Dictionary<string, object> o)) return "";
            // Stacks that differ only in size or game version get the same key. Unparsable data
            // gives "", which callers treat as no match.
            o.Remove("Quantity");
            o.Remove("GameVersion");
            return MiniJson.Canonical(o);
        }
        catch { return ""; }
    }

    /// <summary>The host's unlocked slots holding this item with exactly this data.</summary>
    static void Holding(PlayerInventory inv, string id, string key, List<Held> found)
    {
        var slots = inv.GetAllInventorySlots();
        if (slots == null) return;
        for (int i = 0; i < slots.Count; i++)
        {
            var slot = slots[i];
            if (slot == null) continue;
            ItemInstance item = null;
            try { item = slot.ItemInstance; } catch { }
            if (item == null || item.ID != id || item.Quantity <= 0) continue;
            // Locked stacks are left alone and never counted as usable.
            if (slot.IsLocked || slot.IsRemovalLocked) continue;
            string k = "";
            try { k = DataKey(item.GetItemData().GetJson(false)); } catch { }
            if (k.Length == 0 || k != key) continue;
            found.Add(new Held { Slot = slot, Before = item.Quantity });
        }
    }

    /// <summary>Takes what's still owed from a take out of the host's inventory and writes it back into the
    /// character's saved inventory. Returns a line for the Departed page.</summary>
    public static string GiveBack(Taken t, Action<string> done)
    {
        try
        {
            if (!InstanceFinder.IsServer) return "Only the host can give items back";
            if (_givingBack) return "Already giving back. Wait a moment";
            if (t.Record == null) return "That take was logged before Give back existed";

            // Re-read from disk so that Returned and CashReturned include earlier give backs, not
            // the values cached with the log.
            var record = ReadRecord(t.Record.Path);
            if (record == null) return "Couldn't read what was taken. See the log";
            var name = NameOf(record.SteamId);

            if (record.Save != SaveName())
                return "That take is from a different save";
            if (IsHere(record.SteamId)) return name + " is in the game. Items can only be given back while they're away";
            if (record.AllReturned) return "Nothing left to give back";

            var root = PlayersFolder();
            if (root == null) return "Couldn't find this save's player folders";
            var file = Path.Combine(root, "Player_" + record.SteamId, "Inventory.json");
            if (!File.Exists(file)) return name + " has no saved inventory in this save";

            var age = (DateTime.UtcNow - File.GetLastWriteTimeUtc(file)).TotalSeconds;
            if (age < SettleSeconds)
                return name + " only just left. Try again in " + Math.Ceiling(SettleSeconds - age) + " s";

            var inv = PlayerSingleton<PlayerInventory>.Instance;
            if (inv == null) return "Your inventory isn't ready";

            var fileText = File.ReadAllText(file);
            var literals = ParseItemsArray(fileText);
            // Every slot index in the record is checked against these.
            if (literals.Count == 0) return "Couldn't read " + name + "'s saved inventory";

            bool busy = false, shortOf = false;
            var seen = new HashSet<int>();
            var pending = new List<Pending>();
            var stock = new Dictionary<string, Stock>();
            foreach (var slot in record.Slots)
            {
                int left = slot.Quantity - slot.Returned;
                if (left <= 0) continue;

                // A record slot whose index is out of range or already claimed in this pass gets
                // nothing.
                if (slot.Index < 0 || slot.Index >= literals.Count || seen.Contains(slot.Index))
                {
                    busy = true; // the save file changed shape
                    continue;
                }
                // Only into a slot that's still empty.
                var literal = literals[slot.Index].Value;
                var id = IdRx.Match(literal);
                // The slot must have an ID key whose value is empty and must not be the cash slot.
                if (!id.Success || id.Groups[1].Value.Length > 0 || TypeRx.Match(literal).Groups[1].Value == "CashData")
                {
                    busy = true;
                    continue;
                }

                // Only the host's stacks of this exact item with the same data.
                var key = DataKey(slot.Literal);
                // A key of "" never matches a host stack (see Holding), so this slot can't be
                // given back.
                if (key.Length == 0) { shortOf = true; continue; }

                if (!stock.TryGetValue(key, out var s))
                {
                    s = new Stock { Id = slot.Id };
                    Holding(inv, slot.Id, key, s.Slots);
                    uint total = 0;
                    try { total = inv.GetAmountOfItem(slot.Id); } catch { }
                    // Capped both by the matching unlocked stacks and by the inventory's total of
                    // that ID.
                    s.Usable = Math.Min(s.Slots.Sum(x => x.Before), (int)Math.Min(total, int.MaxValue));
                    stock[key] = s;
                }

                // Several record slots with the same data share one Stock. Example: slots owing 5
                // and 3 with 6 usable get 5 and then 1, and shortOf is set.
                var ask = Math.Min(left, s.Usable - s.Asked);
                if (ask <= 0) { shortOf = true; continue; }
                if (ask < left) shortOf = true;
                s.Asked += ask;

                seen.Add(slot.Index);
                pending.Add(new Pending { Slot = slot, Asked = ask, Key = key });
            }

            // Take the items out of the host's inventory before anything is written.
            foreach (var s in stock.Values)
            {
                // The items leave the host's stacks here, before any file is written.
                // WriteGiveBack later counts what actually left each stack instead of trusting
                // these amounts.
                int want = s.Asked;
                foreach (var h in s.Slots)
                {
                    if (want <= 0) break;
                    try
                    {
                        int sub = Math.Min(want, h.Before);
                        if (sub <= 0) continue;
                        h.Slot.ChangeQuantity(-sub, false);
                        want -= sub;
                    }
                    catch (Exception e) { MelonLogger.Warning("Couldn't take " + s.Id + " out of your inventory: " + e.Message); }
                }
            }

            int cashIndex = -1;
            float cashBefore = 0, cashAsked = 0;
            double owed = record.Cash - record.CashReturned;
            if (owed >= 0.01)
            {
                CashOf(literals, out cashIndex);
                if (cashIndex < 0 || !CashRx.IsMatch(literals[cashIndex].Value))
                {
                    busy = true; // no cash slot to give back into
                    cashIndex = -1;
                }
                else if (inv.cashInstance == null)
                {
                    shortOf = true;
                    cashIndex = -1; // nothing here to take it out of
                }
                else
                {
                    // Only what's still owed, capped at what the host holds, rounded to the cent
                    // (the float cash a cent amount is read from can sit just below it).
                    cashBefore = inv.cashInstance.Balance;
                    // Example: owed 12.34 and balance 10.00 gives 10.00, and shortOf is set
                    // because 10.00 is below 12.34.
                    cashAsked = (float)(Math.Round(Math.Min(owed, cashBefore) * 100) / 100);
                    if (cashAsked >= 0.01f)
                    {
                        try { inv.cashInstance.ChangeBalance(-cashAsked); }
                        catch (Exception e) { MelonLogger.Warning("Couldn't take the cash out of your inventory: " + e.Message); }
                    }
                    else { cashAsked = 0; cashIndex = -1; }
                    if (cashAsked < owed - 0.005) shortOf = true;
                }
            }

            if (pending.Count == 0 && cashIndex < 0)
                return shortOf && !busy ? "You don't have any of what you took from " + name :
                       busy && !shortOf ? name + "'s slots for those items aren't empty any more. Nothing given back" :
                       "Nothing given back to " + name + ". You don't have the items, or their slots are in use";

            // Set before the coroutine starts and cleared in FinishGiveBack whatever happens
            // there. Until then, Take and another GiveBack refuse.
            _givingBack = true;
            MelonCoroutines.Start(FinishGiveBack(record, file, name, inv, pending, stock, cashIndex, cashBefore, cashAsked, busy, shortOf, done));
            return "Giving back to " + name + "...";
        }
        catch (Exception e)
        {
            MelonLogger.Error("Give back failed: " + e);
            return "Couldn't give the items back. See the log";
        }
    }

    static IEnumerator FinishGiveBack(TakeRecord rec, string file, string name, PlayerInventory inv,
        List<Pending> pending, Dictionary<string, Stock> stock, int cashIndex, float cashBefore, float cashAsked,
        bool busy, bool shortOf, Action<string> done)
    {
        // Half a second of real time passes before the host's stacks and balance are compared with
        // their earlier values.
        yield return new WaitForSecondsRealtime(0.5f);

        string msg;
        try { msg = WriteGiveBack(rec, file, name, inv, pending, stock, cashIndex, cashBefore, cashAsked, busy, shortOf); }
        catch (Exception e)
        {
            // the items are already out of the host's inventory, so a failure must still say what happened
            MelonLogger.Error("Give back failed after taking from your inventory: " + e);
            msg = "Give back failed. See the log";
        }
        // Cleared before done runs, so done may start another give back.
        _givingBack = false;
        Invalidate();
        // An exception thrown by done is swallowed so it can't leave the flag set or stop the
        // coroutine badly.
        try { done(msg); } catch { }
    }

    /// <summary>Writes what actually left the host's inventory into the character's file, re-read at the
    /// moment of the write, and puts back into the host's inventory whatever can't be written.</summary>
    static string WriteGiveBack(TakeRecord rec, string file, string name, PlayerInventory inv,
        List<Pending> pending, Dictionary<string, Stock> stock, int cashIndex, float cashBefore, float cashAsked,
        bool busy, bool shortOf)
    {
        // How many of each item actually left the host's stacks, capped at what was asked for.
        var willGive = new Dictionary<string, int>();
        foreach (var kv in stock)
            willGive[kv.Key] = Math.Min(kv.Value.Asked, kv.Value.Slots.Sum(h => h.Dropped(kv.Value.Id)));

        var items = new List<(Pending p, int n)>();
        foreach (var p in pending)
        {
            // Whatever left is handed to the pending slots in record order, and a later slot may
            // get less than it asked.
            int n = Math.Min(p.Asked, willGive[p.Key]);
            willGive[p.Key] -= n;
            if (n < p.Asked) shortOf = true;
            if (n > 0) items.Add((p, n));
        }

        float moneyBack = 0;
        if (cashIndex >= 0 && inv.cashInstance != null)
            moneyBack = (float)(Math.Round(Math.Min(cashAsked, cashBefore - inv.cashInstance.Balance) * 100f) / 100);

        // Checked again after the wait, because the player may have rejoined or the file may have
        // changed since GiveBack.
        if (IsHere(rec.SteamId) || !File.Exists(file))
        {
            // They came back or the file went away meanwhile: everything goes back to the host.
            foreach (var (p, n) in items) Restore(inv, p.Slot, n);
            if (moneyBack >= 0.01f) inv.cashInstance?.ChangeBalance(moneyBack);
            return File.Exists(file) ? name + " rejoined while giving back. Nothing was given back"
                                     : name + "'s saved inventory is gone. Nothing was given back";
        }
        if (items.Count == 0 && moneyBack < 0.01f)
            return "Nothing given back to " + name + ". Your inventory didn't change";

        var text = File.ReadAllText(file);
        var literals = ParseItemsArray(text);

        // A slot that's no longer empty gets nothing written into it; its items go back to the host.
        for (int i = items.Count - 1; i >= 0; i--)
        {
            var lit = items[i].p.Slot.Index < literals.Count ? IdRx.Match(literals[items[i].p.Slot.Index].Value) : null;
            if (lit != null && lit.Success && lit.Groups[1].Value.Length == 0)
                continue;

            Restore(inv, items[i].p.Slot, items[i].n);
            // Walking from the end lets RemoveAt drop an entry without skipping the next one.
            items.RemoveAt(i);
            busy = true;
        }

        // The cash slot must still be where it was; otherwise the cash goes back to the host.
        if (cashIndex >= literals.Count || (cashIndex >= 0 && !CashRx.IsMatch(literals[cashIndex].Value)))
        {
            // Reached when the file now has fewer literals than cashIndex, or that literal no
            // longer holds a CashBalance. A cashIndex of -1 never gets here.
            if (moneyBack >= 0.01f) inv.cashInstance?.ChangeBalance(moneyBack);
            moneyBack = 0;
            busy = true;
        }

        if (items.Count == 0 && moneyBack < 0.01f)
            return "Nothing given back to " + name + ". Their slots aren't empty any more";

        var replace = new Dictionary<int, string>();
        var done = new List<string>();
        foreach (var (p, n) in items)
        {
            replace[p.Slot.Index] = MiniJson.Quote(QtyRx.Replace(p.Slot.Literal, "\"Quantity\":" + n, 1));
            // Returned is raised in memory and saved by WriteRecord below, so a later give back
            // asks only for the remainder.
            p.Slot.Returned += n;

            ItemInstance item = null;
            try { item = ItemDeserializer.LoadItem(p.Slot.Literal); } catch { }
            done.Add(n + "x " + SafeName(item, p.Slot.Id));
        }

        if (moneyBack >= 0.01f)
        {
            // Added onto the balance the file holds now.
            string json = literals[cashIndex].Value;
            var c = CashRx.Match(json);
            double was = c.Success && double.TryParse(c.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
            // Example: a file balance of 100.5 plus 20 writes 120.5, and a result of 120 becomes
            // "120.0".
            var send = MiniJson.Number(Math.Round(was + moneyBack, 2));
            // Keeps the balance written as a decimal number.
            if (send.IndexOf('.') < 0 && send.IndexOf('E') < 0) send += ".0";
            replace[cashIndex] = MiniJson.Quote(CashRx.Replace(json, "\"CashBalance\":" + send, 1));
            rec.CashReturned += moneyBack;
            done.Add("$" + moneyBack.ToString("N0"));
        }

        string received = string.Join(", ", done);

        Directory.CreateDirectory(TakenDir);
        // The character's file is copied before it is overwritten, and the record is rewritten
        // only after the file write succeeds.
        File.Copy(file, Path.Combine(TakenDir, rec.SteamId + "_" + Stamp() + "_BeforeGiveBack_Inventory.json"), true);
        File.WriteAllText(file, Splice(text, literals, replace));
        WriteRecord(rec);

        Log.Info("Gave back to " + name + " (" + rec.SteamId + ") from the take at " + rec.Utc.ToString("u") + ": " + received);
        AppendLog(rec.SteamId, name, "Gave back " + received);

        return shortOf ? "Gave back " + received + " to " + name + ". You don't have the rest"
             : busy ? "Gave back " + received + " to " + name + ". Some of their slots aren't empty any more"
             : "Gave back " + received + " to " + name;
    }

    /// <summary>Puts n of a taken slot's item back into the host's inventory.</summary>
    static void Restore(PlayerInventory inv, TakenSlot s, int n)
    {
        ItemInstance item = null;
        // Rebuilt from the slot as it was taken, with its quantity set to n.
        try { item = ItemDeserializer.LoadItem(QtyRx.Replace(s.Literal, "\"Quantity\":" + n, 1)); } catch { }
        if (item != null) inv.AddItemToInventory(item);
        else MelonLogger.Warning("Couldn't put " + n + "x " + s.Id + " back in your inventory");
    }

    /// <summary>One of the host's stacks of a taken item, and how many it held before the give back.</summary>
    sealed class Held
    {
        public ItemSlot Slot;
        public int Before;
        public int Dropped(string id)
        {
            try
            {
                var now = Slot.ItemInstance;
                if (now == null) return Before;                          // slot emptied: all of it left
                if (now.ID != id) return 0;                              // a different item is in it now
                return Math.Max(0, Before - now.Quantity);               // how much of the stack left
            }
            catch { return 0; }
        }
    }

    sealed class Stock
    {
        public readonly List<Held> Slots = new();
        public int Usable, Asked;
        public string Id = "";
    }

    sealed class Pending
    {
        public TakenSlot Slot;
        public int Asked;
        public string Key = "";
    }

    const string LogName = "TakenLog.tsv";

    /// <summary>A tab, carriage return or line end in a name or reason would shift the columns on the way
    /// back in.</summary>
    static string Tsv(string s) => (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');

    static string LogFile => Path.Combine(TakenDir, LogName);
    static List<Taken> _log;
    static DateTime _logStamp;

    /// <summary>Appends a take or give back to the log: time, save, Steam ID, name, summary and record file.</summary>
    static void AppendLog(ulong id, string name, string summary, string record = "")
    {
        try
        {
            var line = string.Join("\t",
                DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture), Tsv(SaveName()), id.ToString(),
                Tsv(name), Tsv(summary), Tsv(record));
            // _log is cleared so the next History call re-reads the file.
            File.AppendAllText(LogFile, line + "\n");
            _log = null;
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't write the take log: " + e.Message); }
    }

    public static string SafeName(ItemInstance item, string fallback)
    {
        try { var n = item?.Name; if (!string.IsNullOrEmpty(n)) return n; } catch { }
        return fallback;
    }

    public static Sprite Icon(ItemInstance item)
    {
        try { return item?.Icon; } catch { return null; }
    }
}
