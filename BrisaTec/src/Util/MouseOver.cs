using UnityEngine;
using UnityEngine.EventSystems;
using System;
using BrisaTec.Ccg;

namespace BrisaTec.Util
{
	/// <summary>Simple label to use for pop-up mouse over tips and descriptions.
	/// This should go on a game object that also has a collider, in order to
	/// react to the mouse.
	/// </summary>
	public class MouseOver : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
	{
		/// <summary>
		/// Prefab for the tooltip panel
		/// </summary>
		public UITooltip Prefab;

		/// <summary>
		/// Should this string display in the tooltip box?
		/// </summary>
		public String MouseOverString;

		/// <summary>
		/// The offset from the top-left of this box to center the text in x,y
		/// </summary>
		public Vector3 Bias;

		public Action<UITooltip> PopulateValues;

		/// <inheritdoc />
		public void OnPointerEnter ( PointerEventData eventData )
		{
			if (Prefab != null)
			{
				// The callback returns true after the optional PopulateValues hook fills the
				// tooltip.
				TooltipManager<UITooltip>.ShowTooltip ( gameObject, Bias, Prefab, ( tooltip ) => {
					if (PopulateValues != null)
						PopulateValues ( tooltip );
					return true;
				} );
			}
			else
			{
				if (!String.IsNullOrEmpty ( MouseOverString ))
				{
					// MouseOverString is used as a localization key, not shown verbatim.
					TooltipManager<UITooltip>.ShowTooltip ( gameObject, Bias, tooltip => tooltip.SetValues ( Localization.Get ( MouseOverString ), TextAnchor.MiddleCenter ) );
				}
			}
		}

		/// <inheritdoc />
		public void OnPointerExit ( PointerEventData eventData )
		{
			// Hides only under the same conditions that could have shown a tooltip.
			if (Prefab != null || !String.IsNullOrEmpty ( MouseOverString ))
			{
				TooltipManager<UITooltip>.HideTooltip ( gameObject );
			}
		}
	}
}
