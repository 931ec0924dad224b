using System.Collections.Generic;
using System.Linq;
using ElementalKingdoms.helpers;

namespace ElementalKingdoms.core
{
    public class BattleUser
    {
        public string NickName { get; private set; }
        public int MaxHP { get; private set; }
        public int CurrentHP { get; set; }

        public List<BattleCard> Deck { get; private set; }
        public List<BattleCard> Hand { get; private set; }
        public List<BattleCard> Cemetary { get; private set; }
        public BattleField Battlefield { get; private set; }
        public List<BattleRune> Runes { get; private set; }

        public BattleUser(User user)
        {
            NickName = user.NickName;
            // The hero's HP grows by 100 a level from 1000.
            MaxHP = 1000 + user.Level * 100;
            CurrentHP = MaxHP;

            Deck = user.UserDeck.Cards.Select(x => new BattleCard(x)).ToList();
            // the deck is populated randomly in the frontend
            Deck.Shuffle();
            Hand = new List<BattleCard>();
            Cemetary = new List<BattleCard>();
            Battlefield = new BattleField();
            Runes = user.UserDeck.Runes.Select(x => new BattleRune(x)).ToList();
        }

        /// <summary>
        /// Damage that no card or skill can block, such as fatigue after round 50.
        /// </summary>
        public void UnavoidableDamage(int damage)
        {
            CurrentHP -= damage;
        }
    }
}
