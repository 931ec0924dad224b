/*
 * Decides, once per call to Activate, whether a rune's skill fires in a battle, and tracks how
 * many uses remain. The constructor copies the use limit from the base rune. Activate picks the
 * player whose zones or HP are tested, checks the trigger condition, and passes a firing rune to
 * UseSkill. UseSkill spends one use and hands the skill to a SkillExecutor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ElementalKingdoms.helpers;

namespace ElementalKingdoms.core
{
    public class BattleRune
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        UserRune rune;

        [JsonIgnore]
        public bool Active { get; private set; }
        [JsonIgnore]
        public int NumActivationsLeft { get; private set; }
        [JsonIgnore]
        public int RuneId { get { return rune.RuneId; } }

        /// <summary>
        /// Wraps a player's rune, starting with the full number of uses the base rune allows.
        /// </summary>
        public BattleRune(UserRune rune)
        {
            this.rune = rune;
            this.NumActivationsLeft = rune.BaseRune.SkillTimes;
        }

        public void Activate(BattleUser you, BattleUser opponent, int round)
        {
            // With no uses left, the rune is marked inactive and no condition is checked.
            if (NumActivationsLeft == 0)
            {
                Active = false;
                return;
            }

            // A slide value of 1 tests your own zones or HP; any other value tests the opponent's.
            BattleUser zoneOwner = (rune.BaseRune.SkillConditionSlide == 1) ? you : opponent;
            bool use = false;
            // Condition types outside 1 to 6 leave use false, so the rune does not fire.
            switch (rune.BaseRune.SkillConditionType)
            {
                case 1: use = CheckNumberOfCardsInZone(zoneOwner.Hand, rune.BaseRune.SkillConditionValue, rune.BaseRune.SkillConditionCompare, rune.BaseRune.SkillConditionRace); break;
                case 2: use = CheckNumberOfCardsInZone(zoneOwner.Cemetary, rune.BaseRune.SkillConditionValue, rune.BaseRune.SkillConditionCompare, rune.BaseRune.SkillConditionRace); break;
                case 3: use = CheckNumberOfCardsInZone(zoneOwner.Deck, rune.BaseRune.SkillConditionValue, rune.BaseRune.SkillConditionCompare, rune.BaseRune.SkillConditionRace); break;
                case 4: use = CheckNumberOfCardsInZone(zoneOwner.Battlefield.All, rune.BaseRune.SkillConditionValue, rune.BaseRune.SkillConditionCompare, rune.BaseRune.SkillConditionRace); break;
                case 5:
                    // Fires only once the round is strictly past the value, so a value of 5 first
                    // fires in round 6.
                    if (round > rune.BaseRune.SkillConditionValue)
                    {
                        log.DebugFormat("Activating rune {0}", rune.BaseRune.Name);
                        use = true;
                    }
                    break;
                case 6:
                    // Integer percent of HP left: 450 of 1000 HP gives 45, so a value of 50 fires.
                    if (rune.BaseRune.SkillConditionValue > (zoneOwner.CurrentHP * 100 / zoneOwner.MaxHP))
                    {
                        log.DebugFormat("HP less then trigger HP, activating {0}", rune.BaseRune.Name);
                        use = true;
                    }
                    break;
            }

            if (use)
            {
                UseSkill(you, opponent);
            }
        }

        /// <summary>
        /// Counts the cards in a zone, or only those of one race when race is not 0, and compares
        /// the count with amount.
        /// </summary>
        private bool CheckNumberOfCardsInZone(List<BattleCard> zone, int amount, int compareType, int race)
        {
            int realAmount = zone.Count;

            if (race != 0)
            {
                realAmount = zone.Count(x => (int)x.Race == race);
            }

            // Compare type 1 means more than amount and type 3 means fewer than amount; both are
            // strict.
            if (compareType == 1)
                return realAmount > amount;

            if (compareType == 3)
                return realAmount < amount;

            throw new NotImplementedException("Only SkillConditionCompare values 1 and 3 are implemented");
        }

        private void UseSkill(BattleUser you, BattleUser opponent)
        {
            Skill skill = rune.GetSkill();
            // Rune-launched skills need a card on your battlefield; if there is none, no use is
            // spent and Active stays unchanged.
            if (skill.LanchType == LaunchType.Runes && you.Battlefield.Count == 0)
            {
                log.DebugFormat("No cards on your battlefield, not activating {0}", rune.Name);
                return;
            }
            Active = true;
            NumActivationsLeft--;
            // The logged number is the uses spent so far: with 3 allowed and 2 left it shows 1/3.
            log.InfoFormat("Activating rune {0} skill {1} (activation {2}/{3})", rune.Name, skill.Name, rune.BaseRune.SkillTimes - NumActivationsLeft, rune.BaseRune.SkillTimes);
            new SkillExecutor(skill, you, opponent, null);
        }
    }
}
