/*
 * Displays a player's current and maximum mana as a bubble with a ring around the maximum, and
 * shows a tooltip on hover. `SetCount` updates the numbers and plays an up or down effect when the
 * current mana changes. A change caused by a plain refresh gets no effect. `UpdateCanBurn` drives
 * an animator flag from the owner's turn and burn status.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class ManaBubble : MonoBehaviour,
		IPointerEnterHandler, IPointerExitHandler // implemented via OnPointerEnter|Exit
	{
		public Text Text;
		public Animator Animator;
		public TouchableGraphic touchable;
		public RectTransform MaxRing;
		public Text MaxText;
		public Vector3 Bias;

		private ManaBarBase manaBar;
		/// <summary>
		/// Last shown values. `SetCount` compares against `current` to pick the effect direction,
		/// and the tooltip formats both values.
		/// </summary>
		private int current;
		private int maximum;

		/// <summary>
		/// Ring widths in UI units; `SetCount` picks the wider one once the maximum needs two
		/// digits.
		/// </summary>
		private const float SingleDigitWidth = 30f;
		private const float DoubleDigitWidth = 45f;
		
		private static readonly int AnimatorParamCanBurn = Animator.StringToHash("CanBurn");

		public void Init(ManaBarBase manaBar)
		{
			this.manaBar = manaBar;

			current = 0;
			if (XDebug.Verify(Text != null))
			{
				Text.text = "0";
			}

			if (XDebug.Verify(touchable != null))
			{
				touchable.SetVisible(false);
				touchable.raycastTarget = manaBar.Owner.IsFrontPlayer;
			}

			if (XDebug.Verify(MaxRing != null))
			{
				// 3 player flip
				if (false == SceneSingleton<GameController>.Instance.IsFourPlayer &&
				    true == this.manaBar.Controller.IsBackPlayer)
				{
					MaxRing.anchoredPosition =
						new Vector2(MaxRing.anchoredPosition.x, Mathf.Abs(MaxRing.anchoredPosition.y));
				}

				MaxRing.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, SingleDigitWidth);
			}

			if (XDebug.Verify(MaxText != null))
			{
				MaxText.text = "0";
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
			if (!XDebug.Verify(manaBar != null))
			{
				return;
			}

			if (manaBar.IsDragging)
			{
				return;
			}

			TooltipManager<UITooltip>.ShowTooltip(
				gameObject,
				Bias,
				tooltip =>
				{
					// Formatted when the tooltip is built, so it shows the values from the latest
					// `SetCount`.
					string text = Localization.GetFormatted("ManaBubbleTooltipFmt", current, maximum);
					return tooltip.SetValues(text, TextAnchor.MiddleCenter);
				});
		}

		public void OnPointerExit(PointerEventData data)
		{
			if (!GameController.IsGameValid)
			{
				return;
			}

			TooltipManager<UITooltip>.HideTooltip(gameObject);
		}

		/// <summary>
		/// Plays an effect only if the value differs and the cause is not `Refresh`. For example,
		/// going from 3 to 5 after paying plays the up effect, while a refresh from 3 to 5 updates
		/// silently.
		/// </summary>
		public void SetCount(ManaBarBase.RefreshCause refreshCause, int curmana, int maxmana)
		{
			if (curmana != current && refreshCause != ManaBarBase.RefreshCause.Refresh)
			{
				playManaChangeFx(curmana > current);
			}

			current = curmana;
			maximum = maxmana;

			if (XDebug.Verify(Text != null))
			{
				Text.text = curmana.ToString();
			}

			if (XDebug.Verify(MaxRing != null))
			{
				// 3 player flip
				if (false == SceneSingleton<GameController>.Instance.IsFourPlayer &&
				    true == manaBar.Controller.IsBackPlayer)
				{
					MaxRing.anchoredPosition =
						new Vector2(MaxRing.anchoredPosition.x, Mathf.Abs(MaxRing.anchoredPosition.y));
				}

				// For example, a maximum of 10 exceeds 9 and widens the ring to 45, while 9 keeps
				// it at 30.
				MaxRing.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
					maxmana > 9 ? DoubleDigitWidth : SingleDigitWidth);
			}

			if (XDebug.Verify(MaxText != null))
			{
				MaxText.text = maxmana.ToString();
			}
		}

		public void UpdateCanBurn()
		{
			if (XDebug.Verify(Animator != null))
			{
				// The flag is true only on the owner's turn while the owner can still burn.
				Animator.SetBool(AnimatorParamCanBurn, manaBar.Owner.IsCurrentTurn && manaBar.Owner.CanBurn);
			}
		}

		/// <summary>
		/// `true` selects the mana-up effect prefab and `false` the mana-down one; both are played
		/// for the bar's owner.
		/// </summary>
		private void playManaChangeFx(bool upOrDown)
		{
			FxRoot prefab = upOrDown
				? GlobalSingleton<GameDatabase>.Instance.prefabs.ManaUpFx
				: GlobalSingleton<GameDatabase>.Instance.prefabs.ManaDownFx;

			FxParams fxParams = new FxParams(manaBar.Owner);
			FxRoot.PlayFromPrefab(prefab, fxParams);
		}
	}
}
