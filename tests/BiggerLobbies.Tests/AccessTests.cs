/*
 * Drives bans, the whitelist, saved crews, kicks and the mod handshake through the shared World
 * fixture, then checks the log text its commands return, the MelonPreferences.cfg it writes and
 * the static state of BanList, Whitelist, Crews and ModHandshake. AccessTests cases run in the
 * "world" collection and reset the World first. They then script a session with commands such as
 * join, click, type, chat and wait, and their chat commands carry the bl1|kick and bl1|hello
 * messages. Preferences and UI choices a test changes are set back in finally blocks.
 * AccessPrefsTests instead feeds a whole preferences file to World.RunExample and reads the output
 * and the rewritten file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BiggerLobbies.Integrations;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Networking;
using MelonLoader;
using StandIns;
using Xunit;

// A second mod on the host, so a player can lack one of the host's mods.
[assembly: MelonInfo(typeof(BiggerLobbies.Tests.AccessMod), "AccTestMod", "1.0.0", "tests")]

namespace BiggerLobbies.Tests
{
    /// <summary>
    /// A second MelonMod in the test assembly, named AccTestMod by the MelonInfo attribute, so that
    /// a joining player's hello can lack one of the host's mods.
    /// </summary>
    public sealed class AccessMod : MelonMod
    {
        private static bool _loaded;

        /// <summary>
        /// Loads the assembly through Loader on the first call only; _loaded makes later calls from
        /// other tests do nothing.
        /// </summary>
        public static void Register()
        {
            if (!_loaded) Loader.Load(typeof(AccessMod).Assembly);
            _loaded = true;
        }
    }

    [Collection("world")]
    public class AccessTests
    {
        /// <summary>
        /// Base Steam ID. Each test adds its own offsets, so players of different tests get
        /// different ids in the shared ban list and whitelist.
        /// </summary>
        public const ulong A = 76561198300000000;
        private static readonly string Me = World.Me.ToString();
        private readonly World _w;

        public AccessTests(World w)
        {
            _w = w;
            _w.Reset();
        }

        /// <summary>
        /// True while the Steam lobby service still lists the id among its players, which lets a
        /// test see a player hidden before the disconnect.
        /// </summary>
        private static bool Listed(ulong id) =>
            Singleton<Lobby>.Instance._lobbyService.TryCast<SteamLobbyService>()._players.Any(p => p.m_SteamID == id);

        private static string Prefs => File.ReadAllText(Path.Combine("UserData", "MelonPreferences.cfg"));

        [Fact]
        public void BanDisconnectsRefusesAndUnbanLetsBackIn()
        {
            ulong a = A + 1, b = A + 2;
            _w.HostGame();
            _w.Join(a, "AccAlice");
            _w.Run($"friend {b} AccBob", "wait 0.5");
            _w.Open("Access");
            try
            {
                string log = _w.Run("click 1 hour", "type Reason (optional) griefing", "click Players 1 1", "click Ban", "click Confirm", "wait 1.2");
                // Notice format: bl1|kick|target|kind|seconds|reason, so the 1 hour chosen above
                // becomes 3600.
                Assert.Contains($"bl1|kick|{a}|ban|3600|griefing", log);
                Assert.False(Listed(a));
                // At 1.2 s the player is off the lobby list but not yet disconnected; the leave
                // only appears in the next 0.4 s.
                Assert.DoesNotContain("AccAlice left the game", log);
                Assert.Contains("AccAlice left the game", _w.Run("wait 0.4"));
                Assert.Contains($"BannedPlayers = \"{a} (AccAlice) [griefing] until ", Prefs);
                // A fresh 1 hour ban reads as 60 min, not 1 h.
                Assert.Equal("60 min left", BanList.Remaining(BanList.Bans.Single(x => x.SteamId == a)));

                // Bans AccBob from the friend picker before he has ever joined.
                _w.Run("click Access", "click Ban friends", "type Search friends AccBob", "click Ban", "click Back");
                log = _w.Join(b, "AccBob");
                Assert.Contains($"Refused AccBob ({b}): banned, 60 min left", log);
                Assert.Contains($"bl1|kick|{b}|ban|", log);
                Assert.DoesNotContain("AccBob joined the game", log);
                Assert.False(Listed(b));
                // Lifting the second ban row lets AccBob's next join, after a leave, through.
                Assert.Contains("AccBob joined the game", _w.Run("wait 1", "click Unban 2", $"leave {b}", "wait 0.1", $"join {b} AccBob"));
                Assert.True(Listed(b));
            }
            finally { _w.Run("click Permanent"); }
        }

        [Fact]
        public void WhitelistLetsOnlyListedPlayersIn()
        {
            ulong @in = A + 10, @out = A + 11, banned = A + 12;
            _w.Run($"friend {@in} AccListed", $"friend {@out} AccUnlisted", $"friend {banned} AccBanned", "click Host settings", "click Access", "click On");
            BanList.Ban(banned, "AccBanned");
            Assert.Contains("Whitelist is on and empty", _w.HostGame());
            // The Add friends picker marks banned friends; only AccListed is added.
            string shown = _w.Run("wait 0.5", "key F6", "wait 0.1", "click Access", "click Add friends", "wait 0.1", "show", "type Search friends AccListed", "click Add", "click Back");
            Assert.Contains("AccBanned  (Banned)", shown);
            Assert.True(Whitelist.Contains(@in));

            string log = _w.Join(@in, "AccListed") + _w.Join(@out, "AccUnlisted");
            Assert.Contains("AccListed joined the game", log);
            Assert.Contains($"Refused AccUnlisted ({@out}): not on the whitelist", log);
            Assert.Contains($"bl1|kick|{@out}|whitelist|-1", log);
            Assert.DoesNotContain("AccUnlisted joined the game", log);
            // The host's own connection is not rejected, though the host is not on the list.
            Assert.False(Whitelist.RejectIfNotListed(Game.PlayerOf(World.Me).Connection, World.Me));
            _w.Run("wait 1", "click Remove");
            Assert.Empty(Whitelist.Players);
        }

        [Fact]
        public void SavedCrewBecomesTheWhitelist()
        {
            ulong a = A + 20, b = A + 21;
            _w.Run($"friend {a} AccCrewA", $"friend {b} AccCrewB", "click Host settings", "click Access");
            Whitelist.Add(a, "AccCrewA");
            Whitelist.Add(b, "AccCrewB");
            _w.Run("type Crew name AccCrew", "click Save crew", "wait 0.1");
            // Crews are stored as name=id (name)|id (name).
            Assert.Contains($"SavedCrews = \"AccCrew={a} (AccCrewA)|{b} (AccCrewB)\"", Prefs);
            // Saved again with as many members, but another one: the row shows the new member.
            Whitelist.Remove(b);
            Whitelist.Add(A + 23, "AccCrewC");
            Assert.Contains("AccCrewA, AccCrewC", _w.Run("type Crew name AccCrew", "click Save crew", "wait 0.1", "show"));

            // Before loading, the whitelist holds an unrelated player and the crew's newest member
            // is banned.
            Whitelist.Replace(new[] { new BanList.Entry(A + 22, "Other") });
            BanList.Ban(A + 23, "AccCrewC");
            // Loading replaces the whitelist rather than merging with it: Other is gone, the
            // banned member is left off and counted, and the whitelist switches on.
            Assert.Contains("Loaded AccCrew: 1 on the whitelist, 1 banned and left off", _w.Run("click Load", "wait 0.1", "show"));
            Assert.Equal(new[] { a }, Whitelist.Players.Select(p => p.SteamId));
            Assert.True(Whitelist.Enabled);
            // Delete asks for confirmation; once confirmed, the setting is saved empty.
            _w.Run("click Delete", "wait 0.1", "click Confirm", "wait 0.1");
            Assert.Empty(Crews.All);
            Assert.Contains("SavedCrews = \"\"", Prefs);
        }

        [Fact]
        public void KickNotifiesHidesThenDisconnects()
        {
            ulong k = A + 30;
            _w.HostGame();
            _w.Join(k, "AccKicked");
            try
            {
                string log = _w.Run("wait 0.5", "key F6", "wait 0.1", "click Players 1 1", "click Kick", "wait 1.2");
                Assert.Contains($"bl1|kick|{k}|kick|-1", log);
                Assert.False(Listed(k));
                // As with a ban, the player is hidden first and disconnected only after the 1.2 s
                // mark.
                Assert.DoesNotContain("AccKicked left the game", log);
                Assert.Contains("AccKicked left the game", _w.Run("wait 0.4"));
                // With DebugFakePlayers on, the next Kick is refused for a test player.
                World.Pref("DebugFakePlayers", 1);
                Assert.Contains("is a test player (DebugFakePlayers). Nothing to kick", _w.Run("wait 1.1", "click Kick", "wait 0.1", "show"));
            }
            finally { World.Pref("DebugFakePlayers", 0); }
        }

        [Fact]
        public void RemovedClientIsToldWhy()
        {
            ulong o = A + 40;
            // The owner's kick message aimed at this machine; each use appends the kind, the
            // seconds and the reason.
            string notice = $"chat {o} bl1|kick|{Me}|";
            string log = _w.Run($"friend {o} AccOwner", $"enter {o}", "wait 0.1", notice + "ban|3600|griefing", "wait 0.1");
            Assert.Contains("popup: Banned from this lobby: AccOwner banned you for 1 h: griefing.", log);

            // Once in the game (ready plus 1.5 s), a kick sends this machine back to the menu.
            log = _w.Run($"enter {o}", "wait 0.1", $"chat {o} ready", "wait 1.5", notice + "kick|-1", "wait 0.1");
            Assert.Contains("[game] exiting to the menu", log);
            Assert.Contains("popup: Kicked by the host", log);

            // still loading: the game's own error page is replaced
            log = _w.Run($"enter {o}", "wait 0.1", $"chat {o} ready", "wait 0.2", notice + "whitelist|-1", "wait 0.1", $"leave {o}", "wait 0.1");
            Assert.Contains("popup: Not on the whitelist", log);
            Assert.DoesNotContain("popup: Disconnected", log);
        }

        [Fact]
        public void HandshakeSentAndReadWithMods()
        {
            AccessMod.Register();
            ulong o = A + 50, m = A + 51;
            // Entering a lobby sends this machine's hello: bl1|hello|own id|version|other mods,
            // here 2.0.0 and AccTestMod.
            Assert.Contains($"chat from {Me}: bl1|hello|{Me}|2.0.0|AccTestMod", _w.Run($"enter {o}", "wait 0.1"));

            _w.Reset();
            _w.HostGame();
            _w.Join(m, "AccModded");
            string hello = $"chat {m} bl1|hello|{m}|1.9.0|OtherMod,FridgeHUD";
            string log = _w.Run(hello, "wait 0.1", hello, "wait 0.1");
            // FridgeHUD is not counted as extra; OtherMod is, and AccTestMod is missing.
            Assert.Contains($"Hello from AccModded ({m}): version 1.9.0, 2 other mod(s), missing AccTestMod, extra OtherMod", log);
            // The missing-mods warning appears once, although the hello came twice.
            Assert.Single(Regex.Matches(log, "AccModded .* doesn't have these mods you use: AccTestMod"));
            string shown = _w.Run("wait 0.5", "key F6", "wait 0.1", "click Players 1 1", "wait 0.1", "show");
            Assert.Contains("missing: AccTestMod; extra: OtherMod", shown);
            Assert.Contains("v1.9.0", shown);
        }

        [Fact]
        public void StaleSessionsAndSecondLogins()
        {
            ulong p = A + 60, q = A + 61;
            Steam.AuthSessions.Add(p); // left behind by a connection that died
            _w.HostGame();
            Assert.Contains("AccStale joined the game", _w.Join(p, "AccStale"));
            int cid = Game.PlayerOf(p).Connection.ClientId;
            Assert.Equal(p, BanList.VerifiedSteamId(cid));
            Assert.Contains($"Connection {cid} sent authentication again; re-authenticated", _w.Run($"auth {p}"));
            // Authenticating as a different id disconnects the connection and clears its verified
            // id to 0.
            string log = _w.Run($"auth {p} as {q}");
            Assert.Contains($"Connection {cid} logged in again as a different Steam ID ({q}, was {p}); disconnecting", log);
            Assert.Contains($"connection {cid} disconnected", log);
            Assert.Equal(0UL, BanList.VerifiedSteamId(cid));
        }

        [Fact]
        public void BanRemainingExpiryReasonsAndSelfBan()
        {
            var now = DateTime.UtcNow;
            string Left(double min) => BanList.Remaining(new BanList.Entry(1, "", now.AddMinutes(min)));
            Assert.Equal("Permanent", BanList.Remaining(new BanList.Entry(1, "")));
            // Worked cases: 0.5 min is Ending; 45 min stays in minutes; 61 min rounds up to 2 h;
            // 47.5 h rounds up to 48 h; 49 h becomes 3 days.
            Assert.Equal("Ending", Left(0.5));
            Assert.Equal("45 min left", Left(45));
            Assert.Equal("2 h left", Left(61));
            Assert.Equal("48 h left", Left(47.5 * 60));
            Assert.Equal("3 days left", Left(49 * 60));

            int mark = _w.Mark;
            BanList.Ban(World.Me, "Host");
            // A zero-length ban ends at once and logs that it ended.
            BanList.Ban(A + 80, "Brief", TimeSpan.Zero);
            BanList.Ban(A + 81, "Chatty", TimeSpan.FromDays(1), "wait until 19:00, [ok] " + new string('x', 50));
            Assert.False(BanList.IsBanned(World.Me));
            Assert.False(BanList.IsBanned(A + 80));
            Assert.Contains("Refused to ban your own Steam ID", _w.Since(mark));
            Assert.Contains($"Ban ended for Brief ({A + 80})", _w.Since(mark));
            // Worked reason: the comma and brackets are dropped, until becomes till, and the text
            // is cut to 40 characters (19 for "wait till 19:00 ok " plus 21 x's).
            Assert.Contains($"= \"{A + 81} (Chatty) [wait till 19:00 ok {new string('x', 21)}] until ", Prefs);
        }

        [Fact]
        public void WhitelistRefusesBannedZeroAndRepeats()
        {
            ulong a = A + 100, b = A + 101, c = A + 102;
            BanList.Ban(b, "B");
            Assert.False(Whitelist.Add(0, "Zero"));
            Assert.False(Whitelist.Add(b, "B"));
            Assert.True(Whitelist.Add(a, "First"));
            // Adding an id already listed returns true but keeps the first name.
            Assert.True(Whitelist.Add(a, "Second"));
            Assert.Equal("First", Whitelist.Players.Single().Name);
            var crew = new[] { new BanList.Entry(0, "Z"), new BanList.Entry(b, "B"), new BanList.Entry(c, "C"), new BanList.Entry(c, "C2"), new BanList.Entry(a, "A") };
            // Replace skips 0, the banned b and the second c, and returns the 2 it kept; the list
            // then reads A, C rather than the input order.
            Assert.Equal(2, Whitelist.Replace(crew));
            Assert.Equal(new[] { "A", "C" }, Whitelist.Players.Select(p => p.Name));
            BanList.Ban(c, "C");
            Assert.False(Whitelist.Contains(c));
        }

        [Fact]
        public void HandshakeVersionsIgnoredModsAndForgedSenders()
        {
            // Versions compare as numbers: 2.0 equals this mod's 2.0.0, 2.0.1-beta is higher
            // despite its suffix, 10.0.0 beats 1.99.0, and v2 counts lower.
            Assert.Equal(0, ModHandshake.CompareToMine("2.0"));
            Assert.True(ModHandshake.CompareToMine("2.0.1-beta") > 0);
            Assert.True(ModHandshake.CompareToMine("10.0.0") > 0);
            Assert.True(ModHandshake.CompareToMine("1.99.0") < 0);
            Assert.True(ModHandshake.CompareToMine("v2") < 0);

            AccessMod.Register();
            ulong m = A + 110, other = A + 111;
            _w.HostGame();
            _w.Join(m, "AccHello");
            // Pref returns the entry, kept so that finally can clear it; the stray spaces, empty
            // items and mixed case are part of the test.
            var ignored = World.Pref("IgnoredModNames", " ,accTestMod,, Skipped ");
            try
            {
                _w.Run($"chat {m} bl1|hello|{other}|1.0.0|Forged", $"chat {m} bl2|hello|{m}|1.0.0|Wrong", "wait 0.1");
                Assert.False(ModHandshake.TryGet(m, out _));
                Assert.False(ModHandshake.TryGet(other, out _));
                // Both ignored names match regardless of case, so nothing is missing; of the
                // listed mods, only Extra counts as extra.
                string log = _w.Run($"chat {m} bl1|hello|{m}|2.0.0|MLVScan,BiggerLobbies,MyHud,FridgeHUD,skipped,Extra", "wait 0.1");
                Assert.True(ModHandshake.TryGet(m, out var h));
                Assert.Empty(h.Missing);
                Assert.Equal(new[] { "Extra" }, h.Extra);
                Assert.DoesNotContain("doesn't have these mods", log);
            }
            finally { ignored.Value = ""; }
        }

        [Fact]
        public void KickNoticeOnlyFromTheOwnerForThisPlayer()
        {
            ulong o = A + 120, m = A + 121;
            // o hosts and this machine enters; m then joins the same lobby as a member.
            _w.Run($"friend {o} AccBoss", $"enter {o}", "wait 0.1");
            Steam.Join(Steam.HostedBy(o), m);
            // None of these may raise a popup: a notice from m rather than the owner, one aimed at
            // m, one with bl2, and one cut short after the target.
            string log = _w.Run($"chat {m} bl1|kick|{Me}|kick|-1", $"chat {o} bl1|kick|{m}|kick|-1",
                $"chat {o} bl2|kick|{Me}|kick|-1", $"chat {o} bl1|kick|{Me}", "wait 0.1");
            Assert.DoesNotContain("popup", log);
            // A seconds field that is not a number gives a 1 min ban with no reason.
            Assert.Contains("popup: Banned from this lobby: AccBoss banned you for 1 min.", _w.Run($"chat {o} bl1|kick|{Me}|ban|oops", "wait 0.1"));

            // an error page more than 30 s after the notice is the game's own
            log = _w.Run($"enter {o}", "wait 0.1", $"chat {o} ready", "wait 0.1", $"chat {o} bl1|kick|{Me}|kick|-1", "wait 31", $"leave {o}", "wait 0.1");
            Assert.Contains("popup: Disconnected", log);

            // the host's own machine shows no notice
            _w.Reset();
            _w.HostGame();
            Assert.DoesNotContain("exiting to the menu", _w.Run($"chat {Me} bl1|kick|{Me}|kick|-1", "wait 0.1"));
        }
    }

    public class AccessPrefsTests
    {
        private const ulong A = AccessTests.A;

        [Fact]
        public void BannedPlayersParseMergeAndRoundTrip()
        {
            // Worked input: a ban with a +02:00 end, a bare id and its duplicate, junk, id 0, an
            // empty item, an ended ban, an unreadable end time and a name holding a [.
            string bans = $"{A + 70} (Old Name) [spam] until 2099-01-01T02:00:00+02:00, {A + 71}, {A + 71} (Dup), junk, 0 (Zero), , "
                + $"{A + 72} (Ended) until 2000-01-01T00:00:00Z, {A + 73} (Bad) until someday, {A + 74} (Name [x) [a reason]";
            var (output, prefs) = World.RunExample(
                $"[BiggerLobbies]\nBannedPlayers = \"{bans}\"\nBlacklist = \"{A + 75} (Legacy), {A + 70} (Old dup)\"\n", "wait 0.1");
            Assert.Contains("Banned players: 'junk' doesn't start with a Steam ID; skipped", output);
            Assert.Contains("'0 (Zero)' doesn't start with a Steam ID", output);
            Assert.Contains($"couldn't read the end time 'someday' for {A + 73}; treating the ban as permanent", output);
            Assert.Contains("Moved 1 ban(s) from the old Blacklist setting to BannedPlayers", output);
            Assert.Contains($"Ban ended for Ended ({A + 72})", output);
            // Five bans remain, at offsets 70, 71, 73, 74 and 75.
            Assert.Contains("Banned players: 5", output);
            // Written back with the end time in UTC (02:00+02:00 becomes 00:00Z), the first of
            // each duplicate kept, the unreadable time dropped and the legacy Blacklist emptied.
            string want = $"BannedPlayers = \"{A + 70} (Old Name) [spam] until 2099-01-01T00:00:00Z, {A + 71}, {A + 73} (Bad), "
                + $"{A + 74} (Name [x) [a reason], {A + 75} (Legacy)\"";
            Assert.Contains(want, prefs);
            Assert.Contains("Blacklist = \"\"", prefs);

            // A second run on the rewritten file reads it without warnings and writes the same
            // line.
            var (again, prefs2) = World.RunExample(prefs, "wait 0.1");
            Assert.Contains(want, prefs2);
            Assert.DoesNotContain("Banned players: '", again);
            Assert.Contains("Banned players: 5", again);
        }

        [Fact]
        public void SavedCrewsParseAndStopAtTwelve()
        {
            // Crew A keeps Ann and A+91, with its duplicate and junk dropped. "crew a" repeats
            // that name in another case, "=A+93" has no name and NoEq has no "=", so all three are
            // dropped. Eleven more crews, C2 to C12, make twelve.
            string crews = $"Crew A={A + 90} (Ann)|{A + 90} (Dup)|junk|{A + 91}; crew a={A + 92}; ={A + 93}; NoEq; "
                + string.Join("; ", Enumerable.Range(2, 11).Select(i => $"C{i}={A + 93}"));
            var (output, prefs) = World.RunExample($"[BiggerLobbies]\nSavedCrews = \"{crews}\"\n",
                "wait 1", $"friend {A + 94} AccNew", "click Host settings", "click Access", "click Add friends", "type Search friends AccNew",
                "click Add", "click Back", "show", "type Crew name Thirteenth", "click Save crew", "wait 0.1", "show",
                "type Crew name CREW A", "click Save crew", "wait 0.1", "show");
            Assert.Contains("## Saved crews  12", output);
            Assert.Contains($"Crew A  Ann, {A + 91}  [Load]  [Delete]", output);
            Assert.Contains("You can keep up to 12 crews. Delete one first", output);
            // CREW A matches Crew A regardless of case and replaces it in place, taking the new
            // name and its one member.
            Assert.Contains("Updated CREW A (1)", output);
            Assert.Contains($"SavedCrews = \"CREW A={A + 94} (AccNew); C2=", prefs);
            Assert.DoesNotContain("Thirteenth", prefs);
        }
    }
}
