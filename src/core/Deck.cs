/*
 * Holds a deck's cards and runes and gives decks value equality. Two decks are equal when their
 * sorted card keys (id, level, extra skill) and rune keys (id, level) match, whatever the order.
 * Equals and GetHashCode both rebuild the key from the current lists on each call. ToString names
 * each card and rune by looking them up in the loaded game data.
 */
using System.Collections.Generic;
using System.Linq;

namespace ElementalKingdoms.core
{
    public class Deck
    {
        public List<UserCard> Cards { get; set; }
        public List<UserRune> Runes { get; set; }

        public Deck()
        {
            Cards = new List<UserCard>();
            Runes = new List<UserRune>();
        }

        /// <summary>
        /// The cards and runes as sorted ids and levels, so two decks with the same content in
        /// another order give the same key.
        /// </summary>
        private string Key()
        {
            // A card with id 12 at level 10 and no extra skill gives "12_10_0"; keys are sorted as
            // strings.
            var cards = Cards.Select(x => string.Format("{0}_{1}_{2}", x.CardId, x.Level, x.SkillNew)).OrderBy(x => x);
            var runes = Runes.Select(x => string.Format("{0}_{1}", x.RuneId, x.Level)).OrderBy(x => x);
            // Duplicates are kept, so a deck with two copies of a card is not equal to one with a
            // single copy.
            return string.Join(",", cards) + ":" + string.Join(",", runes);
        }

        public override bool Equals(object obj)
        {
            Deck other = obj as Deck;
            return other != null && Key() == other.Key();
        }

        public override int GetHashCode()
        {
            // The hash changes whenever the lists change, because the key is rebuilt each time.
            return Key().GetHashCode();
        }

        public override string ToString()
        {
            var cards = Cards.Select(x => string.Format("{0} lv{1}", Card.Get(x.CardId).Name, x.Level));
            // A rune's Name goes through Rune.Get, which throws on an unknown id.
            var runes = Runes.Select(x => string.Format("{0} lv{1}", x.Name, x.Level));
            return string.Format("[{0}] [{1}]", string.Join(", ", cards), string.Join(", ", runes));
        }
    }
}
