/*
 * Draws one cost-curve bar as stacked mana-color segments, scaled against the owning
 * CardHistogramCostCurve's MaxValue and BarPadding. Init must run first, because it links the
 * curve and clears the bar. Without a curve, increment and UpdatePositions do nothing, so Add
 * changes only Count and the label. Unlike CardHistogramBar, this bar keeps no card list and has
 * no tooltip.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class CardHistogramCostCurveBar : MonoBehaviour
	{
		private class ColorSegment
		{
			public RectTransform Segment;
			public float Count;
			public ColorSegment(RectTransform segment) { Segment = segment; }
		}

		private Dictionary<ManaType, ColorSegment> manaTypeToSegment = new Dictionary<ManaType, ColorSegment>();

		public RectTransform Background;
		public Text CountText;

		public CardHistogramCostCurve Curve { get; private set; }
		public int Count { get; private set; }

		#region Public Methods
		/// <summary>
		/// The curve calls this on every refill, so Clear also removes the segments left from a
		/// previous fill.
		/// </summary>
		public void Init(CardHistogramCostCurve curve)
		{
			XDebug.Verify(curve != null);
			Curve = curve;
			Clear();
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

		public void Clear()
		{
			foreach (var i in manaTypeToSegment)
			{
				var colorSeg = i.Value;
				if (XDebug.Verify(colorSeg != null && colorSeg.Segment != null))
				{
					Destroy(colorSeg.Segment.gameObject);
				}
			}

			manaTypeToSegment.Clear();
			Count = 0;
			CountText.gameObject.SetActive(false);
		}

		public void Add(CardData cardData, int count)
		{
			// A removal past zero is cut to the remaining count. For example, Count 1 with count
			// -3 ends at 0.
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

			// Each paid mana type gets an equal share of count. For example, a card with three
			// mana types added twice gives each segment 2/3.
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
		}
		#endregion

		#region Private Methods
		private void increment(ManaType manaType, float count)
		{
			if (Curve == null)
				return;

			ColorSegment colorSeg;
			if (!manaTypeToSegment.TryGetValue(manaType, out colorSeg))
			{
				var prefabs = GameDatabase.Instance.prefabs.CardHistogramColorSegments;
				if (XDebug.Verify(prefabs.IsValidIdx((int)manaType)))
				{
					var prefab = prefabs[(int)manaType];
					var go = Instantiate(prefab, Background, false);

					// The Clear segment is made the first sibling, so it is drawn behind the
					// others.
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
			// The count label's rect width is taken off the available height before scaling.
			float h = Background.rect.height - (CountText != null ? CountText.GetComponent<RectTransform>().rect.width : 0);

			colorSeg.Segment.sizeDelta = new Vector2(w - Curve.BarPadding, XMath.Clamp(colorSeg.Count / Curve.MaxValue, 0f, 1f) * h);
		}

		public void OnMaxValueChanged(float newMaxValue)
		{
			float w = Background.rect.width;
			float h = Background.rect.height;

			foreach (var i in manaTypeToSegment.Values)
			{
				i.Segment.sizeDelta = new Vector2(w - Curve.BarPadding, XMath.Clamp(i.Count / Curve.MaxValue, 0f, 1f) * h);
			}

			UpdatePositions();
		}

		/// <summary>
		/// Restacks from y = 0 in mana type order, so each segment starts at the top of the one
		/// before. The Clear segment is moved after the loop to the final offset.
		/// </summary>
		private void UpdatePositions()
		{
			if (Curve == null)
				return;

			float w = Background.rect.width;
			float h = Background.rect.height;

			float y = 0;
			for (int c = 0; c < ManaTypes.ManaTypeCount; ++c)
			{
				ColorSegment colorSeg;
				if (manaTypeToSegment.TryGetValue((ManaType)c, out colorSeg))
				{
					colorSeg.Segment.anchoredPosition = new Vector2(0, y);
					colorSeg.Segment.sizeDelta = new Vector2(w - Curve.BarPadding, XMath.Clamp(colorSeg.Count / Curve.MaxValue, 0f, 1f) * h);

					y += colorSeg.Segment.sizeDelta.y;
				}
			}

			ColorSegment cr;
			if (manaTypeToSegment.TryGetValue(ManaType.Clear, out cr))
			{
				cr.Segment.anchoredPosition = new Vector2(0, y);
				cr.Segment.sizeDelta = new Vector2(w - Curve.BarPadding, XMath.Clamp(cr.Count / Curve.MaxValue, 0f, 1f) * h);

				y += cr.Segment.sizeDelta.y;
			}
		}

		/// <summary>
		/// Ignored until Init has linked a curve, because sizing reads the curve's MaxValue and
		/// BarPadding.
		/// </summary>
		public void OnRectTransformDimensionsChange()
		{
			if (Curve != null)
			{
				UpdatePositions();
			}
		}
		#endregion
	}
}
