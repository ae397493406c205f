/*
 * Groups cards by their gem cost per mana type into sorted counts, and works out a tooltip's width
 * from its concrete subclass. TooltipKey copies a card's cost array, and its CompareTo decides
 * both the order and which keys are equal inside a SortedList. buildKey walks the deck and bar
 * lists, looks up each card's data and passes it to addTooltipCount, which merges the counts of
 * cards with the same cost and removes any key whose total drops to zero. Subclasses implement
 * Init to fill their widgets from these lists.
 */
namespace BrisaTec.Ccg
{
    using System.Collections.Generic;

    using BrisaTec.Util;

    using UnityEngine;

    public abstract class CardHistogramTooltipBase : UITooltip
    {
        #region "Inner Classes"

        /// <summary>
        /// Two keys with identical GemCounts compare as 0, so a SortedList holds one entry for all
        /// cards that share the same cost.
        /// </summary>
        public class TooltipKey : System.IComparable
        {
            public int[] GemCounts = new int[ManaTypes.ManaTypeCount];

            public TooltipKey(CardData cardData)
            {
                for (int i = 0; i < ManaTypes.ManaTypeCount; ++i)
                {
                    this.GemCounts[i] = cardData.cost[i];
                }
            }

            /// <summary>
            /// True once a second mana type with a positive count is found; for example {2,0,1} is
            /// multicolor while {3,0,0} and {0,0,0} are not.
            /// </summary>
            public bool isMulticolor()
            {
                bool foundOne = false;
                for (int i = 0; i < this.GemCounts.Length; ++i)
                {
                    if (this.GemCounts[i] > 0)
                    {
                        if (foundOne)
                        {
                            return true;
                        }
                        else
                        {
                            foundOne = true;
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// Single-colour and colourless keys sort before multicolour ones, then the counts are
            /// compared one mana type at a time: {0,2,0} sorts before {1,0,0} because index 0
            /// decides first (0 &lt; 1).
            /// </summary>
            public int CompareTo(object obj)
            {
                TooltipKey key = obj as TooltipKey;
                if (key == null)
                {
                    // Anything that is not a TooltipKey compares as equal.
                    return 0;
                }

                bool isThisMulticolor = this.isMulticolor();
                bool isKeyMulticolor = key.isMulticolor();
                if (isThisMulticolor != isKeyMulticolor)
                {
                    return isThisMulticolor ? 1 : -1;
                }

                for (int i = 0; i < ManaTypes.ManaTypeCount; ++i)
                {
                    if (this.GemCounts[i] > key.GemCounts[i])
                    {
                        return 1;
                    }

                    if (this.GemCounts[i] < key.GemCounts[i])
                    {
                        return -1;
                    }
                }

                return 0;
            }
        }

        #endregion "Inner Classes"

        #region "Class Members"

        public static float XBias = -5f;
        public static float HorizontalMargin = 12f;

        /// <summary>
        /// Returns the subclass's own width plus HorizontalMargin, for example 12 + 260 = 272 for a
        /// cost tooltip, and returns 0 for null arguments or an unknown prefab type.
        /// </summary>
        public static float CalculateWidth(CardHistogramTooltipBase prefab, CardList deck, CardList bar)
        {
            if (!XDebug.Verify(prefab != null && deck != null && bar != null))
            {
                return 0f;
            }

            if (prefab as CardHistogramTooltip != null)
            {
                return HorizontalMargin + CardHistogramTooltip.CalculateWidth(deck, bar);
            }

            if (prefab as CardHistogramTooltipCost != null)
            {
                return HorizontalMargin + CardHistogramTooltipCost.CalculateWidth(deck, bar);
            }

            if (prefab as CardHistogramTooltipType != null)
            {
                return HorizontalMargin + CardHistogramTooltipType.CalculateWidth(deck, bar);
            }

            XDebug.LogError("Unhandled tooltip prefab");
            return 0f;
        }

        /// <summary>
        /// A key that is not yet present is added only when count is non-negative. For an existing
        /// key the counts are summed, a negative sum is reported and clamped to 0, and a key that
        /// reaches 0 is removed, so no entry ever holds 0.
        /// </summary>
        protected static void addTooltipCount(SortedList<TooltipKey, int> tooltipCounts, CardData cardData, int count)
        {
            TooltipKey tooltipKey = new TooltipKey(cardData);
            if (!tooltipCounts.ContainsKey(tooltipKey))
            {
                if (XDebug.Verify(count >= 0))
                {
                    tooltipCounts.Add(tooltipKey, count);
                }
            }
            else
            {
                int newCount = tooltipCounts[tooltipKey] + count;
                if (!XDebug.Verify(newCount >= 0))
                {
                    newCount = 0;
                }

                if (newCount > 0)
                {
                    tooltipCounts[tooltipKey] = newCount;
                }
                else
                {
                    tooltipCounts.Remove(tooltipKey);
                }
            }
        }

        /// <summary>
        /// Deck and bar are checked separately, so a null deck still lets the bar counts be built.
        /// Every card is looked up through CardDatabase by its GUID.
        /// </summary>
        protected static void buildKey(CardList deck, CardList bar, SortedList<TooltipKey, int> deckCounts, SortedList<TooltipKey, int> barCounts)
        {
            if (XDebug.Verify(deck != null))
            {
                foreach (KeyValuePair<GUID, CardList.CardInfo> kvp in deck)
                {
                    CardHistogramTooltipBase.addTooltipCount(deckCounts, CardDatabase.Instance.GetCardData(kvp.Key, ""), (int)kvp.Value.Count);
                }
            }

            if (XDebug.Verify(bar != null))
            {
                foreach (KeyValuePair<GUID, CardList.CardInfo> kvp in bar)
                {
                    CardHistogramTooltipBase.addTooltipCount(barCounts, CardDatabase.Instance.GetCardData(kvp.Key, ""), (int)kvp.Value.Count);
                }
            }
        }

        public abstract void Init(CardList deck, CardList bar, string tooltipLabel);

        #endregion "Class Members"
    }
}
