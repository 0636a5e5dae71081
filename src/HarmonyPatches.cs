using System;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.UI.Multiplayer;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace BiggerLobbies.Integrations
{
    /// <summary>Where the game holds the lobby at four: the Steam lobby it asks for, and the lobby
    /// screen's player pads.</summary>
    [HarmonyPatch]
    public static class HarmonyPatches
    {
        /// <summary>
        /// The lobby screen last refreshed; null once it's destroyed.
        /// </summary>
        private static LobbyInterface _screen;

        /// <summary>The game asks Steam for its usual four; the lobby gets the chosen size.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.CreateLobby))]
        private static void CreateLobby_Prefix(ref int maxPlayers) => maxPlayers = LobbySize.MaxPlayers;

        /// <summary>Before the game fills the pads: a pad for every player the lobby can hold,
        /// copies of its own first pad in the same grid.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(LobbyInterface), nameof(LobbyInterface.UpdatePlayers))]
        private static void UpdatePlayers_Prefix(LobbyInterface __instance)
        {
            try
            {
                _screen = __instance;
                var slots = __instance.PlayerSlots;
                if (slots == null || slots.Length == 0 || slots[0] == null) return;
                var grid = slots[0].parent?.GetComponent<GridLayoutGroup>();
                if (grid != null) LobbySize.RememberGrid(grid);
                if (slots.Length >= LobbySize.MaxPlayers) return;
                var pads = new RectTransform[LobbySize.MaxPlayers];
                for (int i = 0; i < pads.Length; i++)
                    pads[i] = i < slots.Length ? slots[i]
                        : UnityEngine.Object.Instantiate(slots[0].gameObject, slots[0].parent).GetComponent<RectTransform>();
                __instance.PlayerSlots = new Il2CppReferenceArray<RectTransform>(pads);
            }
            catch (Exception e) { MelonLogger.Warning("Couldn't add player pads to the lobby screen: " + e.Message); }
        }

        /// <summary>After the game filled them: placeholders, then rows of 20.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(LobbyInterface), nameof(LobbyInterface.UpdatePlayers))]
        private static void UpdatePlayers_Postfix(LobbyInterface __instance)
        {
            try
            {
                LobbySize.ShowFakePlayers(__instance.PlayerSlots);
                LobbySize.FitRow(__instance.PlayerSlots);
            }
            catch (Exception e) { MelonLogger.Warning("Couldn't lay out the lobby screen: " + e.Message); }
        }

        /// <summary>Redraws the open lobby screen now, so a removed player or a new size shows at
        /// once. Does nothing when there is no lobby screen.</summary>
        public static void RefreshLobbyScreen()
        {
            try { if (_screen != null) _screen.UpdatePlayers(); }
            catch (Exception e) { MelonLogger.Warning("Couldn't refresh the lobby screen: " + e.Message); }
        }
    }
}
