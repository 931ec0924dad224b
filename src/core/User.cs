/*
 * A player as a fight needs one: hero level, nickname and a deck, which starts empty rather than
 * null.
 */
namespace ElementalKingdoms.core
{
    public class User
    {
        /// <summary>The hero level.</summary>
        public int Level { get; set; }
        public string NickName { get; set; }
        public Deck UserDeck { get; set; }

        public User()
        {
            UserDeck = new Deck();
        }
    }
}
