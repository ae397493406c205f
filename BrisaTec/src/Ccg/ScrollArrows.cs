/*
 * Drives a pair of page-scroll buttons for a ScrollRect and fades each one in or out with how far
 * the content has scrolled. Start wires each button's click to pageUp or pageDown and hooks
 * OnScroll to the ScrollRect's value changes, and both of those refresh visibility through
 * updateScrollButtonVisibility. A page press does not move the content directly. It computes a
 * velocity and hands it to the ScrollRect, so the page scroll plays out through the ScrollRect's
 * own movement.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class ScrollArrows : MonoBehaviour
	{
		public ScrollRect ScrollRect;
		public LerpToggleBase ScrollUpButtonLerpToggle;
		public LerpToggleBase ScrollDownButtonLerpToggle;
		public float ScrollButtonFadeThreshold = 30;
		public float PageScrollVelocity = 2000;
		public float MaxPageScrollVelocity = 10000;

		public RectTransform Content => ScrollRect.content;

		void Start()
		{
			if (XDebug.Verify(ScrollUpButtonLerpToggle != null && ScrollDownButtonLerpToggle != null))
			{
				var scrollUpButton = ScrollUpButtonLerpToggle.GetComponentInChildren<Button>();
				var scrollDownButton = ScrollDownButtonLerpToggle.GetComponentInChildren<Button>();
				if (XDebug.Verify(scrollUpButton != null && scrollDownButton != null))
				{
					// RemoveAllListeners clears only listeners added at runtime, so a second
					// Start-style setup would not stack page handlers.
					scrollUpButton.onClick.RemoveAllListeners();
					scrollUpButton.onClick.AddListener(() => { pageUp(); });
					scrollDownButton.onClick.RemoveAllListeners();
					scrollDownButton.onClick.AddListener(() => { pageDown(); });
				}
			}
			if (XDebug.Verify(ScrollRect != null))
			{
				ScrollRect.onValueChanged.AddListener(OnScroll);
			}
		}

		void OnEnable()
		{
			// The first visibility check is handed to DoNextFrame rather than run during OnEnable.
			this.DoNextFrame(updateScrollButtonVisibility);
		}

		/// <summary>
		/// Scales the configured speed with the viewport height; for example 2000 with a 1000-high
		/// viewport gives 2000 * 1000 / 500 = 4000.
		/// </summary>
		float pageScrollVelocity => PageScrollVelocity * ScrollRect.viewport.rect.height / 500f;
		float curScrollVelocity => ScrollRect.vertical ? ScrollRect.velocity.y.Min(0) : ScrollRect.velocity.x.Min(0);

		void setScrollRectVelocity(float velocity)
		{
			if (XDebug.Verify(ScrollRect != null))
			{
				if (ScrollRect.vertical)
				{
					// The position is kept within 0.001 to 0.999 before the velocity is applied.
					ScrollRect.verticalNormalizedPosition = Mathf.Clamp(ScrollRect.verticalNormalizedPosition, 0.001f, 0.999f);
					ScrollRect.velocity = new Vector2(0, velocity);
				}
				else
				{
					ScrollRect.horizontalNormalizedPosition = Mathf.Clamp(ScrollRect.horizontalNormalizedPosition, 0.001f, 0.999f);
					ScrollRect.velocity = new Vector2(velocity, 0);
				}
			}
		}

		public void OnScroll(Vector2 delta)
		{
			updateScrollButtonVisibility();
		}

		void updateScrollButtonVisibility()
		{
			if (XDebug.Verify(ScrollUpButtonLerpToggle != null && ScrollDownButtonLerpToggle != null))
			{
				if (ScrollRect.vertical)
				{
					ScrollUpButtonLerpToggle.IsOn = Content.localPosition.y > ScrollButtonFadeThreshold;
					// For example, with content 1000 high, a viewport 400 high and a threshold of
					// 30, the down button stays on while y is below 570.
					ScrollDownButtonLerpToggle.IsOn = Content.localPosition.y < Content.rect.height - ScrollRect.viewport.rect.height - ScrollButtonFadeThreshold;
				}
				else
				{
					// In horizontal mode the content moves left, so x goes negative as it scrolls,
					// and "up" means back toward the start.
					ScrollUpButtonLerpToggle.IsOn = Content.localPosition.x < -ScrollButtonFadeThreshold;
					ScrollDownButtonLerpToggle.IsOn = Content.localPosition.x + Content.rect.width > ScrollRect.viewport.rect.width + ScrollButtonFadeThreshold;
				}
			}
		}

		void pageUp()
		{
			// A negative velocity scrolls back. The result starts from curScrollVelocity and is
			// bounded by Clamp to between -MaxPageScrollVelocity and 0.
			float velocity = (curScrollVelocity - pageScrollVelocity).Clamp(-MaxPageScrollVelocity, 0);
			setScrollRectVelocity(velocity);
		}

		void pageDown()
		{
			float velocity = (curScrollVelocity + pageScrollVelocity).Clamp(0, MaxPageScrollVelocity);
			setScrollRectVelocity(velocity);
		}
	}
}
