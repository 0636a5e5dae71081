using Il2CppFishNet.Connection;
using HarmonyLib;
using MelonLoader;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI.MainMenu;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using BiggerLobbies.Utils;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSteamworks;

namespace BiggerLobbies.Integrations;

/// <summary>
/// Tells a kicked or banned player why, over the lobby chat: the non host client swaps the generic
/// disconnect page for a menu page with the message in it instead, and the host drops the
/// player from the list the same instant, without waiting for their machine to notice.
/// </summary>
[HarmonyPatch]
public static class KickNotice
{
    /// <summary>
    /// Every lobby chat handler sees every message, so each message kind starts with its own prefix
    /// and handlers drop anything without theirs.
    /// </summary>
    private const string Prefix = "bl1|kick|";

    /// <summary>Time the notice gets to arrive before the host disconnects the player</summary>
    public const float DisconnectDelay = 1.5f;
    public const float QuickDelay = 0.5f;
    public enum Kind { Kick, Ban, Whitelist }

    /// <summary>Players the host removed - the lobby's member list doesn't drop them for a few seconds yet</summary>
    private static readonly HashSet<ulong> _hidden = new HashSet<ulong>();

    private static readonly Dictionary<ulong, float> _lastSent = new Dictionary<ulong, float>();

    /// <summary>Removed players, and banned ones even with no notice sent</summary>
    public static bool IsHidden(ulong id) => id != 0 && (_hidden.Contains(id) || BanList.IsBanned(id));

    /// <summary>Host side: tell the player, take them off the list, then drop them - one call</summary>
    public static void Remove(NetworkConnection conn, ulong steamId, Kind kind,
        TimeSpan? length = null, string reason = "", float delay = DisconnectDelay)
    {
        // The notice goes out first, while the player is still in the lobby and can receive it;
        // the disconnect follows only after the delay.
        Send(steamId, kind, length, reason);
        Hide(steamId);
        if (conn != null) MelonCoroutines.Start(DisconnectLater(conn, delay));
    }

    private static IEnumerator DisconnectLater(NetworkConnection conn, float delay)
    {
        // Realtime, so the wait still ends if game time is paused or scaled.
        yield return new WaitForSecondsRealtime(delay);
        // The player may already have left during the delay, so only a still-active connection is
        // dropped.
        try { if (conn.IsActive) conn.Disconnect(true); }
        catch (Exception e) { MelonLogger.Warning("Couldn't disconnect player: " + e.Message); }
    }

