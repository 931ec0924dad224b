/*
 * Game-data rune: a static registry filled from the game data, plus a lookup by id. Skills maps a
 * rune level to a skill id, which UserRune.GetSkill reads.
 */
using System;
using System.Collections.Generic;

namespace ElementalKingdoms.core
{
    public class Rune
    {
        /// <summary>
        /// Every rune of the game, filled by JsonLoader.LoadRunes.
        /// </summary>
        public static List<Rune> Runes = new List<Rune>();

        public int Id { get; set; }
        public string Name { get; set; }
        public int SkillTimes { get; set; }
        public int SkillConditionType { get; set; }
        public int SkillConditionSlide { get; set; }
        public int SkillConditionValue { get; set; }
        public int SkillConditionCompare { get; set; }
        public int SkillConditionRace { get; set; }
        /// <summary>The rune's skill id by rune level: index = level.</summary>
        public int[] Skills { get; set; }

        /// <summary>
        /// A linear search by id. It throws ArgumentException instead of returning null, so callers
        /// need no null check; if two runes share an id, the first one in the list wins.
        /// </summary>
        public static Rune Get(int id)
        {
            Rune rune = Runes.Find(x => x.Id == id);
            if (rune == null)
            {
                throw new ArgumentException(string.Format("Unknown rune id {0}", id));
            }
            return rune;
        }
    }
}
