/*
 * Logs calls on the Lobby and its SteamLobbyService through Harmony patches, each tagged "[diag]",
 * to trace creating, entering, joining and messaging a lobby. All but one are void prefixes, which
 * log before the game's method runs and never skip it. Pointer ids let a reader match the Lobby
 * and service instances across lines, and the lines interleave with those from AlwaysHostLobby and
 * LateJoinFix.
 */
using HarmonyLib;
using Il2CppFishNet;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSteamworks;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppSystem.Collections.Generic;
using BiggerLobbies.Utils;

namespace BiggerLobbies.Integrations
{
    // Logs the lobby connection chain, to see why friends can't see or join the lobby.
    [HarmonyPatch]
    public static class DiagnosticPatches
    {
        /// <summary>
        /// Casting to object makes this a plain reference null check, so no operator overload runs;
        /// otherwise the native pointer is printed in hex, equal for the same wrapped instance.
        /// </summary>
        static string Id(Il2CppObjectBase o) => (object)o == null ? "null" : o.Pointer.ToString("X");
        /// <summary>
        /// Named Log, this hides the Utils.Log class inside this type, so the class has to be
        /// reached by its full name here.
        /// </summary>
        static void Log(string s) => BiggerLobbies.Utils.Log.Info("[diag] " + s);

        [HarmonyPrefix, HarmonyPatch(typeof(Lobby), nameof(Lobby.Awake))]
        static void Lobby_Awake(Lobby __instance) => Log("Lobby.Awake lobby=" + Id(__instance));

        [HarmonyPrefix, HarmonyPatch(typeof(Lobby), nameof(Lobby.Start))]
        static void Lobby_Start(Lobby __instance) => Log("Lobby.Start lobby=" + Id(__instance));

        /// <summary>
        /// A postfix, not a prefix, so _lobbyService is read after CreateLobbyService has run and
        /// shows the service it made.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Lobby), nameof(Lobby.CreateLobbyService))]
        static void Lobby_CreateLobbyService(Lobby __instance) =>
            Log("Lobby.CreateLobbyService lobby=" + Id(__instance) + " service=" + Id(__instance._lobbyService));

        /// <summary>
        /// Runs before the game's CreateLobby, so inLobby shows the state at the moment of the
        /// call, such as when AlwaysHostLobby calls it while loading a save.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Lobby), nameof(Lobby.CreateLobby))]
        static void Lobby_CreateLobby(Lobby __instance) =>
            Log($"Lobby.CreateLobby lobby={Id(__instance)} inLobby={__instance.IsInLobby}");

        [HarmonyPrefix, HarmonyPatch(typeof(Lobby), nameof(Lobby.TryOpenInviteInterface))]
        static void Lobby_TryOpenInvite(Lobby __instance) =>
            Log($"Lobby.TryOpenInviteInterface lobby={Id(__instance)} inLobby={__instance.IsInLobby} count={__instance.PlayerCount}");

        /// <summary>
        /// Harmony binds message, key and value by parameter name, so these must keep the game
        /// method's parameter names.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Lobby), nameof(Lobby.SendLobbyMessage))]
        static void Lobby_SendLobbyMessage(string message) => Log("Lobby.SendLobbyMessage '" + message + "'");

        [HarmonyPrefix, HarmonyPatch(typeof(Lobby), nameof(Lobby.SetLobbyData))]
        static void Lobby_SetLobbyData(string key, string value) => Log("Lobby.SetLobbyData " + key + "=" + value);

        [HarmonyPrefix, HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.Initialize))]
        static void Svc_Initialize(SteamLobbyService __instance) => Log("Svc.Initialize service=" + Id(__instance));

        [HarmonyPrefix, HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.CreateLobby))]
        static void Svc_CreateLobby(SteamLobbyService __instance, int maxPlayers) =>
            Log($"Svc.CreateLobby service={Id(__instance)} maxPlayers={maxPlayers} inLobby={__instance.IsInLobby}");

        /// <summary>
        /// As a prefix this logs Steam's result before AlwaysHostLobby's postfix on the same method
        /// records success or failure.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.OnLobbyCreated))]
        static void Svc_OnLobbyCreated(SteamLobbyService __instance, LobbyCreated_t result) =>
            Log($"Svc.OnLobbyCreated service={Id(__instance)} lobby={result.m_ulSteamIDLobby} result={result.m_eResult}");

        [HarmonyPrefix, HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.OnLobbyEntered))]
        static void Svc_OnLobbyEntered(SteamLobbyService __instance, LobbyEnter_t result) =>
            Log($"Svc.OnLobbyEntered service={Id(__instance)} lobby={result.m_ulSteamIDLobby} response={result.m_EChatRoomEnterResponse}");

        [HarmonyPrefix, HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.JoinLobby))]
        static void Svc_JoinLobby(SteamLobbyService __instance) => Log("Svc.JoinLobby service=" + Id(__instance));

        [HarmonyPrefix, HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.LeaveLobby))]
        static void Svc_LeaveLobby(SteamLobbyService __instance) => Log("Svc.LeaveLobby service=" + Id(__instance));

        /// <summary>
        /// The lobby id is read as the message is sent, which shows whether the service had a lobby
        /// when a message such as LateJoinFix's "ready" went out.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.SendMessage))]
        static void Svc_SendMessage(SteamLobbyService __instance, string message) =>
            Log($"Svc.SendMessage service={Id(__instance)} '{message}' lobby={__instance._lobbySteamID.m_SteamID}");

        [HarmonyPrefix, HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.SetLobbyData))]
        static void Svc_SetLobbyData(SteamLobbyService __instance, string key, string value) =>
            Log($"Svc.SetLobbyData service={Id(__instance)} {key}={value} lobby={__instance._lobbySteamID.m_SteamID}");

        [HarmonyPrefix, HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.UpdateLobbyMembers))]
        static void Svc_UpdateMembers(SteamLobbyService __instance) =>
            Log($"Svc.UpdateLobbyMembers service={Id(__instance)} lobby={__instance._lobbySteamID.m_SteamID}");

        /// <summary>
        /// Logs every member entry or exit before LateJoinFix's postfix decides whether to re-send
        /// "ready".
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.PlayerEnterOrLeave))]
        static void Svc_PlayerEnterOrLeave(SteamLobbyService __instance) => Log("Svc.PlayerEnterOrLeave service=" + Id(__instance));

        [HarmonyPrefix, HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.OnLobbyChatMessage))]
        static void Svc_OnChat(SteamLobbyService __instance) => Log("Svc.OnLobbyChatMessage service=" + Id(__instance));
    }
}
