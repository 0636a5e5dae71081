using System;
using HarmonyLib;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing.Server;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Platform;
using MelonLoader;
using BiggerLobbies.Utils;
using FishNetRemoteConnectionState = Il2CppFishNet.Transporting.RemoteConnectionState;
using FishNetRemoteConnectionStateArgs = Il2CppFishNet.Transporting.RemoteConnectionStateArgs;
using UnityEngine;

namespace BiggerLobbies.Integrations
{
    /// <summary>
    /// Host-side patches for the game's Steam login over FishNet. The prefix returns false to skip
    /// the game's handler and true to let it run.
    /// </summary>
    [HarmonyPatch]
    public static class StaleAuthFix
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(FishNetSteamAuthenticator), nameof(FishNetSteamAuthenticator.OnSteamAuthBroadcast))]
        private static bool OnSteamAuthBroadcast_Prefix(
            FishNetSteamAuthenticator __instance,
            NetworkConnection conn,
            SteamSessionAuthTicket auth)
        {
            try
            {
                if (conn == null || auth == null) return true; // let the game handle the bad packet

                // The ban check comes before the whitelist, so a banned player is refused even if
                // listed. Returning false drops the packet without the game's handler.
                if (BanList.RejectIfBanned(conn, auth.SteamId)) return false;

                // Whitelist: reject this player if they aren't on the list.
                if (Whitelist.RejectIfNotListed(conn, auth.SteamId)) return false;

                // record which Steam ID is behind this connection, for the host's Players list
                if (!conn.Authenticated && auth.SteamId != 0)
                {
                    // Only a connection's first login is recorded. That record is the baseline for
                    // the different-Steam-ID check below.
                    BanList.RecordLogin(conn.ClientId, auth.SteamId);
                    KickNotice.Unhide(auth.SteamId);
                }

                // Already authenticated: the remaining reason the game hangs here is a host-side stale
                // Steam session for a player that is genuinely gone. End it and run the normal flow.
                if (conn.Authenticated)
                {
                    ulong steamId = auth.SteamId;
                    // There is nothing to end or compare for ID 0, so it is left to the game.
                    if (steamId == 0) return true;

                    // Security: a connection that already logged in as one Steam ID must not be allowed
                    // to re-authenticate as a different one - that would let someone ride an existing
                    // session under another ID. Drop it. (The concern in the comment above is the same
                    // ID coming back; that is handled below.)
                    var current = BanList.VerifiedSteamId(conn.ClientId);
                    // 0 means no login is recorded for this connection id, for example after it
                    // was forgotten on close. The IDs can't be compared then, so re-auth goes
                    // ahead.
                    if (current != 0 && current != steamId)
                    {
                        MelonLogger.Warning($"Connection {conn.ClientId} logged in again as a different Steam ID ({steamId}, was {current}); disconnecting");
                        // A failing disconnect is ignored; the packet is still dropped.
                        try { conn.Disconnect(true); } catch { }
                        return false;
                    }

                    // End this ID's current session locally, then authenticate the NEW one with the new
                    // ticket. (We deliberately do NOT replay the old ticket: a dead connection leaves
                    // a stale Steam session with that ID, and Steam answers the replay with
                    // k_EBeginAuthSessionResultDuplicateRequest - which before this fix left the player
                    // stuck forever.)
                    PlatformAuth.EndAuthSession(new Il2CppSteamworks.CSteamID(steamId));
                    var begin = PlatformAuth.BeginAuthSession(auth);
                    if (begin != Il2CppSteamworks.EBeginAuthSessionResult.k_EBeginAuthSessionResultOK)
                    {
                        MelonLogger.Warning($"Connection {conn.ClientId} re-authentication failed ({begin}); disconnecting");
                        return true; // let the game's own code handle it
                    }

                    // The game's handler is skipped, so the client has to be told here that it is
                    // accepted.
                    __instance.SendAuthenticationResponse(conn, true);
                    Log.Info($"Connection {conn.ClientId} sent authentication again; re-authenticated with Steam ({begin})");
                    return false; // don't let the game run an un-authenticating re-auth over our good session
                }

                // Not authenticated yet. If this Steam ID still has an old session around, clear it
                // before the game tries to authenticate the connection.
                ulong newSteamId = auth.SteamId;
                if (newSteamId == 0) return true;

                // This runs on every first login, whether or not an old session exists.
                PlatformAuth.EndAuthSession(new Il2CppSteamworks.CSteamID(newSteamId));
                Log.Info($"Cleared any old Steam auth session for {newSteamId} before authenticating connection {conn.ClientId}");
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"Steam auth fix failed: {ex}");
            }

            // Also reached after an exception, so any failure in the checks above falls back to
            // the game's code.
            return true; // safe fallback: run the game's normal code
        }

        /// <summary>When a connection closes its last login is forgotten: connection ids are reused,
        /// so otherwise the next player to be given the same id gets kicked as an impostor.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ServerManager), nameof(ServerManager.Transport_OnRemoteConnectionState))]
        private static void Transport_OnRemoteConnectionState_Postfix(FishNetRemoteConnectionStateArgs args)
        {
            try
            {
                // Only Stopped clears the record; other connection states leave it.
                if (args.ConnectionState == FishNetRemoteConnectionState.Stopped) BanList.ForgetLogin(args.ConnectionId);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Couldn't clear a closed connection's login: " + ex.Message);
            }
        }
    }
}
