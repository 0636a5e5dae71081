/*
 * Spawns copies of the local player's avatar in rotating rings and logs the frame rate while they
 * are up. OnSceneLoaded clears any copies and, for the "Main" scene, sets a spawn time 10 real
 * seconds later. Update, called each frame, spawns once that time passes and then moves the copies
 * every frame and samples the frame rate. All state is static and shared by these methods. Despawn
 * empties both lists and is called before each spawn, so repeated spawns never stack.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using MelonLoader;
using BiggerLobbies.Utils;

namespace BiggerLobbies.Integrations
{
    /// <summary>Spawns copies of the local player's character so the host's frame rate with a full
    /// lobby can be measured directly. Only on when the DebugDummyPlayers setting is above 0.
    /// The copies aren't network players and aren't saved.
    /// </summary>
    public static class DebugDummies
    {
        private static readonly List<GameObject> _dummies = new List<GameObject>();
        private static readonly List<float> _phase = new List<float>();
        private static MelonPreferences_Entry<int> _count;
        /// <summary>
        /// -1 means no spawn is pending, and a positive value is the realtimeSinceStartup deadline
        /// for one.
        /// </summary>
        private static float _spawnAfter = -1;
        private static Vector3 _centre;
        private static float _minFps = float.MaxValue;
        private static float _fpsWindowStart;
        private static int _frames;

        /// <summary>
        /// Before Init the entry is null and this gives 0, so every other method does nothing until
        /// the setting exists.
        /// </summary>
        public static int Count => Math.Clamp(_count?.Value ?? 0, 0, 250);

        public static void Init(MelonPreferences_Category cat)
        {
            _count = cat.CreateEntry(
                "DebugDummyPlayers",
                0,
                "Debug: dummy characters",
                "Testing only. After a save loads, spawns this many copies of your character around you " +
                "and logs the frame rate every 10 s. They aren't real players, aren't networked and aren't " +
                "saved. Leave at 0.");

            if (Count > 0)
            {
                MelonLogger.Warning(
                    $"DebugDummyPlayers is {Count}: {Count} dummy characters will spawn around you " +
                    $"after a save loads. Set it back to 0 to play normally.");
            }
        }

        public static void OnSceneLoaded(string scene)
        {
            Despawn();
            // Any other scene clears the deadline, so leaving Main before the 10 s are up cancels
            // the spawn.
            _spawnAfter = scene == "Main" && Count > 0
                ? Time.realtimeSinceStartup + 10f
                : -1f;
        }

        public static void Update()
        {
            // At 0 nothing runs, including frame-rate logging.
            if (Count <= 0) return;
            try
            {
                if (_spawnAfter > 0 && Time.realtimeSinceStartup >= _spawnAfter)
                {
                    _spawnAfter = -1;
                    Spawn();
                    ResetFps();
                }
                Walk();
                TrackFps();
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"[dummies] {ex}");
                // Clearing the deadline here cancels a spawn still pending, so an error can't
                // retry it every frame.
                _spawnAfter = -1;
            }
        }

        private static void Spawn()
        {
            Despawn();
            var player = Player.Local;
            var source = player?.Avatar?.gameObject;
            if (player == null || source == null)
            {
                MelonLogger.Warning("[dummies] no local player yet; not spawning");
                return;
            }
            // The centre is taken once, at spawn time, so the rings stay put when the player moves
            // away.
            _centre = player.transform.position;
            int n = Count;
            for (int i = 0; i < n; i++)
            {
                var go = UnityEngine.Object.Instantiate(source); // full copy
                go.name = $"BiggerLobbies_Dummy_{i + 1}";
                MakeVisible(go);
                _dummies.Add(go);
                _phase.Add(i);
            }
            Place(0);
            Log.Info($"[dummies] spawned {_dummies.Count} dummy characters around you");
        }

        private static void MakeVisible(GameObject go)
        {
            // Passing true includes inactive children, so the whole hierarchy is set to layer 0.
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = 0; // Default
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = true;
                r.shadowCastingMode = ShadowCastingMode.On;
            }
            go.SetActive(true);
        }

        private static void Place(float t)
        {
            int n = _dummies.Count;
            // Concentric rings out from the player's start spot, increasing and slightly offset
            int i = 0, ring = 0;
            while (i < n)
            {
                // For 30 dummies, ring 0 takes indices 0-7, ring 1 takes 8-21 and ring 2 takes the
                // last 8 of its 20 places at 6.2 m.
                int perRing = 8 + ring * 6;            // 8, 14, 20, 26...
                float radius = 3f + ring * 1.6f;       // 3m, 4.6m, 6.2m...
                float sway = ring % 2 == 0 ? 1f : -1f; // adjacent rings counter-rotate
                for (int k = 0; k < perRing && i < n; k++, i++)
                {
                    var d = _dummies[i];
                    // A destroyed copy still uses its index, so the others keep their places in
                    // the ring.
                    if (d == null) continue;
                    // The angle gains 0.25 rad per second on ring 0 and 0.25/1.3, about 0.19, on
                    // ring 1, turning the other way.
                    float ang = k / (float)perRing * Mathf.PI * 2f
                                + sway * t * 0.25f / (1f + ring * 0.3f);
                    var pos = _centre + new Vector3(Mathf.Cos(ang) * radius, 0, Mathf.Sin(ang) * radius);
                    // This is the tangent to the ring, flipped by sway, so each copy faces the
                    // direction it is moving.
                    var face = new Vector3(-Mathf.Sin(ang), 0, Mathf.Cos(ang)) * sway;
                    d.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(face, Vector3.up));
                }
                ring++;
            }
        }

        private static void Walk()
        {
            if (_dummies.Count == 0) return;
            // All in step.
            Place(Time.time);
        }

        /// <summary>Removes the dummies now. Logs how many if there were any.</summary>
        public static void Despawn()
        {
            for (int i = 0; i < _dummies.Count; i++)
                if (_dummies[i] != null) UnityEngine.Object.Destroy(_dummies[i]);
            if (_dummies.Count > 0)
                Log.Info($"[dummies] removed {_dummies.Count} dummy characters");
            _dummies.Clear();
            _phase.Clear();
        }

        private static void ResetFps()
        {
            _fpsWindowStart = Time.realtimeSinceStartup;
            _frames = 0;
            // Starting at MaxValue lets the first sample become the minimum.
            _minFps = float.MaxValue;
        }

        private static void TrackFps()
        {
            if (SceneManager.GetActiveScene().name != "Main") return;
            // The window start begins at 0, so the first call in Main opens a window.
            if (_fpsWindowStart <= 0) ResetFps();

            _frames++;
            float dt = Time.unscaledDeltaTime;
            // A zero delta is skipped to avoid dividing by zero.
            if (dt > 0) _minFps = Math.Min(_minFps, 1f / dt);

            float span = Time.realtimeSinceStartup - _fpsWindowStart;
            if (span < 10f) return;
            // With 600 frames over 10 s the average is 60, while a single 50 ms frame makes the
            // lowest 20.
            Log.Info($"[dummies] {_dummies.Count} dummies: {_frames / span:0} fps average, {_minFps:0} lowest (last {span:0} s)");
            ResetFps();
        }
    }
}
