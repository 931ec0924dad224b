/*
 * Runs fights and single battle steps on the loaded game data and checks their numbers. The
 * constructor loads the data and clears the shared static result list before every test, and it
 * sets the run count to 20. That fixes the iteration counts the merge and counterdeck tests
 * expect. Small helpers build users and cards from the same card and rune strings a stage uses.
 * Step reaches the battle's private phases, so one phase can be tested on a hand-built field
 * without playing whole rounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ElementalKingdoms.core;
using ElementalKingdoms.Properties;
using ElementalKingdoms.tools;
using ElementalKingdoms.util;
using Xunit;

namespace ElementalKingdoms.Tests
{
    /// <summary>Battles on the stand-in's game data, loaded as the program loads it.</summary>
    public class BattleTests
    {
        public BattleTests()
        {
            Harness.LoadGameData();
            // MultiBattleExecutor.Results is static and shared by every test, so it is emptied
            // here; otherwise earlier runs would add to the counts of later ones.
            MultiBattleExecutor.Results = new List<BattleResult>();
            // Each executor run simulates 20 fights, so two merged runs give 40 iterations and a
            // counterdeck run gives 20.
            Settings.Default.numberOfSimulations = 20;
        }

        /// <summary>A user written as the start writes one: cards and runes as in MapStageLevel.</summary>
        private static User Player(int level, string cards, string runes = "", string nickName = null)
        {
            // Cards and runes use the stage's "id_level" comma lists, so a test deck is written
            // exactly as a map stage writes one; the nickname is where tags such as "[thief]" are
            // read from.
            return new User() { Level = level, NickName = nickName, UserDeck = JsonLoader.DeckOf(new MapStageLevel() { CardList = cards, RuneList = runes }) };
        }

        private static BattleCard Card(int id, int level, int skillNew = 0)
        {
            // SkillNew adds one more skill to the card by number, as the aura and multistrike
            // tests use it.
            return new BattleCard(new UserCard() { CardId = id, Level = level, SkillNew = skillNew });
        }

        /// <summary>Runs one of the battle's own steps, as Round runs it.</summary>
        private static void Step(Battle battle, string name, params object[] args)
        {
            // GetMethod finds only a non-public instance method of this exact name. A renamed
            // method gives null and a NullReferenceException, and an overloaded one throws
            // AmbiguousMatchException. Exceptions thrown inside reach the test wrapped in
            // TargetInvocationException.
            typeof(Battle).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(battle, args);
        }

        private static Battle Fight(User attacker, User defender)
        {
            Battle battle = new Battle(attacker, defender);
            // The loop has no round limit of its own, so it ends only when Battle sets Finished.
            while (!battle.Finished)
            {
                battle.Round();
            }
            return battle;
        }

        [Fact]
        public void Served_files_load_into_a_stage_deck_with_unlocked_skills_and_rune_skills()
        {
            MapStageLevel level = JsonLoader.MapStageLevels.Single(x => x.MapStageDetailId == 1 && x.Level == 3);
            Deck deck = JsonLoader.DeckOf(level);
            Assert.Equal(10, level.HeroLevel);
            // Frost Warden at level 6 has its level-0 and level-5 skills; Oak Sentinel at 5 too, not its level-10 one.
            Assert.Equal(new[] { "Ice Shield 200", "Counterattack 120" }, deck.Cards[0].ActiveSkills().Select(x => x.Name));
            Assert.Equal(new[] { "Vitality 100", "Parry 60" }, deck.Cards[3].ActiveSkills().Select(x => x.Name));
            Assert.Equal("Lore: Spring Breeze 150", deck.Runes.Single().GetSkill().Name);
            Assert.Equal(5, JsonLoader.LeaguePlayers.Single(x => x.NickName == "Korvin").UserDeck.Cards.Count);
        }

        [Fact]
        public void A_battle_between_two_decks_ends_with_a_winner()
        {
            // A level 30 player with three level 10 cards against one level 0 card must win from
            // either seat; an ordinary fight earns no merit.
            Battle battle = Fight(Player(30, "4_10,4_10,4_10"), Player(1, "1_0"));
            Assert.True(battle.Win);
            Assert.Equal(0, battle.Merit);
            Assert.False(Fight(Player(1, "1_0"), Player(30, "4_10,4_10,4_10")).Win);
        }

        [Fact]
        public void A_demon_fight_defends_first_and_records_merit()
        {
            // A defender holding only card 9 makes this a demon fight: the first round is the
            // defender's, and merit is counted.
            Battle battle = Fight(Player(30, "4_10,2_10,5_10"), Player(30, "9_10"));
            Assert.False(battle.Rounds[0].isAttack);
            Assert.True(battle.Merit > 0);
        }

        [Fact]
        public void Thief_cards_named_in_the_list_take_thief_stats()
        {
            Battle thief = new Battle(Player(30, "4_10"), Player(30, "8_10,3_10", "", "Sneak [thief]"));
            var cards = thief.DefendPlayer.Deck.Concat(thief.DefendPlayer.Hand).ToList();
            // Thief stats replace the card's normal HP only for the card named in the thief list;
            // Mire Witch keeps its ordinary value.
            Assert.Equal(4959, cards.Single(x => x.Name == "Fire Demon").BaseHP);
            Assert.Equal(1600, cards.Single(x => x.Name == "Mire Witch").BaseHP);
            Battle legendary = new Battle(Player(30, "4_10"), Player(30, "8_10", "", "Sneak [legendary thief]"));
            // The legendary thief tag doubles the thief HP: 2 × 4959 = 9918.
            Assert.Equal(2 * 4959, legendary.DefendPlayer.Deck.Concat(legendary.DefendPlayer.Hand).Single().BaseHP);
        }

        [Fact]
        public void A_rune_fires_under_its_condition_and_not_otherwise()
        {
            BattleUser you = new BattleUser(Player(30, "1_10"));
            BattleUser opponent = new BattleUser(Player(30, "2_10"));
            you.Battlefield.Add(you.Deck[0]);
            BattleCard target = opponent.Deck[0];
            opponent.Battlefield.Add(target);
            // Dawn Lore fires after round 10: 200 spell damage to the enemy cards, twice at most.
            BattleRune rune = new BattleRune(new UserRune() { RuneId = 5, Level = 0 });
            // Each firing takes 200 off the target: 2000 becomes 1800 here and 1600 on the next
            // call, and one activation is used each time.
            rune.Activate(you, opponent, 10);
            Assert.Equal(2, rune.NumActivationsLeft);
            Assert.Equal(1800, target.CurrentHP);
            rune.Activate(you, opponent, 11);
            Assert.Equal(1, rune.NumActivationsLeft);
            Assert.Equal(1600, target.CurrentHP);
        }

        [Fact]
        public void Two_runs_of_the_same_fight_merge_and_survive_save_and_load()
        {
            User attacker = Player(30, "4_10,2_10");
            // The first run is stored in the shared results; the second, with the same defender
            // cards in another order, is merged into it and not added as a new entry.
            new MultiBattleExecutor(attacker, Player(10, "1_5,5_5")).Execute(0);
            // The same cards in another order are the same fight.
            BattleResult merged = new MultiBattleExecutor(attacker, Player(10, "5_5,1_5")).Execute(0);
            Assert.Equal(40, merged.Iterations);
            // Every run lasts at least MinRounds, so 40 merged runs sum to at least 40 ×
            // MinRounds.
            Assert.True(merged.MinRounds <= merged.MaxRounds && merged.SumRounds >= 40 * merged.MinRounds);
            MultiBattleExecutor.Results = new List<BattleResult>();
            // Load reads back what Execute saved, so the merged result must come back as one entry
            // of 40 iterations.
            MultiBattleExecutor.Load();
            Assert.Equal(40, MultiBattleExecutor.Results.Single().Iterations);
            Assert.True(MultiBattleExecutor.Results[0].IsSameFight(merged));
            // A single card's level (5_6 instead of 5_5) is enough to make a different fight.
            Assert.False(new BattleResult(0, attacker, Player(10, "5_6,1_5")).IsSameFight(merged));
            // Both defenders compare equal and hash alike, so the set keeps only one.
            Assert.Single(new HashSet<ResultPlayer>() { MultiBattleExecutor.Results[0].Defender, merged.Defender });
        }

        [Fact]
        public void Counterdeck_adds_ten_santas_helpers_and_records_a_result()
        {
            User attacker = Player(30, "4_10");
            // The generator changes the attacker passed to it: ten level 10 card 7s join the one
            // card, and the 11-card deck's run is recorded.
            new CounterdeckGenerator(attacker, Player(30, "8_10,3_10"));
            Assert.Equal(10, attacker.UserDeck.Cards.Count(x => x.CardId == 7 && x.Level == 10));
            Assert.Equal(20, MultiBattleExecutor.Results.Single(x => x.Attacker.Deck.Cards.Count == 11).Iterations);
        }

        [Fact]
        public void The_battlefield_keeps_dead_slots_until_compacted_and_answers_null_off_its_ends()
        {
            BattleField field = new BattleField();
            BattleCard a = Card(1, 1), b = Card(2, 1), c = Card(3, 1);
            field.Add(a);
            field.Add(b);
            field.Add(c);
            // Remove leaves the slot empty and does not shift cards, so c stays at index 2 and
            // neighbour lookups do not move during a round.
            field.Remove(b);
            Assert.Equal(3, field.Count);
            Assert.Null(field[1]);
            Assert.Null(field[-1]);
            Assert.Null(field[3]);
            // Enumeration skips the empty slots and yields only the live cards in slot order.
            Assert.Equal(new[] { a, c }, field.ToList());
            // Compacting drops the empty slots, so c moves from index 2 to index 1.
            field.RemoveDeadCards();
            Assert.Equal(2, field.Count);
            Assert.Equal(1, field.IndexOf(c));
        }

        [Fact]
        public void Card_defences_soften_hits_and_death_raises_OnDeath()
        {
            // Frost Warden's ice shield caps a hit at 200; Oak Sentinel's parry takes 60 off.
            Assert.Equal(200, Card(1, 5).Attack(null, 500));
            BattleCard oak = Card(2, 5);
            // Attack returns the damage taken: 100 − 60 parry = 40.
            Assert.Equal(40, oak.Attack(null, 100));
            int deaths = 0;
            oak.OnDeath += (sender, e) => deaths++;
            // A hit this large is lethal, and OnDeath must fire exactly once.
            oak.Attack(null, 5000);
            Assert.Equal(1, deaths);
            oak.Reset();
            Assert.Equal(oak.BaseHP, oak.CurrentHP);
        }

        [Fact]
        public void Statuses_end_at_end_of_turn_while_burns_keep_hurting()
        {
            BattleCard card = Card(6, 10);
            card.Trapped = card.Frozen = card.Laceration = true;
            // Burn 50 plus poison 30 is 80 off the first end of turn.
            card.AddBurn("fire", 50);
            card.Poison = 30;
            card.BonusRoundAttack = 100;
            card.EndOfTurn();
            // Trap, freeze and laceration last a single end of turn.
            Assert.False(card.Trapped || card.Frozen || card.Laceration);
            Assert.Equal(card.BaseHP - 80, card.CurrentHP);
            Assert.Equal(560, card.CurrentTotalAttack);
            card.EndOfTurn();
            // Burn still hurts on the second turn and poison does not: 80 + 50 = 130.
            Assert.Equal(card.BaseHP - 130, card.CurrentHP);
            card.Laceration = true;
            card.CurrentHP += 100;
            // Laceration blocks healing, so the added 100 HP is thrown away.
            Assert.Equal(card.BaseHP - 130, card.CurrentHP);
            card.Reset();
            card.EndOfTurn();
            // Reset also clears the burn, so a later end of turn costs nothing.
            Assert.Equal(card.BaseHP, card.CurrentHP);
        }

        [Fact]
        public void Skill_executor_applies_spells_defences_guard_and_rune_grants()
        {
            BattleUser you = new BattleUser(Player(30, "7_10"));
            BattleUser enemy = new BattleUser(Player(30, "2_10"));
            BattleCard caster = you.Deck[0];
            you.Battlefield.Add(caster);
            // A magic shield (SkillNew 23) caps Firebolt's 150 at 100.
            BattleCard shielded = Card(6, 10, 23);
            enemy.Battlefield.Add(shielded);
            // Skill 2 is Firebolt cast by the caster; the shield lowers its 150 to 100.
            new SkillExecutor(Skill.Get(2), you, enemy, caster);
            Assert.Equal(shielded.BaseHP - 100, shielded.CurrentHP);
            // Immunity keeps a card out of a trap, however often it is cast.
            for (int i = 0; i < 20; i++)
            {
                // Twenty casts make the immunity check more than luck: a chance-based trap would
                // land on at least one of them.
                new SkillExecutor(Skill.Get(7), enemy, you, shielded);
            }
            Assert.False(caster.Trapped);
            // A guard takes the damage aimed at its hero.
            BattleCard guard = Card(10, 10);
            enemy.Battlefield.Add(guard);
            new SkillExecutor(Skill.Get(22), you, enemy, caster);
            // The hero's HP is untouched while the guard loses 200, so all of the damage went to
            // the guard.
            Assert.Equal(enemy.MaxHP, enemy.CurrentHP);
            Assert.Equal(guard.BaseHP - 200, guard.CurrentHP);
            // A rune's passive skill is the owner's cards' for the round only.
            new SkillExecutor(Skill.Get(42), you, enemy, null);
            Assert.Contains(caster.ActiveSkills(), x => x.Type == SkillType.CounterAttack);
            caster.ClearRuneSkills();
            Assert.DoesNotContain(caster.ActiveSkills(), x => x.Type == SkillType.CounterAttack);
        }

        [Fact]
        public void Support_auras_reach_their_targets_only_and_leave_with_their_source()
        {
            // Round 1 placed nothing, so the defender plays next on empty fields.
            Battle battle = new Battle(Player(30, "4_10"), Player(30, "4_10"));
            // Vitality 100 for neighbours, Forest Force 60 (SkillNew 5) for Forest cards.
            BattleCard source = Card(2, 0, 5), giant = Card(4, 0), crazed = Card(2, 0, 11);
            foreach (BattleCard card in new[] { source, giant, crazed })
            {
                // ToBattlefield is given the cards in this order, so giant sits between source and
                // crazed and gets Vitality from both: 100 + 100 = 200.
                Step(battle, "ToBattlefield", card, battle.DefendPlayer);
            }
            // Source's only neighbour, giant, gives no Vitality, so source gets nothing.
            Assert.Equal(0, source.BonusSkillHP);
            Assert.Equal(200, giant.BonusSkillHP);
            Assert.Equal(60, crazed.BonusSkillAttack);
            // A hit sets off the Forest card's craze (Craze 40, SkillNew 11).
            Step(battle, "Attack", 2, Card(1, 0), crazed);
            Assert.Equal(crazed.BaseHP - 200, crazed.CurrentHP);
            // Setting HP to 0 must withdraw source's auras at once: giant keeps only crazed's 100,
            // and crazed loses the 60 Forest Force.
            source.CurrentHP = 0;
            Assert.Equal(100, giant.BonusSkillHP);
            Assert.Equal(0, crazed.BonusSkillAttack);
            // The craze bonus of 40 set off by the earlier hit stays after the source dies.
            Assert.Equal(40 + 250, crazed.CurrentTotalAttack);
        }

        [Fact]
        public void A_multistrike_side_hit_that_deals_no_damage_sets_off_nothing()
        {
            Battle battle = new Battle(Player(30, "4_10"), Player(30, "4_10"));
            // Parry 60 takes the 40 that the middle card took off each side card: their
            // counterattacks (SkillNew 3) don't fire.
            foreach (int skillNew in new[] { 3, 0, 3 })
            {
                battle.AttackPlayer.Battlefield.Add(Card(2, 5, skillNew));
            }
            BattleCard archer = Card(6, 5), middle = battle.AttackPlayer.Battlefield[1];
            // The archer hits for 100; the middle card's parry 60 leaves 40.
            archer.CurrentAttack = 100;
            Step(battle, "Attack", 1, archer, middle);
            Assert.Equal(middle.BaseHP - 40, middle.CurrentHP);
            // The archer's HP is unchanged, so neither side card's counterattack fired.
            Assert.Equal(archer.BaseHP, archer.CurrentHP);
        }

        [Fact]
        public void A_full_hand_draws_no_more_cards()
        {
            Battle battle = new Battle(Player(30, "4_10"), Player(30, "4_10,4_10,4_10,4_10,4_10,4_10,4_10"));
            BattleUser defender = battle.DefendPlayer;
            // MAX_HAND_SIZE cards are moved by hand, so DrawCard starts with a full hand.
            defender.Hand.AddRange(defender.Deck.Take(Battle.MAX_HAND_SIZE));
            defender.Deck.RemoveRange(0, Battle.MAX_HAND_SIZE);
            Step(battle, "DrawCard");
            Assert.Equal(Battle.MAX_HAND_SIZE, defender.Hand.Count);
            // DrawCard took nothing, so the deck keeps the cards RemoveRange left in it.
            Assert.Equal(2, defender.Deck.Count);
        }
    }
}
