/*
 * Shows a tooltip panel of modifier text rows. In full-zoom mode, clicking a row that links to a
 * card renders that card as an image under the rows and grows the panel to fit it. Init clones the
 * template label once per extra modifier, stacks the rows downward and places both card images
 * below the last row. A row click loads the card data by GUID and starts a render coroutine. Its
 * completion callback then shows the image, enlarges the layout height, reveals the close footer
 * and asks the collection to resize. CalculateHeight and SetPositionAndHeight record bottomMargin
 * and closedHeight, which opening and closing a card reuse later.
 */
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Events;

namespace BrisaTec.Ccg
{
	public class CardTooltipModifiers : MonoBehaviour, ICardTooltip
	{
		public TMP_Text Title;
		public TMP_Text Text;
		public LayoutElement LayoutElement;
		public RawImage Card;
		public RawImage RelicCard;
		public Button Footer;
		/// <summary>
		/// Palette handed to the markup converter for every row's text.
		/// </summary>
		public Color[] colors = { Color.black, new Color32(242, 128, 0, 255), new Color32(0, 137, 215, 255) };

		private CardTooltipCollection tooltipCollection;
		/// <summary>
		/// Pairs of row text and linked card GUID; a row whose GUID is GUID.Invalid never becomes
		/// clickable.
		/// </summary>
		private List<STuple< string, GUID >> modifiers;
		/// <summary>
		/// GUID of the last requested card; the render callback and onClose look it up again to
		/// decide which image to act on.
		/// </summary>
		private GUID curguid;
		/// <summary>
		/// Card instances are created on the first click of each kind and reused for later clicks.
		/// </summary>
		private BaseCard curcard;
		private BaseCard curreliccard;
		private Coroutine renderCardCoroutine;
		/// <summary>
		/// Set only in CalculateHeight, so it stays zero if a card opens before that method has
		/// run.
		/// </summary>
		private float bottomMargin;
		/// <summary>
		/// Height from SetPositionAndHeight, restored when the card is closed.
		/// </summary>
		private float closedHeight;
		public static Color orange = new Color32(242, 128, 0, 255);
		public static Color blue = new Color32(0, 137, 215, 255);

		public void Init(CardTooltipCollection tooltipCollection, string title, List<STuple< string, GUID >> modifiers)
		{
			this.tooltipCollection = tooltipCollection;
			if (!string.IsNullOrEmpty(title) && XDebug.Verify(Title != null)) Title.text = title;
			this.modifiers = modifiers;

			if (XDebug.Verify(Text != null))
			{
				if (modifiers == null || modifiers.Count == 0)
				{
					Text.text = "";
				}
				else
				{
					// The first modifier reuses the template label itself; only the later ones are
					// clones.
					setText(tooltipCollection, Text, modifiers[0]);
					var rt = Text.GetComponent<RectTransform>();
					var y = rt.anchoredPosition.y;
					var h = rt.rect.height;
					for (var i = 1; i < modifiers.Count; ++i)
					{
						// Each row sits one template height lower. With y = -20 and h = 30, rows
						// land at -20, -50 and -80, and the card images at -110.
						y -= h;
						var rowText = Instantiate(Text, Text.transform.parent);
						setText(tooltipCollection, rowText, modifiers[i]);
						rt = rowText.GetComponent<RectTransform>();
						if (XDebug.Verify(rt != null)) rt.anchoredPosition = new Vector2(0, y);
					}
					// With a single modifier the loop never runs, so the images sit one row below
					// the template.
					if (XDebug.Verify(Card != null))
					{
						rt = Card.GetComponent<RectTransform>();
						rt.anchoredPosition = new Vector2(0, y - h);
					}
					if (XDebug.Verify(RelicCard != null))
					{
						rt = RelicCard.GetComponent<RectTransform>();
						rt.anchoredPosition = new Vector2(0, y - h);
					}
				}
			}

			// Both images stay hidden until a row is clicked and rendering completes.
			if (XDebug.Verify(Card != null)) MonoBehaviourUtil.SetGameObjectActive(Card, false);
			if (XDebug.Verify(RelicCard != null)) MonoBehaviourUtil.SetGameObjectActive(RelicCard, false);

			// button to close card
			if (XDebug.Verify(Footer != null))
			{
				MonoBehaviourUtil.SetGameObjectActive(Footer, false);
				// Clearing first keeps repeated Init calls from stacking close handlers.
				Footer.onClick.RemoveAllListeners();
				Footer.onClick.AddListener(onClose);
			}
		}

