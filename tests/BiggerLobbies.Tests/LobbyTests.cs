/*
 * Drives the lobby features end to end through the shared World fixture: each test sends text
 * commands to a scripted game with World.Run, then checks the returned log, the "show" screen
 * dump, the current Steam lobby from Steam.Current(), or static state such as
 * LobbySize.MaxPlayers. The constructor resets the world, so every test starts from the home menu
 * with no lobby. Preferences set with World.Pref outlive that reset, so tests that change one
 * restore it in a finally block. Joined users get IDs offset from one base, so no two tests reuse
 * a member.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BiggerLobbies.Integrations;
using Il2CppSteamworks;
using MelonLoader;
using StandIns;
using Xunit;

namespace BiggerLobbies.Tests
{
    [Collection("world")]
    public class LobbyTests
    {
        /// <summary>
        /// Base for every fake member ID here; each test adds its own offsets (100+, 1000+, 1–14)
        /// so IDs stay distinct.
        /// </summary>
        private const ulong Id = 76561198200000000;
        private readonly World _w;

        /// <summary>
        /// xUnit builds a new instance per test but shares World across the "world" collection, so
        /// Reset is what clears the previous test's lobby and members.
        /// </summary>
        public LobbyTests(World w)
        {
            _w = w;
            _w.Reset();
        }

        /// <summary>
        /// The from offset continues numbering from an earlier call: JoinMany(3, 1) adds Lbq1..Lbq3
        /// with IDs Id+101..Id+103, never rejoining Lbq0.
        /// </summary>
        private void JoinMany(int n, int from = 0)
        {
            for (int i = from; i < from + n; i++) _w.Join(Id + 100 + (ulong)i, "Lbq" + i);
        }

        /// <summary>
        /// Escaping makes brackets and quotes in texts like "[steam] chat from" match literally
        /// instead of as regex syntax.
        /// </summary>
        private static int Count(string log, string text) => Regex.Matches(log, Regex.Escape(text)).Count;

        [Fact]
        public void LobbySizeSliderAppliesToTheOpenLobbyOnceItRests()
        {
            _w.HostGame();
            JoinMany(5);
            // After 0.3 s the slider has not rested long enough, so the size is still the default
            // 20.
            _w.Run("key F6", "wait 0.1", "click Lobby", "slide Lobby size 30", "wait 0.3");
            Assert.Equal(20, LobbySize.MaxPlayers);
            // A further 0.4 s (0.7 s in all) lets the change apply to the lobby, its metadata, the
            // transport and the saved preferences file.
            string log = _w.Run("wait 0.4");
            var lobby = Steam.Current();
            Assert.Equal(30, lobby.Limit);
            Assert.Equal("30", lobby.Data["max_players"]);
            Assert.Equal("30", lobby.Data["num_slots"]);
            Assert.Contains("transport limit now 30", log);
            Assert.Matches("(?m)^MaxPlayers = 30", File.ReadAllText(Path.Combine("UserData", "MelonPreferences.cfg")));
            // Six in the lobby: asking for 4 gives 6.
            _w.Run("slide Lobby size 4", "wait 0.7");
            // Host plus five joined makes six members, so the limit is raised to 6 rather than
            // dropping below the people present.
            Assert.Equal(6, lobby.Limit);
            Assert.Equal(6, LobbySize.MaxPlayers);
        }

        [Fact]
        public void LobbyScreenShowsRowsOfTwentyUpToAHundredPads()
        {
            // Two placeholder pads are added after the real players; the finally block resets this
            // even when an assertion throws.
            World.Pref("DebugFakePlayers", 2);
            try
            {
                // The new size redraws the open lobby screen at once.
                _w.Run("click Host settings", "click Lobby", "slide Lobby size 110", "click ×");
                Assert.Contains("[Invite] (beside the table)", _w.Run("show"));
                _w.Run("click Invite", "wait 0.1");
                for (int i = 0; i < 98; i++) _w.Run($"join {Id + 1000 + (ulong)i} P{i}");
                string show = _w.Run("show");
                // Keeps only the dump lines that form a row of pads, starting with "[show] |" and
                // ending with "|".
                var rows = Regex.Matches(show, @"(?m)^\[show\] \|.*\|$").Select(m => m.Value).ToList();
                // Host + 98 players + 2 placeholders: the 101st pad is hidden.
                Assert.Equal(5, rows.Count);
                // Twenty cells per row are bounded by 21 bars.
                Assert.All(rows, r => Assert.Equal(21, r.Count(c => c == '|')));
                Assert.StartsWith("[show] | Host | P0 |", rows[0]);
                Assert.EndsWith("| P97 | (player) |", rows[4]);
            }
            finally { World.Pref("DebugFakePlayers", 0); }
        }

        [Fact]
        public void PrivacyAppliesAtCreationAndLiveAndOpenLetsStrangersIn()
        {
            // The Private choice is made before any lobby exists, so it must be applied when the
            // lobby is created.
            _w.Run("click Host settings", "click Lobby", "click Private", "click ×");
            _w.HostGame();
            Assert.Equal(ELobbyType.k_ELobbyTypePrivate, Steam.Current().Type);
            // Changing to Open on a live lobby switches its Steam type to Public, which lets a
            // non-friend join.
            _w.Open("Lobby");
            _w.Run("click Open", "click ×");
            Assert.Equal(ELobbyType.k_ELobbyTypePublic, Steam.Current().Type);
            Assert.Contains("[game] Stranger joined the game", _w.Join(Id + 1, "Stranger", friend: false));
        }

        [Fact]
        public void LoadingASaveHostsALobbyFirstOrFallsBackToSolo()
        {
            // Four paths in turn: a lobby created before the save loads, then solo loading when
            // offline, when creation fails, and when Steam never answers.
            string log = _w.HostGame();
            Assert.Matches(@"creating a Steam lobby before loading[\s\S]*lobby \d+ created[\s\S]*lobby ready; loading as host[\s\S]*\[game\] loading", log);
            Assert.Equal(World.Me, Steam.Current().Owner);

            _w.Reset();
            log = _w.Run("offline", "host", "wait 1.5");
            Assert.Contains("not signed in to Steam (offline); loading solo", log);
            Assert.Contains("you are the host", log);

            _w.Reset();
            Steam.CreateLobbyResult = EResult.k_EResultFail;
            log = _w.HostGame();
            Assert.Contains("Always host lobby: loading solo", log);
            Assert.Contains("you are the host", log);

            _w.Reset();
            // With no result set, creation gets no reply; at 9.5 s nothing has loaded, and the
            // next 2 s pass the 10 s timeout.
            Steam.CreateLobbyResult = null;
            Assert.DoesNotContain("[game] loading", _w.Run("host", "wait 9.5"));
            log = _w.Run("wait 2");
            Assert.Contains("no answer from Steam after 10 s; loading solo", log);
            Assert.Contains("you are the host", log);
        }

        [Fact]
        public void LateJoinResendsReadyAboveFourMembersSpacedFiveSeconds()
        {
            // With two members the game connects them itself; once there are more than four, the
            // host re-sends "ready" in lobby chat.
            _w.HostGame();
            JoinMany(1);
            string log = _w.Run("wait 2.5");
            Assert.Contains("(2 in lobby); the game connects them itself", log);
            Assert.DoesNotContain("re-sent lobby 'ready'", log);

            // Three more joins make five members, which crosses the threshold and triggers exactly
            // one resend.
            JoinMany(3, 1);
            log = _w.Run("wait 2.5");
            Assert.Equal(1, Count(log, "re-sent lobby 'ready'"));
            Assert.Contains("ready=true", log);
            Assert.Equal(1, Count(log, $"[steam] chat from {World.Me}: ready"));

            // A sixth member comes under 2.5 s after that resend, so the next one waits until five
            // seconds have passed and lands in the later 3 s wait.
            JoinMany(1, 4);
            Assert.DoesNotContain("re-sent", _w.Run("wait 2.5"));
            Assert.Equal(1, Count(_w.Run("wait 3"), $"[steam] chat from {World.Me}: ready"));
        }

        [Fact]
        public void HostSettingsWindowOnTheMenusAndF6()
        {
            Assert.Contains("[Host settings]", _w.Run("show"));
            string show = _w.Run("click Host settings", "show");
            // The asterisk marks the selected tab: Lobby on the home menu, Players once a game is
            // running.
            Assert.Contains("<Players>  <Access>  <Lobby>*  <Saving>", show);
            Assert.Contains("These apply when you host a save", show);
            Assert.Contains("--- Home ---", _w.Run("click ×", "show"));

            _w.HostGame();
            Assert.Contains("[Host settings]", _w.Run("key Escape", "show"));
            Assert.Contains("<Players>*", _w.Run("click Host settings", "show"));
            Assert.Contains("--- Menu ---", _w.Run("click Back", "show"));
            _w.Run("key Escape");
            Assert.Contains("<Players>*", _w.Run("key F6", "show"));
            Assert.Contains("nothing open; playing", _w.Run("click ×", "show"));

            // In someone else's game: no button, and F6 does nothing.
            _w.Reset();
            // Entering another player's lobby and getting the owner's "ready" chat makes us a
            // client, where the window must not be offered.
            _w.Run($"enter {Id + 2}", $"chat {Id + 2} ready", "wait 1.5");
            show = _w.Run("key Escape", "show", "key F6", "show");
            Assert.Contains("[Resume]", show);
            Assert.DoesNotContain("[Host settings]", show);
            Assert.DoesNotContain("<Players", show);
        }

        [Fact]
        public void PlayersTabListsPlayersWithPingAndTestRowsNamedAfterFriends()
        {
            _w.HostGame();
            _w.Open("Players");
            _w.Join(Id + 3, "LbqAl", ping: 42);
            Assert.Contains("LbqAl  42 ms  [Kick]  [Ban]", _w.Run("wait 1.1", "show"));

            // Three test rows join the real member LbqAl, giving the four rows counted below.
            World.Pref("DebugFakePlayers", 3);
            try
            {
                // Group 1 captures the name; the "(pic)" avatar prefix is optional because avatars
                // may not have loaded yet.
                var rows = Regex.Matches(_w.Run("wait 1.1", "show"), @"(?m)^\[show\]   (?:\(pic\)  )?(.+?)  \d+ ms  \[Kick\]  \[Ban\]$");
                Assert.Equal(4, rows.Count);
                // Named after friends, with a number when there are more rows than friends.
                var friends = Steam.Users.Values.Where(u => u.Friend).Select(u => u.Name).ToList();
                // A trailing " N" is stripped before the check, so a numbered duplicate still
                // counts as a friend's name.
                Assert.All(rows, m => Assert.True(friends.Contains(m.Groups[1].Value) ||
                    friends.Contains(Regex.Replace(m.Groups[1].Value, @" \d+$", "")), m.Value));
            }
            finally { World.Pref("DebugFakePlayers", 0); }
        }

        [Fact]
        public void FriendsPickerSortsPlayingOnlineRestAndFilters()
        {
            _w.Run($"friend {Id + 11} PkqZed offline", $"friend {Id + 12} PkqMay playing",
                $"friend {Id + 13} PkqBea online", $"friend {Id + 14} PkqAbe offline");
            string show = _w.Run("click Host settings", "click Access", "click Add friends", "show");
            var order = Regex.Matches(show, @"Pkq\w+").Select(m => m.Value);
            // Playing friends come first, then online, then the rest in name order, which puts
            // PkqAbe before PkqZed.
            Assert.Equal(new[] { "PkqMay", "PkqBea", "PkqAbe", "PkqZed" }, order);
            // Avatars arrive once Steam has the users' information.
            Assert.Contains("(pic)  PkqMay", _w.Run("wait 0.6", "show"));

            // The search ignores case, since lowercase "pkq" matches all four; typing "zz"
            // appends, making "pkqzz".
            show = _w.Run("type Search friends pkq", "show");
            Assert.Matches(@"4 of \d+ friends match", show);
            Assert.Equal(4, Count(show, "[Add]"));
            Assert.Contains("No friends called \"pkqzz\"", _w.Run("type Search friends zz", "show"));
        }

        [Fact]
        public void LobbyCallsAreLoggedForDiagnosis()
        {
            string log = _w.Run("click Invite", "wait 0.1");
            // The service name from the create call is reused to check that the callback logs the
            // same service and the new lobby ID.
            var svc = Regex.Match(log, @"\[diag\] Svc\.CreateLobby service=(\w+) maxPlayers=4").Groups[1].Value;
            Assert.Contains("[diag] Lobby.CreateLobby lobby=", log);
            Assert.NotEmpty(svc);
            Assert.Contains($"[diag] Svc.OnLobbyCreated service={svc} lobby={Steam.Current().Id} result=k_EResultOK", log);
        }

        [Fact]
        public void LobbySize_SetLiveStaysWithinFourTo250()
        {
            // Values are clamped to 4–250 even with no lobby open; with one open, the Steam limit
            // follows at once.
            LobbySize.SetLive(1);
            Assert.Equal(4, LobbySize.MaxPlayers);
            _w.HostGame();
            Assert.Equal("Lobby size 250. Steam lobby limit is now 250", LobbySize.SetLive(300));
            Assert.Equal(250, Steam.Current().Limit);
        }

        [Fact]
        public void LobbyPrivacy_InviteOnlyAndPublicAreReadAsPrivateAndOpen()
        {
            // Init re-reads LobbyPrivacy from the category, so each loop pass checks how one
            // stored spelling is parsed, ignoring case.
            var category = MelonPreferences.CreateCategory("BiggerLobbies");
            foreach (var (value, mode) in new[] { ("inviteONLY", LobbyPrivacy.Mode.Private), ("public", LobbyPrivacy.Mode.Open) })
            {
                World.Pref("LobbyPrivacy", value);
                LobbyPrivacy.Init(category);
                Assert.Equal(mode, LobbyPrivacy.Current);
            }
        }
    }
}
