/*
 * Enumerations for races and for a skill's type, launch moment, launch condition and extra effect.
 * Skill stores SkillType, LaunchType and LaunchCondition directly and the affect type as an int.
 * SkillExecutor switches on SkillType.
 */
namespace ElementalKingdoms.core
{
    /// <summary>
    /// The four kingdoms are 1 to 4, the values AffectValue2 and SkillConditionRace compare.
    /// </summary>
    public enum Race
    {
        Tundra = 1,
        Forest = 2,
        Swamp = 3,
        Mountain = 4,
        Demon = 97,
        Hydra = 99
    }

    /// <summary>
    /// Members are numbered from 0 in order, so inserting one changes the number of every later
    /// member.
    /// </summary>
    public enum SkillType
    {
        /// <summary>
        /// SkillExecutor does nothing for NonCombat, Exile and Resurrection, and only logs a
        /// warning for a type it has no case for.
        /// </summary>
        NonCombat,
        Damage,
        DamageAndHeal,
        Snipe,
        Poison,
        Burn,
        Freeze,
        Stun,
        Trap,
        Confusion,
        Exile,
        Destroy,
        Teleportation,
        Sacrifice,
        Selfdestruct,
        HeroDamage,
        HeroHeal,
        Heal,
        Resurrection,
        AttackIncrease,
        HPIncrease,
        AttackDecrease,
        AttackIncreaseAfterDealingDamage,
        AttackIncreaseAfterReceivingDamage,
        AttackAndHealthDecrease,
        PercentageDamageHeal,
        MultiHit,
        CounterAttack,
        Dodge,
        DamageReduction,
        IceShield,
        MagicShield,
        Reflection,
        Resistance,
        Immunity,
        Guard,
        Puncture,
        Laceration,
        Leech,
        ManaCorruption,
        SacredFlame,
        WaitTimeReduction,
        WaitTimeIncrease,
        ShieldOfEarth
    }

    public enum LaunchType
    {
        /// <summary>
        /// A card-less skill runs in SkillExecutor only with this launch type; with any other
        /// launch type it is handed to the owner's cards for the round.
        /// </summary>
        Runes,
        BeforeAttack,
        AfterAttack,
        AfterDefend,
        OnSkillExecutePhase,
        OnEnterBattlefield,
        WhileOnBattlefield,
        OnDeath,
        AfterDeath
    }

    public enum LaunchCondition
    {
        NoLanchCondition,
        BeforeDamage,
        TargetHasAffliction,
        TargetHasMoreHealth
    }

    /// <summary>
    /// Skill.AffectType holds one of these as an int; 0 means none.
    /// </summary>
    public enum AffectType
    {
        /// <summary>
        /// Quick starts at 1 so that 0 in Skill.AffectType can mean none; the later members follow
        /// as 2, 3 and so on, up to RaceSlayer at 12.
        /// </summary>
        Quick = 1,
        Slayer,
        SpiritBody,
        Necromancy,
        BeastSoulAttackIncrease,
        Concentration,
        Reincarnation,
        Reanimate,
        Retaliate,
        Dexterity,
        Multistrike,
        RaceSlayer
    }
}
