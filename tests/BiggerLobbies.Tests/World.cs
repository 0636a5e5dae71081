using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using BiggerLobbies.Integrations;
using DiscordStandIn;
using Example;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppSteamworks;
using MelonLoader;
using StandIns;
using Xunit;

// The mod keeps static state and Harmony patches for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BiggerLobbies.Tests
{
    /// <summary>The mod loaded once, as the example loads it, on the stand-in game, in a folder of
    /// its own, with the stand-in Discord listening. Frames run as fast as they can.</summary>
    public sealed class World : IDisposable
    {
        public const ulong Me = 76561198000000001;
        private readonly StringBuilder _log = new StringBuilder();
        private readonly TextWriter _out;
        private readonly DiscordServer _discord;
        private readonly Host _host;
        private readonly string _dir;

        public World()
        {
            string dir = _dir = Directory.CreateTempSubdirectory("biggerlobbies-tests").FullName;
            Directory.SetCurrentDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", dir);
            _out = TextWriter.Synchronized(new StringWriter(_log));
            Console.SetOut(_out);
            _discord = DiscordServer.Start(Path.Combine(dir, "discord-ipc-0"), _out);
            _host = Host.Start(realTime: false);
        }

        public int Mark { get { lock (_out) return _log.Length; } }

        public string Since(int mark) { lock (_out) return _log.ToString(mark, _log.Length - mark); }

        /// <summary>Carries out example commands; returns what was printed meanwhile.</summary>
        public string Run(params string[] lines)
        {
            int mark = Mark;
            foreach (var line in lines) _host.Run(line);
            return Since(mark);
        }

        public void StopDiscord() => _discord.Stop();

        /// <summary>Back on the main menu with Steam signed in, no lobby, no saves and none of the
        /// host's lists, the settings at their defaults.</summary>
        public void Reset()
        {
            Steam.LoggedOn = true;
            Steam.CreateLobbyResult = EResult.k_EResultOK;
            var load = Singleton<LoadManager>.Instance;
            if (load.IsGameLoaded || load.IsLoading) load.ExitToMenu(null, null, false);
            Singleton<Lobby>.Instance.LeaveLobby();
            Steam.Lobbies.Clear();
            foreach (var b in BanList.Bans.ToList()) BanList.Unban(b.SteamId);
            foreach (var p in Whitelist.Players.ToList()) Whitelist.Remove(p.SteamId);
            Whitelist.SetEnabled(false);
            foreach (var c in Crews.All.ToList()) Crews.Delete(c.Name);
            LobbyPrivacy.Set(LobbyPrivacy.Mode.FriendsOnly);
            LobbySize.SetLive(LobbySize.Default);
            foreach (var d in new[] { "Saves", Path.Combine("UserData", "BiggerLobbies") })
                if (Directory.Exists(d)) Directory.Delete(d, true);
            Game.LoadMenu();
            Run("wait 0.6");
        }

        /// <summary>A player that joins the hosted game: a Steam friend unless said otherwise.</summary>
        public string Join(ulong id, string name, bool friend = true, int ping = 40)
        {
            if (friend) Steam.AddFriend(id, name, EPersonaState.k_EPersonaStateOnline, false);
            return Run($"join {id} {name} {ping}");
        }

        /// <summary>Hosts the save and waits for the game to load.</summary>
        public string HostGame() => Run("host", "wait 2");

        /// <summary>One of the mod's settings, as if edited in the preferences file; the mod reads
        /// most of them live.</summary>
        public static MelonPreferences_Entry<T> Pref<T>(string id, T value)
        {
            var entry = MelonPreferences.CreateCategory("BiggerLobbies").CreateEntry(id, value);
            entry.Value = value;
            return entry;
        }

        /// <summary>Opens Host settings from the pause menu (F6) and shows a tab.</summary>
        public string Open(string tab) => Run("key F6", "wait 0.1", "click " + tab, "wait 0.1", "show");

        public void Dispose()
        {
            _discord.Stop();
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        /// <summary>Starts the example itself in a folder of its own, with this preferences file,
        /// feeds it the commands and returns its output and the preferences file it leaves.</summary>
        public static (string Output, string Prefs) RunExample(string prefs, params string[] commands)
        {
            string dir = Directory.CreateTempSubdirectory("biggerlobbies-example").FullName;
            Directory.CreateDirectory(Path.Combine(dir, "UserData"));
            File.WriteAllText(Path.Combine(dir, "UserData", "MelonPreferences.cfg"), prefs);
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll"))
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.Environment.Remove("XDG_RUNTIME_DIR");
            using var p = Process.Start(start);
            foreach (var c in commands.Append("quit")) p.StandardInput.WriteLine(c);
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000));
            Assert.Equal(0, p.ExitCode);
            string left = File.ReadAllText(Path.Combine(dir, "UserData", "MelonPreferences.cfg"));
            Directory.Delete(dir, true);
            return (output, left);
        }
    }

    [CollectionDefinition("world")]
    public sealed class WorldCollection : ICollectionFixture<World> { }
}
