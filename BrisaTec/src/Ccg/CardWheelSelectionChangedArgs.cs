/*
 * Describes a change to the card wheel's selection as event data. Static factories build Add,
 * Remove or Reset records and fill only the fields that apply to that kind of change.
 */
using System;

namespace BrisaTec.Ccg {
    [Serializable]
    public class CardWheelSelectionChangedArgs : EventArgs {
        public CardWheelSelectionChangedType ChangeType;
        public Card NewItem;
        public int NewIndex;
        public Card OldItem;
        public int OldIndex;

        protected CardWheelSelectionChangedArgs(CardWheelSelectionChangedType changeType, Card newItem, int newIndex, Card oldItem, int oldIndex) {
            this.ChangeType = changeType;
            this.NewItem = newItem;
            this.NewIndex = newIndex;
            this.OldItem = oldItem;
            this.OldIndex = oldIndex;
        }

        public static CardWheelSelectionChangedArgs Add(Card item, int index) {
            return new CardWheelSelectionChangedArgs(CardWheelSelectionChangedType.Add, item, index, null, -1);
        }

        public static CardWheelSelectionChangedArgs Remove(Card item, int index) {
            // Remove reports the card through the Old fields. As with Add, the unused side gets
            // null and index -1, and Reset leaves both sides that way.
            return new CardWheelSelectionChangedArgs(CardWheelSelectionChangedType.Remove, null, -1, item, index);
        }

        public static CardWheelSelectionChangedArgs Reset() {
            return new CardWheelSelectionChangedArgs(CardWheelSelectionChangedType.Reset, null, -1, null, -1);
        }
    }
}
