/*
 * Draws one histogram bar as a stack of colored segments, one per mana type. Each segment is sized
 * by its share of the bar's count divided by the owning CardHistogram's MaxValue. Add updates the
 * count label, spreads the count over the mana types the card pays, restacks the segments and
 * records the card in the bar's own CardList. The hover tooltip shows that list beside the
 * histogram's full list. Background is looked up in Awake, and the sizing methods read it.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class CardHistogramBar : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
	{
		/// <summary>
		/// Count is a float because a card with several mana types splits its count between
		/// segments.
		/// </summary>
		private class ColorSegment
		{
			public RectTransform Segment;
			public float Count;
			public ColorSegment(RectTransform segment) { Segment = segment; }
		}

		private Dictionary<ManaType, ColorSegment> manaTypeToSegment = new Dictionary<ManaType, ColorSegment>();
		private CardList cardList = new CardList();

		private RectTransform Background;
		public CardHistogram CardHistogram;
		public Text CountText;
		public CardHistogramTooltipBase TooltipPrefab;

		public int Count { get; private set; }
		public string TooltipLabel { get; set; }
		public CardList CardList { get => cardList; }

		#region Behaviour Functions
		void Awake()
		{
			Background = GetComponent<RectTransform>();
		}

		void Start()
		{
			if (Count > 0)
				return;

			if (XDebug.Verify(CountText != null))
			{
				CountText.gameObject.SetActive(false);
			}
		}
		#endregion

		#region Public Methods
		public void Clear()
		{
			foreach (var i in manaTypeToSegment)
			{
				var colorSeg = i.Value;
				if(XDebug.Verify(colorSeg != null && colorSeg.Segment != null))
				{
					Destroy(colorSeg.Segment.gameObject);
				}
			}

			manaTypeToSegment.Clear();
			Count = 0;
			CountText.gameObject.SetActive(false);

			cardList.Clear();
		}

		public void Add(CardData cardData, int count)
		{
			// A removal larger than Count is cut to what remains. With Count 2 and count -5, count
			// becomes -2 and Count ends at 0. If Count is already 0, nothing changes.
			if (!XDebug.Verify(Count + count >= 0))
			{
				count = -Count;
				if (count == 0)
					return;
			}

			Count += count;
			if (XDebug.Verify(CountText != null))
			{
				CountText.gameObject.SetActive(Count > 0);
				CountText.text = Count.ToString();
			}

			// Example: a card that pays in two mana types, added 3 times, gives each of those
			// segments 1.5. A card with no positive cost in any type raises Count but grows no
			// segment.
			int nonZeroCostColorsCount = 0;
			for (int c = 0; c < ManaTypes.ManaTypeCount; ++c)
			{
				if (cardData.GetCost(c) > 0)
					nonZeroCostColorsCount++;
			}

			for (int c = 0; c < ManaTypes.ManaTypeCount; ++c)
			{
				if (cardData.GetCost(c) > 0)
					increment((ManaType)c, (nonZeroCostColorsCount != 0 ? ((1f / nonZeroCostColorsCount) * count) : 1f));
			}

			UpdatePositions();

			if (count > 0)
			{
				cardList.AddCard(cardData.guid, (uint)count, 0);
			}
			else
			{
				cardList.RemoveCard(cardData.guid, (uint)-count);
			}
		}

#endregion

#region Private Methods
		private void increment(ManaType manaType, float count)
		{
			ColorSegment colorSeg;
			if (!manaTypeToSegment.TryGetValue(manaType, out colorSeg))
			{
				var prefabs = GameDatabase.Instance.prefabs.CardHistogramColorSegments;
				if (XDebug.Verify(prefabs.IsValidIdx((int)manaType)))
				{
					var prefab = prefabs[(int)manaType];
					// Segments are created on first use and parented to the bar's own rect. The
					// Clear segment is made the first sibling, so it is drawn behind the others.
					var go = Instantiate(prefab, Background, false);

					if (manaType == ManaType.Clear)
					{
						go.SetAsFirstSibling();
					}

					colorSeg = new ColorSegment(go);
					manaTypeToSegment[manaType] = colorSeg;
				}
			}

			colorSeg.Count += count;

			float w = Background.rect.width;
			float h = Background.rect.height - (CountText != null ? CountText.GetComponent<RectTransform>().rect.width : 0);

			// Height is Count / MaxValue, clamped to 0..1, times the usable height. For example,
			// Count 10 against MaxValue 40 on a bar 200 tall gives 50.
			colorSeg.Segment.sizeDelta = new Vector2(w - CardHistogram.BarPadding, XMath.Clamp(colorSeg.Count / CardHistogram.MaxValue, 0f, 1f) * h);
		}

		public void OnMaxValueChanged(float newMaxValue)
		{
			float w = Background.rect.width;
			float h = Background.rect.height;

			foreach (var i in manaTypeToSegment.Values)
			{
				i.Segment.sizeDelta = new Vector2(w - CardHistogram.BarPadding, XMath.Clamp(i.Count / CardHistogram.MaxValue, 0f, 1f) * h);
			}

			UpdatePositions();
		}

		/// <summary>
		/// Stacks segments from y = 0 upward in mana type order, each starting where the previous
		/// one ended. After the loop, the Clear segment is placed again at the running offset, so
		/// its final position follows all the others.
		/// </summary>
		private void UpdatePositions()
		{
			float w = Background.rect.width;
			float h = Background.rect.height;

			float y = 0;
			for (int c = 0; c < ManaTypes.ManaTypeCount; ++c)
			{
				ColorSegment colorSeg;
				if (manaTypeToSegment.TryGetValue((ManaType)c, out colorSeg))
				{
					colorSeg.Segment.anchoredPosition = new Vector2(0, y);
					colorSeg.Segment.sizeDelta = new Vector2(w - CardHistogram.BarPadding, XMath.Clamp(colorSeg.Count / CardHistogram.MaxValue, 0f, 1f) * h);

					y += colorSeg.Segment.sizeDelta.y;
				}
			}

			ColorSegment cr;
			if (manaTypeToSegment.TryGetValue(ManaType.Clear, out cr))
			{
				cr.Segment.anchoredPosition = new Vector2(0, y);
				cr.Segment.sizeDelta = new Vector2(w - CardHistogram.BarPadding, XMath.Clamp(cr.Count / CardHistogram.MaxValue, 0f, 1f) * h);

				y += cr.Segment.sizeDelta.y;
			}
		}

		public void OnRectTransformDimensionsChange()
		{
			// Background is assigned only in Awake, so layout callbacks that arrive earlier are
			// ignored.
			if(Background != null)
			{
				UpdatePositions();
			}
		}
		#endregion

		public void OnPointerEnter(PointerEventData eventData)
		{
			if (XDebug.Verify(CardHistogram != null && TooltipPrefab != null))
			{
				// Centres the tooltip on the bar: it shifts left by half the bar's width and half
				// the tooltip's computed width, then adds a fixed bias.
				float offset = 0;

				var rectTransform = GetComponent<RectTransform>();
				if (XDebug.Verify(rectTransform != null))
					offset -= rectTransform.rect.width / 2;

				offset += CardHistogramTooltipBase.XBias;
				offset -= CardHistogramTooltipBase.CalculateWidth(TooltipPrefab, CardHistogram.CardList, cardList) / 2;

				var pos = new Vector3(offset, 0, -1f);
				TooltipManager<UITooltip>.ShowTooltip(transform.parent.gameObject, pos, TooltipPrefab, t =>
				{
					var tooltip = t as CardHistogramTooltipBase;
					if (XDebug.Verify(tooltip != null))
					{
						tooltip.Init(CardHistogram.CardList, cardList, TooltipLabel);
					}
					return true;
				});
			}
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			if (CardHistogram != null)
			{
				TooltipManager<UITooltip>.HideTooltip(transform.parent.gameObject);
			}
		}
	}
}
