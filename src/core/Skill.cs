/*
 * A skill definition from the game data, kept in the static Skills registry and found by id with
 * Get, which throws on an unknown id. SkillExecutor reads Type, LanchType, AffectValue and
 * AffectValue2 to apply it.
 */
using System;
using System.Collections.Generic;

namespace ElementalKingdoms.core
{
    public class Skill
    {
        /// <summary>
        /// Every skill of the game, filled by JsonLoader.LoadSkills.
        /// </summary>
        public static List<Skill> Skills = new List<Skill>();

        public int Id { get; set; }
        public string Name { get; set; }
        public SkillType Type { get; set; }
        public LaunchType LanchType { get; set; }
        public LaunchCondition LanchCondition { get; set; }
        public int LanchConditionValue { get; set; }
        /// <summary>
        /// Holds an AffectType value as an int; 0 means none.
        /// </summary>
        public int AffectType { get; set; }
        /// <summary>
        /// SkillExecutor reads AffectValue as damage or heal for most types, as a percent chance
        /// for Stun, Trap and Confusion, and as a percent attack gain for Sacrifice. It reads
        /// AffectValue2 as the number of random targets for spells.
        /// </summary>
        public int AffectValue { get; set; }
        public int AffectValue2 { get; set; }
        public int SkillCategory { get; set; }

        public static Skill Get(int id)
        {
            Skill skill = Skills.Find(x => x.Id == id);
            if (skill == null)
            {
                throw new ArgumentException(string.Format("Unknown skill id {0}", id));
            }
            return skill;
        }

        public override string ToString()
        {
            // For example, "Fireball (Damage OnSkillExecutePhase NoLanchCondition 50/1)".
            return string.Format("{0} ({1} {2} {3} {4}/{5})", Name, Type, LanchType, LanchCondition, AffectValue, AffectValue2);
        }
    }
}
