/*
 * Totals for many battles of one attacker and defender: sums and extremes of merit and rounds,
 * wins, and how often round 50 or 100 was reached. Both players are kept as ResultPlayer with the
 * level and a deck whose lists are copied; the cards and runes inside the lists are shared.
 * IsSameFight matches two results by comparing both ResultPlayer objects with Equals. ToString
 * prints the averages.
 */
using System.Collections.Generic;
using ElementalKingdoms.core;

namespace ElementalKingdoms.tools
{
    /// <summary>
    /// The totals of many battles of one fight, kept in cache/results.json.
    /// </summary>
    public class BattleResult
    {
        public ResultPlayer Attacker { get; set; }
        public ResultPlayer Defender { get; set; }
        public int Iterations { get; set; }
        public long SumMerit { get; set; }
        public int MaxMerit { get; set; }
        public int MinMerit { get; set; }
        public long SumRounds { get; set; }
        public int MaxRounds { get; set; }
        public int MinRounds { get; set; }
        public int RoundsWon { get; set; }
        public int NumberOfTimesReachedRoundFifty { get; set; }
        public int NumberOfTimesReachedRoundHundred { get; set; }

        public BattleResult()
        {
            // Minimums start high so the first battle sets them.
            MinMerit = int.MaxValue;
            MinRounds = int.MaxValue;
        }

        /// <summary>
        /// iterations is stored as given; Simulate's probe passes 0.
        /// </summary>
        public BattleResult(int iterations, User attacker, User defender) : this()
        {
            Iterations = iterations;
            Attacker = Player(attacker);
            Defender = Player(defender);
        }

        private static ResultPlayer Player(User user)
        {
            // New lists, so later changes to the user's lists do not change the record; the
            // UserCard and UserRune objects are the same ones.
            Deck deck = new Deck() { Cards = new List<UserCard>(user.UserDeck.Cards), Runes = new List<UserRune>(user.UserDeck.Runes) };
            return new ResultPlayer() { Level = user.Level, Deck = deck };
        }

        public bool IsSameFight(BattleResult other)
        {
            return Attacker.Equals(other.Attacker) && Defender.Equals(other.Defender);
        }

        public override string ToString()
        {
            // n keeps the divisions safe when no battle ran, and minimums then print 0 instead of
            // int.MaxValue. The merit average uses integer division (SumMerit 1005 over 10 prints
            // 100), while rounds use double (123 over 10 prints 12.3). Wins of 7 out of 10 print
            // 70.0%.
            int n = System.Math.Max(1, Iterations);
            return string.Format("{0} battles: won {1:0.0}%, merit avg {2} (min {3}, max {4}), rounds avg {5:0.0} (min {6}, max {7}), reached round 50 {8} times, round 100 {9} times\n  attacker {10}\n  defender {11}",
                Iterations, 100.0 * RoundsWon / n, SumMerit / n, Iterations == 0 ? 0 : MinMerit, MaxMerit,
                (double)SumRounds / n, Iterations == 0 ? 0 : MinRounds, MaxRounds,
                NumberOfTimesReachedRoundFifty, NumberOfTimesReachedRoundHundred, Attacker, Defender);
        }
    }
}