		private void setText(CardTooltipCollection tooltipCollection, TMP_Text label, STuple<string, GUID> item)
		{
			if (!XDebug.Verify(tooltipCollection != null && label != null && item.Item1 != null)) return;
			label.text = Localization.ConvertTypogenicMarkupToTextMeshProMarkup(item.Item1, colors);
			label.raycastTarget = false;
			// Rows stay non-raycast unless they carry a valid GUID and the collection is fully
			// zoomed.
			if (item.Item2 != GUID.Invalid && tooltipCollection.IsFullZoom)
			{
				label.raycastTarget = true;
				var handler = label.transform.GetComponent<XUIEventHandler>();
				if (XDebug.Verify(handler != null))
				{
					// Copying into a local makes the lambda capture this row's GUID.
					var guid = item.Item2;
					handler.OnClick = () => { onClickModifier(guid); };
				}
			}
		}

		private void onClickModifier(GUID guid)
		{
			var cardData = CardDatabase.Instance.GetCardData(guid);
			if (!XDebug.Verify(cardData != null)) return;
			// UsePathCard picks RelicCard and curreliccard; otherwise Card and curcard. The other
			// image is hidden first, so at most one shows.
			if (cardData.UsePathCard)
			{
				if (Card.gameObject.activeSelf) MonoBehaviourUtil.SetGameObjectActive(Card, false);
				var isActive = RelicCard.gameObject.activeSelf;
				// Clicking the row of the card already shown does nothing.
				if (curreliccard != null && isActive && curreliccard.CardData.guid == guid) return;
				if (curreliccard == null) curreliccard = CardTooltip.instantiateCard(cardData);
				CardTooltip.initCard(transform, curreliccard, cardData);
				curguid = guid;
				// Both branches share one coroutine handle.
				this.SafeStartSingleCoroutine(ref renderCardCoroutine, CardTooltip.renderCard(RelicCard, curreliccard, renderCompleteCallback));
			}
			else
			{
				if (RelicCard.gameObject.activeSelf) MonoBehaviourUtil.SetGameObjectActive(RelicCard, false);
				var isActive = Card.gameObject.activeSelf;
				if (curcard != null && isActive && curcard.CardData.guid == guid) return;
				if (curcard == null) curcard = CardTooltip.instantiateCard(cardData);
				CardTooltip.initCard(transform, curcard, cardData);
				curguid = guid;
				this.SafeStartSingleCoroutine(ref renderCardCoroutine, CardTooltip.renderCard(Card, curcard, renderCompleteCallback));
			}
		}

