/*
 * Fills a fixed row of cost-curve bars from a CardList. Each bar is reset, then every entry with a
 * positive count goes to the bar for its converted mana cost. The cost is clamped, so a cost of 12
 * with eight bars lands at index 7. The object is hidden when no card was added.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class CardHistogramCostCurve : MonoBehaviour
	{
		public CardHistogramCostCurveBar[] Bars = new CardHistogramCostCurveBar[8];
		public float BarPadding;
		/// <summary>
		/// Shared scale that the bars read: a segment holding MaxValue cards fills its bar's
		/// height.
		/// </summary>
		public float MaxValue;

		public bool InitEntries(CardList cards)
		{
			if(!XDebug.Verify(Bars != null && cards != null))
			{
				MonoBehaviourUtil.SetGameObjectActive(this.gameObject, false);
				return false;
			}

			bool anyCards = false;
			for (int i = 0; i < Bars.Length; i++)
			{
				if(XDebug.Verify(Bars[i] != null))
				{
					Bars[i].Init(this);
				}
			}

			var gdb = MTSingleton<CardDatabase>.Instance;
			foreach (var card in cards)
			{
				var cardData = gdb.GetCardData(card.Key);
				if (XDebug.Verify(cardData != null) && card.Value.Count > 0)
				{
					int manaCost = cardData.ConvertedManaCost;
					int idx = XMath.Clamp(manaCost - 1, 0, Bars.Length - 1);
					Bars[idx].Add(cardData, (int)card.Value.Count);

					anyCards = true;
				}
			}

			MonoBehaviourUtil.SetGameObjectActive(this.gameObject, anyCards);

			return anyCards;
		}
	}
}
