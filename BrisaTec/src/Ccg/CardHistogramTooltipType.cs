/*
 * Fills a fixed-width tooltip with the label, a gem-cost pie and a cost curve. Init builds
 * gem-cost counts with the shared buildKey helper and gives the gem pie only the bar counts, while
 * the cost curve reads the bar list directly. The separators are shown if either widget's
 * InitEntries returns true and are hidden otherwise.
 */
namespace BrisaTec.Ccg
{
    using System.Collections.Generic;

    using BrisaTec.Util;

    using UnityEngine;

    public class CardHistogramTooltipType : CardHistogramTooltipBase
    {
        #region "Inspector Fields"

        public CardHistogramPieGems GemsPie;
        public CardHistogramCostCurve CostCurve;
        public GameObject[] Separators;

        #endregion "Inspector Fields"

        #region "Class Members"

        /// <summary>
        /// A static value shared by every instance. CalculateWidth returns it no matter which cards
        /// are in deck or bar.
        /// </summary>
        public static float Width = 260f;

        public static float CalculateWidth(CardList deck, CardList bar)
        {
            return CardHistogramTooltipType.Width;
        }

        #endregion "Class Members"

        #region "Implementation Methods"

        public override void Init(CardList deck, CardList bar, string tooltipLabel)
        {
            if (XDebug.Verify(this.Text != null))
            {
                this.Text.text = tooltipLabel;
            }

            bool showSeparators = false;
            if (XDebug.Verify(this.GemsPie != null))
            {
                SortedList<TooltipKey, int> deckKeys = new SortedList<TooltipKey, int>();
                SortedList<TooltipKey, int> barKeys = new SortedList<TooltipKey, int>();

                CardHistogramTooltipBase.buildKey(deck, bar, deckKeys, barKeys);
                // The results are combined with |=, so the separators show if either widget
                // returns true. A missing widget adds false.
                showSeparators |= this.GemsPie.InitEntries(barKeys);
            }

            if (XDebug.Verify(this.CostCurve != null))
            {
                showSeparators |= this.CostCurve.InitEntries(bar);
            }

            this.showSeparators(showSeparators);
        }

        /// <summary>
        /// Null arrays and null entries are skipped, so a prefab with no separators assigned still
        /// works.
        /// </summary>
        private void showSeparators(bool value)
        {
            if (this.Separators != null)
            {
                foreach (GameObject separator in this.Separators)
                {
                    if (separator != null)
                    {
                        MonoBehaviourUtil.SetGameObjectActive(separator, value);
                    }
                }
            }
        }

        #endregion "Implementation Methods"
    }
}