		private void renderCompleteCallback()
		{
			var cardData = CardDatabase.Instance.GetCardData(curguid);
			if (!XDebug.Verify(cardData != null)) return;

			bool isActive;
			if (cardData.UsePathCard)
			{
				if (!XDebug.Verify(RelicCard != null)) return;
				// Read before activation, so Resize is only requested when the image newly
				// appears, not when it switches cards.
				isActive = RelicCard.gameObject.activeSelf;
				MonoBehaviourUtil.SetGameObjectActive(RelicCard, true);
				if (XDebug.Verify(LayoutElement != null))
				{
					var rt = RelicCard.GetComponent<RectTransform>();
					// Offset of the image from the top plus its height plus the margin; with y =
					// -110, height 200 and margin 10 this gives 320.
					var height = XMath.Abs(rt.anchoredPosition.y) + rt.rect.height + bottomMargin;
					LayoutElement.preferredHeight = LayoutElement.minHeight = height;
				}
			}
			else
			{
				if (!XDebug.Verify(Card != null)) return;
				isActive = Card.gameObject.activeSelf;
				MonoBehaviourUtil.SetGameObjectActive(Card, true);
				if (XDebug.Verify(LayoutElement != null))
				{
					var rt = Card.GetComponent<RectTransform>();
					var height = XMath.Abs(rt.anchoredPosition.y) + rt.rect.height + bottomMargin;
					LayoutElement.preferredHeight = LayoutElement.minHeight = height;
				}
			}
			if (XDebug.Verify(Footer != null)) MonoBehaviourUtil.SetGameObjectActive(Footer, true);
			if (XDebug.Verify(tooltipCollection != null) && !isActive) tooltipCollection.Resize();
		}

		/// <summary>
		/// Restores the closed height, hides the image and footer and resizes the collection;
		/// curguid picks which image to hide.
		/// </summary>
		private void onClose()
		{
			var cardData = CardDatabase.Instance.GetCardData(curguid);
			if (!XDebug.Verify(cardData != null)) return;

			if (cardData.UsePathCard)
			{
				if (!XDebug.Verify(RelicCard != null)) return;
				if (XDebug.Verify(LayoutElement != null))
				{
					var rt = RelicCard.GetComponent<RectTransform>();
					LayoutElement.preferredHeight = LayoutElement.minHeight = closedHeight;
				}
				MonoBehaviourUtil.SetGameObjectActive(RelicCard, false);
			}
			else
			{
				if (!XDebug.Verify(Card != null)) return;
				if (XDebug.Verify(LayoutElement != null))
				{
					var rt = Card.GetComponent<RectTransform>();
					LayoutElement.preferredHeight = LayoutElement.minHeight = closedHeight;
				}
				MonoBehaviourUtil.SetGameObjectActive(Card, false);
			}
			if (XDebug.Verify(Footer != null)) MonoBehaviourUtil.SetGameObjectActive(Footer, false);
			if (XDebug.Verify(tooltipCollection != null)) tooltipCollection.Resize();
		}

		/// <summary>
		/// The height is the label's top offset plus the bottom margin, plus one row per modifier.
		/// With anchored y -20 and offsetMax.y -10 that base is 30. Returns 0 when Text is null.
		/// </summary>
		public float CalculateHeight(float width)
		{
			var height = 0f;
			if (Text != null)
			{
				var h = GetComponent<RectTransform>().rect.height;
				var rt = Text.GetComponent<RectTransform>();
				bottomMargin = XMath.Abs(rt.offsetMax.y);
				var y = XMath.Abs(rt.anchoredPosition.y) + bottomMargin;
				var x = XMath.Abs(rt.offsetMin.x) + XMath.Abs(rt.offsetMax.x);
				height += y;
				width = XMath.Max(width - x, 100f);
				var lh = rt.rect.height;
				// Adds one label height per modifier. With three modifiers and lh = 30 this adds
				// 90, and with none it adds 0.
				height += XMath.Max(0, modifiers?.Count ?? 0) * lh;
			}
			return height;
		}

		public void SetPositionAndHeight(float ypos, float height)
		{
			if (XDebug.Verify(LayoutElement != null))
			{
				LayoutElement.preferredHeight = LayoutElement.minHeight = height;
			}
			// Kept so onClose can shrink the panel back to this height.
			closedHeight = height;
			var rect = GetComponent<RectTransform>();
			if (XDebug.Verify(rect != null))
			{
				rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
				// ypos grows downward, so it is negated for local position.
				rect.localPosition = new Vector2(rect.localPosition.x, -ypos);
			}
		}

		public void Destroy()
		{
			// Removes the whole GameObject, not only this component.
			Destroy(gameObject);
		}
	}
}
