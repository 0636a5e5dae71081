// Stand-in for the Unity player loop: the clock, the frame (Awake, Start and Update on active
// behaviours, then the loader's hooks, then end-of-frame destruction) and scene loading.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace StandIns
{
    public static class Engine
    {
        private static readonly List<GameObject> _objects = new List<GameObject>();
        private static readonly List<UnityEngine.Object> _doomed = new List<UnityEngine.Object>();
        private static readonly Dictionary<Type, (MethodInfo Awake, MethodInfo Start, MethodInfo Update)> _messages =
            new Dictionary<Type, (MethodInfo, MethodInfo, MethodInfo)>();

        /// <summary>Seconds since start on the stand-in clock, which only the frames move.</summary>
        public static float Now { get; private set; }
        public static float DeltaTime { get; private set; }
        public static int FrameCount { get; private set; }
        public static string ActiveScene { get; private set; } = "";

        /// <summary>After the behaviours' Update: MelonLoader's OnUpdate and its coroutines.</summary>
        public static event Action Updated;
        /// <summary>A scene finished loading: its build index and name.</summary>
        public static event Action<int, string> SceneLoaded;

        internal static void Register(GameObject g) => _objects.Add(g);
        internal static void Unregister(GameObject g) => _objects.Remove(g);
        internal static IEnumerable<GameObject> Objects() => _objects.Where(g => !g._destroyed).ToList();
        internal static void DestroyLater(UnityEngine.Object o) { if (!_doomed.Contains(o)) _doomed.Add(o); }

        public static IEnumerable<GameObject> Roots() => Objects().Where(g => g.transform.parent is null);

        /// <summary>A GameObject and everything under it, depth first.</summary>
        public static IEnumerable<GameObject> Below(GameObject g)
        {
            yield return g;
            foreach (var child in g.transform._children.ToList())
                foreach (var x in Below(child.gameObject)) yield return x;
        }

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Step(float dt)
        {
            FrameCount++;
            DeltaTime = dt;
            Now += dt;
            foreach (var g in Objects().Where(g => g.activeInHierarchy))
                foreach (var c in g._components.ToList())
                {
                    if (c._destroyed || !g.activeInHierarchy) continue;
                    var m = Messages(c.GetType());
                    if (!c._started) { c._started = true; m.Start?.Invoke(c, null); }
                    m.Update?.Invoke(c, null);
                }
            Updated?.Invoke();
            foreach (var o in _doomed.ToList()) UnityEngine.Object.DestroyImmediate(o);
            _doomed.Clear();
        }

        /// <summary>Calls Awake once on each component that is now active.</summary>
        internal static void Wake(GameObject g)
        {
            foreach (var x in Below(g).Where(x => x.activeInHierarchy).ToList())
                foreach (var c in x._components.ToList())
                {
                    if (c._awake || c._destroyed) continue;
                    c._awake = true;
                    Messages(c.GetType()).Awake?.Invoke(c, null);
                }
        }

        /// <summary>Replaces the scene: everything not kept with DontDestroyOnLoad goes, build makes
        /// the new scene's objects, then the load is announced.</summary>
        public static void LoadScene(int buildIndex, string name, Action build)
        {
            foreach (var root in Roots().Where(r => !r._persistent).ToList()) UnityEngine.Object.DestroyImmediate(root);
            ActiveScene = name;
            build?.Invoke();
            SceneLoaded?.Invoke(buildIndex, name);
        }

        private static (MethodInfo Awake, MethodInfo Start, MethodInfo Update) Messages(Type t)
        {
            if (_messages.TryGetValue(t, out var m)) return m;
            const BindingFlags any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            MethodInfo Find(string n) => t.GetMethod(n, any, null, Type.EmptyTypes, null);
            return _messages[t] = (Find("Awake"), Find("Start"), Find("Update"));
        }
    }
}
