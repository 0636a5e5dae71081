/*
 * Checks the mod's game-side features with the shared World: autosaving the world and players,
 * pushing pot moisture and growth to clients, taking a departed player's items and cash and giving
 * them back, keeping names, debug dummies, Discord presence and the clamping of save intervals.
 * Each test resets the World, scripts it with commands and checks the returned log text, the
 * host's PlayerInventory and the files under Saves and UserData/BiggerLobbies. Take and give back
 * work on the departed player's Inventory.json. The helpers here read and edit that file and age
 * it with Settle so the mod will touch it. Preferences a test changes are set back in finally
 * blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using BiggerLobbies.Integrations;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using StandIns;
using UnityEngine;
using Xunit;

namespace BiggerLobbies.Tests
{
    [Collection("world")]
    public class GameTests
    {
        private const ulong Id = 76561198400000000;
        private readonly World _w;

        public GameTests(World w)
        {
            _w = w;
            _w.Reset();
        }

        /// <summary>
        /// The host's inventory: a take moves items into it, and give back takes them out again.
        /// </summary>
        private static PlayerInventory Mine => PlayerSingleton<PlayerInventory>.Instance;

        /// <summary>
        /// Saved inventory of one player in SaveGame_1; its Items array holds each slot as a JSON
        /// string.
        /// </summary>
        private static string Inv(ulong id) => Path.Combine("Saves", "SaveGame_1", "Players", "Player_" + id, "Inventory.json");

        // The mod leaves a file alone until it is 10 s old (wall clock).
        private static void Settle(ulong id) => File.SetLastWriteTimeUtc(Inv(id), DateTime.UtcNow.AddSeconds(-20));

        /// <summary>
        /// Joins, one per line, every file in the Taken folder whose name matches the pattern, such
        /// as "{id}_*.take.json" for one player's take records.
        /// </summary>
        private static string Taken(string pattern) => string.Join("\n",
            Directory.GetFiles(Path.Combine("UserData", "BiggerLobbies", "Taken"), pattern).Select(File.ReadAllText));

        /// <summary>
        /// Overwrites slot i of a saved inventory, then ages the file so the mod will read it
        /// again.
        /// </summary>
        private static void SetSlot(ulong id, int i, string literal)
        {
            var doc = JsonNode.Parse(File.ReadAllText(Inv(id)));
            // A string assigned into a JsonNode array is written as an escaped JSON string,
            // matching how the save holds each slot.
            doc["Items"][i] = literal;
            File.WriteAllText(Inv(id), doc.ToJsonString());
            Settle(id);
        }

        // Hosting; the player joins, gets items and $250, leaves and their save settles.
        private void Departed(ulong id, string name, params string[] items)
        {
            _w.HostGame();
            _w.Join(id, name);
            _w.Run(items.Select(i => $"give {id} {i}").Append($"give {id} cash 250").Append($"leave {id}").ToArray());
            Settle(id);
        }

        // Until the (wall-clock) stand-in Discord has printed what is wanted.
        private bool Poll(Func<string> text, string want)
        {
            // Up to 300 rounds, each sleeping 50 ms of real time and running 0.1 s of game time,
            // so about 15 s of wall clock at most.
            for (int i = 0; i < 300 && !text().Contains(want); i++)
            {
                Thread.Sleep(50);
                _w.Run("wait 0.1");
            }
            // Checked once more so that text arriving in the last round counts, and a timeout
            // gives false.
            return text().Contains(want);
        }

        [Fact]
        public void AutosaveSavesWorldPlayersAndOnLeave()
        {
            try
            {
                _w.HostGame();
                _w.Join(Id + 1, "Ava");
                _w.Join(Id + 2, "Bea");
                _w.Run("wait 6"); // a check sees both
                // A leave makes the host save at once.
                Assert.Contains("A player left; saving now", _w.Run($"leave {Id + 2}", "wait 6"));
                Assert.Contains("Last save under a minute ago", _w.Open("Saving"));
                // The first Every slider (world minutes) goes to 1 and the second (player seconds)
                // to 10, then world autosave is switched off; 45 s then holds at least two player
                // saves but no world save.
                string o = _w.Run("slide Every 1", "slide Every 10 2", "click Off", "wait 45", "show");
                Assert.Contains("Every  <slider 1>  1 min", o);
                Assert.Contains("Every  <slider 10>  10 s", o);
                Assert.True(Regex.Matches(o, @"\[game\] saved player Ava").Count >= 2, o);
                Assert.DoesNotContain("saved SaveGame_1", o);
                // Switched back on, a world save comes within 65 s, the last one then just over a
                // minute old.
                o = _w.Run("click On", "wait 65");
                Assert.Contains("Autosaving (last save 1.", o);
                Assert.Contains("[game] saved SaveGame_1", o);
                o = _w.Run("click Save now", "show");
                Assert.Contains("[game] saved SaveGame_1", o);
                Assert.Contains("[show] Saved", o);
            }
            finally
            {
                World.Pref("AutoSaveEnabled", true);
                World.Pref("AutoSaveMinutes", 5);
                World.Pref("PlayerSaveSeconds", 30);
            }
        }

        [Fact]
        public void HostPushesPotMoistureAndGrowth()
        {
            _w.HostGame();
            Assert.Contains("[game] Pot 1: clients see moisture 1.00", _w.Run("water"));
            Assert.Contains("[game] Pot 2: clients see moisture 0.00", _w.Run("sleep", "wait 3"));
            // 30 game minutes, the PlantSyncMinutes value restored below, push the pot's growth.
            Assert.Contains("[game] Pot 1: clients see growth", _w.Run("minutes 30"));
            try
            {
                // At 0, growth is no longer pushed, while watering still sends moisture.
                World.Pref("PlantSyncMinutes", 0);
                string o = _w.Run("minutes 60", "water");
                Assert.DoesNotContain("growth", o);
                Assert.Contains("[game] Pot 1: clients see moisture 1.00", o);
            }
            finally { World.Pref("PlantSyncMinutes", 30); }
        }

        [Fact]
        public void TakeMovesItemsAndCashOfAPlayerWhoLeft()
        {
            ulong a = Id + 10;
            _w.HostGame();
            _w.Join(a, "Ana");
            _w.Run($"give {a} ogkush 5", $"give {a} cash 250", $"leave {a}");
            // The row shows the name, when they left, the item count, the cash and the button.
            Assert.Contains("Ana  Left just now  5  $250  [Take items]", _w.Open("Players"));
            // Refused while the save is fresh; see Settle.
            Assert.Contains("They only just left. Try again in", _w.Run("click Take items", "show"));
            // Back in the game while still listed.
            Assert.Contains("They're in the game", _w.Run($"join {a} Ana", "click Take items", "show"));
            _w.Run($"leave {a}", "wait 2.1");
            Settle(a);
            // Eight stacks of 20 fill the host's slots, so the first take moves only the $250 and
            // leaves the ogkush stack.
            for (int i = 0; i < 8; i++) _w.Run($"give {World.Me} stuff{i} 20");
            Assert.Contains("Took $250 cash from Ana. 1 stack left: make room to take the rest", _w.Run("click Take items", "show"));
            Assert.Equal(250f, Mine.cashInstance.Balance);
            // Emptying those stacks makes room, and the next take gets the rest.
            for (int i = 0; i < 8; i++) Mine.GetAllInventorySlots()[i].ChangeQuantity(-20, false);
            Settle(a);
            Assert.Contains("Took everything from Ana: 5x Ogkush", _w.Run("click Take items", "wait 0.1", "show"));
            Assert.Equal(5u, Mine.GetAmountOfItem("ogkush"));
            // The character's file loses the item and keeps a cash slot at 0.0, escaped inside the
            // slot string.
            string file = File.ReadAllText(Inv(a));
            Assert.DoesNotContain("ogkush", file);
            Assert.Contains("\\\"CashBalance\\\":0.0", file);
            // A take leaves a copy of the inventory, a .take.json record and a TakenLog.tsv line
            // with the id, name, items and the copy's name.
            Assert.Contains("ogkush", Taken($"{a}_*_Inventory.json"));
            Assert.Contains("\"quantity\": 5", Taken($"{a}_*.take.json"));
            Assert.Contains($"\t{a}\tAna\t5x Ogkush\t{a}_", Taken("TakenLog.tsv"));
        }

        [Fact]
        public void GiveBackReturnsWhatWasTaken()
        {
            ulong b = Id + 20;
            Departed(b, "Ben", "ogkush 5");
            _w.Open("Players");
            _w.Run("click Take items", "wait 0.1");
            Settle(b);
            // 1.1 s after the take, Give back starts; the result shows after another second.
            string o = _w.Run("wait 1.1", "click Give back", "show");
            Assert.Contains("Giving back to Ben...", o);
            o = _w.Run("wait 1", "show");
            Assert.Contains("Gave back 5x Ogkush, $250 to Ben", o);
            Assert.Contains("(Returned)", o);
            Assert.Equal(0u, Mine.GetAmountOfItem("ogkush"));
            Assert.Equal(0f, Mine.cashInstance.Balance);
            // The file gets the 5 ogkush and the $250 back, and the record counts 5 returned.
            string file = File.ReadAllText(Inv(b));
            Assert.Contains("\\\"ID\\\":\\\"ogkush\\\",\\\"Quantity\\\":5", file);
            Assert.Contains("\\\"CashBalance\\\":250.0", file);
            Assert.Contains("\"returned\": 5", Taken("*.take.json"));
        }

        [Fact]
        public void NamesOfVerifiedPlayersAreKept()
        {
            _w.HostGame();
            _w.Join(Id + 30, "Nia");
            // The player is in the game for 6 s before leaving; their id and name end up
            // tab-separated in PlayerNames.tsv.
            _w.Run("wait 6", $"leave {Id + 30}");
            Assert.Contains($"{Id + 30}\tNia", File.ReadAllText(Path.Combine("UserData", "BiggerLobbies", "PlayerNames.tsv")));
        }

        [Fact]
        public void DebugDummiesSpawnLogFpsAndGo()
        {
            static GameObject[] Dummies() => Engine.Roots().Where(g => g.name.StartsWith("BiggerLobbies_Dummy_")).ToArray();
            try
            {
                World.Pref("DebugDummyPlayers", 3);
                _w.HostGame();
                // No dummies right after hosting; three appear within 10 s.
                Assert.Empty(Dummies());
                Assert.Contains("[dummies] spawned 3 dummy characters", _w.Run("wait 10"));
                Assert.Equal(new[] { "BiggerLobbies_Dummy_1", "BiggerLobbies_Dummy_2", "BiggerLobbies_Dummy_3" },
                    Dummies().Select(g => g.name).OrderBy(n => n));
                // Every renderer, inactive ones included, is enabled.
                Assert.All(Dummies().SelectMany(g => g.GetComponentsInChildren<Renderer>(true)), r => Assert.True(r.enabled));
                Assert.Contains("[dummies] 3 dummies:", _w.Run("wait 11"));
                Assert.Contains("[dummies] removed 3 dummy characters", _w.Run("menu", "wait 0.1"));
                Assert.Empty(Dummies());
            }
            finally { World.Pref("DebugDummyPlayers", 0); }
        }

        [Fact]
        public void DiscordShowsTheLobbyAsToggled()
        {
            try
            {
                int m = _w.Mark;
                _w.HostGame();
                for (ulong i = 1; i <= 3; i++) _w.Join(Id + 40 + i, "Dee" + i);
                // The Discord output shows the activity JSON: a friends-only state, hosting
                // details and a party id.
                Assert.True(Poll(() => _w.Since(m), "\"state\":\"Friends only\",\"details\":\"Hosting a game\",\"party\":{\"id\""), _w.Since(m));
                // Party size is the host plus three joiners, out of 20.
                Assert.True(Poll(() => _w.Since(m), "\"size\":[4,20]"), _w.Since(m));
                _w.Open("Lobby");
                m = _w.Mark;
                // Switching on the fourth On toggle adds the save name to the details.
                _w.Run("click On 4");
                Assert.True(Poll(() => _w.Since(m), "\"details\":\"Hosting a game: Hilltop Growers\""), _w.Since(m));
                // Switching off the first one clears the activity.
                _w.Run("click Off 1");
                Assert.True(Poll(() => _w.Since(m), "[discord] activity cleared"), _w.Since(m));
                _w.Run("click On 1");
                // With Discord stopped, the panel says it isn't running.
                _w.StopDiscord();
                Assert.True(Poll(() => _w.Run("show"), "Discord isn't running on this PC"));
            }
            finally
            {
                World.Pref("DiscordPresence", true);
                World.Pref("DiscordShowSaveName", false);
            }
        }

        [Fact]
        public void SlotsParseAndSpliceThroughEscapesBracketsAndCash()
        {
            ulong c = Id + 50;
            _w.HostGame();
            // Cash the host already holds makes the give back measure a float difference.
            _w.Run($"give {World.Me} cash 500");
            Directory.CreateDirectory(Path.GetDirectoryName(Inv(c)));
            // An empty slot as the game writes it, used below to check the rewritten file.
            const string empty = "\"{\\\"DataType\\\":\\\"ItemData\\\",\\\"DataVersion\\\":0,\\\"GameVersion\\\":\\\"1.0.0\\\",\\\"ID\\\":\\\"\\\",\\\"Quantity\\\":0}\"";
            const string text = "{\"Items\": [\n  \"{\\\"DataType\\\":\\\"ItemData\\\",\\\"ID\\\":\\\"\\u0041cid\\\",\\\"Quantity\\\":3,\\\"Note\\\":\\\"say \\\\\\\"hi]\\\\\\\"\\\"}\",\n  "
                + empty + ",\n  \"{\\\"DataType\\\":\\\"C\\u0061shData\\\",\\\"ID\\\":\\\"cash\\\",\\\"Quantity\\\":1,\\\"CashBalance\\\":40.37}\"\n], \"Tail\": \"keep ] \\\"this\\\"\"}";
            File.WriteAllText(Inv(c), text);
            Settle(c);
            string o = _w.Open("Players");
            // 40.37 in cash shows as whole dollars, $40.
            Assert.Contains("$40  [Take items]", o);
            Assert.Contains("Took everything from", _w.Run("click Take items", "show"));
            Assert.Equal(3u, Mine.GetAmountOfItem("Acid"));
            // The 500 already held plus the 40.37 taken.
            Assert.Equal(540.37f, Mine.cashInstance.Balance);
            // The Note's escaped quote and ] survive into the host's item.
            Assert.Equal("say \"hi]\"", (string)JsonNode.Parse(Mine.GetAllInventorySlots()[0].ItemInstance.GetItemData().GetJson(false))["Note"]);
            // After the take, the item slot becomes the empty literal and the cash slot is
            // rewritten with 0.0; everything else stays byte for byte.
            Assert.Equal("{\"Items\": [\n  " + empty + ",\n  " + empty
                + ",\n  \"{\\\"DataType\\\":\\\"CashData\\\",\\\"ID\\\":\\\"cash\\\",\\\"Quantity\\\":1,\\\"CashBalance\\\":0.0}\"\n], \"Tail\": \"keep ] \\\"this\\\"\"}",
                File.ReadAllText(Inv(c)));
            Assert.Contains("\"id\": \"Acid\"", Taken("*.take.json"));

            Settle(c);
            o = _w.Run("wait 1.1", "click Give back", "wait 1", "show");
            Assert.Contains("(Returned)", o);
            // Give back restores the values, but the escapes come back written plainly (Acid,
            // CashData), and the cash is exactly 40.37 again.
            Assert.Equal("{\"Items\": [\n  \"{\\\"DataType\\\":\\\"ItemData\\\",\\\"ID\\\":\\\"Acid\\\",\\\"Quantity\\\":3,\\\"Note\\\":\\\"say \\\\\\\"hi]\\\\\\\"\\\"}\",\n  " + empty
                + ",\n  \"{\\\"DataType\\\":\\\"CashData\\\",\\\"ID\\\":\\\"cash\\\",\\\"Quantity\\\":1,\\\"CashBalance\\\":40.37}\"\n], \"Tail\": \"keep ] \\\"this\\\"\"}",
                File.ReadAllText(Inv(c)));
        }

        [Fact]
        public void GiveBackWhenShortOrTheSlotFilledMeanwhile()
        {
            ulong d = Id + 60;
            // Slot JSON for a filled and an empty slot, set straight into the save.
            const string weed = "{\"DataType\":\"ItemData\",\"ID\":\"weed\",\"Quantity\":1}";
            const string none = "{\"DataType\":\"ItemData\",\"ID\":\"\",\"Quantity\":0}";
            Departed(d, "Dot", "ogkush 5", "meth 2");
            _w.Open("Players");
            _w.Run("click Take items", "wait 1.1");
            // The host spent some, and the character's meth slot got filled.
            Mine.GetAllInventorySlots()[0].ChangeQuantity(-2, false);
            SetSlot(d, 1, weed);
            string o = _w.Run("click Give back", "wait 1", "show");
            // Only 3 of the 5 ogkush are left to give, and the meth slot is taken, so the meth
            // stays with the host and Give back remains.
            Assert.Contains("Gave back 3x Ogkush, $250 to Dot. You don't have the rest", o);
            Assert.Contains("[Give back]", o);
            var items = JsonNode.Parse(File.ReadAllText(Inv(d)))["Items"];
            Assert.Contains("\"Quantity\":3", (string)items[0]);
            Assert.Equal(weed, (string)items[1]);
            // Index 8 holds the cash slot in this save.
            Assert.Contains("\"CashBalance\":250.0", (string)items[8]);
            Assert.Equal(2u, Mine.GetAmountOfItem("meth"));

            // Slot empty when asked, filled again before the write: the meth stays with the host.
            SetSlot(d, 1, none);
            _w.Run("wait 1.1", "click Give back");
            SetSlot(d, 1, weed);
            // The slots are checked again when writing, so nothing is given.
            Assert.Contains("Nothing given back to Dot. Their slots aren't empty any more", _w.Run("wait 1", "show"));
            Assert.Equal(2u, Mine.GetAmountOfItem("meth"));
            Assert.Equal(weed, (string)JsonNode.Parse(File.ReadAllText(Inv(d)))["Items"][1]);

            // Both slots in use when asked: nothing leaves the host.
            _w.Run($"give {World.Me} ogkush 2", "wait 1.1");
            // With Dot's ogkush slot holding 3 and the meth slot holding the weed, nothing is
            // given, and the host keeps the 2 just given to them.
            Assert.Contains("Dot's slots for those items aren't empty any more. Nothing given back", _w.Run("click Give back", "show"));
            Assert.Equal(2u, Mine.GetAmountOfItem("ogkush"));
        }

        [Fact]
        public void AutoSaveIntervalsClampWhenSetAndFloorWhenRead()
        {
            // Reads the stored value of a BiggerLobbies preference.
            static int Stored(string id) => MelonPreferences.CreateCategory("BiggerLobbies").CreateEntry(id, 0).Value;
            try
            {
                // Off, so the 1000 s below books no player save that a later test would wait on.
                World.Pref("PlayerSaveEnabled", false);
                // Setting through AutoSave clamps: 0 minutes becomes 1 and 5 seconds becomes 10;
                // below, 99 becomes 60 and 999 becomes 300.
                AutoSave.WorldMinutes = 0;
                AutoSave.PlayerSeconds = 5;
                Assert.Equal((1, 10), (Stored("AutoSaveMinutes"), Stored("PlayerSaveSeconds")));
                AutoSave.WorldMinutes = 99;
                AutoSave.PlayerSeconds = 999;
                Assert.Equal((60, 300), (Stored("AutoSaveMinutes"), Stored("PlayerSaveSeconds")));
                // Edited into the file: only the floor applies.
                World.Pref("AutoSaveMinutes", 120);
                World.Pref("PlayerSaveSeconds", 5);
                _w.HostGame();
                string o = _w.Open("Saving");
                // 120 min from the file is kept, with the slider pinned at its top of 60; 5 s is
                // raised to 10.
                Assert.Contains("<slider 60>  120 min", o);
                Assert.Contains("<slider 10>  10 s", o);
                // Read again after 1.1 s: -3 floors to 1 min, while 1000 s stays, with the slider
                // at 300.
                World.Pref("AutoSaveMinutes", -3);
                World.Pref("PlayerSaveSeconds", 1000);
                o = _w.Run("wait 1.1", "show");
                Assert.Contains("<slider 1>  1 min", o);
                Assert.Contains("<slider 300>  1000 s", o);
            }
            finally
            {
                World.Pref("AutoSaveMinutes", 5);
                World.Pref("PlayerSaveSeconds", 30);
                World.Pref("PlayerSaveEnabled", true);
            }
        }
    }
}
