/*
 * Command-line front end to the game client code. Main sets up logging and the cache folder, then
 * Run matches the first argument and the argument count against each command form. An exception
 * from any command is printed as a one-line error with exit code 1, and an unmatched command
 * prints the usage with exit code 2. Most commands create a ServerCommunicator and call it, either
 * signed in or not. Simulate works only from files that an earlier sync left under cache/: it
 * builds both sides with ParseUser and runs MultiBattleExecutor. Data and PrintBattle check a
 * server reply's status before they read its data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using ElementalKingdoms.core;
using ElementalKingdoms.Properties;
using ElementalKingdoms.server;
using ElementalKingdoms.tools;
using ElementalKingdoms.util;
using Newtonsoft.Json.Linq;

namespace ElementalKingdoms
{
    class Program
    {
        /// <summary>
        /// Run prints this to stderr when no command form matches; the deck grammar at the end is
        /// what ParseUser accepts.
        /// </summary>
        private const string Usage = "usage: ElementalKingdoms.exe sync [--guest] | servers [ID] | simulate ATTACKER DEFENDER | counterdeck ATTACKER DEFENDER"
            + " | image card ID [head] FILE | image rune ID FILE | mapbattle MAPSTAGEDETAILID | tower MAPSTAGEID LAYER INDEX | tower reset MAPSTAGEID"
            + " | deck GROUPID USERCARDIDS [USERRUNEIDS] | daily | tutorial;"
            + " a deck is stage:MAPSTAGEDETAILID:LEVEL, league:NICKNAME or LEVEL:CARDS[:RUNES[:NICKNAME]]";

        static void Main(string[] args)
        {
            // Reads the log4net settings from the application configuration, so this must run
            // before anything logs.
            log4net.Config.XmlConfigurator.Configure();
            int exitCode;
            try
            {
                // Commands read and write files under cache/ relative to the working directory;
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory("cache");
                exitCode = Run(args);
            }
            catch (Exception e)
            {
                // A message that spans several lines is joined into one, so the error is always a
                // single line.
                Console.Error.WriteLine("error: " + e.Message.Replace(Environment.NewLine, " "));
                exitCode = 1;
            }
            // Returning from Main lets Mono's shutdown wait, up to a minute, for an idle thread-pool
            // worker after web requests; Environment.Exit ends the process at once.
            Environment.Exit(exitCode);
        }

        private static int Run(string[] args)
        {
            // With no arguments the command is empty, which matches no branch and leads to the
            // usage.
            string command = args.Length > 0 ? args[0] : "";
            int n = args.Length;
            // sync signs in unless --guest is given; any other second argument falls through to
            // the usage.
            if (command == "sync" && (n == 1 || (n == 2 && args[1] == "--guest")))
            {
                Sync(n == 1);
            }
            else if (command == "servers" && n <= 2)
            {
                // Without an id, servers only lists; Int throws ArgumentException on a non-number,
                // and Main reports it.
                Servers(n == 2 ? Int(args[1]) : 0);
            }
            else if ((command == "simulate" || command == "counterdeck") && n == 3)
            {
                // counterdeck and simulate take the same two deck specs and differ only in the
                // flag.
                Simulate(command == "counterdeck", args[1], args[2]);
            }
            else if (command == "image" && (n == 4 || (n == 5 && args[1] == "card" && args[3] == "head")) && (args[1] == "card" || args[1] == "rune"))
            {
                // The image command runs without signing in. Four arguments is "image card|rune ID
                // FILE"; five is allowed only as "image card ID head FILE", and then true asks for
                // the head picture.
                ServerCommunicator com = ServerCommunicator.Create(false);
                int id = Int(args[2]);
                Image image = args[1] == "card" ? com.DownloadCardImage(id, n == 5) : com.DownloadRuneImage(id);
                if (image == null)
                {
                    throw new ArgumentException(string.Format("no picture for {0} {1}", args[1], id));
                }
                // The file name is always the last argument, so args[n - 1] covers both forms; the
                // image is saved as PNG whatever the extension.
                image.Save(args[n - 1], ImageFormat.Png);
                Console.WriteLine("Saved {0}x{1} picture to {2}", image.Width, image.Height, args[n - 1]);
            }
            else if (command == "mapbattle" && n == 2)
            {
                PrintBattle(ServerCommunicator.Create(true).UserMapBattle(Int(args[1]), false));
            }
            else if (command == "tower" && n == 3 && args[1] == "reset")
            {
                ServerCommunicator.Create(true).ResetTower(Int(args[2]));
                Console.WriteLine("Tower {0} reset", args[2]);
            }
            else if (command == "tower" && n == 4)
            {
                Tower(Int(args[1]), Int(args[2]), Int(args[3]));
            }
            else if (command == "deck" && (n == 3 || n == 4))
            {
                ServerCommunicator com = ServerCommunicator.Create(true);
                int groupId = Int(args[1]);
                // Without a rune list the group is set with no runes; Ids throws on an empty
                // entry, e.g. from a trailing comma.
                com.SetCardGroup(groupId, Ids(args[2]), n == 4 ? Ids(args[3]) : new List<int>());
                // The group is made the default, then all groups are fetched again so the printed
                // JSON is what the server now holds; a missing id gives null and prints "not
                // found".
                com.SetDefaultCardGroup(groupId);
                JToken group = com.GetCardGroups()["data"]["Groups"].FirstOrDefault(x => x["GroupId"].Value<int>() == groupId);
                Console.WriteLine("Card group {0}: {1}", groupId, group == null ? "not found" : group.ToString(Newtonsoft.Json.Formatting.None));
            }
            else if (command == "daily" && n == 1)
            {
                ServerCommunicator com = ServerCommunicator.Create(true);
                // Free cards are counted as the change in the user's card count around
                // GetFreeCards: 12 before and 13 after prints 1.
                int before = com.GetUserCards()["data"]["Cards"].Count();
                com.GetFreeCards();
                int after = com.GetUserCards()["data"]["Cards"].Count();
                com.GetSalary();
                com.GetRewards();
                com.GetWelfare();
                com.GetFriendlyMatchPlayers();
                Console.WriteLine("Free cards collected: {0}; salary, rewards, welfare and competitors fetched", after - before);
            }
            else if (command == "tutorial" && n == 1)
            {
                ServerCommunicator com = ServerCommunicator.Create(true);
                com.Tutorial();
                com.GetUserInfo();
                // The user's state is read from cache/userinfo.json after GetUserInfo; a missing
                // file throws, and Main reports it.
                JToken user = JObject.Parse(File.ReadAllText("cache/userinfo.json"))["data"];
                Console.WriteLine("Tutorial done: LostPoint {0}, FreshStep {1}", user["LostPoint"], user["FreshStep"]);
            }
            else
            {
                Console.Error.WriteLine(Usage);
                // Exit code 2 marks a usage error, apart from a failed command (1) and success
                // (0).
                return 2;
            }
            return 0;
        }

        private static void Sync(bool signIn)
        {
            // signIn is false only for "sync --guest".
            ServerCommunicator com = ServerCommunicator.Create(signIn);
            com.GetAllCard();
            com.GetAllSkill();
            com.GetAllRunes();
            com.GetMapStages();
            com.GetLeagueInfo();
            com.GetUserInfo();
            com.GetUserCards();
            com.GetUserRunes();
            com.GetCardGroups();
            com.GetUserMapStages();
            com.GetUserLegion();
            com.GetThieves();
            com.GetBackground();
            com.GetActivityInfo();
            // The printed counts come from static lists (Card.Cards, Skill.Skills, Rune.Runes and
            // JsonLoader's lists), so they show whatever the calls above left loaded.
            Console.WriteLine("Server {0}: {1}", com.Server.Id, com.Server.Name);
            Console.WriteLine("Loaded {0} cards, {1} skills, {2} runes, {3} map stage levels, {4} league players",
                Card.Cards.Count, Skill.Skills.Count, Rune.Runes.Count, JsonLoader.MapStageLevels.Count, JsonLoader.LeaguePlayers.Count);
        }

        private static void Servers(int id)
        {
            ServerCommunicator com = ServerCommunicator.Create(true);
            // An id of 0 means list only; otherwise the program connects to that server and calls
            // Settings.Default.Save so the choice is kept.
            if (id != 0)
            {
                ServerInfo server = com.Servers.Find(x => x.Id == id);
                if (server == null)
                {
                    throw new ArgumentException(string.Format("unknown server {0}", id));
                }
                com.ConnectToServer(server);
                Settings.Default.Save();
            }
            foreach (ServerInfo server in com.Servers)
            {
                // The server that com.Server now refers to is marked as connected.
                Console.WriteLine("{0} {1}{2}", server.Id, server.Name, server == com.Server ? " (connected)" : "");
            }
        }

        private static void Simulate(bool counterdeck, string attackerSpec, string defenderSpec)
        {
            // Loads what the cache holds: the files the last sync saved.
            var loaders = new Dictionary<string, Action>()
            {
                { "cards.json", JsonLoader.LoadCards }, { "skills.json", JsonLoader.LoadSkills }, { "allrunes.json", JsonLoader.LoadRunes },
                { "mapstages.json", JsonLoader.LoadMapstages }, { "leagueinfo.json", JsonLoader.LoadLeague }
            };
            // Only the cache files that exist are loaded, so a partial cache still works for specs
            // that need nothing else; a spec that names a stage or league player not loaded then
            // fails in ParseUser.
            foreach (var loader in loaders.Where(x => File.Exists("cache/" + x.Key)))
            {
                loader.Value();
            }
            // Both branches below go through MultiBattleExecutor, so this runs first.
            MultiBattleExecutor.Load();
            User attacker = ParseUser(attackerSpec);
            User defender = ParseUser(defenderSpec);
            BattleResult result;
            if (counterdeck)
            {
                // The generator is built only for its effect. Its outcome is then looked up in
                // MultiBattleExecutor.Results with a probe result that has 0 iterations, matched
                // by IsSameFight on both players. If nothing matches, result is null and
                // Console.WriteLine prints an empty line.
                new CounterdeckGenerator(attacker, defender);
                BattleResult fight = new BattleResult(0, attacker, defender);
                result = MultiBattleExecutor.Results.Find(x => x.IsSameFight(fight));
            }
            else
            {
                result = new MultiBattleExecutor(attacker, defender).Execute(0);
            }
            Console.WriteLine(result);
        }

        /// <summary>
        /// stage:MAPSTAGEDETAILID:LEVEL, league:NICKNAME or LEVEL:CARDS[:RUNES[:NICKNAME]].
        /// </summary>
        private static User ParseUser(string spec)
        {
            // The spec is split on every colon, but league takes the whole rest after "league:" as
            // the nickname, so a nickname that contains colons still works.
            string[] parts = spec.Split(':');
            User user;
            if (parts[0] == "league")
            {
                string nickName = spec.Substring("league:".Length);
                user = JsonLoader.LeaguePlayers.Find(x => x.NickName == nickName);
                if (user == null)
                {
                    throw new ArgumentException(string.Format("unknown league player {0}", nickName));
                }
            }
            else if (parts[0] == "stage" && parts.Length == 3)
            {
                // A non-numeric id or level throws from Int as soon as one level is compared.
                MapStageLevel level = JsonLoader.MapStageLevels.Find(x => x.MapStageDetailId == Int(parts[1]) && x.Level == Int(parts[2]));
                if (level == null)
                {
                    throw new ArgumentException(string.Format("unknown map stage {0} level {1}", parts[1], parts[2]));
                }
                user = new User() { Level = level.HeroLevel, UserDeck = JsonLoader.DeckOf(level) };
            }
            else if (parts.Length >= 2 && parts.Length <= 4)
            {
                // The LEVEL:CARDS[:RUNES[:NICKNAME]] form reuses DeckOf by wrapping the lists in a
                // MapStageLevel. "50:CARDS" gives level 50 with no runes and no nickname. "stage"
                // with 2 or 4 parts also lands here and fails in Int("stage").
                MapStageLevel level = new MapStageLevel() { CardList = parts[1], RuneList = parts.Length > 2 ? parts[2] : "" };
                user = new User() { Level = Int(parts[0]), NickName = parts.Length > 3 ? parts[3] : null, UserDeck = JsonLoader.DeckOf(level) };
            }
            else
            {
                // Reached with one part or more than four, e.g. "50" on its own.
                throw new ArgumentException(string.Format("bad deck {0}", spec));
            }
            // Names every card and rune, so an unknown id stops here with its name.
            user.UserDeck.ToString();
            return user;
        }

        private static void Tower(int mapStageId, int layer, int index)
        {
            ServerCommunicator com = ServerCommunicator.Create(true);
            // The tower is selected and the floor entered before the fight; Data throws if either
            // step is refused, so no battle is fought then.
            Console.WriteLine("Tower {0}: {1}", mapStageId, Data(com.SelectTower(mapStageId)).ToString(Newtonsoft.Json.Formatting.None));
            Console.WriteLine("Floor {0}: {1}", layer, Data(com.EnterTowerFloor(mapStageId, layer)).ToString(Newtonsoft.Json.Formatting.None));
            PrintBattle(com.FightTowerBattle(mapStageId, layer, index));
        }

        private static JToken Data(JObject json)
        {
            // Status 1 means success; any other value throws with the server's message.
            if (json["status"].Value<int>() != 1)
            {
                throw new InvalidOperationException("the server refused: " + json["message"]);
            }
            return json["data"];
        }

        private static void PrintBattle(JObject json)
        {
            JToken data = Data(json);
            // Win equal to 1 prints "won"; any other value prints "lost".
            Console.WriteLine("Battle {0}: {1}", data["BattleId"], data["Win"].Value<int>() == 1 ? "won" : "lost");
        }

        private static List<int> Ids(string list)
        {
            // Ids("3,7,9") gives [3, 7, 9]; an empty entry, as in "3,,9" or an empty string,
            // throws from Int.
            return list.Split(',').Select(Int).ToList();
        }

        /// <summary>
        /// int.TryParse accepts a leading sign and surrounding whitespace, and rejects values
        /// outside the int range.
        /// </summary>
        private static int Int(string s)
        {
            int value;
            if (!int.TryParse(s, out value))
            {
                throw new ArgumentException(string.Format("not a number: {0}", s));
            }
            return value;
        }
    }
}
