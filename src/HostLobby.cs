using System;
using MelonLoader;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Networking;
using Il2CppSteamworks;
using UnityEngine;

namespace BiggerLobbies.Integrations
{
    /// <summary>The host's open Steam lobby and the game's lobby service for it - null before it
    /// exists and after it closes. The same lookups the lobby panel and privacy setting use.</summary>
    public static class HostLobby
    {
        /// <summary>The game's lobby service for the open lobby, if there is one.</summary>
        public static SteamLobbyService Service()
        {
            try
            {
                // Also null when the service isn't the Steam one or the lookup throws.
                return Singleton<Lobby>.Instance?._lobbyService?.TryCast<SteamLobbyService>();
            }
            catch { return null; }
        }

        /// <summary>The open lobby's Steam id, when one exists and the local player is its
        /// host - not someone else's, and not the main menu.</summary>
        public static bool TryGet(out CSteamID lobby)
        {
            lobby = default;
            try
            {
                var service = Service();
                if (service == null || !service.IsInLobby) return false;
                lobby = service._lobbySteamID;
                // ID 0 means the service has no Steam lobby yet.
                if (lobby.m_SteamID == 0) return false;
                // True only for the host. A client in someone else's lobby gets false, so the live
                // settings never touch that lobby.
                return SteamMatchmaking.GetLobbyOwner(lobby).m_SteamID == SteamUser.GetSteamID().m_SteamID;
            }
            catch (Exception ex) { MelonLogger.Warning("Couldn't read the Steam lobby: " + ex.Message); return false; }
        }

        public static int MemberCount()
        {
            // Returns 0 when not hosting, so LiveMin falls back to Min.
            try { return TryGet(out var l) ? SteamMatchmaking.GetNumLobbyMembers(l) : 0; } catch { return 0; }
        }
    }

    /// <summary>Who can find and join the host's lobby. Set in the preferences or from the host
    /// panel; applied when the lobby is created and, if one is open, to it right away.</summary>
    [HarmonyLib.HarmonyPatch]
    public static class LobbyPrivacy
    {
        /// <summary>Private - only people you invite.
        /// FriendsOnly - Steam friends can use Join Game, the game's own default.
        /// Open - anyone who finds it in Steam's lobby search.</summary>
        public enum Mode { Private, FriendsOnly, Open }

        /// <summary>
        /// Null until Init; before then, Set changes only Current.
        /// </summary>
        private static MelonLoader.MelonPreferences_Entry<string> _entry;

        public static Mode Current { get; private set; } = Mode.FriendsOnly;

        public static void Init(MelonLoader.MelonPreferences_Category cat)
        {
            _entry = cat.CreateEntry(
                "LobbyPrivacy",
                "FriendsOnly",
                "Lobby privacy",
                "Who can join your lobby: Private (only people you invite), FriendsOnly (Steam friends can use Join Game; the game's default) or Open (anyone who finds it in Steam's lobby search). Can also be changed in Host settings.");
            // InviteOnly and Public are read as Private and Open, and case is ignored.
            var raw = (_entry.Value ?? "").Trim();
            if (raw.Equals("InviteOnly", System.StringComparison.OrdinalIgnoreCase)) raw = "Private";
            if (raw.Equals("Public", System.StringComparison.OrdinalIgnoreCase)) raw = "Open";
            // IsDefined rejects numeric strings such as "7", which TryParse would accept.
            if (System.Enum.TryParse(raw, true, out Mode m) && System.Enum.IsDefined(typeof(Mode), m)) Current = m;
            else MelonLoader.MelonLogger.Warning($"LobbyPrivacy '{_entry.Value}' isn't Private, FriendsOnly or Open; using FriendsOnly");
            // Logged only when the setting differs from the default.
            if (Current != Mode.FriendsOnly) Utils.Log.Info($"Lobby privacy: {Label(Current)}");
        }

        public static string Label(Mode m) => m switch
        {
            Mode.Private => "Private",
            Mode.Open => "Open",
            _ => "Friends only",
        };

        /// <summary>
        /// Any unlisted mode maps to friends-only, the same fallback Label uses.
        /// </summary>
        private static Il2CppSteamworks.ELobbyType SteamType(Mode m) => m switch
        {
            Mode.Private => Il2CppSteamworks.ELobbyType.k_ELobbyTypePrivate,
            Mode.Open => Il2CppSteamworks.ELobbyType.k_ELobbyTypePublic,
            _ => Il2CppSteamworks.ELobbyType.k_ELobbyTypeFriendsOnly,
        };

        /// <summary>Replaces the lobby type the game asks Steam for with the chosen privacy.</summary>
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
        [HarmonyLib.HarmonyPatch(typeof(Il2CppSteamworks.SteamMatchmaking), nameof(Il2CppSteamworks.SteamMatchmaking.CreateLobby))]
        private static void CreateLobby_Prefix(ref Il2CppSteamworks.ELobbyType eLobbyType)
        {
            // Priority First runs this before other prefixes on CreateLobby, so a prefix running
            // later could still change the type.
            var want = SteamType(Current);
            if (eLobbyType != want)
            {
                Utils.Log.Info($"Lobby privacy: {Label(Current)} (the game asked for {eLobbyType})");
                eLobbyType = want;
            }
        }

        /// <summary>In Open mode every player counts as the local player's friend, so the game's
        /// friends-only check doesn't stop anyone from joining.</summary>
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(Il2CppScheduleOne.Platform.PlatformFriends), nameof(Il2CppScheduleOne.Platform.PlatformFriends.IsLocalPlayerFriendsWith))]
        private static bool IsLocalPlayerFriendsWith_Prefix(ref bool __result)
        {
            // Outside Open, the game's own check runs. Returning false skips it and returns true.
            if (Current != Mode.Open) return true;
            __result = true;
            return false;
        }

        /// <summary>Changes the privacy setting, saves it and applies it to the open lobby if the
        /// local player hosts one. Returns a message for the host panel.</summary>
        public static string Set(Mode m)
        {
            Current = m;
            // Saved even if applying it to the open lobby fails below.
            if (_entry != null) { _entry.Value = m.ToString(); MelonLoader.MelonPreferences.Save(); }
            if (!HostLobby.TryGet(out var lobby)) return $"Privacy set to {Label(m)}. It applies when you next host.";
            bool ok;
            // On refusal Current keeps the new mode, so the next hosted lobby uses it.
            try { ok = SteamMatchmaking.SetLobbyType(lobby, SteamType(m)); }
            catch (Exception ex) { MelonLoader.MelonLogger.Warning("SetLobbyType failed: " + ex.Message); ok = false; }
            Utils.Log.Info($"Lobby privacy changed to {Label(m)} on the open lobby: Steam {(ok ? "accepted" : "refused")} it");
            return ok ? $"Privacy is now {Label(m)}" : "Steam refused the change. It applies when you next host.";
        }
    }
}
