/*
 * Draws a deck's card counts as a row of stacked bars: one bar per converted mana cost, one per
 * card type (creature, spell, enchantment, artifact) and a totals bar. Each Add or Remove goes
 * through AddToBar into the totals bar, one mana-cost bar and at most one type bar, then updates
 * the histogram's own CardList. All bars scale against a shared MaxValue that only grows while
 * cards are added, and its setter pushes each change to every bar. Init picks the horizontal or
 * vertical toggle, and UpdateSafeArea sizes the panel and the resizer that shows it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using BrisaTec.Util;

using CardCount = System.UInt32;

namespace BrisaTec.Ccg
{
	public class CardHistogram : MonoBehaviour
	{
		public RectTransform RectTransform;
		public LayoutElement LayoutElement;

		/// <summary>
		/// Index i holds cards of mana cost i+1. The last index also takes every higher cost, and a
		/// cost of 0 or below goes to index 0.
		/// </summary>
		public CardHistogramBar[] ManaBars;
		public CardHistogramBar CreatureBar;
		public CardHistogramBar SpellBar;
		public CardHistogramBar EnchantmentBar;
		public CardHistogramBar ArtifactBar;
		public CardHistogramBar TotalsBar;

		public SpriteToggle ToggleH;
		public SpriteToggle ToggleV;

		/// <summary>
		/// Starting scale: a bar holding this many cards is drawn at full height, until MaxValue
		/// grows past it.
		/// </summary>
		public float DefaultMaxValue = 40;
		/// <summary>
		/// The AspectRatio values size the panel relative to its own opposite dimension. The
		/// MaxRatio values cap that size as a fraction of the resizer's height or width.
		/// </summary>
		public float AspectRatioH = .8f;
		public float AspectRatioV = .8f;
		public float MaxRatioH = .3f;
		public float MaxRatioV = .3f;
		public float TogglePadding = 10;

		public float BarPadding;

		#region Properties
		public CardList CardList { get => cardList; }
		public DraftPicksContainerResizer Resizer { get; private set; }
		public bool IsVertical { get; private set; }
		public SpriteToggle Toggle { get; private set; }

		private float maxValue;
		/// <summary>
		/// A new value rescales every bar through OnMaxValueChanged. An equal value is ignored, so
		/// the bars are not laid out again.
		/// </summary>
		public float MaxValue
		{
			get => maxValue;
			set
			{
				if (maxValue != value)
				{
					maxValue = value;
					foreach (var b in Bars)
						b.OnMaxValueChanged(maxValue);
				}
			}
		}

		/// <summary>
		/// Yields the mana bars, then the type bars, then the totals bar, so that a MaxValue change
		/// reaches each of them.
		/// </summary>
		private IEnumerable<CardHistogramBar> Bars
		{
			get
			{
				foreach (var m in ManaBars)
					yield return m;
				yield return CreatureBar;
				yield return SpellBar;
				yield return EnchantmentBar;
				yield return ArtifactBar;
				yield return TotalsBar;
			}
		}
		#endregion

		#region Members
		private CardList cardList = new CardList();
		#endregion

		/// <summary>
		/// Only the toggle that matches the orientation stays active. The listener is also called
		/// once right away with histogramVisible, so its owner starts in step with the toggle's
		/// initial state.
		/// </summary>
		public void Init(DraftPicksContainerResizer resizer, bool isVertical, UnityAction<bool> onToggled, bool histogramVisible)
		{
			if (XDebug.Verify(resizer != null))
				Resizer = resizer;

			IsVertical = isVertical;
			if (XDebug.Verify(ToggleV != null && ToggleH != null))
			{
				if (isVertical)
				{
					Toggle = ToggleV;
					ToggleH.gameObject.SetActive(false);
				}
				else
				{
					Toggle = ToggleH;
					ToggleV.gameObject.SetActive(false);
				}
				Toggle.gameObject.SetActive(true);

				Toggle.IsOn = histogramVisible;
				if (onToggled != null)
				{
					Toggle.OnToggled.AddListener(onToggled);
					onToggled(histogramVisible);
				}
			}
		}

		private void Awake()
		{
			maxValue = DefaultMaxValue;
		}

		public void Start()
		{
			if (XDebug.Verify(TotalsBar != null))
			{
				TotalsBar.TooltipLabel = Localization.Get("Hist_Totals");
			}

			for (int i = 0; i < ManaBars.Length; i++)
			{
				if (XDebug.Verify(ManaBars[i] != null))
				{
					// The last mana bar gets a "+" label to match the clamp in Add. For example,
					// with seven bars, index 6 reads "7+".
					ManaBars[i].TooltipLabel = Localization.GetFormatted("Hist_ManaCost", (i < ManaBars.Length - 1 ? (i + 1).ToString() : (i + 1) + "+"));
				}
			}

			if (XDebug.Verify(CreatureBar != null))
			{
				CreatureBar.TooltipLabel = Localization.Get("Hist_Creatures");
			}

			if (XDebug.Verify(SpellBar != null))
			{
				SpellBar.TooltipLabel = Localization.Get("Hist_Spells");
			}

			if (XDebug.Verify(EnchantmentBar != null))
			{
				EnchantmentBar.TooltipLabel = Localization.Get("Hist_Enchantments");
			}

			if (XDebug.Verify(ArtifactBar != null))
			{
				ArtifactBar.TooltipLabel = Localization.Get("Hist_Artifacts");
			}
		}

		public void Clear()
		{
			// This writes the backing field directly, so OnMaxValueChanged does not fire here. The
			// bars are emptied just below.
			maxValue = DefaultMaxValue;

			if (XDebug.Verify(TotalsBar != null))
			{
				TotalsBar.Clear();
			}
			foreach (var i in ManaBars)
			{
				i.Clear();
			}

			if (XDebug.Verify(CreatureBar != null))
			{
				CreatureBar.Clear();
			}
			if (XDebug.Verify(SpellBar != null))
			{
				SpellBar.Clear();
			}
			if (XDebug.Verify(EnchantmentBar != null))
			{
				EnchantmentBar.Clear();
			}
			if (XDebug.Verify(ArtifactBar != null))
			{
				ArtifactBar.Clear();
			}

			cardList.Clear();
		}

		public void UpdateSafeArea(Margin safeAreaMargin)
		{
			if (!XDebug.Verify(Resizer != null && RectTransform != null && LayoutElement != null))
			{
				return;
			}
			float sz;
			// Vertical example: a panel width of 500 gives 500 * 0.8 = 400, and a resizer 1000
			// tall caps it at 1000 * 0.3 = 300. The cap applies only once the resizer exceeds 100
			// units. The result becomes the panel's minimum size and the resizer's "on" offset
			// along the same axis, and Snap applies it.
			if (IsVertical)
			{
				sz = RectTransform.rect.width * AspectRatioV;
				float h = Resizer.RectTransform.rect.height;
				if (h > 100f)
					sz = XMath.Min(sz, h * MaxRatioV);

				RectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, sz);

				LayoutElement.minHeight = sz;
				LayoutElement.minWidth = 0;

				Resizer.sizeDeltaOff = new Vector2(0, 0);
				Resizer.sizeDeltaOn = new Vector2(0, sz);
				Resizer.Snap();
			}
			else
			{
				sz = RectTransform.rect.height * AspectRatioH;
				float w = Resizer.RectTransform.rect.width;
				if (w > 100f)
					sz = XMath.Min(sz, w * MaxRatioH);
				RectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, sz);

				LayoutElement.minHeight = 0;
				LayoutElement.minWidth = sz;

				Resizer.sizeDeltaOff = new Vector2(0, 0);
				Resizer.sizeDeltaOn = new Vector2(sz, 0);
				Resizer.Snap();
			}
		}

		public void Add(BaseEditorCard card)
		{
			// Cards with no info or a zero count are skipped, and path cards never enter the
			// histogram.
			if (XDebug.Verify(card.info != null) && card.info.Count > 0)
			{
				if (!card.IsPathCard)
					Add(card.CardData, card.info.Count);
			}
		}

		public void Add(CardData cardData, uint count)
		{
			if (!XDebug.Verify(cardData != null && count != 0u))
				return;

			AddToBar(TotalsBar, cardData, (int)count);

			// Clamps the cost into the mana bar range: cost 0 maps to index 0, and a cost above
			// ManaBars.Length lands in the last bar.
			int manaCost = XMath.Clamp(cardData.ConvertedManaCost, 1, ManaBars.Length) - 1;
			AddToBar(ManaBars[manaCost], cardData, (int)count);

			// Card types other than these four count only towards the totals bar and the mana
			// bars.
			switch (cardData.type)
			{
				case CardType.Creature:
					AddToBar(CreatureBar, cardData, (int)count);
					break;

				case CardType.Spell:
					AddToBar(SpellBar, cardData, (int)count);
					break;

				case CardType.LaneEnchantment:
					AddToBar(EnchantmentBar, cardData, (int)count);
					break;

				case CardType.Artifact:
					AddToBar(ArtifactBar, cardData, (int)count);
					break;
			}

			cardList.AddCard(cardData.guid, count, 0);
		}

		public void Remove(CardData cardData, uint count)
		{
			if (!XDebug.Verify(cardData != null && count != 0u))
				return;

			// Removal reuses AddToBar with a negated count, and each bar stops its own count at
			// zero.
			int countInt = -(int)count;
			AddToBar(TotalsBar, cardData, countInt);

			int manaCost = XMath.Clamp(cardData.ConvertedManaCost, 1, ManaBars.Length) - 1;
			AddToBar(ManaBars[manaCost], cardData, countInt);

			switch (cardData.type)
			{
				case CardType.Creature:
					AddToBar(CreatureBar, cardData, countInt);
					break;

				case CardType.Spell:
					AddToBar(SpellBar, cardData, countInt);
					break;

				case CardType.LaneEnchantment:
					AddToBar(EnchantmentBar, cardData, countInt);
					break;

				case CardType.Artifact:
					AddToBar(ArtifactBar, cardData, countInt);
					break;
			}

			cardList.RemoveCard(cardData.guid, count);
		}

		/// <summary>
		/// MaxValue only grows here, so removing cards never shrinks the scale. It returns to
		/// DefaultMaxValue only through Clear.
		/// </summary>
		private void AddToBar(CardHistogramBar bar, CardData cardData, int count)
		{
			bar.Add(cardData, count);
			if(bar.Count > MaxValue)
			{
				MaxValue = bar.Count;
			}
		}
	}

}
