// Stand-in for the game world the mod touches (Il2CppScheduleOne.GameTime, .Growing,
// .ObjectScripts, .NPCs.Behaviour): pots that dry out and grow on the host, a botanist who waters,
// and sleep that skips time. What clients are told about a pot is printed as "[game] ...".
using System;
using Il2CppFishNet.Connection;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.Growing
{
    public class Plant
    {
        public float NormalizedGrowthProgress { get; internal set; }
    }

    public class GrowContainer : MonoBehaviour
    {
        /// <summary>A full pot dries out in 12 in-game hours.</summary>
        private const float DryPerMinute = 1f / 720f;

        public float _currentMoistureAmount = 0.5f;

        /// <summary>The host's value as clients receive it.</summary>
        public void SetMoistureData_Client(NetworkConnection conn, float moisture) =>
            Console.WriteLine($"[game] {name}: clients see moisture {moisture:0.00}");

        public void OnTimeSkipped(int minutes) => Pass(minutes);

        internal virtual void Pass(int minutes) =>
            _currentMoistureAmount = MathF.Max(0, _currentMoistureAmount - minutes * DryPerMinute);
    }
}

namespace Il2CppScheduleOne.ObjectScripts
{
    using Il2CppScheduleOne.Growing;

    public class Pot : GrowContainer
    {
        /// <summary>A plant grows to harvest in a day of in-game time while watered.</summary>
        private const float GrowPerMinute = 1f / 1440f;

        public Plant Plant { get; internal set; }

        public void SetGrowthProgress_Client(float progress) =>
            Console.WriteLine($"[game] {name}: clients see growth {progress:0.00}");

        public void OnMinPass() => Pass(1);

        internal override void Pass(int minutes)
        {
            if (Plant != null && _currentMoistureAmount > 0)
                Plant.NormalizedGrowthProgress = MathF.Min(1, Plant.NormalizedGrowthProgress + minutes * GrowPerMinute);
            base.Pass(minutes);
        }
    }
}

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    using Il2CppScheduleOne.Growing;

    public class WaterPotBehaviour : MonoBehaviour
    {
        public GrowContainer _growContainer;

        public void OnActionSuccess()
        {
            _growContainer._currentMoistureAmount = 1f;
            Console.WriteLine($"[game] the botanist watered {_growContainer.name}");
        }
    }
}

namespace Il2CppScheduleOne.GameTime
{
    using Il2CppScheduleOne.Growing;

    public class SleepController : NetworkSingleton<SleepController>
    {
        /// <summary>A night's sleep skips eight in-game hours.</summary>
        public const int SkipMinutes = 480;
        private float _wakeAt;

        public bool IsSleepInProgress { get; private set; }

        internal void Sleep()
        {
            IsSleepInProgress = true;
            _wakeAt = Time.realtimeSinceStartup + 2f;
            Console.WriteLine("[game] everyone is asleep");
        }

        public void Update()
        {
            if (!IsSleepInProgress || Time.realtimeSinceStartup < _wakeAt) return;
            IsSleepInProgress = false;
            foreach (var c in FindObjectsOfType<GrowContainer>(false)) c.OnTimeSkipped(SkipMinutes);
            Console.WriteLine($"[game] morning: {SkipMinutes} minutes skipped");
        }
    }
}
