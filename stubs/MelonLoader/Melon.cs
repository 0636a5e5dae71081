// Stand-in for MelonLoader: the mod base class and attributes, the logger, coroutines, the
// UserData folder, and the loader itself (StandIns.Loader), which does for a mod assembly what the
// real loader does: create its MelonInfo class, apply its Harmony patches, call its hooks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using StandIns;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    /// <summary>Which game a mod is for; the stand-in loader runs it on the stand-in game either way.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null) { }
    }

    public abstract class MelonBase
    {
        public MelonInfoAttribute Info { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }
    }

    public abstract class MelonTypeBase<T> : MelonBase where T : MelonTypeBase<T>
    {
        private static readonly List<T> _registered = new List<T>();
        public static ReadOnlyCollection<T> RegisteredMelons => _registered.AsReadOnly();
        internal static void Register(T melon) => _registered.Add(melon);
    }

    public abstract class MelonMod : MelonTypeBase<MelonMod>
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnApplicationQuit() { }
    }

    /// <summary>Prints to the console as the real logger does: time, the calling mod's name, the text.</summary>
    public static class MelonLogger
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Msg(string txt) => Write("", txt, Assembly.GetCallingAssembly());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Warning(string txt) => Write("[WARNING] ", txt, Assembly.GetCallingAssembly());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(string txt) => Write("[ERROR] ", txt, Assembly.GetCallingAssembly());

        private static void Write(string level, string txt, Assembly caller)
        {
            string name = MelonTypeBase<MelonMod>.RegisteredMelons
                .FirstOrDefault(m => m.GetType().Assembly == caller)?.Info.Name ?? caller.GetName().Name;
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [{name}] {level}{txt}");
        }
    }

    /// <summary>Coroutines run on the frame loop: null waits a frame, a yielded enumerator (a
    /// WaitForSecondsRealtime among them) runs nested until it ends.</summary>
    public static class MelonCoroutines
    {
        private static readonly List<Stack<IEnumerator>> _running = new List<Stack<IEnumerator>>();

        public static object Start(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            if (Advance(stack)) _running.Add(stack);
            return routine;
        }

        internal static void Process()
        {
            foreach (var stack in _running.ToList())
                if (!Advance(stack)) _running.Remove(stack);
        }

        /// <summary>Runs the coroutine to its next wait; false once it has ended.</summary>
        private static bool Advance(Stack<IEnumerator> stack)
        {
            try
            {
                while (stack.Count > 0)
                {
                    IEnumerator top = stack.Peek();
                    if (!top.MoveNext()) { stack.Pop(); continue; }
                    if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                    return true;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [MelonLoader] [ERROR] Coroutine failed: {e}");
            }
            return false;
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>UserData under the current directory, as beside the game's executable.</summary>
        public static string UserDataDirectory => Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), "UserData")).FullName;
    }
}

namespace StandIns
{
    using HarmonyLib;
    using MelonLoader;

    /// <summary>The loader's part: load a mod, then hand it scene loads, frames and the quit.</summary>
    public static class Loader
    {
        /// <summary>Coroutines run after every mod's OnUpdate.</summary>
        static Loader() => Engine.Updated += MelonCoroutines.Process;

        public static MelonMod Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException(assembly.GetName().Name + " has no MelonInfo attribute");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.Info = info;
            mod.HarmonyInstance = new Harmony(assembly.GetName().Name);
            MelonTypeBase<MelonMod>.Register(mod);
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [MelonLoader] Loading {info.Name} v{info.Version} by {info.Author}");
            mod.HarmonyInstance.PatchAll(assembly);
            mod.OnInitializeMelon();
            Engine.SceneLoaded += mod.OnSceneWasLoaded;
            Engine.Updated += mod.OnUpdate;
            return mod;
        }

        public static void Quit()
        {
            foreach (var mod in MelonTypeBase<MelonMod>.RegisteredMelons) mod.OnApplicationQuit();
            MelonPreferences.Save();
        }
    }
}
