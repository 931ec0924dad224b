/*
 * Identifies one side of a stored result by player level and deck, with value equality and a
 * matching hash.
 */
using System;
using ElementalKingdoms.core;
using Newtonsoft.Json;

namespace ElementalKingdoms.tools
{
    public class ResultPlayer
    {
        
        public int Level { get; set; }
        public Deck Deck { get; set; }

        public ResultPlayer()
        {
            Deck = new Deck();
        }
        /// <summary>
        /// Equal only when the levels match and Deck.Equals accepts the other deck; null or any
        /// other type gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            ResultPlayer other = obj as ResultPlayer;
            if (other == null) return false;
            if (this.Level == other.Level && this.Deck.Equals(other.Deck))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        // Equal players give equal hashes: the level and the deck, as Equals compares them.
        public override int GetHashCode()
        {
            // XOR of the level and the deck hash; for example, level 5 with deck hash 3 gives 6.
            return this.Level ^ this.Deck.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("Lvl {0} {1}", this.Level, this.Deck.ToString());
        }

    }
}
