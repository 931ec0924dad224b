/*
 * Holds one level of a map stage, storing its enemy cards and runes as text lists. Cards and Runes
 * parse that text into new objects on each read, so edits to a returned list are not kept.
 */
using System.Collections.Generic;

namespace ElementalKingdoms.core
{
    public class MapStageLevel
    {
        public int MapStageDetailId { get; set; }
        public int Level { get; set; }
        public string CardList { get; set; }
        public string RuneList { get; set; }
        public int HeroLevel { get; set; }
        public int AchievementId { get; set; }
        public int AchievementId2 { get; set; }
        public int EnergyExpend { get; set; }
        public string BonusWin { get; set; }
        public string FirstBonusWin { get; set; }
        public string BonusLose { get; set; }
        public string AddedBonus { get; set; }
        public int EnergyExplore { get; set; }
        public string BonusExplore { get; set; }
        public int Hint { get; set; }
        public string AchievementText { get; set; }

        /// <summary>
        /// Parses CardList entries of the form id_level or id_level_skill, separated by commas, so
        /// "101_10,205_5_3" gives card 101 at level 10 and card 205 at level 5 with skill 3.
        /// </summary>
        public List<UserCard> Cards
        {
            get
            {
                List<UserCard> result = new List<UserCard>();
                string[] details;
                foreach (string card in CardList.Split(','))
                {
                    details = card.Split('_');
                    int cardId = int.Parse(details[0]);
                    int level = int.Parse(details[1]);
                    int skillNew = 0;
                    // Only an entry with exactly three parts sets the skill; with any other count
                    // it stays 0.
                    if (details.Length == 3)
                        skillNew = int.Parse(details[2]);
                    result.Add(new UserCard() { CardId = cardId, Level = level, SkillNew = skillNew });
                }
                return result;
            }
        }

        /// <summary>
        /// Parses RuneList entries of the form id_level; parts after the second are ignored. An
        /// empty list splits into one empty entry, so int.Parse throws.
        /// </summary>
        public List<UserRune> Runes
        {
            get
            {
                List<UserRune> result = new List<UserRune>();
                string[] details;
                foreach (string rune in RuneList.Split(','))
                {
                    details = rune.Split('_');
                    int runeId = int.Parse(details[0]);
                    int level = int.Parse(details[1]);
                    result.Add(new UserRune() { RuneId = runeId, Level = level });
                }
                return result;
            }
        }
    }
}
