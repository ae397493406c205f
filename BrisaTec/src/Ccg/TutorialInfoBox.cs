/*
 * A tutorial text panel whose text, alignment and arrow pointers are looked up on child objects on
 * each call rather than cached. Its visibility fades through a LerpToggleCanvasGroup on the same
 * object. Show restarts from hidden and fades in, optionally after a delay. Hide fades out and
 * then runs its callback, or runs it at once if already off. Text passes through
 * TutorialController.ConvertToRichText when set.
 */
using System;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class TutorialInfoBox : MonoBehaviour
	{

		void Awake()
		{
		}

		void Start()
		{
		
		}

		/// <summary>
		/// Turns on exactly one arrow for each direction, or none; a value with no case leaves the
		/// arrows as they were.
		/// </summary>
		public void SetActiveArrows(TutorialHintInfoArrow arrowDir)
		{
			switch (arrowDir)
			{
				case TutorialHintInfoArrow.None:
					SetActiveArrows(false, false, false, false);
					break;
				case TutorialHintInfoArrow.Up:
					SetActiveArrows(true, false, false, false);
					break;
				case TutorialHintInfoArrow.Down:
					SetActiveArrows(false, true, false, false);
					break;
				case TutorialHintInfoArrow.Left:
					SetActiveArrows(false, false, true, false);
					break;
				case TutorialHintInfoArrow.Right:
					SetActiveArrows(false, false, false, true);
					break;
			}
		}

		public void SetActiveArrows(bool upArrow, bool downArrow, bool leftArrow, bool rightArrow)
		{
			// Needs a direct child "Layout" holding four direct children with these names; if one
			// is missing, Find returns null and SetActive throws.
			Transform hierarchy = transform.Find("Layout");
			Transform upArrowTransform = hierarchy.Find("ArrowUp");
			Transform downArrowTransform = hierarchy.Find("ArrowDown");
			Transform leftArrowTransform = hierarchy.Find("ArrowLeft");
			Transform rightArrowTransform = hierarchy.Find("ArrowRight");

			upArrowTransform.gameObject.SetActive(upArrow);
			downArrowTransform.gameObject.SetActive(downArrow);
			leftArrowTransform.gameObject.SetActive(leftArrow);
			rightArrowTransform.gameObject.SetActive(rightArrow);
		}

		public void Show(float delay = 0f)
		{
			LerpToggleCanvasGroup lerpToggle = GetComponent<LerpToggleCanvasGroup>();
			if (XDebug.Verify(lerpToggle != null))
			{
				// Snapping to 0 first makes every Show replay the fade from fully hidden, even
				// when already visible.
				lerpToggle.SnapTo(0f);
				// Only an exact 0 skips the delay.
				if (delay == 0f)
				{
					lerpToggle.IsOn = true;
				}
				else
				{
					lerpToggle.DoAfterDelay(delay, () => { lerpToggle.IsOn = true; });
				}
			}
		}

		public void Hide(Action onComplete = null)
		{
			LerpToggleCanvasGroup lerpToggle = GetComponent<LerpToggleCanvasGroup>();
			if (XDebug.Verify(lerpToggle != null))
			{
				// When already off, the callback runs synchronously instead of waiting for a fade.
				if (lerpToggle.IsOn)
				{
					lerpToggle.SetIsOnWithComplete(false,
						(s, a) =>
						{
							onComplete?.Invoke();
						}
					);
				}
				else
				{
					onComplete?.Invoke();
				}
			}
		}

		/// <summary>
		/// Collapses the nine anchors to their horizontal part, so UpperRight reads as Right and
		/// the setter writes back MiddleRight; vertical placement is lost on a round trip.
		/// </summary>
		public TextAlignment Alignment
		{
			get
			{
				Text text = GetComponentInChildren<Text>();
				if (XDebug.Verify(text != null))
				{
					switch (text.alignment)
					{
						case TextAnchor.LowerLeft:
						case TextAnchor.MiddleLeft:
						case TextAnchor.UpperLeft:
							return TextAlignment.Left;
						case TextAnchor.LowerCenter:
						case TextAnchor.MiddleCenter:
						case TextAnchor.UpperCenter:
							return TextAlignment.Center;
						case TextAnchor.LowerRight:
						case TextAnchor.MiddleRight:
						case TextAnchor.UpperRight:
							return TextAlignment.Right;
					}
				}
				// Used when no Text child exists or the anchor matched no case.
				return TextAlignment.Center;
			}
			set
			{
				Text text = GetComponentInChildren<Text>();
				if (XDebug.Verify(text != null))
				{
					switch (value)
					{
						case TextAlignment.Left:
							text.alignment = TextAnchor.MiddleLeft;
							break;
						case TextAlignment.Center:
							text.alignment = TextAnchor.MiddleCenter;
							break;
						case TextAlignment.Right:
							text.alignment = TextAnchor.MiddleRight;
							break;
					}
				}
			}
		}

		/// <summary>
		/// The getter returns the converted rich text, not the string passed to the setter.
		/// </summary>
		public string Text
		{
			get
			{
				Text text = GetComponentInChildren<Text>();
				if (XDebug.Verify(text != null))
				{
					return text.text;
				}
				return string.Empty;
			}
			set
			{
				Text text = GetComponentInChildren<Text>();
				if (XDebug.Verify(text != null))
				{
					text.text = TutorialController.ConvertToRichText(value);
				}
			}
		}
	}
}
