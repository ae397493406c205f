/*
 * Shows a localized hint about burning when the pointer rests over the mana bar, and hides it when
 * the pointer leaves. `Init` must run first: it stores the bar and enables hit-testing only for
 * the front player.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
	public class ManaBarTooltip : MonoBehaviour,
		IPointerEnterHandler, IPointerExitHandler // implemented via OnPointerEnter|Exit
	{
		// Fields
		public TouchableGraphic touchable;
		public Vector3 Bias;

		// Locals
		private ManaBarBase ManaBar;

		public void Init(ManaBarBase manaBar)
		{
			ManaBar = manaBar;

			if (XDebug.Verify(touchable != null))
			{
				touchable.SetVisible(false);
				// Only the front player's bar receives pointer events, so the hint is never raised
				// over other players' bars.
				touchable.raycastTarget = manaBar.Owner.IsFrontPlayer;
			}
		}

		public void EnableRaycast(bool value)
		{
			if (XDebug.Verify(touchable != null))
			{
				touchable.raycastTarget = value;
			}
		}

		public void OnPointerEnter(PointerEventData data)
		{
			if (!XDebug.Verify(ManaBar != null))
			{
				return;
			}

			// Returns while the bar is being dragged, so no tooltip pops up during a drag.
			if (!XDebug.Verify(!ManaBar.IsDragging))
			{
				return;
			}

			TooltipManager<UITooltip>.ShowTooltip(
				gameObject,
				Bias,
				tooltip =>
				{
					// Evaluated when the tooltip is built, so the text reflects `CanBurn` at hover
					// time.
					string text = ManaBar.Owner.CanBurn
						? "ManaBarTooltip_CanBurn"
						: "ManaBarTooltip_AlreadyBurned";

					return tooltip.SetValues(Localization.Get(text), TextAnchor.MiddleCenter);
				});
		}

		public void OnPointerExit(PointerEventData data)
		{
			// Skips hiding when the game is not valid, because the tooltip system may no longer be
			// usable then.
			if (!GameController.IsGameValid)
			{
				return;
			}

			TooltipManager<UITooltip>.HideTooltip(gameObject);
		}
	}
}
