/*
 * Plain data holder pairing a list of card entries with two unsigned counts.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg {
    public class CardFilterResult {
        /// <summary>
        /// Readonly fixes the reference only; callers still add to this list.
        /// </summary>
        public readonly List<EditorCardInfo> MatchingCards = new();
        public uint ForCompletionOwned;
        public uint ForCompletionTotal;
    }
}
