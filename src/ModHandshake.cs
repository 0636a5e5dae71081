using HarmonyLib;
using MelonLoader;
using Il2CppScheduleOne.Networking;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BiggerLobbies.Utils;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSteamworks;

namespace BiggerLobbies.Integrations;

/// <summary>
/// When a player joins, they tell the host what version of BiggerLobbies they have and which other mods,
/// over the lobby chat - nothing else in the game depends on it, so a player without the mod or
/// running an older copy still joins fine. The host logs what it got and warns about mods the
/// player is missing.
/// </summary>
[HarmonyPatch]
public static class ModHandshake
{
    private const string Prefix = "bl1|hello|";
    /// <summary>Most bytes a hello may take</summary>
    private const int MaxBytes = 3000;

    /// <summary>
    /// Mod names always left out of the comparison.
    /// </summary>
    private static readonly string[] IgnoredBuiltIn = { "BiggerLobbies", "MLVScan" };

    /// <summary>Comma-separated mod names the host leaves out of the comparison</summary>
    private static MelonPreferences_Entry<string> _ignored;

    /// <summary>
    /// Until this runs, _ignored is null and Ignored treats the host's list as empty.
    /// </summary>
    public static void Init(MelonPreferences_Category cat)
    {
        _ignored = cat.CreateEntry("IgnoredModNames", "", "Ignored mod names",
            "Mod names, separated by commas, left out when Host settings compares your mods with a"
            + " player's. Add mods that only change what one player sees.");
    }

    /// <summary>What a player told us when they joined</summary>
    public sealed class Hello
    {
        public string Version = "";
        /// <summary>
        /// Case-insensitive, so names differing only in case count as one mod.
        /// </summary>
        public HashSet<string> Mods = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Mods you have that they don't</summary>
        public List<string> Missing = new List<string>();
        /// <summary>Mods they have that you don't</summary>
        public List<string> Extra = new List<string>();
    }

    /// <summary>SteamID -&gt; what they said - only filled in on the host</summary>
    private static readonly Dictionary<ulong, Hello> _hellos = new Dictionary<ulong, Hello>();

    /// <summary>Don't warn twice about the same player missing mods</summary>
    private static readonly HashSet<ulong> _warned = new HashSet<ulong>();

    /// <summary>The hello on file for this player, if any - false for a player without the mod</summary>
    public static bool TryGet(ulong steamId, out Hello hello) => _hellos.TryGetValue(steamId, out hello);

    /// <summary>How a version string compares with mine - only the numbers of each part count, a pre release tag is ignored</summary>
    public static int CompareToMine(string version) => Compare(version, "2.0.0");

    /// <summary>
    /// Only each part's leading digits count, anything else is 0: "2.0.1-beta" gives 2,0,1, "v2"
    /// gives 0, and null or "" gives a single 0.
    /// </summary>
    internal static int[] VersionParts(string v) => (v ?? "").Split('.').Select(p => int.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0).ToArray();

