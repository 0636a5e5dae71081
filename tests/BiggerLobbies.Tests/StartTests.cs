/*
 * Checks startup and the default lobby size. One test runs the mod on a given preferences file and
 * checks that bad values are replaced at runtime with warnings, while every known entry is written
 * out and the file keeps the value the user typed. The other hosts a game in the shared world and
 * checks that the new lobby and the transport take the default size of 20 and admit more than four
 * players.
 */
using Il2CppScheduleOne.PlayerScripts;
using StandIns;
using Xunit;

namespace BiggerLobbies.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Every preference key that must appear as its own line in the written file.
        /// </summary>
        private static readonly string[] Entries =
        {
            "LogInfo", "MaxPlayers", "DebugFakePlayers", "DebugDummyPlayers", "LobbyPrivacy", "BannedPlayers", "Blacklist",
            "WhitelistEnabled", "SavedCrews", "IgnoredModNames", "DiscordPresence", "DiscordShowPlayers", "DiscordShowLobbyType",
            "DiscordShowSaveName", "HostPanelKey", "AutoSaveEnabled", "AutoSaveMinutes", "PlayerSaveEnabled", "PlayerSaveSeconds",
            "PlantSyncEnabled", "PlantSyncMinutes", "LateJoinEnabled", "AlwaysHostLobby",
        };

        [Fact]
        public void LoadWarnsAboutBadValuesAndWritesEveryEntry()
        {
            // Returns the run's output and the preferences file text after a one-second run.
            var (output, prefs) = World.RunExample(
                "[BiggerLobbies]\nMaxPlayers = 300\nLobbyPrivacy = \"Bogus\"\nHostPanelKey = \"Nope\"\n", "wait 1");
            Assert.Contains("MaxPlayers 300 is outside 4-250; using 250", output);
            Assert.Contains("LobbyPrivacy 'Bogus' isn't Private, FriendsOnly or Open; using FriendsOnly", output);
            Assert.Contains("HostPanelKey 'Nope' isn't a key name; using F6", output);
            Assert.Contains("Lobby size: 250 players", output);
            Assert.Contains("Host settings added to the main menu", output);
            Assert.Contains("[BiggerLobbies]", prefs);
            foreach (var entry in Entries) Assert.Matches($"(?m)^{entry} = ", prefs);
            // The out-of-range value stays in the file even though 250 is used while running.
            Assert.Contains("MaxPlayers = 300", prefs);
        }
    }

    [Collection("world")]
    public class LobbySizeTests
    {
        private readonly World _w;

        public LobbySizeTests(World w)
        {
            _w = w;
            // Clears whatever lobby and members an earlier test in the "world" collection left
            // behind.
            _w.Reset();
        }

        [Fact]
        public void NewLobbyHoldsTheLobbySizeAndMoreThanFourGetIn()
        {
            string log = _w.HostGame();
            Assert.Equal(20, Steam.Current().Limit);
            Assert.Contains("Steam transport player limit raised from 4 to 20", log);
            for (ulong i = 0; i < 6; i++) _w.Join(76561198100000000 + i, "Player" + i);
            // Host plus the six joined players makes seven.
            Assert.Equal(7, Player.PlayerList.Count);
        }
    }
}
