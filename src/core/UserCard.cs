/*
 * A card held at some level, with an optional extra skill; ActiveSkills turns it into Skill
 * objects through the Card and Skill registries.
 */
using System.Collections.Generic;

namespace ElementalKingdoms.core
{
    public class UserCard
    {
        public int CardId { get; set; }
        public int Level { get; set; }
        /// <summary>An extra skill id, 0 = none.</summary>
        public int SkillNew { get; set; }

        /// <summary>
        /// The card's skills that its level unlocks (level 0, 5 and 10), then SkillNew.
        /// </summary>
        public List<Skill> ActiveSkills()
        {
            Card card = Card.Get(CardId);
            List<Skill> result = new List<Skill>();
            // The base skill needs level 0 and the two locked skills need levels 5 and 10, so a
            // level 7 card has its base skill and the first locked skill. A skill id of 0 is
            // skipped, and an unknown id throws from Skill.Get. SkillNew is added at any level.
            int[] unlockLevels = { 0, 5, 10 };
            int[] skillIds = { card.BaseSkill, card.LockSkill1, card.LockSkill2 };
            for (int i = 0; i < skillIds.Length; i++)
            {
                if (skillIds[i] != 0 && Level >= unlockLevels[i])
                {
                    result.Add(Skill.Get(skillIds[i]));
                }
            }
            if (SkillNew != 0)
            {
                result.Add(Skill.Get(SkillNew));
            }
            return result;
        }
    }
}
