/*
 * Holds one card's fixed data, with the shared static list Cards holding every card; Get and
 * GetIdFromName search that list in order and throw ArgumentException when nothing matches, so
 * callers never receive null.
 */
using System;
using System.Collections.Generic;

namespace ElementalKingdoms.core
{
    public class Card
    {
        /// <summary>
        /// Every card of the game, filled by JsonLoader.LoadCards.
        /// </summary>
        public static List<Card> Cards = new List<Card>();

        public int Id { get; set; }
        public string Name { get; set; }
        public Race Race { get; set; }
        public int Stars { get; set; }
        public int Wait { get; set; }
        /// <summary>HP and attack by level: index = level, 0 to 10.</summary>
        public int[] HpArray { get; set; }
        public int[] AttackArray { get; set; }
        /// <summary>Skill ids unlocked at level 0, 5 and 10; 0 = none.</summary>
        public int BaseSkill { get; set; }
        public int LockSkill1 { get; set; }
        public int LockSkill2 { get; set; }

        public static Card Get(int id)
        {
            // With duplicate ids, the first card in list order wins; BattleCard's constructor
            // reads HpArray from this result directly.
            Card card = Cards.Find(x => x.Id == id);
            if (card == null)
            {
                throw new ArgumentException(string.Format("Unknown card id {0}", id));
            }
            return card;
        }

        public static int GetIdFromName(string name)
        {
            // String == compares exactly and case-sensitively; with duplicate names, the first
            // match is returned.
            Card card = Cards.Find(x => x.Name == name);
            if (card == null)
            {
                throw new ArgumentException(string.Format("Unknown card {0}", name));
            }
            return card.Id;
        }
    }
}
