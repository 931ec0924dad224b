using System.Collections;
using System.Collections.Generic;

namespace ElementalKingdoms.core
{
    /// <summary>
    /// A player's battlefield slots, left to right. Remove leaves null in the slot until
    /// RemoveDeadCards compacts the field, so indexes stay stable during a round.
    /// </summary>
    public class BattleField : IEnumerable<BattleCard>
    {
        private readonly List<BattleCard> slots = new List<BattleCard>();

        /// <summary>The number of slots, empty ones included.</summary>
        public int Count { get { return slots.Count; } }

        /// <summary>Null for an empty slot and for an index off either end.</summary>
        public BattleCard this[int index]
        {
            get { return index >= 0 && index < slots.Count ? slots[index] : null; }
        }

        /// <summary>The living cards.</summary>
        public List<BattleCard> All { get { return slots.FindAll(x => x != null); } }

        public void Add(BattleCard card)
        {
            slots.Add(card);
        }

        public void Remove(BattleCard card)
        {
            int index = slots.IndexOf(card);
            if (index != -1)
            {
                slots[index] = null;
            }
        }

        public void RemoveDeadCards()
        {
            slots.RemoveAll(x => x == null);
        }

        public int IndexOf(BattleCard card)
        {
            return slots.IndexOf(card);
        }

        /// <summary>Enumerates a snapshot of the living cards, so skills may change the field meanwhile.</summary>
        public IEnumerator<BattleCard> GetEnumerator()
        {
            return All.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
