/*
 * Fills a text tooltip with a title, converted markup text and an optional icon, then measures and
 * positions it within a vertical layout. The static helpers turn a CardData into a display-only
 * card and render its face into a RawImage. instantiateCard creates the card, and initCard sets it
 * up under a parent with reveal state and stat texts. renderCard then runs as a coroutine: it
 * waits until frame end, copies the face imposter texture and hides the card.
 */
using System.Text;
using UnityEngine;
using TMPro;
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;
using static BrisaTec.Util.MonoBehaviourUtil;
using static BrisaTec.Util.XDebug;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class CardTooltip : MonoBehaviour, ICardTooltip
	{
		public LayoutElement LayoutElement;
		public TMP_Text Title;
		public TMP_Text Text;
		public RectTransform IconPanel;
		public Image Icon;

		static Color orange = new Color32 (160, 54, 0, 255);

		/// <summary>
		/// Palette passed to the markup conversion in Init.
		/// </summary>
		public Color[] colors = { Color.black, new Color32 (237, 147, 0, 255) };

		/// <summary>
		/// Set by Init; CalculateHeight subtracts the icon panel width only while this is true.
		/// </summary>
		private bool hasGutter;

		public void Init (string title, string text, Sprite icon, bool iconGutter = true)
		{
			if (!string.IsNullOrEmpty (title))
				if (Verify (Title != null, new ParamGuard ()))
					Title.text = title;

			if (Verify (Text != null, new ParamGuard ())) {
				Text.text = Localization.ConvertTypogenicMarkupToTextMeshProMarkup (text, colors);
			}
			hasGutter = iconGutter;
			if (IconPanel != null) {
				if (hasGutter) {
					if (Icon != null) {
						if (icon != null) {
							Icon.SetGameObjectActive (true);
							Icon.sprite = icon;
						}
						else
							Icon.SetGameObjectActive (false);
					}
				}
				else {
					// Without a gutter the icon panel is hidden, so an icon passed here could not
					// be shown.
					Verify (icon == null, new ParamGuard ());
					IconPanel.gameObject.SetActive (false);
				}
			}
		}

		public void Init (SCardAbility ability, bool iconGutter = true)
		{
			var title = new StringBuilder ();
			CardAbilities.BuildAbilityName (title, ability);

			var actContext = new SActivationContext { Ability = ability.Clone (false) };

			var tooltip = Localization.Get (ability.Data.tooltip);
			if (!string.IsNullOrEmpty (tooltip)) {
				// Each ability value fills one format slot, and a value whose evaluation throws
				// becomes an empty string. For example, values 3 and a failing one turn "{0}
				// damage, {1}" into "3 damage, ".
				var values = new object[ability.Values.Length];
				for (var i = 0; i < ability.Values.Length; i++)
					try {
						values [i] = ability.Values [i].EvaluateLong (ref actContext);
					}
					catch {
						values [i] = string.Empty;
					}
				tooltip = string.Format (tooltip, values);
			}

			Init (title.ToString (), tooltip, CardAbilities.GetAbilityIcon (ability.Data, true), iconGutter);
		}

		public float CalculateHeight (float width)
		{
			if (hasGutter && IconPanel != null) {
				var iconLayoutElement = IconPanel.GetComponent<LayoutElement> ();
				if (iconLayoutElement != null)
					width -= iconLayoutElement.preferredWidth;
			}
			var height = 0f;
			if (Text != null) {
				var tractRect = Text.GetComponent<RectTransform> ();
				// Padding comes from the text rect's offsets to its parent; offsets of 10 at top
				// and bottom add 20 to the height.
				var tractVertical = tractRect.offsetMin.y.Abs () + tractRect.offsetMax.y.Abs ();
				var tractHorizontal = tractRect.offsetMin.x.Abs () + tractRect.offsetMax.x.Abs ();
				height += tractVertical;
				// Text width never drops below 100. For example, width 300 with a 60-wide icon
				// panel and 20 horizontal padding lays the text out at 220.
				width = (width - tractHorizontal).Max (100);
				height += Text.GetPreferredValues (width, float.MaxValue).y;
			}

			return height;
		}

		public void SetPositionAndHeight (float ypos, float height)
		{
			if (Verify (LayoutElement != null, new ParamGuard ()))
				LayoutElement.preferredHeight = LayoutElement.minHeight = height;

			var rect = GetComponent<RectTransform> ();
			if (Verify (rect != null, new ParamGuard ())) {
				rect.SetSizeWithCurrentAnchors (RectTransform.Axis.Vertical, height);
				rect.localPosition = new Vector2 (rect.localPosition.x, -ypos);
			}
		}

		public void Destroy ()
		{
			UnityEngine.Object.Destroy (gameObject);
		}

		public static BaseCard instantiateCard (CardData cardData)
		{
			if (cardData.UsePathCard)
				return PathCard.Instantiate ();
			return Card.Instantiate (cardData);
		}
		public static void PositionCardForRender (BaseCard card)
		{
		}

		public static void initCard (Transform parent, BaseCard baseCard, CardData carddata)
		{
			var card = baseCard as Card;

			baseCard.transform.SetParent (parent);
			baseCard.Init (IID.Invalid, carddata, 0, CardFlags.None, false);
			PositionCardForRender (baseCard);
			baseCard.SetDisplayOnly (null);
			if (card != null) {
				var noReveal = (uint)0xffff;
				card.SetReveal (noReveal, noReveal, false);
				card.BurnState = carddata.IsBurnable ? BurnState.Available : BurnState.Unburnable;
			}
			baseCard.CardFlags = CardFlags.None;
			baseCard.Setup (null);
			// The face stays disabled until renderCard enables it for the imposter capture.
			baseCard.IsFaceDisabled = true;
			baseCard.UpdateFaceActive ();

			if (card != null) {
				if (card.CardType == CardType.Creature) {
					card.SetAttackText (carddata.VariableAttack ? "*" : carddata.attack.ToString ());
					card.SetHealthText (carddata.VariableHealth ? "*" : carddata.health.ToString ());
				}
				card.SetManaCostText (carddata.VariableCost ? "*" : carddata.ClearCost.ToString ());
			}
		}

		public static IEnumerator renderCard (UnityEngine.UI.RawImage image, BaseCard card, Action callback = null)
		{
			// we need to wait a bit so everything actually updates
			if (!Verify (card != null && card.FaceImposter != null, new ParamGuard ()))
				yield break;
			// Waiting for end of frame lets the card's setup take effect before capture. The next
			// check covers the image or card being destroyed in the meantime.
			yield return new WaitForEndOfFrame ();

			if (image == null || card == null || card.gameObject == null)
				yield break;

			card.IsFaceDisabled = false;
			card.EnableFaceImposter (true, BaseCard.ImposterRenderMode.ScreenSpace);

			if (Verify (card.FaceImposter != null && card.FaceImposter.material != null && card.FaceImposter.material.mainTexture != null, new ParamGuard ())) {
				// The image's previous texture is destroyed before replacement, and afterwards the
				// card is hidden because only its rendered face is shown.
				if (image.texture != null)
					UnityEngine.Object.Destroy (image.texture);
				image.texture = card.FaceImposter.material.mainTexture;
				image.enabled = true;
				card.gameObject.SetActive (false);
			}

			// The callback runs whether or not the texture was copied, but not when the method
			// exited early.
			if (callback != null)
				callback ();
		}
	}
}
