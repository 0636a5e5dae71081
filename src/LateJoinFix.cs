using System;
using System.Collections;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppSteamworks;
using BiggerLobbies.Utils;

namespace BiggerLobbies.Integrations
{
    // Once a save is loaded, clients only refresh their snapshot of the lobby members on the
    // "ready" message, so a player arriving afterwards beyond the game's usual four may not be
    // handed over.
    //
    // When a player joins a game already in progress, have the host re-send "ready" so clients
    // refresh their member snapshot and the join goes through. Sends are spaced out and not
    // repeated while one is pending.
    public static class LateJoinFix
    {
        static MelonPreferences_Entry<bool> _enabled;
        /// <summary>
        /// Keeps at most one send queued. Joins while it waits are covered by it, since the member
        /// count is read at send time.
        /// </summary>
        static bool _pending;

        const float FirstDelay = 2f;   // let Steam's own join settle first
        const float MinSpacing = 5f;
        /// <summary>
        /// Starts far in the past so the first send waits only FirstDelay.
        /// </summary>
        static float _lastSend = -999f;

        public static void Init(MelonPreferences_Category cat)
        {
            _enabled = cat.CreateEntry("LateJoinEnabled", true, "Late join enabled",
                "As host, let players join a game that has already started (re-sends the lobby 'ready' message when someone joins).");
        }

        static IEnumerator SendReadySoon(SteamLobbyService svc)
        {
            float now = Time.realtimeSinceStartup;
            // For example, last send at 100 and a join at 101 gives max(103, 105) = 105.
            float sendAt = Math.Max(now + FirstDelay, _lastSend + MinSpacing);
            while (Time.realtimeSinceStartup < sendAt) yield return null;
            // Cleared before the checks, so an early exit still lets the next join queue a send.
            _pending = false;
            try
            {
                // Checked again after the wait, since the host may have left the lobby meanwhile.
                if (!svc.IsHost || !svc.IsInLobby) yield break;
                int members = SteamMatchmaking.GetNumLobbyMembers(svc._lobbySteamID);
                if (members <= 4)
                {
                    Log.Info($"Player joined mid-game ({members} in lobby); the game connects them itself");
                    yield break;
                }
                // Only a real send moves the spacing window. Skipped joins at four or fewer don't
                // delay later ones.
                _lastSend = Time.realtimeSinceStartup;
                svc.SetLobbyData("ready", "true");
                svc.SendMessage("ready");
                Log.Info("Player joined mid-game; re-sent lobby 'ready' so they can connect");
            }
            catch (Exception e) { MelonLogger.Error($"Late join 'ready' re-send failed: {e}"); }
        }

        [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.PlayerEnterOrLeave))]
        static class PlayerEnterOrLeavePatch
        {
            static void Postfix(SteamLobbyService __instance, LobbyChatUpdate_t result)
            {
                try
                {
                    if (_enabled == null || !_enabled.Value || !__instance.IsHost) return;
                    // Tests the Entered bit. Leaves, disconnects and kicks are ignored.
                    if ((result.m_rgfChatMemberStateChange & (uint)EChatMemberStateChange.k_EChatMemberStateChangeEntered) == 0)
                        return;
                    var load = Singleton<LoadManager>.Instance;
                    // The re-send only applies once a save is loaded.
                    if (load == null || !load.IsGameLoaded) return; // pre-game joins are handled by the game
                    if (_pending) return;
                    _pending = true;
                    MelonCoroutines.Start(SendReadySoon(__instance));
                }
                catch (Exception e) { MelonLogger.Error($"Late join check failed: {e}"); }
            }
        }
    }
}
