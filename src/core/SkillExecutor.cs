/*
 * Applies one skill to the battle state when constructed, changing BattleUser and BattleCard
 * objects directly. A passive rune skill is only added to the cards that are on the owner's field
 * at that moment. Otherwise Execute switches on the skill type and changes HP, attack, wait times,
 * status flags or the cemetery. Spells pick random enemy cards through Targets, and SpellDamage
 * applies the target's magic shields and reflection before subtracting HP. Destroy, Teleportation
 * and Sacrifice kill by setting CurrentHP to 0; nothing here removes the card from the field.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElementalKingdoms.core
{
    /// <summary>
    /// Carries out one skill when it is created: a card's skill launched OnSkillExecutePhase,
    /// OnEnterBattlefield, OnDeath or AfterDeath, or a rune's skill (card is null). A rune's
    /// passive skill, any launch type but Runes, is granted to the owner's cards for the round.
    /// Spells hit AffectValue2 random enemy cards, at least one. Battle finishes Exile,
    /// Reincarnation and Reanimate itself.
    /// </summary>
    public class SkillExecutor
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private readonly Skill skill;
        private readonly BattleUser owner;
        private readonly BattleUser opponent;
        private readonly BattleCard card;

        public SkillExecutor(Skill skill, BattleUser owner, BattleUser opponent, BattleCard card)
        {
            this.skill = skill;
            this.owner = owner;
            this.opponent = opponent;
            this.card = card;

            // Cards that enter the field later in the round do not receive the rune skill.
            if (card == null && skill.LanchType != LaunchType.Runes)
            {
                foreach (BattleCard c in owner.Battlefield)
                {
                    c.AddRuneSkill(skill);
                }
                return;
            }
            Execute();
        }

        private void Execute()
        {
            // AffectValue is read once; each case uses it as an amount, a chance or a percent.
            int value = skill.AffectValue;
            switch (skill.Type)
            {
                case SkillType.Damage:
                case SkillType.ManaCorruption:
                    // ManaCorruption deals the same plain spell damage as Damage.
                    Targets().ForEach(t => SpellDamage(t, value));
                    break;
                case SkillType.DamageAndHeal:
                    // The heal equals the damage actually dealt after magic shields. A card heals
                    // itself with no cap, while a rune heals its owner's hero up to MaxHP.
                    Targets().ForEach(t => Heal(SpellDamage(t, value)));
                    break;
                case SkillType.Snipe:
                    // Snipe ignores AffectValue2 and hits exactly the one enemy card with the
                    // lowest current HP; it hits nothing when the field is empty.
                    opponent.Battlefield.All.OrderBy(x => x.CurrentHP).Take(1).ToList().ForEach(t => SpellDamage(t, value));
                    break;
                case SkillType.Poison:
                    // An immune card still takes the damage but gains no poison; poison adds up,
                    // so two hits of 30 leave Poison at 60.
                    Targets().ForEach(t => { SpellDamage(t, value); if (!t.HasImmunity) t.Poison += value; });
                    break;
                case SkillType.Burn:
                    // The burn key joins the skill's name and its hash code.
                    Targets().ForEach(t => t.AddBurn(skill.Name + skill.GetHashCode(), value));
                    break;
                case SkillType.Freeze:
                    // Damage is dealt either way; only the freeze is stopped by evasion.
                    Targets().ForEach(t => { SpellDamage(t, value); if (!t.HasEvasion) t.Frozen = true; });
                    break;
                // For stun, trap and confusion AffectValue is the chance in percent.
                case SkillType.Stun:
                    // Each target rolls on its own: with a value of 40 and three targets, none,
                    // some or all may be stunned.
                    Targets().FindAll(t => !t.HasEvasion && Util.PercentChance(value)).ForEach(t => t.Stunned = true);
                    break;
                case SkillType.Trap:
                    Targets().FindAll(t => !t.HasEvasion && Util.PercentChance(value)).ForEach(t => t.Trapped = true);
                    break;
                case SkillType.Confusion:
                    Targets().FindAll(t => !t.HasEvasion && Util.PercentChance(value)).ForEach(t => t.Confused = true);
                    break;
                case SkillType.AttackDecrease:
                    // Attack may drop below zero; nothing here clamps it.
                    Targets().FindAll(t => !t.HasImmunity).ForEach(t => t.CurrentAttack -= value);
                    break;
                case SkillType.Destroy:
                    // A target needs neither immunity nor resistance. HP is set to 0 directly
                    // rather than through SpellDamage, so magic shields and reflection do not
                    // apply.
                    Targets().FindAll(t => !t.HasImmunity && !t.HasResistance).ForEach(t => t.CurrentHP = 0);
                    break;
                case SkillType.Teleportation:
                    // The strongest enemy card leaves the field.
                    opponent.Battlefield.All.FindAll(t => !t.HasImmunity && !t.HasResistance)
                        .OrderByDescending(x => x.CurrentTotalAttack).Take(1).ToList().ForEach(t => t.CurrentHP = 0);
                    break;
                case SkillType.Sacrifice:
                    // Another own card dies and this card gains AffectValue percent attack.
                    BattleCard victim = Util.TakeRandom(owner.Battlefield.All.FindAll(x => x != card), 1).FirstOrDefault();
                    // Nothing happens when no other own card is on the field or when a rune casts
                    // the skill. The gain uses integer percent: 300 attack at 50 gives 300 + 150 =
                    // 450, and 99 attack at 1 gives 99 + 0.
                    if (victim != null && card != null)
                    {
                        victim.CurrentHP = 0;
                        card.CurrentAttack += card.CurrentAttack * value / 100;
                    }
                    break;
                case SkillType.Selfdestruct:
                    // The card opposite the dying card takes the damage.
                    BattleCard opposite = card == null ? null : opponent.Battlefield[owner.Battlefield.IndexOf(card)];
                    if (opposite != null)
                    {
                        SpellDamage(opposite, value);
                    }
                    break;
                case SkillType.HeroDamage:
                    // The first enemy card with Guard takes the whole hero damage as spell damage,
                    // so its magic shields can cap it.
                    BattleCard guard = opponent.Battlefield.All.Find(x => x.HasSkill(SkillType.Guard));
                    if (guard != null)
                    {
                        log.DebugFormat("{0} guards its hero", guard);
                        SpellDamage(guard, value);
                    }
                    else
                    {
                        opponent.CurrentHP -= value;
                    }
                    break;
                case SkillType.HeroHeal:
                    // Capped at MaxHP: 900 of 1000 healed by 300 gives 1000.
                    owner.CurrentHP = Math.Min(owner.MaxHP, owner.CurrentHP + value);
                    break;
                case SkillType.Heal:
                    // The one card furthest below BaseHP + BonusSkillHP is healed: 200 of 500
                    // (-300) is chosen over 450 of 500 (-50). The heal itself is not capped.
                    owner.Battlefield.All.OrderBy(x => x.CurrentHP - x.BaseHP - x.BonusSkillHP).Take(1).ToList().ForEach(t => t.CurrentHP += value);
                    break;
                case SkillType.HPIncrease:
                    // Only current HP rises, with no cap.
                    owner.Battlefield.All.ForEach(t => t.CurrentHP += value);
                    break;
                case SkillType.AttackIncrease:
                    // Goes into BonusRoundAttack, not CurrentAttack.
                    owner.Battlefield.All.ForEach(t => t.BonusRoundAttack += value);
                    break;
                case SkillType.WaitTimeReduction:
                    // Wait times may go below zero; nothing here clamps them.
                    owner.Hand.ForEach(t => t.CurrentWaitTime -= value);
                    break;
                case SkillType.WaitTimeIncrease:
                    opponent.Hand.ForEach(t => t.CurrentWaitTime += value);
                    break;
                case SkillType.SacredFlame:
                    // A card burnt out of the enemy's cemetery can no longer come back.
                    Util.TakeRandom(opponent.Cemetary, 1).ToList().ForEach(t => opponent.Cemetary.Remove(t));
                    break;
                case SkillType.Exile:
                case SkillType.Resurrection:
                case SkillType.NonCombat:
                    break;
                default:
                    log.WarnFormat("UNHANDLED skill {0} {1} {2} {3} {4}", skill.Name, skill.LanchType, skill.LanchCondition, skill.SkillCategory, skill.Type);
                    break;
            }
        }

        private List<BattleCard> Targets()
        {
            // The count is max(1, AffectValue2): 0 or 1 both mean one card, and 3 means three.
            return Util.TakeRandom(opponent.Battlefield.All, Math.Max(1, skill.AffectValue2)).ToList();
        }

        private void Heal(int amount)
        {
            if (card != null)
            {
                card.CurrentHP += amount;
            }
            else
            {
                owner.CurrentHP = Math.Min(owner.MaxHP, owner.CurrentHP + amount);
            }
        }

        /// <summary>
        /// A magic shield caps the spell's damage; reflection hurts the casting card by its value.
        /// Returns the damage dealt.
        /// </summary>
        private int SpellDamage(BattleCard target, int damage)
        {
            List<Skill> active = target.ActiveSkills();
            // With several magic shields the smallest cap wins: 200 damage against shields of 150
            // and 100 deals 100.
            foreach (Skill shield in active.FindAll(x => x.Type == SkillType.MagicShield))
            {
                damage = Math.Min(damage, shield.AffectValue);
            }
            foreach (Skill reflection in active.FindAll(x => x.Type == SkillType.Reflection))
            {
                // A rune spell has no casting card, so reflection is skipped. Each reflection
                // skill hits the caster once, and the caster's own shields do not apply.
                if (card != null)
                {
                    card.CurrentHP -= reflection.AffectValue;
                }
            }
            // HP may go below zero; the value returned is the capped damage even when the target
            // had less HP left.
            target.CurrentHP -= damage;
            return damage;
        }
    }
}
