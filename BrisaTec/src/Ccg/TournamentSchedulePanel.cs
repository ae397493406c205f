using System;
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	using static XDebug;

	/// <summary>
	/// Takes every pointer event and does nothing with it, which keeps these events from reaching
	/// the handlers behind it.
	/// </summary>
	public class TournamentScheduleEvent : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
	{
		public void OnPointerDown(PointerEventData eventData) {}
		public void OnPointerUp(PointerEventData eventData) {}
		public void OnPointerClick(PointerEventData eventData) {}
		public void OnPointerEnter(PointerEventData eventData) {}
		public void OnPointerExit(PointerEventData eventData) {}
	}

	/// <summary>
	/// A schedule of Period days starting today, with one or two month headers, a day label row and
	/// two event tracks inside a horizontal ScrollRect.
	/// </summary>
	public class TournamentSchedulePanel : XBandPanel<TournamentSchedulePanel>
	{
		public ScrollRect ScrollRect;
		public LerpToggleBase ScrollLeftButtonLerpToggle;
		public LerpToggleBase ScrollRightButtonLerpToggle;
		public RectTransform ButtonLeft;
		public RectTransform ButtonRight;
		public LayoutElement MonthYear1;
		public LayoutElement MonthYear2;
		public TMP_Text MonthYearText1;
		public TMP_Text MonthYearText2;
		public HorizontalLayoutGroup SubTitle;
		public HorizontalLayoutGroup TrackA;
		public HorizontalLayoutGroup TrackB;
		public GameObject DaySubTitlePrefab;
		public GameObject DayPrefab;
		public TournamentScheduleEvent EventPrefab;

		// Number of days shown on the schedule
		public const int Period = 30;

		// XView
		protected override void Awake()
		{
			base.Awake();
			init();
		}

		/// <summary>
		/// Assuming everything is assigned, initialize the scedule.
		/// </summary>
		protected void init()
		{
			// Connect ScrollButton behaviors
			if (Verify(ScrollLeftButtonLerpToggle != null && ScrollRightButtonLerpToggle != null)) {
				// Get Buttons
				Button leftButton = ScrollLeftButtonLerpToggle.GetComponentInChildren<Button>();
				// The left toggle scrolls with +1 and the right with -1. A positive velocity moves
				// the content to the right, which shows earlier days.
				Button rightButton = ScrollRightButtonLerpToggle.GetComponentInChildren<Button>();
				if (Verify(leftButton != null && rightButton != null)) {
					// Remove all onClick events from the buttons (if any)
					leftButton.onClick.RemoveAllListeners();
					// Add our scroll event and pass it some data
					leftButton.onClick.AddListener(() => onClickScrollButton(1));
					// Remove all onClcik events from the buttons (if any)
					rightButton.onClick.RemoveAllListeners();
					// Add our scroll event and pass it some data
					rightButton.onClick.AddListener(() => onClickScrollButton(-1));
				}
			}

			// Build our date headers
			if (Verify(ButtonLeft != null && ButtonRight != null)) {
				// Sync Arrows (width)
				var layout = ButtonLeft.GetComponent<LayoutElement>();
				if (Verify(layout != null)) {
					// Adjust layout element
					ButtonLeftRightWidth = layout.preferredWidth;
					layout.minWidth = ButtonLeftRightWidth;
					layout.flexibleWidth = 0;
				}
				// Do same for right arrow
				layout = ButtonRight.GetComponent<LayoutElement>();
				if (Verify(layout != null)) {
					// Adjust layout element
					layout.preferredWidth = ButtonLeftRightWidth;
					layout.minWidth = ButtonLeftRightWidth;
					layout.flexibleWidth = 0;
				}
			}

			// Set size of ScrollRect.content
			if (Verify(ScrollRect != null && ScrollRect.viewport != null && ScrollRect.content != null)) {
				// Set content to total width of 2 arrows and 30 days at DayWidth
				ScrollRect.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, ButtonLeftRightWidth * 2 + DayWidth * Period);
			}

			// MonthYear
			DateTime now = DateTime.Now;
			if (Verify(MonthYear1 != null && MonthYear2 != null)) {
				// Days, and updated layout
				Month1Days = DateTime.DaysInMonth(now.Year, now.Month) - now.Day + 1;
				MonthYear1.minWidth = MonthYear1.preferredWidth = Month1Width = Month1Days * DayWidth;
				// Texts
				if (Verify(MonthYearText1 != null))
					MonthYearText1.text = now.ToString("MMMM yyyy");
				// If we do not have 30 days worth of months yet, do the same for the next month
				if (Month1Days < Period) {
					MonoBehaviourUtil.SetGameObjectActive(MonthYear2, true);
					Month2Days = Period - Month1Days;
					MonthYear2.minWidth = MonthYear2.preferredWidth = Month2Width = Month2Days * DayWidth;
					if (Verify(MonthYearText2 != null))
						MonthYearText2.text = now.AddDays(Period).ToString("MMMM yyyy");
				} else {
					Month2Days = 0;
					Month2Width = 0;
					MonoBehaviourUtil.SetGameObjectActive(MonthYear2, false);
				}
			}

			// Build the Dates and event record templates
			if (Verify(SubTitle != null && DaySubTitlePrefab != null && TrackA != null && TrackB != null && DayPrefab != null)) {
				// Creates one label and one cell in each track per day. Running this a second time
				// would add duplicates, because existing children are never cleared.
				for (int indexDay = 0; indexDay < Period; indexDay++) {
					// SubTitle event
					var day = Instantiate(DaySubTitlePrefab, SubTitle.transform);
					var text = day.GetComponentInChildren<TMP_Text>();
					if (Verify(text != null))
						text.text = now.ToString("ddd d");

					// Tracks are not so demanding...
					Instantiate(DayPrefab, TrackA.transform);
					Instantiate(DayPrefab, TrackB.transform);
					// Next date
					now = now.AddDays(1);
				}

				if (Verify(EventPrefab != null)) {
					{
						// The events are placed at fixed local positions that do not depend on the
						// date.
						var ev = Instantiate(EventPrefab, TrackA.transform).GetComponent<RectTransform>();
						if (Verify(ev != null))
							ev.localPosition = new Vector2(400, 0);
					}

					{
						var ev = Instantiate(EventPrefab, TrackB.transform).GetComponent<RectTransform>();
						if (Verify(ev != null))
							ev.localPosition = new Vector2(500, 0);
					}
				}
			}
		}

		public virtual void OnScroll(Vector2 delta)
		{
			updateScrollButtonVisibility();
			positionMonthYearText();
		}

		//
		//	MonthYear
		//

		// Size of left and right arrows based on setting this up.
		protected float ButtonLeftRightWidth { get; set; }

		protected int Month1Days { get; set; }
		protected int Month2Days { get; set; }

		protected float Month1Width { get; set; }
		protected float Month2Width { get; set; }
		
		private void positionMonthYearText()
		{
			if (!Verify(ScrollRect != null && ScrollRect.viewport != null && ScrollRect.content != null))
				return;
			// Skips positioning until the layout has given the viewport a width.
			if (ScrollRect.viewport.rect.width <= 0)
				return;
			// When the left arrow is active, the months start after it, so its width shifts both
			// month spans.
			float extra = ButtonLeft != null && ButtonLeft.gameObject.activeSelf ? ButtonLeftRightWidth : 0;
			// Set the Months to be centered in whatever area of them is visible on the screen right now.
			float left = positionMonthYearText(extra, extra + Month1Width);
			if (Verify(MonthYearText1 != null))
				MonthYearText1.transform.localPosition = new Vector2(left - (extra + Month1Width / 2), MonthYearText1.transform.localPosition.y);
			float right = positionMonthYearText(extra + Month1Width, extra + Month1Width + Month2Width);
			if (Verify(MonthYearText2 != null))
				MonthYearText2.transform.localPosition = new Vector2(right - (extra + Month1Width + Month2Width / 2), MonthYearText2.transform.localPosition.y);
		}

		/// <summary>
		/// Returns a centre for the month span [left, right] within the visible window, kept at
		/// least half a day inside the month. For example, with the span 0..2400, a viewport of
		/// 1000 and a scroll of 2000, the month is off to the left, so the result is max(2100, 2400
		/// - 500) = 2100.
		/// </summary>
		private float positionMonthYearText(float left, float right)
		{
			float width = ScrollRect.viewport.rect.width;
			// The content moves left as it scrolls, so the visible left edge is the negated x.
			float scrollLeft = -ScrollRect.content.localPosition.x;
			float scrollRight = scrollLeft + width;
			float center;
			// Check whether the scroll area is 100% of the Month
			if (left <= scrollLeft && right >= scrollRight)
				center = scrollLeft + width / 2;
			// Check whether the Month is 100% of the scroll area
			else if (left >= scrollLeft && right <= scrollRight)
				center = left + (right - left) / 2;
			// Check for Month off to the left, but partially visible
			else if (left < scrollLeft)
				center = XMath.Max(scrollLeft + DayWidth / 2, right - XMath.Min(width, right - left) / 2);
			// else Check for Month off to the right, but partially visible
			else
				center = XMath.Min(scrollRight - DayWidth / 2, left + XMath.Min(width, right - left) / 2);
			// Keep the text within the Month
			return XMath.Clamp(center, left + DayWidth / 2, right - DayWidth / 2);
		}

		//
		// Scroll speed and behaviors
		//

		// Visibility for LerpToggles
		public float ScrollButtonFadeThreshold = 30;
		// Velocity Per Second each 'click' applies while scrolling
		public float PageScrollVelocity = 2000.0f;
		// Maximum scroll velocity
		public float MaxPageScrollVelocity = 10000.0f;

		// How wide each day is on the schedule
		public float DayWidth = 200;
		// Size of page scroll action, based on 500px per scroll
		private float pageScrollVelocity => PageScrollVelocity * ScrollRect.viewport.rect.height / 500.0f;

		private void updateScrollButtonVisibility()
		{
			// The button states are left unchanged while a card is zoomed.
			if (ModalStates.Instance.IsActive(ModalState.CardZoom))
				return;
			if (ScrollLeftButtonLerpToggle != null && ScrollRightButtonLerpToggle != null) {
				// Each button shows only when there is more than the threshold of content still
				// hidden on its side.
				ScrollLeftButtonLerpToggle.IsOn = Content.localPosition.x < -ScrollButtonFadeThreshold;
				ScrollRightButtonLerpToggle.IsOn = Content.localPosition.x + Content.rect.width > ScrollRect.viewport.rect.width + ScrollButtonFadeThreshold;
			}
		}

		/// <summary>
		/// Set the scroller's velocity to a "safe" place.  Mostly no need to call this twice.
		/// </summary>
		private void setScrollRectVelocity(float velocity)
		{
			if (Verify(ScrollRect != null)) {
				// Moves the position slightly away from the ends, presumably so the new velocity
				// is not cancelled at the boundary.
				ScrollRect.horizontalNormalizedPosition = Mathf.Clamp(ScrollRect.horizontalNormalizedPosition, 0.001f, 0.999f);
				ScrollRect.velocity = new Vector2(velocity, 0);
			}
		}

		// Content of the scroll rect.
		protected RectTransform Content => ScrollRect.content;

		/// <summary>
		/// Add a page worth of scroll velocity in the given direction.
		/// </summary>
		private void onClickScrollButton(float direction)
		{
			// Use scrollDelata as a factor of scroll speed
			float velocity = Math.Max(0, ScrollRect.velocity.x);
			setScrollRectVelocity(XMath.Clamp(velocity + pageScrollVelocity * direction, -MaxPageScrollVelocity, MaxPageScrollVelocity));
		}
	}
}
