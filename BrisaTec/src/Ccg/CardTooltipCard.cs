/*
 * Shows a card as a tooltip by building a display-only card under this object and rendering its
 * face into the RawImage through CardTooltip's helpers. The image stays hidden until the render
 * coroutine sets its texture. That texture is destroyed along with the object, and the reported
 * height is just this rect's current height.
 */
using System;
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using static BrisaTec.Util.XDebug;
using UnityEngine.UI;
namespace BrisaTec.Ccg
{
	public class CardTooltipCard : MonoBehaviour, ICardTooltip
	{

		public RawImage Image;
		public LayoutElement LayoutElement;

		public void Init (CardData carddata)
		{
			if (!Verify (carddata != null && Image != null, new ParamGuard ()))
				return;

			// Stays hidden until renderCard assigns the face texture and enables it.
			Image.enabled = false;
			var card = CardTooltip.instantiateCard (carddata);
			if (!Verify (card != null, new ParamGuard ()))
				return;

			CardTooltip.initCard (transform, card, carddata);
			this.SafeStartSingleCoroutine (ref renderCardCoroutine, CardTooltip.renderCard (Image, card));
		}

		Coroutine renderCardCoroutine;

		private void OnDestroy ()
		{
			// Textures that renderCard assigns belong to this image, so they are destroyed here.
			if (Image != null && Image.texture != null) {
				UnityEngine.Object.Destroy (Image.texture);
				Image.texture = null;
			}
		}

		public float CalculateHeight (float width)
		{
			var height = 0f;

			var imageRect = GetComponent<RectTransform> ();
			if (imageRect != null)
				height += imageRect.rect.height;

			return height;
		}

		public void SetPositionAndHeight (float ypos, float height)
		{
			if (Verify (LayoutElement != null, new ParamGuard ()))
				LayoutElement.preferredHeight = LayoutElement.minHeight = height;

			var rect = GetComponent<RectTransform> ();
			if (Verify (rect != null, new ParamGuard ()))
				rect.localPosition = new Vector2 (rect.localPosition.x, -ypos);
		}

		public void Destroy ()
		{
			UnityEngine.Object.Destroy (gameObject);
		}
	}
}
