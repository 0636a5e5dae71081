using System;
using System.Collections.Generic;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2CppFishNet;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ObjectScripts;

namespace BiggerLobbies.Integrations
{
    // Keeps the pot water level and growth progress clients see in line with the host's.
    // The host pushes its own values after a botanist waters a pot, after time skips, and on a
    // slow rolling schedule.
    public static class GrowSyncFix
    {
        static MelonPreferences_Entry<bool> _enabled;
        static MelonPreferences_Entry<int> _minutes;

        public static void Init(MelonPreferences_Category cat)
        {
            _enabled = cat.CreateEntry("PlantSyncEnabled", true, "Plant sync enabled",
                "As host, send pot water level and growth progress to clients so everyone sees the same values.");
            _minutes = cat.CreateEntry("PlantSyncMinutes", 30, "Plant resync interval (in-game minutes)");
        }

        static bool Server
        {
            // False before Init, when disabled, or if FishNet isn't ready and throws.
            get { try { return _enabled != null && _enabled.Value && InstanceFinder.IsServer; } catch { return false; } }
        }

        static void PushMoisture(GrowContainer c)
        {
            if (c == null) return;
            // Sends the host's current moisture value; clients don't compute their own.
            c.SetMoistureData_Client(null, c._currentMoistureAmount);
        }

        // WaterPotBehaviour.OnActionSuccess: a botanist watered the pot.
        [HarmonyPatch(typeof(WaterPotBehaviour), nameof(WaterPotBehaviour.OnActionSuccess))]
        static class WaterPotPatch
        {
            static void Postfix(WaterPotBehaviour __instance)
            {
                if (!Server) return;
                try { PushMoisture(__instance._growContainer); }
                catch (Exception e) { MelonLogger.Error($"Plant sync (botanist water) failed: {e}"); }
            }
        }

        // Sleep applies the offline growth and wetness decay in jumps.
        [HarmonyPatch(typeof(GrowContainer), nameof(GrowContainer.OnTimeSkipped))]
        static class TimeSkipPatch
        {
            static void Postfix(GrowContainer __instance)
            {
                if (!Server) return;
                try
                {
                    PushMoisture(__instance);
                    var pot = __instance.TryCast<Pot>();
                    if (pot != null && pot.Plant != null) pot.SetGrowthProgress_Client(pot.Plant.NormalizedGrowthProgress);
                }
                catch (Exception e) { MelonLogger.Error($"Plant sync (time skip) failed: {e}"); }
            }
        }

        // Rolling resync: every pot resends every N in-game minutes, staggered by a per-pot
        // offset so the cost is spread out rather than bursting at once.
        static readonly Dictionary<int, int> Ticks = new Dictionary<int, int>();

        [HarmonyPatch(typeof(Pot), nameof(Pot.OnMinPass))]
        static class MinPassPatch
        {
            static void Postfix(Pot __instance)
            {
                if (!Server) return;
                int every = _minutes?.Value ?? 30;
                // Zero or less turns off only the rolling resync. Botanist and time-skip pushes
                // still happen.
                if (every <= 0) return;
                try
                {
                    int id = __instance.GetInstanceID();
                    // A pot seen for the first time starts at 0, so its first push comes after
                    // `every` minutes.
                    Ticks.TryGetValue(id, out int t);
                    if (++t < every) { Ticks[id] = t; return; }
                    // The mask clears the sign bit so a negative instance id still gives 0–6. For
                    // example, with every=30 and a head start of 3, later pushes come every 27
                    // minutes.
                    Ticks[id] = (id & int.MaxValue) % 7; // per-pot head start of 0 to 6 minutes
                    PushMoisture(__instance);
                    var plant = __instance.Plant;
                    // An empty pot only gets its moisture sent; growth needs a plant.
                    if (plant != null) __instance.SetGrowthProgress_Client(plant.NormalizedGrowthProgress);
                }
                catch (Exception e) { MelonLogger.Error($"Plant sync (resync) failed: {e}"); }
            }
        }
    }
}
