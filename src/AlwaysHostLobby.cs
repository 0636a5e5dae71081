using System;
using System.Collections;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppFishNet;
using Il2Cpp;
using Il2CppSteamworks;
using BiggerLobbies.Utils;

namespace BiggerLobbies.Integrations
{
    // Makes every game a soft lobby: creates a Steam lobby before a save is loaded, so
    // friends can be invited or use Steam's Join Game at any time. The load is held back
    // until Steam answers (or a timeout passes), then continues as host, or solo if the
    // lobby couldn't be made.
    [HarmonyPatch]
    public static class AlwaysHostLobby
    {
        static MelonPreferences_Entry<bool> _enabled;
        const float TimeoutSeconds = 10f;

        /// <summary>
        /// _waiting is true from CreateLobby until the wait ends. _resuming is true only during
        /// this class's own StartGame call.
        /// </summary>
        static bool _waiting;
        static bool _resuming;
        static bool _created;
        static bool _failed;

        public static void Init(MelonPreferences_Category cat)
        {
            _enabled = cat.CreateEntry("AlwaysHostLobby", true, "Always host a lobby",
                "Create a Steam lobby automatically when loading a save, so friends can be invited or use Steam's Join Game at any time.");
        }

        // Null when a Steam lobby can be made right now. No point waiting ten seconds on
        // one that can't happen.
        static string WhyNotOnline()
        {
            try
            {
                // Checked first, before any SteamAPI call is made.
                if (!Il2Cpp.SteamManager.Initialized) return "Steam isn't initialised";
                if (!SteamAPI.IsSteamRunning()) return "Steam isn't running";
                if (!SteamUser.BLoggedOn()) return "not signed in to Steam (offline)";
            }
            catch (Exception e) { return "Steam check failed (" + e.Message + ")"; }
            return null;
        }

        // Watch the lobby result while a load is waiting on it.
        [HarmonyPostfix, HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.OnLobbyCreated))]
        static void OnLobbyCreated_Postfix(LobbyCreated_t result)
        {
            // Only results that arrive while a load is waiting count. Lobbies made at other times
            // are ignored.
            if (!_waiting) return;
            if (result.m_eResult == EResult.k_EResultOK) _created = true;
            else
            {
                _failed = true;
                MelonLogger.Warning($"Always host lobby: Steam couldn't create the lobby ({result.m_eResult})");
            }
        }

        static IEnumerator WaitThenLoad(LoadManager load, SaveInfo info, bool allowLoadStacking, bool allowSaveBackup)
        {
            // Wait for the lobby: poll the service's flag too, not just the Lobby's own.
            float deadline = Time.realtimeSinceStartup + TimeoutSeconds;
            while (true)
            {
                bool inLobby = false;
                try
                {
                    var lobby = Singleton<Lobby>.Instance;
                    if (lobby != null)
                    {
                        var svc = lobby._lobbyService != null
                            ? lobby._lobbyService.TryCast<SteamLobbyService>() : null;
                        inLobby = lobby.IsInLobby || (svc != null && svc.IsInLobby);
                    }
                }
                catch { }
                // Success is checked before failure, so a lobby the service reports as joined wins
                // over a failed result.
                if (inLobby || _created) { Log.Info("Always host lobby: lobby ready; loading as host"); break; }
                if (_failed) { Log.Info("Always host lobby: loading solo"); break; }
                if (Time.realtimeSinceStartup > deadline)
                {
                    MelonLogger.Warning($"Always host lobby: no answer from Steam after {TimeoutSeconds:0} s; loading solo");
                    break;
                }
                yield return null;
            }
            // Cleared before resuming, so the Prefix runs on past the _waiting gate.
            _waiting = false;

            _resuming = true;
            try { load.StartGame(info, allowLoadStacking, allowSaveBackup); }
            catch (Exception e) { MelonLogger.Error($"Always host lobby: StartGame failed: {e}"); }
            finally { _resuming = false; }
        }

        [HarmonyPatch(typeof(LoadManager), nameof(LoadManager.StartGame))]
        static class StartGamePatch
        {
            static bool Prefix(LoadManager __instance, SaveInfo info, bool allowLoadStacking, bool allowSaveBackup)
            {
                if (_resuming) return true;   // our own continuation after the lobby is ready
                // A second load during the wait is dropped, not queued. Only the first load's
                // arguments are used.
                if (_waiting) return false;   // a load is already waiting on a lobby
                try
                {
                    if (_enabled == null || !_enabled.Value) return true;
                    var lobby = Singleton<Lobby>.Instance;
                    // Already in a lobby: load as host the usual way.
                    if (lobby == null || lobby.IsInLobby) return true;

                    string why = WhyNotOnline();
                    if (why != null) { Log.Info($"Always host lobby: {why}; loading solo"); return true; }

                    Log.Info("Always host lobby: creating a Steam lobby before loading");
                    // Flags are set before CreateLobby so a result delivered during that call is
                    // still counted.
                    _waiting = true;
                    _created = false;
                    _failed = false;
                    lobby.CreateLobby();
                    MelonCoroutines.Start(WaitThenLoad(__instance, info, allowLoadStacking, allowSaveBackup));
                    // Skips the original. WaitThenLoad calls StartGame later with the same
                    // arguments.
                    return false;
                }
                catch (Exception e)
                {
                    MelonLogger.Error($"Always host lobby failed, loading solo: {e}");
                    // Cleared so a failure here can't block every later load.
                    _waiting = false;
                    return true;
                }
            }
        }
    }
}
