/*
 * Assembles an attacker deck meant to counter a defender, then simulates the fight. The
 * constructor builds a pool of level-10 cards and scores skill types from the defender's deck. It
 * then writes to the console the pool cards that carry each scored type and have more than 1500
 * HP, adds ten fixed cards to the attacker's deck and runs a MultiBattleExecutor with no time
 * limit. The attacker passed in is changed in place, so its deck keeps the added cards after
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElementalKingdoms.core;

namespace ElementalKingdoms.tools
{
    public class CounterdeckGenerator
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private User Defender;
        private User Attacker;
        private List<UserCard> CardPool;

        public CounterdeckGenerator(User attacker, User defender)
        {
            this.Defender = defender;
            this.Attacker = attacker;

            // The pool must exist before GenerateAttackerCards scans it. The battle run comes last
            // so that it sees the attacker's deck with the added cards.
            GenerateCardPool();
            GenerateAttackerCards();

            // Zero turns the time limit off, so all configured simulations run. The returned
            // result is not kept here, although the executor records it in its shared history.
            new MultiBattleExecutor(attacker, defender).Execute(0);
        }


        private void GenerateCardPool()
        {
            CardPool = new List<UserCard>();
            foreach (Card card in Card.Cards)
            {
                // Only these four races are kept, and cards of one, two or three stars are
                // dropped. A card with any other star value, such as four or five, enters the
                // pool.
                if (card.Race == Race.Forest || card.Race == Race.Mountain || card.Race == Race.Swamp || card.Race == Race.Tundra)
                {
                    if (card.Stars !=1 && card.Stars !=2 && card.Stars !=3)
                    {
                        // Pool cards are fixed at level 10. That level later indexes HpArray, so
                        // the HpArray of each pooled card needs at least eleven entries.
                        CardPool.Add(new UserCard() { CardId = card.Id, Level = 10 });
                    }
                    
                }
            }
        }



        private void GenerateAttackerCards()
        {
            Dictionary<SkillType, int> skillTypePriority = GetSkillTypePriority();

            
            // Highest score first, and ties keep insertion order because OrderByDescending is
            // stable. For a defender with one Exile card the order is Resistance (5), then
            // Resurrection (1), then Immunity (1).
            foreach (KeyValuePair<SkillType, int> st in skillTypePriority.OrderByDescending(entry => entry.Value))
            {
                foreach (UserCard uc in CardPool)
                {
                    //get all cards from pool which have a skill of the skilltype
                    List<Skill> activeSkills = uc.ActiveSkills();
                    // A card matches when any of its active skills has the current type. A card
                    // that has several scored types is listed once for each type.
                    if (activeSkills.Find(x => x.Type == st.Key) != null)
                    {
                        //list the card only if it has more than 1500 HP, with less hp its useless
                        Card card = Card.Cards.Find(x => x.Id == uc.CardId);
                        if (card.HpArray[uc.Level] > 1500)
                        {
                            Console.WriteLine("{0}", card.Name);
                        }
                        
                    }
                }
                
            }
           
            // The deck gets ten copies of the same card whatever the scores above are. The lookup
            // by name runs once for each copy.
            for (int i = 0; i < 10; i++)
            {
                this.Attacker.UserDeck.Cards.Add(new UserCard() { CardId = Card.GetIdFromName("Santa's helper"), Level = 10 });
            }

        }

        /// <summary>
        /// Adds to an existing score or starts a new one. For example, Immunity at 1 plus 2 becomes
        /// 3, while a missing key simply takes the value; a negative value lowers a score or starts
        /// it below zero.
        /// </summary>
        private void AddOrIncrease<T>(Dictionary<T, int> dic, T key, int value)
        {
            if (dic.ContainsKey(key))
            {
                dic[key] = dic[key] + value;
            }
            else
            {
                dic.Add(key, value);
            }
        }
        /// <summary>
        /// Resurrection is seeded with 1, so the result is never empty. Each active skill on each
        /// defender card adds to the scores of the skill types that answer it, and the same skill
        /// on several cards counts each time. Skill types with no listed answer leave the scores
        /// unchanged.
        /// </summary>
        private Dictionary<SkillType, int> GetSkillTypePriority()
        {
            Dictionary<SkillType, int> skillTypePriority = new Dictionary<SkillType, int>();

            //everyone needs resurrection
            this.AddOrIncrease(skillTypePriority, SkillType.Resurrection, 1);
            foreach (UserCard card in this.Defender.UserDeck.Cards)
            {
                foreach (Skill defenderSkill in card.ActiveSkills())
                {
                    switch (defenderSkill.Type)
                    {
                        case SkillType.Exile:
                            this.AddOrIncrease(skillTypePriority, SkillType.Immunity, 1);
                            this.AddOrIncrease(skillTypePriority, SkillType.Resistance, 5);
                            break;
                        case SkillType.Destroy:
                            this.AddOrIncrease(skillTypePriority, SkillType.Immunity, 1);
                            this.AddOrIncrease(skillTypePriority, SkillType.Resistance, 5);
                            break;
                        case SkillType.Teleportation:
                            this.AddOrIncrease(skillTypePriority, SkillType.Immunity, 1);
                            this.AddOrIncrease(skillTypePriority, SkillType.Resistance, 5);
                            break;
                        case SkillType.Trap:
                            this.AddOrIncrease(skillTypePriority, SkillType.Immunity, 2);
                            break;
                        case SkillType.MultiHit:
                            this.AddOrIncrease(skillTypePriority, SkillType.CounterAttack, 1);
                            break;
                        case SkillType.CounterAttack:
                            // This is a negative weight. A defender with counter-attack pushes
                            // MultiHit down, and with no other source MultiHit ends at -2 and
                            // sorts last.
                            this.AddOrIncrease(skillTypePriority, SkillType.MultiHit, -2);
                            break;
                        case SkillType.Selfdestruct:
                            this.AddOrIncrease(skillTypePriority, SkillType.Exile, 1);
                            this.AddOrIncrease(skillTypePriority, SkillType.Teleportation, 2);
                            break;
                        case SkillType.HeroDamage:
                            this.AddOrIncrease(skillTypePriority, SkillType.Guard, 3);
                            break;
                        case SkillType.Dodge:
                            this.AddOrIncrease(skillTypePriority, SkillType.Puncture, 1);
                            break;
                        case SkillType.PercentageDamageHeal:
                            break;
                        case SkillType.Stun:
                            break;
                        case SkillType.Freeze:
                            break;
                        case SkillType.Damage:
                            break;
                        case SkillType.DamageAndHeal:
                            break;
                        case SkillType.Poison:
                            break;
                        case SkillType.DamageReduction:
                            break;
                        case SkillType.Heal:
                            break;
                        case SkillType.Snipe:
                            break;
                        case SkillType.AttackIncrease:
                            break;
                        case SkillType.HPIncrease:
                            break;
                        case SkillType.Resurrection:
                            break;
                        case SkillType.AttackDecrease:
                            break;
                        case SkillType.HeroHeal:
                            break;
                        case SkillType.AttackIncreaseAfterDealingDamage:
                            break;
                        case SkillType.AttackIncreaseAfterReceivingDamage:
                            break;
                        case SkillType.AttackAndHealthDecrease:
                            break;
                        case SkillType.Reflection:
                            break;
                        case SkillType.Burn:
                            break;
                        case SkillType.IceShield:
                            break;
                        case SkillType.Laceration:
                            break;
                        case SkillType.MagicShield:
                            break;
                        case SkillType.Resistance:
                            break;
                        case SkillType.Immunity:
                            break;
                        case SkillType.Guard:
                            break;
                        case SkillType.Sacrifice:
                            break;
                        case SkillType.Puncture:
                            break;
                        case SkillType.Confusion:
                            break;
                        case SkillType.Leech:
                            break;
                        case SkillType.ManaCorruption:
                            break;
                        case SkillType.SacredFlame:
                            break;
                        case SkillType.WaitTimeReduction:
                            break;
                        case SkillType.WaitTimeIncrease:
                            break;
                        case SkillType.NonCombat:
                            break;
                        default:
                            break;
                    }

                }
            }

            return skillTypePriority;

        }

    }
}
