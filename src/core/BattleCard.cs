using System;
using System.Collections.Generic;
using System.Linq;

namespace ElementalKingdoms.core
{
    /// <summary>
    /// One card of a battle: its stats from the card's level, its skills and its statuses.
    /// </summary>
    public class BattleCard
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public delegate void BattleCardEventHandler(object sender, EventArgs e);

        /// <summary>Raised whenever CurrentHP is set to 0 or below.</summary>
        public event BattleCardEventHandler OnDeath;

        private readonly Card card;
        private readonly List<Skill> skills;
        private readonly List<Skill> runeSkills = new List<Skill>();
        private readonly Dictionary<string, int> burns = new Dictionary<string, int>();
        private int baseAttack;
        private int hp;
        private int bonusSkillHP;

        public BattleCard(UserCard userCard)
        {
            card = Card.Get(userCard.CardId);
            skills = userCard.ActiveSkills();
            BaseHP = card.HpArray[userCard.Level];
            baseAttack = card.AttackArray[userCard.Level];
            Reset();
        }

        public string Name { get { return card.Name; } }
        public Race Race { get { return card.Race; } }
        public int BaseHP { get; private set; }

        /// <summary>
        /// Healing stops at BaseHP plus BonusSkillHP, and a lacerated card can't be healed.
        /// </summary>
        public int CurrentHP
        {
            get { return hp; }
            set
            {
                if (Laceration && value > hp)
                {
                    return;
                }
                hp = Math.Min(value, BaseHP + bonusSkillHP);
                if (hp <= 0 && OnDeath != null)
                {
                    OnDeath(this, EventArgs.Empty);
                }
            }
        }

        public int CurrentAttack { get; set; }
        /// <summary>Attack from other cards' support skills.</summary>
        public int BonusSkillAttack { get; set; }
        /// <summary>
        /// HP from other cards' support skills: a gain heals by as much, a loss only lowers
        /// CurrentHP to the new maximum.
        /// </summary>
        public int BonusSkillHP
        {
            get { return bonusSkillHP; }
            set
            {
                int gain = value - bonusSkillHP;
                bonusSkillHP = value;
                hp = gain > 0 ? hp + gain : Math.Min(hp, BaseHP + bonusSkillHP);
            }
        }
        /// <summary>Attack for this round only; EndOfTurn clears it.</summary>
        public int BonusRoundAttack { get; set; }
        public int CurrentTotalAttack { get { return Math.Max(0, CurrentAttack + BonusSkillAttack + BonusRoundAttack); } }
        public int CurrentWaitTime { get; set; }
        public bool FirstAttack { get; set; }

        public bool Stunned { get; set; }
        public bool Confused { get; set; }
        public bool Trapped { get; set; }
        public bool Frozen { get; set; }
        public bool Paralyzed { get; set; }
        public bool Laceration { get; set; }
        /// <summary>Damage the card takes at its EndOfTurn, once.</summary>
        public int Poison { get; set; }

        public bool HasAffliction
        {
            get { return Stunned || Confused || Trapped || Frozen || Paralyzed || Laceration || Poison > 0 || burns.Count > 0; }
        }

        public bool HasImmunity { get { return HasSkill(SkillType.Immunity); } }
        public bool HasResistance { get { return HasSkill(SkillType.Resistance); } }
        /// <summary>Immunity or resistance keeps a card free of stun, trap, freeze and confusion.</summary>
        public bool HasEvasion { get { return HasImmunity || HasResistance; } }
        public bool HasReanimation
        {
            get { return ActiveSkills().Exists(x => x.Type == SkillType.Resurrection && x.AffectType == (int)AffectType.Reanimate); }
        }

        public bool HasSkill(SkillType type)
        {
            return ActiveSkills().Exists(x => x.Type == type);
        }

        /// <summary>
        /// The card's own skills and the rune skills granted to it this round.
        /// </summary>
        public List<Skill> ActiveSkills()
        {
            return skills.Concat(runeSkills).ToList();
        }

        public void AddRuneSkill(Skill skill)
        {
            runeSkills.Add(skill);
        }

        public void ClearRuneSkills()
        {
            runeSkills.Clear();
        }

        /// <summary>
        /// A burn deals its value at each of this card's EndOfTurn until the card dies. The same
        /// key burns only once.
        /// </summary>
        public void AddBurn(string key, int value)
        {
            burns[key] = value;
        }

        /// <summary>
        /// A physical hit: dodge avoids it, damage reduction lowers it, an ice shield caps it.
        /// Returns the damage taken.
        /// </summary>
        public int Attack(BattleCard attacker, int damage)
        {
            List<Skill> active = ActiveSkills();
            if (active.Exists(x => x.Type == SkillType.Dodge && Util.PercentChance(x.AffectValue)))
            {
                log.DebugFormat("{0} dodged {1}", Name, attacker);
                return 0;
            }
            damage = Math.Max(0, damage - active.FindAll(x => x.Type == SkillType.DamageReduction).Sum(x => x.AffectValue));
            foreach (Skill shield in active.FindAll(x => x.Type == SkillType.IceShield))
            {
                damage = Math.Min(damage, shield.AffectValue);
            }
            CurrentHP -= damage;
            return damage;
        }

        /// <summary>
        /// Ends this card's turn: the round's attack bonus and the statuses end, then poison and
        /// burns deal their damage.
        /// </summary>
        public void EndOfTurn()
        {
            BonusRoundAttack = 0;
            FirstAttack = false;
            Confused = Trapped = Frozen = Paralyzed = Laceration = false;
            int damage = Poison + burns.Values.Sum();
            Poison = 0;
            if (damage > 0)
            {
                log.DebugFormat("{0} takes {1} poison and burn damage", Name, damage);
                CurrentHP -= damage;
            }
        }

        /// <summary>
        /// Back to the battle-start state, as when drawn from the deck or after dying.
        /// </summary>
        public void Reset()
        {
            hp = BaseHP;
            bonusSkillHP = 0;
            CurrentAttack = baseAttack;
            BonusSkillAttack = 0;
            BonusRoundAttack = 0;
            CurrentWaitTime = card.Wait;
            FirstAttack = false;
            Stunned = Confused = Trapped = Frozen = Paralyzed = Laceration = false;
            Poison = 0;
            burns.Clear();
            runeSkills.Clear();
        }

        /// <summary>
        /// A thief's card fights with the thief's own stats, doubled for a legendary thief.
        /// </summary>
        public void SetThiefStats(int attack, int hp, bool legendary)
        {
            int factor = legendary ? 2 : 1;
            baseAttack = attack * factor;
            BaseHP = hp * factor;
            Reset();
        }

        public override string ToString()
        {
            return string.Format("{0} ({1}/{2} HP, {3} ATK)", Name, hp, BaseHP + bonusSkillHP, CurrentTotalAttack);
        }
    }
}
