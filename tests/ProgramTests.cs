/*
 * Drives the command-line program from the start, one command per call, and checks its printed
 * output, the files it leaves under Dir's cache folder and the outcome passed as Run's first
 * argument. That argument is 0 where a command succeeds, 1 where it ends in an error line and 2
 * where it prints usage. State carries from one Run to the next only through that folder, so the
 * order of calls inside a test matters: repeated runs show what was remembered, such as a guest
 * device, a chosen server or running battle totals.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElementalKingdoms.Tests
{
    /// <summary>Each job run from the start against the game server stand-in.</summary>
    public class ProgramTests : Harness
    {
        [Fact]
        public void Missing_or_unknown_commands_print_the_usage_and_fail()
        {
            Assert.StartsWith("usage:", Run(2));
            string output = Run(2, "nosuchcommand");
            Assert.StartsWith("usage:", output);
            // Trim then split on newlines: exactly one line means nothing is printed besides the
            // usage line.
            Assert.Single(output.Trim().Split('\n'));
        }

        [Fact]
        public void Sync_signs_in_and_loads_the_game_data()
        {
            string output = Run(0, "sync");
            Assert.Contains("Server 1: Stand-in One", output);
            Assert.Contains("Loaded 10 cards, 36 skills, 6 runes, 9 map stage levels, 3 league players", output);
            Assert.Contains("Registering nickname", output);
            // sync writes cache/userinfo.json, and a non-null data.NickName there shows that the
            // registered name was stored.
            Assert.NotNull((string)JObject.Parse(File.ReadAllText(Path.Combine(Dir, "cache/userinfo.json")))["data"]["NickName"]);
        }

        [Fact]
        public void Guest_sync_plays_as_guest_and_keeps_its_device()
        {
            Assert.Contains("Loaded 10 cards", Run(0, "sync", "--guest"));
            // The saved DeviceId brings the same guest back: no second nickname.
            Assert.DoesNotContain("Registering nickname", Run(0, "sync", "--guest"));
            // The account's player is another one: the guest never signed in with the account form.
            Assert.Contains("Registering nickname", Run(0, "sync"));
        }

        [Fact]
        public void Servers_are_listed_switched_remembered_and_unknown_ids_refused()
        {
            Assert.Contains("1 Stand-in One (connected)", Run(0, "servers"));
            // Choosing server 2 here makes the next call, which passes no id, list server 2 as
            // connected, so the choice is kept between runs.
            Assert.Contains("2 Stand-in Two (connected)", Run(0, "servers", "2"));
            Assert.Contains("2 Stand-in Two (connected)", Run(0, "servers"));
            // Last() is used because the error is the final output line, whatever is printed
            // before it.
            Assert.Equal("error: unknown server 999", Run(1, "servers", "999").Trim().Split('\n').Last());
        }

        [Fact]
        public void Simulate_adds_up_results_and_names_a_wrong_stage()
        {
            Run(0, "sync");
            Assert.Contains("500 battles: won", Run(0, "simulate", "30:2_10,4_10", "stage:1:3"));
            // Results add up per deck and opponent: the first run reports 500 battles and the same
            // run again reports 1000.
            string again = Run(0, "simulate", "30:2_10,4_10", "stage:1:3");
            Assert.Contains("1000 battles: won", again);
            // An opponent prints as its level, its cards with levels in one bracket, then its
            // runes in a second bracket.
            Assert.Contains("defender Lvl 10 [Frost Warden lv6, Ember Knight lv6, Wind Archer lv6, Oak Sentinel lv5] [Spring Breeze lv1]", again);
            // league: picks a league player by name rather than a map stage.
            Assert.Contains("defender Lvl 40 [Stone Giant lv10", Run(0, "simulate", "30:2_10,4_10", "league:Korvin"));
            // Against the demon's hero damage and for resurrection, the pool's cards over 1500 HP are listed.
            string counter = Run(0, "counterdeck", "30:2_10", "30:9_10");
            Assert.Contains("Oak Sentinel\nMire Witch\n500 battles", counter);
            // The expected attacker is the one pool card followed by ten copies of Santa's helper
            // at level 10, built with Enumerable.Repeat and string.Concat.
            Assert.Contains("attacker Lvl 30 [Oak Sentinel lv10" + string.Concat(Enumerable.Repeat(", Santa's helper lv10", 10)) + "]", counter);
            Assert.Equal("error: unknown map stage 99 level 1", Run(1, "simulate", "30:2_10", "stage:99:1").Trim());
        }

        [Fact]
        public void Pictures_come_through_the_cdn_disunity_texconv_and_targa()
        {
            // Card 1 with head gives 64x64, card 7001 without it gives 128x160, and rune 1 gives
            // 48x48.
            Assert.Contains("Saved 64x64 picture to a.png", Run(0, "image", "card", "1", "head", "a.png"));
            Assert.Contains("Saved 128x160 picture to b.png", Run(0, "image", "card", "7001", "b.png"));
            Assert.Contains("Saved 48x48 picture to c.png", Run(0, "image", "rune", "1", "c.png"));
            Assert.Contains("error: no picture for card 55", Run(1, "image", "card", "55", "d.png"));
            Assert.True(File.Exists(Path.Combine(Dir, "cache/resources/img_maxCard_1.PNG")));
            // A second call is served from cache/resources, with no server at all.
            Server.Stop();
            Assert.Contains("Saved 64x64 picture to e.png", Run(0, "image", "card", "1", "head", "e.png"));
        }

        [Fact]
        public void Map_battle_prints_the_outcome_and_saves_the_reply()
        {
            Assert.Contains("Battle 1000: won", Run(0, "mapbattle", "1"));
            Assert.Contains("Battle 1001: lost", Run(0, "mapbattle", "3"));
            // Each battle reply is saved as its own *_userMapBattle.json file, so two battles
            // leave exactly two files.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(Dir, "cache"), "*_userMapBattle.json").Length);
            Assert.Contains("error: the server refused: unknown map stage 77", Run(1, "mapbattle", "77"));
        }

        [Fact]
        public void Tower_fights_open_floors_refuses_closed_ones_and_resets()
        {
            // The arguments are tower, layer and item; the first fight at item 0 wins, and a
            // second fight there is refused.
            string output = Run(0, "tower", "1", "1", "0");
            Assert.Contains("Floor 1: {\"Layer\":1,\"Items\":[2,3,2,0,2],\"Cleared\":[]}", output);
            Assert.Contains("Battle 1000: won", output);
            Assert.Contains("error: the server refused: no enemy at item 0", Run(1, "tower", "1", "1", "0"));
            Run(0, "tower", "1", "1", "2");
            Run(0, "tower", "1", "1", "4");
            // Every enemy of layer 1 is beaten, so layer 2 is open.
            Assert.Contains("Tower 1: {\"Name\":\"Frozen Fields\",\"Layer\":2", Run(0, "tower", "1", "2", "0"));
            Assert.Contains("Tower 1 reset", Run(0, "tower", "reset", "1"));
            // After the reset the reached layer is back to 1, so layer 2 is refused again.
            Assert.Contains("error: the server refused: layer 2 is not open; reached 1", Run(1, "tower", "1", "2", "0"));
        }

        [Fact]
        public void Deck_sets_the_default_group_and_refuses_duplicate_ids()
        {
            // The cards 3,1 are stored underscore-joined as 3_1, and the group becomes the
            // default.
            Assert.Contains("Card group 1: {\"GroupId\":1,\"UserCardIds\":\"3_1\",\"UserRuneIds\":\"\",\"IsDefault\":1}", Run(0, "deck", "1", "3,1"));
            Assert.Contains("error: Duplicate ids found", Run(1, "deck", "1", "2,2"));
            Assert.Contains("error: Invalid id found", Run(1, "deck", "1", "3", "0"));
            Assert.Contains("\"UserCardIds\":\"3_1\"", Run(0, "deck", "1", "1,99"));
        }

        [Fact]
        public void Daily_collects_the_free_cards_only_once()
        {
            Assert.Contains("Free cards collected: 2", Run(0, "daily"));
            // A second daily call finds nothing left to collect.
            Assert.Contains("Free cards collected: 0", Run(0, "daily"));
        }

        [Fact]
        public void Tutorial_takes_a_new_player_to_the_last_step_once()
        {
            Assert.Contains("Tutorial done: LostPoint 12, FreshStep 13_8", Run(0, "tutorial"));
            // Nothing is left to do: the tutorial's two map battles (1000 and 1001) don't run again.
            Assert.Contains("Tutorial done: LostPoint 12", Run(0, "tutorial"));
            // No saved reply mentions battle 1002, so the second run started no further map
            // battle.
            Assert.DoesNotContain(Directory.GetFiles(Path.Combine(Dir, "cache"), "*_userMapBattle.json"), f => File.ReadAllText(f).Contains("1002"));
            // Every battle was answered, the manual one too: it sent its selected cards.
            Assert.All(Directory.GetFiles(Path.Combine(Dir, "cache"), "*_userMapBattle.json"), f => Assert.Equal(1, (int)JObject.Parse(File.ReadAllText(f))["status"]));
        }
    }
}
