namespace ElementalKingdoms.core
{
    public class BattleRound
    {
        public int Number { get; set; }
        /// <summary>True when the attacking player plays this round.</summary>
        public bool isAttack { get; set; }
    }
}
