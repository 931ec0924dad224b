using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElementalKingdoms.core;
using Newtonsoft.Json.Linq;

namespace ElementalKingdoms.util
{
    /// <summary>
    /// Reads the game data files that ServerCommunicator saved under cache/ into the model.
    /// </summary>
    public static class JsonLoader
    {
        /// <summary>Every level of every map stage, from mapstages.json.</summary>
        public static List<MapStageLevel> MapStageLevels = new List<MapStageLevel>();
        /// <summary>The league's players with their decks, from leagueinfo.json.</summary>
        public static List<User> LeaguePlayers = new List<User>();

        private static JToken Data(string file)
        {
            return JObject.Parse(File.ReadAllText("cache/" + file))["data"];
        }

        public static void LoadCards()
        {
            Card.Cards = Data("cards.json")["Cards"].ToObject<List<Card>>();
        }

        public static void LoadSkills()
        {
            Skill.Skills = Data("skills.json")["Skills"].ToObject<List<Skill>>();
        }

        public static void LoadRunes()
        {
            Rune.Runes = Data("allrunes.json")["Runes"].ToObject<List<Rune>>();
        }

        public static void LoadMapstages()
        {
            MapStageLevels = Data("mapstages.json").SelectTokens("[*].MapStageDetails[*].Levels[*]")
                .Select(x => x.ToObject<MapStageLevel>()).ToList();
        }

        public static void LoadLeague()
        {
            LeaguePlayers = Data("leagueinfo.json")["Players"].Select(x => new User()
            {
                NickName = x["NickName"].Value<string>(),
                Level = x["Level"].Value<int>(),
                UserDeck = DeckOf(x.ToObject<MapStageLevel>())
            }).ToList();
        }

        /// <summary>
        /// The deck written in a level's CardList and RuneList; an empty RuneList gives no runes.
        /// </summary>
        public static Deck DeckOf(MapStageLevel level)
        {
            return new Deck()
            {
                Cards = level.Cards,
                Runes = string.IsNullOrEmpty(level.RuneList) ? new List<UserRune>() : level.Runes
            };
        }
    }
}