    private static int Compare(string a, string b)
    {
        int[] x = VersionParts(a), y = VersionParts(b);
        // Missing trailing parts count as 0, so "2.0" equals "2.0.0".
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int d = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
            if (d != 0) return d;
        }
        return 0;
    }

    /// <summary>A mod left out of the comparison: the built in ones, a HUD anywhere in the name (HudCore, FridgeHUD, BetterXHUD - every one only changes what its own user sees), or the host's own list</summary>
    private static bool Ignored(string name)
    {
        if (IgnoredBuiltIn.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))) return true;
        // Matched case-sensitively: only "Hud" or "HUD" in the name count.
        if (name.Contains("Hud") || name.Contains("HUD")) return true;
        var list = _ignored?.Value ?? "";
        // Blank entries are skipped, so stray or doubled commas in the setting do no harm.
        return list.Split(',').Any(n => n.Trim().Length > 0 && string.Equals(n.Trim(), name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Strip anything that would break the message - the separator is '|', and ',' separates the mod names</summary>
    private static string Clean(string s) => (s ?? "").Replace("|", "").Replace(',', ' ').Trim();

    /// <summary>Every other mod this game runs, by its own name</summary>
    private static List<string> MyMods()
    {
        var list = new List<string>();
        try
        {
            foreach (var mod in MelonTypeBase<MelonMod>.RegisteredMelons)
            {
                string name = Clean(mod?.Info?.Name);
                // Our own mod is left out, and a name repeated in another case is listed once.
                if (name.Length == 0 || string.Equals(name, "BiggerLobbies", StringComparison.OrdinalIgnoreCase)) continue;
                if (!list.Contains(name, StringComparer.OrdinalIgnoreCase)) list.Add(name);
            }
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't list your mods: " + e.Message); }
        return list;
    }

    // ---------------- Sender (every non host client, but not the host) ----------------

    [HarmonyPostfix]
    [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.OnLobbyEntered))]
    private static void OnLobbyEntered_Postfix(LobbyEnter_t result)
    {
        try
        {
            // A failed or refused entry means we aren't in the lobby, so there is no one to greet.
            if (result.m_EChatRoomEnterResponse != (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess) return;
            var lobby = new CSteamID(result.m_ulSteamIDLobby);
            if (lobby.m_SteamID == 0) return;
            ulong me = SteamUser.GetSteamID().m_SteamID;
            if (SteamMatchmaking.GetLobbyOwner(lobby).m_SteamID == me) return; // host never greets itself

            // steamid|version|mods
            var sb = new StringBuilder($"{Prefix}{me}|{Clean("2.0.0")}|");
            // Where the name list starts, so the first name gets no leading comma.
            int listStart = sb.Length;
            // Stops at the first name that doesn't fit, so later mods are left out; the +1 counts
            // a comma. With the trailing zero the message is at most 3001 bytes, within the host's
            // 4096 byte read buffer.
            foreach (var name in MyMods())
            {
                // Stop before the next name would break the size budget
                if (Encoding.UTF8.GetByteCount(sb.ToString()) + Encoding.UTF8.GetByteCount(name) + 1 > MaxBytes) break;
                if (sb.Length > listStart) sb.Append(',');
                sb.Append(name);
            }

            var bytes = Encoding.UTF8.GetBytes(sb.ToString());
            var data = new Il2CppStructArray<byte>(bytes.Length + 1);
            for (int i = 0; i < bytes.Length; i++) data[i] = bytes[i];
            SteamMatchmaking.SendLobbyChatMsg(lobby, data, data.Length);
            Log.Info($"Sent hello to the host: version 2.0.0, {bytes.Length} bytes");
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't send the hello to the host: " + e.Message); }
    }

    // ---------------- Host (reads them) ----------------

    [HarmonyPostfix]
    [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.OnLobbyChatMessage))]
    private static void OnLobbyChatMessage_Postfix(LobbyChatMsg_t result)
    {
        try
        {
            // Only the host has a lobby here, and messages from any other lobby are ignored.
            if (!HostLobby.TryGet(out var lobby) || lobby.m_SteamID != result.m_ulSteamIDLobby) return; // only our lobby, only as host
            ulong sender = result.m_ulSteamIDUser;
            // Skips the host's own messages and anyone no longer in the lobby.
            if (sender == 0 || sender == SteamUser.GetSteamID().m_SteamID || !IsMember(lobby, sender)) return; // only other members of this lobby

            var buf = new Il2CppStructArray<byte>(4096);
            int n = SteamMatchmaking.GetLobbyChatEntry(lobby, (int)result.m_iChatID, out CSteamID _,
                buf, buf.Length, out EChatEntryType _);
            if (n <= Prefix.Length) return;
            byte[] raw = new byte[n];
            for (int i = 0; i < n; i++) raw[i] = buf[i];
            string text = Encoding.UTF8.GetString(raw).TrimEnd('\0');
            if (!text.StartsWith(Prefix, StringComparison.Ordinal)) return;

            // steamid|version|mods - an ID inside the message must match the real sender
            var parts = text.Substring(Prefix.Length).Split('|');
            if (parts.Length < 2) return;
            // A message whose ID names a different player than the real sender is dropped.
            if (ulong.TryParse(parts[0], out var claimed) && claimed != sender) return;

            var hello = new Hello { Version = parts[1].Trim() };
            if (parts.Length >= 3)
                foreach (var m in parts[2].Split(','))
                    if (m.Trim().Length > 0) hello.Mods.Add(m.Trim());
            // Fills Missing and Extra against the host's own mods.
            Compare(hello);

            // A later hello from the same player replaces the earlier one.
            _hellos[sender] = hello;
            Log.Info($"Hello from {DepartedPlayers.NameOf(sender)} ({sender}): version {hello.Version}, {hello.Mods.Count} other mod(s)"
                + (hello.Missing.Count > 0 ? ", missing " + string.Join(", ", hello.Missing) : "")
                + (hello.Extra.Count > 0 ? ", extra " + string.Join(", ", hello.Extra) : ""));
            // Add returns false for a player already warned, so each SteamID is warned once.
            if (hello.Missing.Count > 0 && _warned.Add(sender))
                MelonLogger.Warning($"{DepartedPlayers.NameOf(sender)} ({sender}) doesn't have these mods you use: {string.Join(", ", hello.Missing)}. Things may look different for them or go out of sync");
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't read a player's hello: " + e.Message); }
    }

    private static void Compare(Hello h)
    {
        // Ignored names are removed from both sides before comparing; both results are sorted
        // case-insensitively.
        var mine = new HashSet<string>(MyMods().Where(m => !Ignored(m)), StringComparer.OrdinalIgnoreCase);
        var theirs = new HashSet<string>(h.Mods.Where(m => !Ignored(m)), StringComparer.OrdinalIgnoreCase);
        h.Missing = mine.Where(m => !theirs.Contains(m)).OrderBy(m => m, StringComparer.OrdinalIgnoreCase).ToList();
        h.Extra = theirs.Where(m => !mine.Contains(m)).OrderBy(m => m, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static bool IsMember(CSteamID lobby, ulong id)
    {
        // Checked against Steam's current member list, not anything the message says.
        for (int i = SteamMatchmaking.GetNumLobbyMembers(lobby) - 1; i >= 0; i--)
            if (SteamMatchmaking.GetLobbyMemberByIndex(lobby, i).m_SteamID == id) return true;
        return false;
    }
}