    /// <summary>Tell the player, over the lobby's own chat</summary>
    public static void Send(ulong steamId, Kind kind, TimeSpan? length = null, string reason = "")
    {
        try
        {
            if (steamId == 0 || !HostLobby.TryGet(out var lobby)) return;
            float now = Time.realtimeSinceStartup;
            // A second notice to the same player within 3 seconds is dropped.
            if (_lastSent.TryGetValue(steamId, out var last) && now - last < 3f) return; // one retry shouldn't send it twice
            _lastSent[steamId] = now;

            // Only a ban carries its reason, as short plain ASCII
            long secs = length.HasValue ? (long)Math.Max(1, length.Value.TotalSeconds) : -1;
            // Ascii also strips '|', so the reason can never add fields to the message.
            string note = kind == Kind.Ban ? Ascii(reason) : "";
            var bytes = Encoding.ASCII.GetBytes($"{Prefix}{steamId}|{kind.ToString().ToLowerInvariant()}|{secs}{(note.Length > 0 ? "|" + note : "")}");
            // One byte longer than the text; that last byte stays zero as a terminator, which the
            // reader trims.
            var data = new Il2CppStructArray<byte>(bytes.Length + 1);
            for (int i = 0; i < bytes.Length; i++) data[i] = bytes[i];
            SteamMatchmaking.SendLobbyChatMsg(lobby, data, data.Length);
            Log.Info($"Sent {kind} notice to {steamId}");
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't send the kick notice: " + e.Message); }
    }

    /// <summary>Plain ASCII only, no control characters, no '|', capped at 60 characters</summary>
    private static string Ascii(string s)
    {
        var sb = new StringBuilder();
        foreach (char c in s ?? "")
            if (c >= 32 && c < 127 && c != '|') sb.Append(c);
        string t = sb.ToString().Trim();
        return t.Length > 60 ? t.Substring(0, 60) : t;
    }

    /// <summary>
    /// They were let in again - stop hiding them on the lobby screen.
    /// </summary>
    public static void Unhide(ulong steamId)
    {
        try
        {
            // Remove returns false when they weren't hidden, so nothing is recounted or logged for
            // them.
            if (steamId == 0 || !_hidden.Remove(steamId)) return;
            try { HostLobby.Service()?.UpdateLobbyMembers(); } catch { }
            HarmonyPatches.RefreshLobbyScreen();
            Log.Info($"{steamId} was let in again; showing them on the lobby screen");
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't show a rejoined player again: " + e.Message); }
    }

    private static void Hide(ulong steamId)
    {
        if (steamId == 0) return;
        // Added before the recount so the postfix below already filters them out.
        _hidden.Add(steamId);
        try
        {
            // Recount now - otherwise the removed player keeps showing until the lobby next changes
            HostLobby.Service()?.UpdateLobbyMembers();
        }
        catch { }

        HarmonyPatches.RefreshLobbyScreen();
    }

    /// <summary>Strip removed and banned players from the host's member list</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.UpdateLobbyMembers))]
    private static void UpdateLobbyMembers_Postfix(SteamLobbyService __instance)
    {
        try
        {
            // Nothing to filter, so the member array is left untouched.
            if (_hidden.Count == 0 && BanList.Bans.Count == 0) return;
            if (!HostLobby.TryGet(out var lobby)) return;
            var all = __instance._players;
            if (all == null) return;
            int kept = 0;
            // Compacts in place: kept players move to the front in their original order.
            for (int i = 0; i < all.Length; i++)
            {
                var id = all[i];
                if (id.m_SteamID != 0 && IsHidden(id.m_SteamID)) continue; // removed, or still banned
                all[kept++] = id;
            }
            for (; kept < all.Length; kept++) all[kept] = default; // trailing slots would otherwise read as extra players
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't hide removed players: " + e.Message); }
    }

    /// <summary>Once the real join/leave event fires, the kick hiding for that player is no longer needed</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.PlayerEnterOrLeave))]
    private static void PlayerEnterOrLeave_Prefix(LobbyChatUpdate_t result)
    {
        // A prefix, so they leave _hidden before the game's own handler runs; a banned player
        // stays hidden through the ban check in IsHidden.
        try { _hidden.Remove(result.m_ulSteamIDUserChanged); }
        catch { }
    }

    /// <summary>
    /// Only valid for ~30 seconds - otherwise a later, unrelated player leaving would
    /// replace the popup with this removal's text
    /// </summary>
    private static bool Recent => _notice != null && Time.realtimeSinceStartup - _noticeAt < 30f;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.OnLobbyChatMessage))]
    private static void OnLobbyChatMessage_Postfix(LobbyChatMsg_t result)
    {
        try
        {
            var lobby = new CSteamID(result.m_ulSteamIDLobby);
            ulong me = SteamUser.GetSteamID().m_SteamID;
            ulong host = SteamMatchmaking.GetLobbyOwner(lobby).m_SteamID;
            // Only the lobby owner's messages are trusted, and the host's own machine has no
            // notice to show.
            if (result.m_ulSteamIDUser != host || host == me) return; // only the host is believed, and there's nothing to do for the host's own machine

            // A kick notice is well under 256 bytes: prefix, an ID of at most 20 digits, kind,
            // seconds and a reason capped at 60 characters.
            var buf = new Il2CppStructArray<byte>(256);
            int n = SteamMatchmaking.GetLobbyChatEntry(lobby, (int)result.m_iChatID, out CSteamID _,
                buf, buf.Length, out EChatEntryType _);
            // Also rejects empty reads and a bare prefix.
            if (n <= Prefix.Length) return;
            byte[] raw = new byte[n];
            for (int i = 0; i < n; i++) raw[i] = buf[i];
            string text = Encoding.ASCII.GetString(raw).TrimEnd('\0');
            if (!text.StartsWith(Prefix, StringComparison.Ordinal)) return;

            // steamid|kind|seconds|reason
            var parts = text.Substring(Prefix.Length).Split('|');
            // Notices for other players in the lobby are ignored.
            if (parts.Length < 3 || !ulong.TryParse(parts[0], out var id) || id != me) return;
            // An unparsable length stays 0, which Span shows as "for 1 min".
            long.TryParse(parts[2], out long secs);
            Show(parts[1], secs, SafeName(host), parts.Length >= 4 ? parts[3].Trim() : "");
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't read a lobby message: " + e.Message); }
    }

    private static string SafeName(ulong id)
    {
        try { string n = SteamFriends.GetFriendPersonaName(new CSteamID(id)); if (!string.IsNullOrEmpty(n)) return n; }
        catch { }
        return "The host";
    }

    private static string Span(long secs)
    {
        if (secs < 0) return "permanently"; // a ban with no end
        var t = TimeSpan.FromSeconds(secs);
        // Rounded up, at least 1: 90 s shows "for 2 min", 0 s "for 1 min"; 3600 s shows "for 1 h",
        // 48 h "for 2 days".
        if (t.TotalMinutes < 60) return $"for {Math.Max(1, Math.Ceiling(t.TotalMinutes))} min";
        if (t.TotalHours < 48) return $"for {Math.Ceiling(t.TotalHours)} h";
        return $"for {Math.Ceiling(t.TotalDays)} days";
    }

    /// <summary>Shows the notice: back to the menu when in game, otherwise leave the lobby and open it on the menu</summary>
    private static void Show(string kind, long secs, string host, string reason)
    {
        string title;
        string text;
        switch (kind)
        {
            case "ban":
                title = "Banned from this lobby";
                text = reason.Length > 0
                    ? $"{host} banned you {Span(secs)}: {reason}."
                    : $"{host} banned you {Span(secs)}.";
                break;
            case "whitelist":
                title = "Not on the whitelist";
                text = host + " only lets in players on their whitelist. Ask them to add you, then join again.";
                break;
            default:
                title = "Kicked by the host";
                text = host + " removed you from the game. You can join again.";
                break;
        }

        // The title is kept so the Open prefixes recognise this notice and leave it alone instead
        // of replacing it again.
        _title = title; _text = text;
        _notice = new MainMenuPopup.Data(title, text, true);
        _noticeAt = Time.realtimeSinceStartup;
        MelonLogger.Warning($"{title}: {text}");
        try
        {
            var lm = Singleton<LoadManager>.Instance;
            // In game, exit to the menu with the notice; while loading, wait for the error page;
            // on the menu, leave the lobby and open it directly.
            if (lm != null && lm.IsGameLoaded && !lm.IsLoading)
                lm.ExitToMenu(null, _notice, false);              // back to the menu, showing the notice
            else if (lm != null && lm.IsLoading)
                return; // still loading; the popup patches below show the notice in place of the error page
            else
            {
                // A failure leaving the lobby must not stop the notice from opening.
                try { Singleton<Lobby>.Instance?.LeaveLobby(); } catch { }
                Singleton<MainMenuPopup>.Instance?.Open(_notice);
            }
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't return to the menu: " + e.Message); }
    }

    /// <summary>
    /// The game opens its own error page after the disconnect - show the notice in its place.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(MainMenuPopup), nameof(MainMenuPopup.Open), typeof(MainMenuPopup.Data))]
    private static void Open_Data_Prefix(ref MainMenuPopup.Data data)
    {
        try
        {
            // The notice itself passes through unchanged, and nothing is replaced more than 30
            // seconds after it arrived.
            if (!Recent || data == null || data.Title == _title) return;
            if (!data.IsBad) return; // leave the game's good status messages alone
            data = _notice;
            // With the notice cleared, Recent is false, so later error pages show as the game
            // meant them.
            _notice = null; // one page per notice
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't replace the error popup: " + e.Message); }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(MainMenuPopup), nameof(MainMenuPopup.Open), typeof(string), typeof(string), typeof(bool))]
    private static void Open_Text_Prefix(ref string title, ref string description, ref bool isBad)
    {
        // Same rule as the Data overload: only a bad page within 30 seconds, and not the notice
        // itself.
        if (!Recent || title == _title || !isBad) return;
        title = _title; description = _text; _notice = null;
    }

    // What the kicked player sees, set when the notice arrives
    private static string _title = "", _text = "";
    /// <summary>
    /// Far in the past, so nothing counts as recent before the first notice.
    /// </summary>
    private static float _noticeAt = -999f;

    // The notice still to be shown - cleared once it has replaced an error page
    private static MainMenuPopup.Data _notice;
}
