/*
 * Adds hover tooltips, sounds and on/off colors to a Toggle on the same object. Pointer enter
 * plays the hover sound and shows a localized tooltip offset by TooltipBias, and pointer exit
 * hides it. Pressing and clicking play their own sounds. Value changes recolor Text with four
 * corner colors and Image with a single color.
 */
namespace BrisaTec.Util
{
	using UnityEngine;
	using Caldavo;
	using UnityEngine.EventSystems;
	using UnityEngine.UI;
	using BrisaTec.Ccg;

	public class ToggleExtender : MonoBehaviour,
		IPointerEnterHandler,
		IPointerExitHandler,
		IPointerClickHandler,
		IPointerDownHandler
	{
		public string MouseOverString;
		public MonoBehaviour Text;
		public Image Image;
		public Vector2 TooltipBias = new Vector2(0, 30);

		public Color OnColorTopLeft = Color.white;
		public Color OnColorTopRight = Color.white;
		public Color OnColorBottomLeft = Color.white;
		public Color OnColorBottomRight = Color.white;

		public Color OffColorTopLeft = Color.white;
		public Color OffColorTopRight = Color.white;
		public Color OffColorBottomLeft = Color.white;
		public Color OffColorBottomRight = Color.white;

		private Toggle toggle = null;
		public MObject HoverSound;
		public MObject PressSound;
		public MObject ToggleOnSound;
		public MObject ToggleOffSound;

		private void Start()
		{
			toggle = gameObject.GetComponent<Toggle>();
			if (XDebug.Verify(toggle != null))
			{ 
				// The listener is registered only when Text or Image is set. The direct call then
				// applies the colors that match the starting state.
				if (this.Text || this.Image)
				{
					toggle.onValueChanged.AddListener(onValueChangedCallback);
					onValueChangedCallback(toggle.isOn);
				}
			}
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			HoverSound?.Play2D();

			// A tooltip is shown only for a non-empty key; OnPointerExit checks the same
			// condition, so every hide pairs with a show.
			if (!string.IsNullOrEmpty(MouseOverString))
			{
				TooltipManager<UITooltip>.ShowTooltip(
					gameObject,
					TooltipBias,
					tooltip => tooltip.SetValues(Localization.Get(MouseOverString), TextAnchor.MiddleCenter));
			}
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			if (!string.IsNullOrEmpty(MouseOverString))
			{
				TooltipManager<UITooltip>.HideTooltip(gameObject);
			}
		}

		public void OnPointerDown(PointerEventData eventData)
		{
			PressSound?.Play2D();
		}

		public void OnPointerClick(PointerEventData eventData)
		{
			// The sound is chosen from the toggle's isOn at click time, using the toggle fetched
			// in Start.
			if (toggle.isOn)
			{
				ToggleOnSound?.Play2D();
			}
			else
			{
				ToggleOffSound?.Play2D();
			}
		}

		/// <summary>
		/// The color choice reads toggle.isOn rather than the value parameter.
		/// </summary>
		private void onValueChangedCallback(bool value)
		{
			if (toggle != null)
			{
				if (toggle.isOn)
				{
					if (Text != null)
					{
						UITextUtility.SetTextColor(Text.gameObject, OnColorTopLeft, OnColorTopRight, OnColorBottomLeft, OnColorBottomRight);
					}

					if (Image != null)
					{
						// Image takes one color, so only the top-left color is used for it.
						Image.color = OnColorTopLeft;
					}
				}
				else
				{
					if (Text != null)
					{
						UITextUtility.SetTextColor(Text.gameObject, OffColorTopLeft, OffColorTopRight, OffColorBottomLeft, OffColorBottomRight);
					}


					if (Image != null)
					{
						Image.color = OffColorTopLeft;
					}
				}
			}
		}
	}
}
