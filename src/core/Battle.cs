/*
 * Runs a turn-based card battle between two users. The constructor wraps both users, picks who
 * moves first, adjusts thief card stats and plays the first round; each later call to Round plays
 * one player's turn. CurrentPlayer and TargetPlayer are the shared state that SwitchPlayers swaps
 * at the end of each unfinished round, and most helpers read them, so deaths, exiles and buff
 * cleanup all depend on whose turn it is. Card deaths come back through the OnDeath handler
 * subscribed in ToBattlefield, and Die moves the card to the cemetery, fires its death skills and
 * removes its support buffs. CheckWinConditions runs between steps and sets Finished and Win,
 * after which Round returns at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using log4net;

using System.Reflection;

namespace ElementalKingdoms.core
{
    /// <summary>
    /// Holds both sides, the round history and the demon card, and is driven by repeated calls to
    /// Round until Finished is true.
    /// </summary>
    public class Battle
    {

        /// <summary>
        /// The logger is named after the declaring type, found through reflection, so the line
        /// holds no class name.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public BattleUser AttackPlayer { get; set; }
        public BattleUser DefendPlayer { get; set; }

        /// <summary>
        /// Finished and Win are set only by CheckWinConditions and never go back to false; Win is
        /// from the attacking user's side.
        /// </summary>
        public bool Finished { get; private set; }
        public bool Win { get; private set; }

        /// <summary>
        /// Set only by IsDemon, when the defender's deck holds exactly one Demon-race card; it
        /// stays null otherwise.
        /// </summary>
        private BattleCard demon { get; set; }
        
        /// <summary>
        /// Damage dealt to the demon so far, for example BaseHP 100000 and CurrentHP 70000 give
        /// 30000; zero when there is no demon.
        /// </summary>
        public int Merit
        {
            get
            {
                if (demon != null)
                {
                    return demon.BaseHP - demon.CurrentHP;
                }
                return 0;
            }
        }

        /// <summary>
        /// The newest round; CheckWinConditions reads its isAttack flag to decide who won.
        /// </summary>
        private BattleRound CurrentRound;

        /// <summary>
        /// CurrentPlayer acts this round and TargetPlayer is hit; SwitchPlayers swaps them, and
        /// both always point at AttackPlayer or DefendPlayer.
        /// </summary>
        private BattleUser CurrentPlayer { get; set; }
        private BattleUser TargetPlayer { get; set; }

        public List<BattleRound> Rounds { get; set; }

        /// <summary>
        /// DrawCard stops drawing at this many cards, and a card resurrected in Die goes to the
        /// deck instead of a full hand.
        /// </summary>
        public const int MAX_HAND_SIZE = 5;

        /// <summary>
        /// The constructor plays round 1 itself, so by the time it returns the first turn has
        /// already been taken.
        /// </summary>
        public Battle(User attacker, User defender)
        {
            Finished = false;
            Rounds = new List<BattleRound>();

            AttackPlayer = new BattleUser(attacker);
            DefendPlayer = new BattleUser(defender);

            CurrentPlayer = AttackPlayer;
            TargetPlayer = DefendPlayer;

            // IsDemon is tested first and also stores the demon, so a thief deck with exactly one
            // Demon-race card takes the demon path and keeps its stats; in both special cases the
            // defender moves first and round 1 has isAttack false.
            if (IsDemon())
            {
                SwitchPlayers();
            }
            else if (IsThief())
            {
                // need to set this up as 3rd player because the game DB
                // (no idea what type it is) has different stats for "thief" and "legendary thief"
                SwitchPlayers();

                // Only cards whose name matches one of these strings exactly get thief stats; any
                // other card keeps its own.
                foreach (BattleCard card in DefendPlayer.Deck)
                {
                    switch (card.Name)
                    {
                        case "Fire Demon":
                            card.SetThiefStats(3283, 4959, IsLegendaryThief());
                            break;
                        case "Ice Dragon":
                            card.SetThiefStats(3087, 4901, IsLegendaryThief());
                            break;
                        case "Water Elemental":
                            card.SetThiefStats(2082, 3451, IsLegendaryThief());
                            break;
                        case "Kitsune":
                            card.SetThiefStats(2254, 3944, IsLegendaryThief());
                            break;
                        case "Behemoth":
                            card.SetThiefStats(2646, 5104, IsLegendaryThief());
                            break;
                        case "Demonic Imp":
                            card.SetThiefStats(2371, 2856, IsLegendaryThief());
                            break;
                        case "Swamp Golem":
                            card.SetThiefStats(2141, 3642, IsLegendaryThief());
                            break;
                        case "Polar Bearborn":
                            card.SetThiefStats(2009, 2624, IsLegendaryThief());
                            break;
                    }
                }
            }

            // Only the first round is played here; Finished may already be true when the
            // constructor returns.
            Round();
        }

        /// <summary>
        /// Returns true only for exactly one Demon-race card in the defender's deck; zero or two or
        /// more give false.
        /// </summary>
        private bool IsDemon()
        {
            List<BattleCard> demons = DefendPlayer.Deck.FindAll(x => x.Race == Race.Demon);
            if (demons.Count == 1)
            {
                demon = demons[0];
                return true;
            }

            return false;
        }

        /// <summary>
        /// The null check on NickName comes first, so IsLegendaryThief, which has no null check, is
        /// only reached with a name; both tests are case-sensitive suffix matches including the
        /// leading space.
        /// </summary>
        private bool IsThief()
        {
            return DefendPlayer.NickName != null &&
                (DefendPlayer.NickName.EndsWith(" [thief]") || IsLegendaryThief());
        }

        private bool IsLegendaryThief()
        {
            return DefendPlayer.NickName.EndsWith(" [legendary thief]");
        }

        /// <summary>
        /// Order within a turn: fatigue damage, wait-time countdown, draw, deploy, win check,
        /// runes, then every battlefield card in slot order uses skills and attacks, with win
        /// checks in between.
        /// </summary>
        public void Round()
        {
            // Once the battle is over every later call returns without adding a round.
            if (Finished)
            {
                return;
            }

            // The round is added before its number is taken, so the first round is number 1.
            CurrentRound = new BattleRound();
            Rounds.Add(CurrentRound);
            CurrentRound.Number = Rounds.Count;
            CurrentRound.isAttack = (CurrentPlayer == AttackPlayer);

            log.DebugFormat("----------- Starting round {0} -----------", CurrentRound.Number);            
            
            if (CurrentRound.Number >= 51)
            {
                // Fatigue from round 51 on: 50 at round 51, 80 at round 52, 320 at round 60.
                int damage = (CurrentRound.Number - 51) * 30 + 50;

                // Capped at the player's current HP, so HP falls to exactly zero rather than
                // below.
                damage = Math.Min(damage, CurrentPlayer.CurrentHP);

                // The damage hits the player whose turn it is, so both sides take it on alternate
                // rounds.
                CurrentPlayer.UnavoidableDamage(damage);
                log.DebugFormat("Player takes {0} unavoidable damage due to too many rounds", damage);
            }

            // generic stuff
            ReduceWaitTime();
            // ReduceWaitTime has just lowered every card in both hands, so cards that reached zero
            // or less are deployed by PutCardsOnBattlefield below.
            DrawCard();
            PutCardsOnBattlefield();

            // Checked after deploying because OnEnterBattlefield skills can already finish the
            // target, and a target with no cards anywhere has lost.
            if (CheckWinConditions())
            {
                return;
            }

            // Clears rune skills from all of the current player's cards before ActivateRunes runs,
            // so runes act on this turn's state.
            foreach (BattleCard card in CurrentPlayer.Battlefield)
            {
                card.ClearRuneSkills();
            }

            // rune stuff
            ActivateRunes();
            // Dead cards are swept from both fields before the attacks so slot pairing uses the
            // cards still alive.
            CurrentPlayer.Battlefield.RemoveDeadCards();
            TargetPlayer.Battlefield.RemoveDeadCards();  // handle after-death resurrects

            // Count is read again on every pass because skills, deaths and resurrections can
            // change the field during the loop.
            for (int i = 0; i < CurrentPlayer.Battlefield.Count; i++)
            {
                // Slots can hold null after a card died mid-turn, which the check below skips.
                BattleCard attackingCard = CurrentPlayer.Battlefield[i];
                BattleCard defendingCard = null;

                if (attackingCard == null)
                {
                    log.DebugFormat("Card at position {0} is already dead. Probably due to retaliation after my neighbour attacked.", i);
                    continue;
                }

                log.DebugFormat("Attacking with {0}", attackingCard);

                // store state
                bool wasStunned = attackingCard.Stunned;

                // A confused card skips its skills and hits its own hero with its full total
                // attack.
                if (attackingCard.Confused)
                {
                    log.Debug("Confused, attacking my master");
                    CurrentPlayer.CurrentHP -= attackingCard.CurrentTotalAttack;
                }
                else if (!attackingCard.Trapped && !attackingCard.Frozen && !attackingCard.Stunned)
                {
                    // A card faces the enemy card in the same slot; when the enemy field is
                    // shorter the defender stays null and the hero is hit.
                    if (i < TargetPlayer.Battlefield.Count)
                    {
                        defendingCard = TargetPlayer.Battlefield[i];
                    }

                    log.DebugFormat("Defending with {0}", defendingCard);

                    // OnSkillExecutePhase skills go before the attack, and they may kill the
                    // target hero or move the defending card.
                    UseSkills(i, attackingCard, defendingCard);
                    if (CheckWinConditions())
                    {
                        return;
                    }

                    // it may change because of some skills ... so refetch it if needed
                    if (i < TargetPlayer.Battlefield.Count)
                    {
                        // Logging only; the defender is replaced by whatever now sits in slot i.
                        if (TargetPlayer.Battlefield[i] != defendingCard)
                        {
                            log.DebugFormat("Something changed about the defender... {0} {1}", defendingCard, TargetPlayer.Battlefield[i]);
                        }

                        // When the enemy field has shrunk below i, the earlier defender reference
                        // is kept and Attack decides by its HP whether to hit the hero.
                        defendingCard = TargetPlayer.Battlefield[i];
                    }
                    
                    // Attack does nothing further for a paralyzed card.
                    Attack(i, attackingCard, defendingCard);
                }
                else
                {
                    log.Debug("I was trapped :-(");
                }

                // restore state
                if (wasStunned)
                {
                    // Only a stun that was present before the card acted is cleared here; a stun
                    // applied during its own attack, such as Shield of Earth from the defender,
                    // stays set and makes the card miss its next turn.
                    attackingCard.Stunned = false;
                }
                attackingCard.EndOfTurn();  // sequence matters... this triggers the removal of Confused etc
                    
                if (CheckWinConditions())
                {
                    return;
                }
            }

            // Final sweep of dead cards before the win check and the turn change.
            CurrentPlayer.Battlefield.RemoveDeadCards();
            TargetPlayer.Battlefield.RemoveDeadCards();

            if (CheckWinConditions())
            {
                return;
            }

            // Reached only when nobody has won, so the other side acts on the next call.
            SwitchPlayers();
        }

        /// <summary>
        /// Every rune of the current player gets the round number, which its activation can depend
        /// on.
        /// </summary>
        private void ActivateRunes()
        {
            foreach (BattleRune rune in CurrentPlayer.Runes)
            {
                rune.Activate(CurrentPlayer, TargetPlayer, CurrentRound.Number);
            }
        }

        /// <summary>
        /// Check if one of the two players won the battle
        /// </summary>
        private bool CheckWinConditions()
        {
            // attackerDied here means the player taking this turn died, not necessarily the
            // attacking user.
            bool attackerDied = false;

            // The target also loses when it has no cards left in deck, hand or battlefield.
            if (TargetPlayer.CurrentHP <= 0 ||
               (TargetPlayer.Deck.Count == 0 && TargetPlayer.Hand.Count == 0 && TargetPlayer.Battlefield.Count == 0))
            {
                Finished = true;
            }

            if (CurrentPlayer.CurrentHP <= 0)
            {
                Finished = true;
                attackerDied = true;
            }

            if (Finished)
            {
                // Win is from the attacking user's side; when both players are at zero HP in the
                // same check, the side taking its turn loses.
                if (CurrentRound.isAttack && !attackerDied)
                {
                    Win = true;
                }
                else if (!CurrentRound.isAttack && attackerDied)
                {
                    Win = true;
                }

                if (Win)
                {
                    log.DebugFormat("YOU WIN! That took {0} rounds.", Rounds.Count);
                }
                else {
                    log.DebugFormat("You lose :'( That took {0} rounds.", Rounds.Count);
                }
            }

            return Finished;
        }

        /// <summary>
        /// Applies pre-attack bonuses, hits the defending card or the hero, then runs after-damage
        /// and multi-hit skills only when damage was dealt.
        /// </summary>
        private void Attack(int i, BattleCard attackingCard, BattleCard defendingCard)
        {
            // Paralysis blocks the attack but not the skills already used in Round.
            if (attackingCard.Paralyzed)
            {
                log.Debug("I was paralyzed :-(");
                return;
            }

            /** first attack skills of the attacking card **/

            //activate pre-attack attacker buffs
            var skillsBeforeAttack = attackingCard.ActiveSkills().FindAll(x => x.LanchType == LaunchType.BeforeAttack &&
                                                                               x.Type != SkillType.MultiHit); // multi hit skills need to happen later!
            // First pass: BeforeAttack skills without a launch condition that add to
            // BonusRoundAttack; MultiHit skills are left for after the hit.
            foreach (Skill skill in skillsBeforeAttack)
            {
                if (skill.LanchCondition == LaunchCondition.NoLanchCondition)
                {
                    if (skill.AffectType == (int)AffectType.Quick)
                    {
                        // Quick adds its value only while FirstAttack is set; ToBattlefield sets
                        // it when the card enters.
                        if (attackingCard.FirstAttack)
                        {
                            attackingCard.BonusRoundAttack += skill.AffectValue;
                        }
                    }
                    else if (skill.AffectType == (int)AffectType.Slayer)
                    {
                        // Slayer applies only when the slot opposite is empty, so the bonus goes
                        // to the hit on the hero.
                        if (defendingCard == null)
                        {
                            log.DebugFormat("Slayer");

                            // Integer percentage of total attack, for example 400 attack with
                            // value 50 gives 200, with fractions dropped.
                            int bonus = attackingCard.CurrentTotalAttack * skill.AffectValue / 100;
                            log.DebugFormat("Increasing attack by {0}", bonus);

                            attackingCard.BonusRoundAttack += bonus;
                        }
                    }
                    else if (skill.AffectType == (int)AffectType.SpiritBody)
                    {
                        // attacker buffs for spirit body skill, which boost attacks per dead target card
                        attackingCard.BonusRoundAttack += skill.AffectValue * TargetPlayer.Cemetary.Count;
                    }
                    else if (skill.AffectType == (int)AffectType.Necromancy)
                    {
                        // attacker buffs for necromancy skill, which boost attacks per dead attacker card
                        attackingCard.BonusRoundAttack += skill.AffectValue * CurrentPlayer.Cemetary.Count;
                    }
                    else if (skill.AffectType == (int)AffectType.BeastSoulAttackIncrease)
                    {
                        // BeastSoul counts every card on the current player's field, the attacker
                        // included, for example value 30 with 4 cards gives 120.
                        attackingCard.BonusRoundAttack += skill.AffectValue * CurrentPlayer.Battlefield.Count;
                    }
                }
            }

            /** ATTACK **/

            if (defendingCard == null || defendingCard.CurrentHP <= 0)  // index will always be within bounds
            {
                // A defender at zero HP or below is treated like an empty slot and the hero is
                // hit.
                if (defendingCard != null && defendingCard.CurrentHP <= 0)
                {
                    log.DebugFormat("<= 0 hp, but not null?");
                }

                // attack hero directly
                log.DebugFormat("No defender. Hitting target player for {0}", attackingCard.CurrentTotalAttack);
                // The full total attack goes to the hero with no card in between.
                TargetPlayer.CurrentHP -= attackingCard.CurrentTotalAttack;
                log.DebugFormat("Target player hp down to {0}", TargetPlayer.CurrentHP);                
            } else {
                // attack the card

                //activate pre-attack attacker buffs
                foreach (Skill skill in attackingCard.ActiveSkills().FindAll(x => x.LanchType == LaunchType.BeforeAttack &&
                                                                                  x.Type != SkillType.MultiHit))
                {
                    // Second pass, only with a living defender: conditional bonuses that depend on
                    // the defending card.
                    if (skill.LanchCondition == LaunchCondition.BeforeDamage)
                    {
                        log.DebugFormat("Defending card race {0}", (int)defendingCard.Race);
                        // The launch condition value is compared with the defender's race as an
                        // integer.
                        if (skill.LanchConditionValue == (int)defendingCard.Race)  // extreme guess
                        {
                            log.DebugFormat("Launch condition met {0}", skill.AffectValue);

                            // Scales CurrentTotalAttack, while the three bonuses below scale
                            // CurrentAttack plus BonusSkillAttack.
                            int bonus = attackingCard.CurrentTotalAttack * skill.AffectValue / 100;
                            log.DebugFormat("Increasing attack by {0}", bonus);
                            attackingCard.BonusRoundAttack += bonus;
                        }
                    }
                    else if (skill.LanchCondition == LaunchCondition.NoLanchCondition)
                    {
                        if (skill.AffectType == (int)AffectType.Concentration)
                        {
                            // seems to be somewhat random
                            if (ThreadSafeRandom.ThisThreadsRandom.Next(0, 100) < 50)
                            {
                                // Triggers on a roll below 50 out of 0 to 99, a 50% chance; for
                                // example (300 + 100) with value 150 gives 600.
                                int bonus = (attackingCard.CurrentAttack + attackingCard.BonusSkillAttack) * skill.AffectValue / 100;
                                log.DebugFormat("Concentration triggered. Increasing attack by {0}", bonus);

                                attackingCard.BonusRoundAttack += bonus;
                            }
                        }
                    }
                    else if (skill.LanchCondition == LaunchCondition.TargetHasAffliction)
                    {
                        log.DebugFormat("Blitz");
                        
                        if (defendingCard.HasAffliction)
                        {
                            log.DebugFormat("Target is afflicted by something. Increasing attack");

                            // Applies only when the defender carries some affliction, as reported
                            // by HasAffliction.
                            int bonus = (attackingCard.CurrentAttack + attackingCard.BonusSkillAttack) * skill.AffectValue / 100;
                            attackingCard.BonusRoundAttack += bonus;
                        }
                    }
                    else if (skill.LanchCondition == LaunchCondition.TargetHasMoreHealth)
                    {
                        log.DebugFormat("Warpath");
                        
                        // Applies only when the defender has strictly more current HP than the
                        // attacker.
                        if (defendingCard.CurrentHP > attackingCard.CurrentHP)
                        {
                            int bonus = (attackingCard.CurrentAttack + attackingCard.BonusSkillAttack) * skill.AffectValue / 100;
                            attackingCard.BonusRoundAttack += bonus;
                        }
                    }
                }

                //normal attack of the card
                int damageDealt = defendingCard.Attack(attackingCard, attackingCard.CurrentTotalAttack);
                log.DebugFormat("Did {0} damage to the target", damageDealt);
                    
                // process after-attack-damage skills of the attacker card
                if (damageDealt > 0)
                {
                    // After-damage skills and multi-hits need a positive hit, so a fully blocked
                    // attack triggers neither.
                    AfterDamagingAttackSkills(i, attackingCard, defendingCard, damageDealt);

                    // "multi hit" skills (which have BeforeAttack type btw, no idea why)
                    foreach (Skill skill in attackingCard.ActiveSkills().FindAll(x => x.LanchType == LaunchType.BeforeAttack &&
                                                                                      x.Type == SkillType.MultiHit))
                    {
                        // Each MultiHit skill reuses the main hit's dealt damage as its input.
                        MultiHit(i, attackingCard, defendingCard, damageDealt, skill);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the attacker's AfterAttack skills, then the hit card's AfterDefend skills; MultiHit
        /// also calls it for side targets, with i still the attacker's slot.
        /// </summary>
        private void AfterDamagingAttackSkills(int i, BattleCard attackingCard, BattleCard defendingCard, int dmgDone)
        {
            // only after doing damage skills
            foreach (Skill skill in attackingCard.ActiveSkills().FindAll(x => x.LanchType == LaunchType.AfterAttack))
            {
                // A permanent gain to CurrentAttack, not a per-round bonus.
                if (skill.Type == SkillType.AttackIncreaseAfterDealingDamage)
                {
                    log.DebugFormat("Increasing attack by {0}", skill.AffectValue);
                    attackingCard.CurrentAttack += skill.AffectValue;
                }
                else if (skill.Type == SkillType.Puncture)
                {
                    // Puncture passes a share of the dealt damage to the hero, for example 400
                    // dealt at 25% gives 100.
                    int leaked = dmgDone * skill.AffectValue / 100;

                    log.DebugFormat("Also dealing {0}% (={1}) damage to the hero", skill.AffectValue, leaked);
                    TargetPlayer.CurrentHP -= leaked;
                }
                else if (skill.Type == SkillType.Laceration)
                {
                    // Only sets the flag on the defender; its effect lies in BattleCard.
                    defendingCard.Laceration = true;
                }
                else if (skill.Type == SkillType.AttackAndHealthDecrease)
                {
                    log.DebugFormat("Reducing attack and health by {0}", skill.AffectValue);
                    // The health part goes through DealDamage, straight onto CurrentHP.
                    defendingCard.CurrentAttack -= skill.AffectValue;
                    DealDamage(defendingCard, skill.AffectValue);
                }
                else if (skill.Type == SkillType.AttackDecrease)
                {
                    log.DebugFormat("Reducing attack by {0}", skill.AffectValue);
                    defendingCard.CurrentAttack -= skill.AffectValue;
                }
                else if (skill.Type == SkillType.PercentageDamageHeal)
                {
                    // The heal is a share of the damage dealt, for example 400 at 50% gives 200,
                    // added to the attacker's CurrentHP.
                    int healed = dmgDone * skill.AffectValue / 100;
                    log.DebugFormat("Leeching {0}% ({1})", skill.AffectValue, healed);
                    attackingCard.CurrentHP += healed;
                }
                else
                {
                    log.WarnFormat("UNHANDLED AFTER ATTACK skill {0} {1} {2} {3}", skill.Name, skill.LanchCondition, skill.SkillCategory, skill.Type);
                }
            }
            // AfterDefend skills of the card that was hit, run even when it has just died from the
            // hit.
            foreach (Skill skill in defendingCard.ActiveSkills().FindAll(x => x.LanchType == LaunchType.AfterDefend))
            {
                log.DebugFormat("Using AfterDefend skill {0} {1} {2} {3}", skill.Name, skill.LanchCondition, skill.SkillCategory, skill.Type);
                // CounterAttack gets the attacker's slot so Retaliate can find its neighbours.
                if (skill.Type == SkillType.CounterAttack)
                {
                    CounterAttack(i, attackingCard, skill);
                }
                else if (skill.Type == SkillType.Leech)
                {
                    // Moves a share of the attacker's CurrentAttack to the defender, for example
                    // 500 at 20% moves 100.
                    int stolen = attackingCard.CurrentAttack * skill.AffectValue / 100;
                    log.DebugFormat("Leeched {0} attack", stolen);

                    attackingCard.CurrentAttack -= stolen;
                    defendingCard.CurrentAttack += stolen;
                }
                else if (skill.Type == SkillType.AttackIncreaseAfterReceivingDamage)
                {
                    log.DebugFormat("Craze - increasing damage by {0} (skill id: {1})", 
                        skill.AffectValue, skill.GetHashCode());
                    // The gain goes to CurrentAttack, apart from support buffs.
                    defendingCard.CurrentAttack += skill.AffectValue;
                }
                else if (skill.Type == SkillType.Burn)
                {
                    // The burn key combines the defender's name, its hash code and the skill name.
                    string burner = defendingCard.Name + defendingCard.GetHashCode() + "_" + skill.Name;
                    attackingCard.AddBurn(burner, skill.AffectValue);
                }
                else if (skill.Type == SkillType.ShieldOfEarth)
                {
                    // Cards with evasion and Hydra or Demon race are not stunned.
                    if (attackingCard.HasEvasion || attackingCard.Race == Race.Hydra 
                        || attackingCard.Race == Race.Demon)  // if the target is a prince/princess it's immune??  (ice princess)
                    {
                        log.DebugFormat("Immune to Shield of Earth");                        
                    }
                    else
                    {
                        log.DebugFormat("Shield of Earth - stunned!");
                        // Set after Round stored wasStunned, so this stun lasts into the
                        // attacker's next turn.
                        attackingCard.Stunned = true;
                    }
                }
                else
                {
                    log.ErrorFormat("Unhandled AfterDefend skill {0}", skill.Name);
                }
            }
        }

        /// <summary>
        /// Runs every OnSkillExecutePhase skill of the attacker in the order ActiveSkills returns
        /// them.
        /// </summary>
        private void UseSkills(int i, BattleCard attackingCard, BattleCard defendingCard)
        {
            // activate "on skill excecute" for attacker
            foreach (Skill skill in attackingCard.ActiveSkills().FindAll(x => x.LanchType == LaunchType.OnSkillExecutePhase))
            {
                UseSkill(i, attackingCard, defendingCard, skill);
            }
        }

        /// <summary>
        /// The skill is applied by building a SkillExecutor, then Reincarnation and Exile get their
        /// extra handling here.
        /// </summary>
        private void UseSkill(int i, BattleCard attackingCard, BattleCard defendingCard, Skill s)
        {
            log.DebugFormat("Using skill {0} {1} {2} {3}", s.Name, s.LanchCondition, s.SkillCategory, s.Type);
            // The object is not kept; its construction applies the skill.
            new SkillExecutor(s, CurrentPlayer, TargetPlayer, attackingCard);

            // Reincarnation brings one card from the current player's cemetery to the field.
            if (s.Type == SkillType.Resurrection && s.AffectType == (int)AffectType.Reincarnation)
            {
                Reanimate(CurrentPlayer);
            }

            // Exile needs a non-empty target field; a null defender is still possible and Exile
            // ignores it.
            if (TargetPlayer.Battlefield.Count > 0 && s.Type == SkillType.Exile)
            {
                Exile(i, defendingCard, TargetPlayer);
            }
        }

        /// <summary>
        /// Moves one random cemetery card to the field; an empty cemetery or no valid candidate
        /// does nothing.
        /// </summary>
        private void Reanimate(BattleUser player)
        {
            if (player.Cemetary.Count > 0)
            {
                // Cards with immunity or with reanimation themselves cannot be brought back this
                // way.
                var candidates = player.Cemetary.FindAll(x => !x.HasImmunity && !x.HasReanimation);
                if (candidates.Count > 0)
                {
                    // TakeRandom picks one candidate and the first element is taken.
                    BattleCard card = Util.TakeRandom(candidates, 1).ElementAt(0);

                    log.DebugFormat("Reanimating {0}", card);

                    // Wait time is zeroed before ToBattlefield, which also removes the card from
                    // the cemetery.
                    card.CurrentWaitTime = 0;
                    ToBattlefield(card, player);                    
                }
            }
        }

        /// <summary>
        /// The attacker always takes the counter damage; with Retaliate its left and right
        /// neighbours on the current player's field take it too.
        /// </summary>
        private void CounterAttack(int i, BattleCard attackingCard, Skill s)
        {
            // Each hit can be dodged separately through the Dexterity check in the overload below.
            CounterAttack(attackingCard, s.AffectValue);

            // retaliate
            if (s.AffectType == (int)AffectType.Retaliate)
            {
                // The index check keeps slot 0 from looking left; a null left slot is skipped.
                if (i > 0 && CurrentPlayer.Battlefield[i - 1] != null)
                {
                    BattleCard left = CurrentPlayer.Battlefield[i - 1];

                    log.DebugFormat("Retaliating left target");
                    CounterAttack(left, s.AffectValue);
                }

                // The last slot has no right neighbour, and a null right slot is skipped.
                if (i < CurrentPlayer.Battlefield.Count - 1 && CurrentPlayer.Battlefield[i + 1] != null)
                {
                    BattleCard right = CurrentPlayer.Battlefield[i + 1];

                    log.DebugFormat("Retaliating right target");
                    CounterAttack(right, s.AffectValue);
                }
            }
        }

        /// <summary>
        /// The card passed here is the one being countered; Dexterity gives it a percentage chance
        /// to take nothing.
        /// </summary>
        private void CounterAttack(BattleCard defendingCard, int damage)
        {
            // Only the first Dexterity skill found is used.
            Skill dexteritySkill = defendingCard.ActiveSkills().Find(x => x.AffectType == (int)AffectType.Dexterity);
            if (dexteritySkill != null && 
                Util.PercentChance(dexteritySkill.AffectValue))
            {
                log.DebugFormat("Dexterity: dodging counterattack / retaliate");
                return;
            }            

            log.DebugFormat("Countering {0} with {1} damage", defendingCard.Name, damage);
            // Damage goes straight to CurrentHP, without the card's Attack method.
            defendingCard.CurrentHP -= damage;
        }

        /// <summary>
        /// Extra hits after the main hit, using the main hit's damage: Multistrike hits the
        /// defender's neighbours, RaceSlayer hits same-named cards.
        /// </summary>
        private void MultiHit(int i, BattleCard attackingCard, BattleCard defendingCard, int dmgDone, Skill s)
        {
            log.DebugFormat("Going to activate 'pre'-attack MultiHit skill {0}", s.Name);
            // these ones should happen after the first attacking has exhausted (after pre-attack buffs, and before post-attack buffs)
            if (s.AffectType == (int)AffectType.Multistrike)
            {
                // hit left enemy
                if (i > 0 && TargetPlayer.Battlefield[i - 1] != null)
                {
                    // Side targets take the main hit's damage through their own Attack, and their
                    // after-damage skills run when it is positive.
                    BattleCard left = TargetPlayer.Battlefield[i - 1];

                    int damageLeft = left.Attack(attackingCard, dmgDone);
                    log.DebugFormat("Did {0} damage to left target", damageLeft);

                    if (damageLeft > 0)
                    {
                        AfterDamagingAttackSkills(i, attackingCard, left, damageLeft);
                    }
                }

                // hit right enemy (note that i changes due to cards being destroyed)
                if (i < TargetPlayer.Battlefield.Count - 1 && TargetPlayer.Battlefield[i + 1] != null)
                {
                    // The right neighbour is read after the left hit has been resolved, so the
                    // field may already have changed.
                    BattleCard right = TargetPlayer.Battlefield[i + 1];

                    int damageRight = right.Attack(attackingCard, dmgDone);
                    log.DebugFormat("Did {0} damage to right target", damageRight);

                    if (damageRight > 0)
                    {
                        AfterDamagingAttackSkills(i, attackingCard, right, damageRight);
                    }
                }
            }
            else if (s.AffectType == (int)AffectType.RaceSlayer)
            {
                // The field is copied with ToList so cards dying in the loop do not disturb it;
                // targets match the defender by name, not race.
                foreach (BattleCard defender in TargetPlayer.Battlefield.ToList().FindAll(
                    x => x != defendingCard && x.Name == defendingCard.Name))
                {
                    // A share of the main hit, for example 400 at 50% gives 200; these hits run no
                    // after-damage skills.
                    int damage = dmgDone * s.AffectValue / 100;
                    log.DebugFormat("Chain attack {0} damage to {1}", damage, defender);
                    defender.Attack(attackingCard, damage);
                }
            }
        }

        /// <summary>
        /// Sends a card from the field back to the end of its owner's deck unless it has immunity
        /// or resistance; a null card is ignored.
        /// </summary>
        private void Exile(int i, BattleCard defendingCard, BattleUser player)
        {
            if (defendingCard != null)
            {
                log.DebugFormat("Exiling {0}", defendingCard);

                if (defendingCard.HasImmunity || defendingCard.HasResistance)
                {
                    log.DebugFormat("NOT");
                    return;
                }

                // A new delegate for the same method and instance compares equal, so this removes
                // the subscription made in ToBattlefield and the card no longer reports deaths
                // here.
                defendingCard.OnDeath -= new BattleCard.BattleCardEventHandler(b_OnDeath);
                // Buffs are removed while the card is still on the field, since CleanupBuffs finds
                // its neighbours by its slot.
                CleanupBuffs(defendingCard, player == CurrentPlayer);

                player.Battlefield.Remove(defendingCard);
                // DrawCard takes Deck[0], so an exiled card is drawn after every card already in
                // the deck.
                player.Deck.Add(defendingCard);
            }
        }

        /// <summary>
        /// Toggles the pair, so the two are always the two different players.
        /// </summary>
        private void SwitchPlayers()
        {
            if (CurrentPlayer == AttackPlayer)
            {
                CurrentPlayer = DefendPlayer;
                TargetPlayer = AttackPlayer;
            }
            else
            {
                CurrentPlayer = AttackPlayer;
                TargetPlayer = DefendPlayer;
            }
        }

        /// <summary>
        /// Moves every hand card with wait time zero or below to the battlefield, in hand order.
        /// </summary>
        private void PutCardsOnBattlefield()
        {
            // The index advances only when a card stays, because ToBattlefield removes the moved
            // card and shifts the rest down; with hand [A wait 0, B wait 2, C wait 0], A moves, B
            // stays at 0, then C at 1 moves.
            for (int i = 0; i < CurrentPlayer.Hand.Count; )
            {
                BattleCard card = CurrentPlayer.Hand[i];

                if (card.CurrentWaitTime <= 0)
                {
                    ToBattlefield(card, CurrentPlayer);
                }
                else
                {
                    i++;
                }
            }
        }

        /// <summary>
        /// Places a card at the end of a player's field from hand or cemetery, runs its enter
        /// skills and sets up support buffs both ways.
        /// </summary>
        private void ToBattlefield(BattleCard b, BattleUser player)
        {
            player.Battlefield.Add(b);            
            // Each entry subscribes again; Die and Exile unsubscribe, so a returning card is not
            // left with two handlers.
            b.OnDeath += new BattleCard.BattleCardEventHandler(b_OnDeath);

            // The card came from only one of these lists; removing from the other has no effect.
            player.Hand.Remove(b);
            player.Cemetary.Remove(b);

            b.FirstAttack = true;

            // Works whether the card belongs to the player acting this turn or to the other one.
            BattleUser otherPlayer = (player == TargetPlayer ? CurrentPlayer : TargetPlayer);

            foreach (Skill skill in b.ActiveSkills())
            {
                log.DebugFormat("Has skill {0}: {1} {2} {3} {4}", skill.Name, 
                    skill.LanchType, skill.LanchCondition, skill.SkillCategory, skill.Type);
            }

            foreach (Skill skill in b.ActiveSkills().FindAll(x => x.LanchType == LaunchType.OnEnterBattlefield))
            {
                log.DebugFormat("Activating OnEnterBattlefield skill {0} {1} {2} {3} {4}", skill.Name, skill.LanchCondition, 
                    skill.SkillCategory, skill.Type, skill.AffectValue);
                // The enter skill acts with this card's owner as source and the other player as
                // target.
                new SkillExecutor(skill, player, otherPlayer, b);

                if (skill.Type == SkillType.Exile)
                {
                    // A newly placed card sits in the last slot, so its Exile aims at the opposite
                    // slot; for example on a field of 3 it targets enemy slot 2.
                    int targetPosition = player.Battlefield.Count - 1;// last minion on the field
                    // The opposite slot may be past the end of a shorter field: then there is no target.
                    BattleCard target = targetPosition < otherPlayer.Battlefield.Count ? otherPlayer.Battlefield[targetPosition] : null;

                    log.DebugFormat("{0} -> pos: {1} target: {2}", skill.Name, targetPosition, target);
                    Exile(targetPosition, target, otherPlayer);
                }
            }            

            // this has to be done after all other skills, so the battlefield has all cards on (exiled ones etc)
            foreach (Skill skill in b.ActiveSkills().FindAll(x => x.LanchType == LaunchType.WhileOnBattlefield))
            {
                // Support skills are applied after the enter skills so they see the field as it
                // stands after any exile; ApplyBattleFieldBuffsToTarget filters the targets, the
                // source included.
                foreach (BattleCard target in player.Battlefield)
                {
                    ApplyBattleFieldBuffsToTarget(b, skill, target, player);
                }
            }

            // apply battlefield buffs of the cards already on the battlefield to the new card
            foreach (BattleCard otherCard in player.Battlefield)
            {
                // Gives the new card the support buffs of the cards already on the field, so a
                // buff is never counted twice for it.
                if (otherCard != b)
                {
                    foreach (Skill skill in otherCard.ActiveSkills().FindAll(x => x.LanchType == LaunchType.WhileOnBattlefield))
                    {
                        ApplyBattleFieldBuffsToTarget(otherCard, skill, b, player);
                    }
                }
            }
        }

        /// <summary>
        /// Adds one support skill's bonus from source b to target, or returns when the target is
        /// out of range; CleanupBuffs undoes the same bonuses.
        /// </summary>
        private void ApplyBattleFieldBuffsToTarget(BattleCard b, Skill s, BattleCard target, BattleUser player)
        {
            // AffectValue2 selects the targets. 0 means only the cards in the slots next to the source.
            // 1 to 4 means only targets whose race value equals it. 5 means every own card except
            // the source. Anything above 5 throws.
            if (s.AffectValue2 == 0) // neighbour support - only applies to the two cards left and right of the source
            {
                // The source never buffs itself in neighbour mode.
                if (target != b)
                {
                    // Both positions are looked up on the owner's field, and an unknown source
                    // throws.
                    int idx = player.Battlefield.IndexOf(b);
                    if (idx == -1)
                    {
                        throw new ArgumentException("Trying to apply buffs by a card that is not currently on the battlefield");
                    }

                    int other_idx = player.Battlefield.IndexOf(target);
                    if (idx == -1)
                    {
                        throw new ArgumentException("Trying to apply buffs to a card that is not currently on the battlefield");
                    }

                    int diff = idx - other_idx;
                    // Only adjacent slots pass, for example a source at slot 2 buffs slots 1 and
                    // 3.
                    if (Math.Abs(diff) > 1)
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
            }
            else
            {
                if (s.AffectValue2 > 5)
                {
                    log.ErrorFormat("Detected a skill with an unhandled AffectValue2: {0}", s);
                    throw new ArgumentException("Detected a skill with an unhandled AffectValue2");
                }

                // In every other mode the source skips itself as well.
                if (b == target)
                {
                    return;
                }
            }

            // For values 1 to 4 the target's race must equal the value; value 5 passes every
            // target.
            if (s.AffectValue2 > 0 && s.AffectValue2 < 5 && (int)target.Race != s.AffectValue2)
            {
                return;
            }            

            // Only HPIncrease and AttackIncrease change stats; any other skill type adds nothing.
            if (s.Type == SkillType.HPIncrease)
            {
                target.BonusSkillHP += s.AffectValue;
            }
            else if (s.Type == SkillType.AttackIncrease)
            {
                target.BonusSkillAttack += s.AffectValue;
            }
        }

        /// <summary>
        /// Called through the OnDeath event; the sender is passed to Die as a BattleCard.
        /// </summary>
        private void b_OnDeath(object sender, EventArgs e)
        {
            log.DebugFormat("{0} has died", sender);
            Die(sender as BattleCard);
        }

        /// <summary>
        /// Both hands count down every round, so a card waits through turns of both players.
        /// </summary>
        private void ReduceWaitTime()
        {
            foreach (BattleCard b in AttackPlayer.Hand)
            {
                b.CurrentWaitTime -= 1;
            }

            foreach (BattleCard b in DefendPlayer.Hand)
            {
                b.CurrentWaitTime -= 1;
            }
        }

        private void DrawCard()
        {
            // No draw when the deck is empty or the hand already holds MAX_HAND_SIZE cards.
            if (CurrentPlayer.Deck.Count > 0 && CurrentPlayer.Hand.Count < MAX_HAND_SIZE)
            {
                // reset the card to battle start (deck is populated randomly in the frontend)
                CurrentPlayer.Deck[0].Reset();

                // Reset runs before the card enters the hand, then the top card moves from deck to
                // hand.
                CurrentPlayer.Hand.Add(CurrentPlayer.Deck[0]);
                CurrentPlayer.Deck.RemoveAt(0);
            }
        }

        /// <summary>
        /// Subtracts from CurrentHP directly, with no call to the card's Attack method.
        /// </summary>
        private void DealDamage(BattleCard defendingCard, int damage)
        {
            defendingCard.CurrentHP  -= damage;
        }
        
        /// <summary>
        /// Handles a card death: finds its owner, runs OnDeath skills, removes its buffs, moves it
        /// to the cemetery, resets it and then runs AfterDeath skills that may bring it back.
        /// </summary>
        private void Die(BattleCard defendingCard)
        {
            // The target field is searched first, and the current field only when the card is not
            // there.
            int idx = TargetPlayer.Battlefield.IndexOf(defendingCard);
            bool isDefendingCardofAttacker = false;

            BattleUser deadCardPlayer;
            BattleUser survivorPlayer;

            // A card on neither field is taken as already handled and nothing happens.
            if (idx != -1)
            {
                log.DebugFormat("Defending card {0} died", defendingCard.Name);

                deadCardPlayer = TargetPlayer;
                survivorPlayer = CurrentPlayer;
            }
            else  // because of counter attacks, a card can die on the current players field
            {     // due to the execution order, the positions 
                // Counterattacks and retaliation can kill cards on the acting player's own field.
                idx = CurrentPlayer.Battlefield.IndexOf(defendingCard);
                if (idx != -1)
                {
                    log.DebugFormat("Attacking card {0} died", defendingCard.Name);
                    isDefendingCardofAttacker = true;  // cleanupbuffs needs to know who the target of the supportive card is

                    deadCardPlayer = CurrentPlayer;
                    survivorPlayer = TargetPlayer;
                }
                else
                {
                    log.DebugFormat("Did not find card {0} in either attackers or defenders. Probably dead already?", defendingCard);
                    return;
                }
            }

            // Unsubscribing first means later HP changes to this card do not run Die again.
            defendingCard.OnDeath -= new BattleCard.BattleCardEventHandler(b_OnDeath);

            // on death skills
            foreach (Skill skill in defendingCard.ActiveSkills().FindAll(x => x.LanchType == LaunchType.OnDeath))
            {
                log.DebugFormat("Fireing OnDeath skill {0}", skill.Name);
                // OnDeath skills act with the dead card's owner as source and the other player as
                // target.
                new SkillExecutor(skill, deadCardPlayer, survivorPlayer, defendingCard);

                // reanimate when target dies
                if (skill.Type == SkillType.Resurrection && skill.AffectType == (int)AffectType.Reanimate)
                {
                    // The dying card is still on the field, not in the cemetery, so this Reanimate
                    // cannot pick it.
                    Reanimate(deadCardPlayer);
                }
            }

            // cleanup buffs introduced by the dying card
            CleanupBuffs(defendingCard, isDefendingCardofAttacker);

            // move card to cemetary
            deadCardPlayer.Battlefield.Remove(defendingCard);
            // CleanupBuffs ran before the card was removed because it needs the card's slot to
            // find neighbours.
            deadCardPlayer.Cemetary.Add(defendingCard);

            // return to battle start
            defendingCard.Reset();

            // do this stuff at the end - it sometimes resurrects the card back to the battlefield
            foreach (Skill skill in defendingCard.ActiveSkills().FindAll(x => x.LanchType == LaunchType.AfterDeath))
            {
                // AfterDeath skills run after Reset, on the card already in the cemetery.
                log.DebugFormat("Executing AfterDeath skill {0}", skill.Name);
                new SkillExecutor(skill, deadCardPlayer, survivorPlayer, defendingCard);

                // Resurrection succeeds with AffectValue as a percentage chance.
                if (skill.Type == SkillType.Resurrection && Util.PercentChance(skill.AffectValue))
                {
                    log.DebugFormat("Resurrected!");
                    // The card is not put back on the field; ToBattlefield subscribes it again
                    // when it is later deployed.
                    deadCardPlayer.Cemetary.Remove(defendingCard);

                    // A full hand sends the card to the end of the deck.
                    if (deadCardPlayer.Hand.Count >= MAX_HAND_SIZE)
                    {
                        deadCardPlayer.Deck.Add(defendingCard);
                    }
                    else
                    {
                        deadCardPlayer.Hand.Add(defendingCard);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the support bonuses a leaving card gave, choosing targets the same way as
        /// ApplyBattleFieldBuffsToTarget; isAttacker selects the acting player's field.
        /// </summary>
        private void CleanupBuffs(BattleCard card, bool isAttacker)
        {
            BattleField bf;
            if (isAttacker)
            {
                bf = CurrentPlayer.Battlefield;
            }
            else
            {
                bf = TargetPlayer.Battlefield;
            }

            // The slot and snapshot are taken while the card is still on the field.
            int idx = bf.IndexOf(card);
            // By default every other card on the field is a target, which covers value 5.
            List<BattleCard> others = bf.ToList().FindAll(x => x != card);

            foreach (Skill skill in card.ActiveSkills().FindAll(x => x.LanchType == LaunchType.WhileOnBattlefield))
            {
                // Each skill picks its own targets from the whole snapshot.
                List<BattleCard> targets = others;
                // Neighbour mode takes only the cards in the slots next to the source, skipping
                // nulls and the field edges.
                if (skill.AffectValue2 == 0) // neighbour support - only applies to the two cards left and right of the source
                {
                    targets = new List<BattleCard>();
                    if (idx > 0 && bf[idx - 1] != null)
                    {
                        targets.Add(bf[idx - 1]);
                    }

                    if (idx < bf.Count() - 1 && bf[idx + 1] != null)
                    {
                        targets.Add(bf[idx + 1]);
                    }
                }
                else
                if (skill.AffectValue2 > 0 && skill.AffectValue2 < 5)
                {
                    // Race mode keeps only the other cards whose race equals the value.
                    targets = others.FindAll(x => (int)x.Race == skill.AffectValue2);
                }

                // battle field skills
                if (skill.Type == SkillType.HPIncrease)
                {
                    // Subtracts the amount that was added, for example a 200 HP support removes
                    // 200 from each remaining target.
                    targets.ForEach(target => target.BonusSkillHP -= skill.AffectValue);
                }
                else if (skill.Type == SkillType.AttackIncrease)
                {
                    // note that craze is a skill that has no representation in the database
                    // all cards have a chance to do craze when they get hit (whether or not they have any active skills)
                    foreach (BattleCard target in targets)
                    {
                        // Craze goes to CurrentAttack, so BonusSkillAttack holds support buffs
                        // alone and the whole support comes off.
                        target.BonusSkillAttack -= skill.AffectValue;
                    }
                }
            }               
        }
        #region unused stuff

        /// <summary>
        /// Has an empty body; calling it changes no battle state.
        /// </summary>
        public void Step()
        {
        }
        #endregion
    }
}
