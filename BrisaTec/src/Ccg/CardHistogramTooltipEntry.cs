/*
 * Draws one histogram row: a gem icon for each mana point in a cost key, the number of cards, and
 * the row's vertical position.
 */
namespace BrisaTec.Ccg
{
    using UnityEngine;
    using UnityEngine.UI;

    using BrisaTec.Util;

    public class CardHistogramTooltipEntry : MonoBehaviour
    {
        public Image[] Gems;
        public Text Count;

        /// <summary>
        /// Fills the slots in mana-type order until the slots run out. For example, key {2,0,1}
        /// with four Gem images shows symbol 0 in slots 0–1, symbol 2 in slot 2, and hides slot 3.
        /// The manaSymbols index must match the mana-type index.
        /// </summary>
        public void Init(CardHistogramTooltipBase.TooltipKey gemCounts, int count, float posy)
        {
            if (!XDebug.Verify(this.Gems != null && this.Gems.Length > 0 && this.Count != null))
            {
                return;
            }

            int gemIndex = 0;
            for (int i = 0; i < gemCounts.GemCounts.Length; ++i)
            {
                for (int j = 0; j < gemCounts.GemCounts[i] && gemIndex < this.Gems.Length; ++j, ++gemIndex)
                {
                    this.Gems[gemIndex].sprite = GameDatabase.Instance.uiData.manaSymbols[i];
                    this.Gems[gemIndex].gameObject.SetActive(true);
                }
            }

            // Slots left over from a cheaper key are hidden, so a reused row does not show gems
            // from an earlier one.
            for (; gemIndex < this.Gems.Length; ++gemIndex)
            {
                this.Gems[gemIndex].gameObject.SetActive(false);
            }

            this.Count.text = count.ToString();

            RectTransform rt = this.GetComponent<RectTransform>();
            if (rt != null)
            {
                // x is always 0; the caller chooses only the vertical offset.
                rt.anchoredPosition = new Vector2(0f, posy);
            }
        }
    }
}
