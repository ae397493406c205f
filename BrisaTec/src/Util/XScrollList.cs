/*
 * Keeps a scrollable list of rows made from a prefab, placed at fixed steps along the ScrollRect's
 * scroll axis, and can animate the view until a chosen row is fully visible. AddItem creates a row
 * through addItem, which first grows Content with Reserve and then places the row with calcOffset,
 * before Init binds it to the list. ScrollIntoView stores a destination, a velocity and a callback
 * and switches to SelfScrolling. Update then advances the scroll each frame until stopScrolling
 * lands on the destination and runs the callback once. Update also hides ParentPanel when the left
 * button is held while the pointer is neither over the list nor pressed on it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Util
{
	[RequireComponent(typeof(ScrollRect))]	
	public class XScrollList : XPanel,
		UnityEngine.EventSystems.IPointerEnterHandler,
		UnityEngine.EventSystems.IPointerExitHandler,
		UnityEngine.EventSystems.IPointerDownHandler,
		UnityEngine.EventSystems.IPointerUpHandler
	{
		/// <summary>
		/// Active is the normal state; SelfScrolling makes Update drive the ScrollIntoView
		/// animation until it ends.
		/// </summary>
		private enum EState
		{
			Active,
			SelfScrolling,
		}

		#region members

		/// <summary>
		/// Rows in layout order; a row's index sets its offset, and ClearItems destroys their game
		/// objects.
		/// </summary>
		private List<XScrollListItem> items = new List<XScrollListItem>();
		public XScrollListItem ListItemPrefab;
		public float Spacing;
		public Margin Padding;
		public bool HideOnClickOutside = true;
		/// <summary>
		/// MinHeight and MaxHeight are item counts used only by Fit; a negative value disables that
		/// bound.
		/// </summary>
		public int MinHeight = -1;
		public int MaxHeight = -1;
		public Action<XScrollListItem> OnClick;
		public XPanel parentPanel;

		public ScrollRect ScrollRect
		{
			// Looked up with GetComponent on each access; RequireComponent keeps the component
			// present.
			get { return GetComponent<ScrollRect>(); }
		}
		public RectTransform Content
		{
			get { return ScrollRect.content; }
		}
		public List<XScrollListItem> Items
		{
			get { return items; }
		}
		public int Count
		{
			get { return items.Count; }
		}
		public XPanel ParentPanel
		{
			// Update hides this panel on an outside click; it falls back to the list itself when
			// parentPanel is unset.
			get { return parentPanel != null ? parentPanel : this; }
		}

		// state
		private bool pointerInside = false;
		private bool pointerCaptured = false;
		private EState state = EState.Active;
		Vector2 scrollDestination = Vector2.zero;
		Vector2 scrollVelocity = Vector2.zero;
		Action onScrollEnd = null;

		#endregion

		public void Update()
		{
			// A held left button counts as an outside click only if the pointer is neither over
			// the list nor pressed on it, and this is checked every frame the button is down.
			if (HideOnClickOutside && !pointerInside && !pointerCaptured && Input.GetMouseButton(0))
			{
				ParentPanel.Hide(false);
			}

			if (state == EState.SelfScrolling)
			{
				updateScrolling();
			}
		}

		#region methods

		public XScrollListItem AddItem(string textKey, int value, bool interactable = true)
		{
			XScrollListItem item = addItem();
			if (item != null)
			{
				item.Init(this, textKey, value);
				item.Interactable = interactable;
			}
			return item;
		}

		/// <summary>
		/// Steps by row size plus Spacing along the scroll axis, with one Spacing before the first
		/// row; vertical offsets go downward. Example: Height 30, Spacing 4 and index 2 give (0,
		/// -2*34 - 4) = (0, -72).
		/// </summary>
		Vector2 calcOffset(XScrollListItem item, int index)
		{
			if (!XDebug.Verify(item != null, XDebug.ParamArgs))
				return Vector2.zero;
			ScrollRect scrollRect = ScrollRect;
			if (!XDebug.Verify(scrollRect != null, XDebug.ParamArgs))
				return Vector2.zero;
			if (scrollRect.horizontal)
				return new Vector2(index * (item.Width + Spacing) + Spacing, 0);
			else
				return new Vector2(0, -index * (item.Height + Spacing) - Spacing);
		}
		XScrollListItem addItem()
		{
			if (!XDebug.Verify(ListItemPrefab != null && Content != null, XDebug.ParamArgs))
				return null;
			// The current count is the new row's index, and Reserve sizes Content for one more
			// slot before the row is placed.
			int index = Count;
			Reserve(index + 1);

			XScrollListItem item = Instantiate<XScrollListItem>(ListItemPrefab, Content);
			item.AnchoredPosition = calcOffset(item, index);
			items.Add(item);
			return item;
		}
		// create new item slot to host on-demand created item
		public void Reserve(int count)
		{
			// Content gets count slots of the prefab size plus Spacing, plus one trailing Spacing.
			// Example: Height 30, Spacing 4 and count 3 give 106. Existing rows are not moved.
			ScrollRect scrollRect = ScrollRect;
			if (!XDebug.Verify(scrollRect != null, XDebug.ParamArgs))
				return;
			if (!XDebug.Verify(ListItemPrefab != null && Content != null, XDebug.ParamArgs))
				return;
			if (scrollRect.horizontal)
			{
				float itemSize = ListItemPrefab.Width + Spacing;
				Content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, (count * itemSize) + Spacing);
			}
			else
			{
				float itemSize = ListItemPrefab.Height + Spacing;
				Content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, (count * itemSize) + Spacing);
			}
		}

		public void Fit()
		{
			// Fit resizes this list's own rect, not Content, to show Count rows clamped to
			// MinHeight..MaxHeight, plus padding. Example: 12 rows, MaxHeight 8, Height 30,
			// Spacing 4, Top and Bottom 5 give 8*34+10 = 282. Both bounds negative returns here.
			if (MinHeight < 0 && MaxHeight < 0)
				return;
			ScrollRect scrollRect = ScrollRect;
			RectTransform thisRect = GetComponent<RectTransform>();
			if (!XDebug.Verify(thisRect != null && scrollRect != null, XDebug.ParamArgs))
				return;
			int fitCount = Count;
			if (MinHeight >= 0 && fitCount < MinHeight)
			{
				fitCount = MinHeight;
			}
			if (MaxHeight >= 0 && fitCount > MaxHeight)
			{
				fitCount = MaxHeight;
			}
			if (scrollRect.horizontal)
			{
				float itemSize = ListItemPrefab.Width + Spacing;
				thisRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, (fitCount * itemSize) + Padding.Left + Padding.Right);
			}
			else
			{
				float itemSize = ListItemPrefab.Height + Spacing;
				thisRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, (fitCount * itemSize) + Padding.Top + Padding.Bottom);
			}
		}

		public void ClearItems()
		{
			foreach (XScrollListItem item in items)
			{
				Destroy(item.gameObject);
			}
			// Content keeps its size; the next AddItem calls Reserve(1), which shrinks it to one
			// slot.
			items.Clear();
		}

		public XScrollListItem GetItem(int index)
		{
			if (!XDebug.Verify(index >= 0 && index < items.Count, XDebug.ParamArgs))
				return null;
			return items[index];
		}

		public bool IsFullyInView(XScrollListItem item)
		{
			if (!XDebug.Verify(item != null, XDebug.ParamArgs))
			{
				return false;
			}
			if (!XDebug.Verify(ScrollRect != null && Content != null, XDebug.ParamArgs))
			{
				return false;
			}
			// The viewport's area in content coordinates, with the negated content position as its
			// origin.
			Rect view = new Rect(
				-Content.localPosition.x,
				-Content.localPosition.y,
				ScrollRect.viewport.rect.width,
				ScrollRect.viewport.rect.height
			);
			Rect itemRect = new Rect(item.AnchoredPosition, item.RectTransform.sizeDelta);
			return Geometry.Contains(view, itemRect);
		}

		public Vector2 GetScrollInViewDestination(XScrollListItem item)
		{
			if (!XDebug.Verify(item != null, XDebug.ParamArgs))
			{
				return Vector2.zero;
			}
			if (!XDebug.Verify(ScrollRect != null && Content != null, XDebug.ParamArgs))
			{
				return Vector2.zero;
			}
			int index = items.IndexOf(item);
			Vector2 destination = Vector2.zero;
			// set needed target normalized position
			if (ScrollRect.horizontal)
			{
				// The target is the item's index over the last index, as a 0..1 normalized
				// position (flipped vertically, where 0 is the bottom). Example: index 3 of 10 gives 0.333. An item not in the list yields 0.
				destination.x = index >= 0 && items.Count > 1 ? (index / (float)(items.Count - 1)) : 0;
			}
			else
			{
				// Vertical positions run from 1 at the top to 0 at the bottom, so the ratio is
				// inverted. Index 3 of 10 gives 0.667, a single row gives 1, and a row not in the
				// list gives 0.
				destination.y = index >= 0 ? (items.Count > 1 ? 1f - (index / (float)(items.Count - 1)) : 1f) : 0;
			}
			return destination;
		}

		public void ScrollIntoView(XScrollListItem item, float velocity, Action action = null)
		{
			if (!XDebug.Verify(item != null, XDebug.ParamArgs))
			{
				return;
			}
			// When the row is already visible, the callback runs at once and no scrolling state is
			// set.
			if (IsFullyInView(item))
			{
				if (action != null)
					action();
				return;
			}

			// Update must run for the animation to advance.
			gameObject.SetActive(true);

			state = EState.SelfScrolling;
			onScrollEnd = action;
			scrollDestination = GetScrollInViewDestination(item);
			// keep normalized position of the non-scrolling orientation to keep same aspect from current to the target
			if (!ScrollRect.vertical)
				scrollDestination.y = ScrollRect.normalizedPosition.y;
			if (!ScrollRect.horizontal)
				scrollDestination.x = ScrollRect.normalizedPosition.x;
			// Velocity is proportional to the remaining distance. Example: from y 1 to 0.667 with
			// velocity 3 gives about (0, -1).
			scrollVelocity = (scrollDestination - ScrollRect.normalizedPosition) * velocity;
		}

		/// <summary>
		/// Lands exactly on the destination, re-enables the ScrollRect and returns to Active. The
		/// callback is cleared before it runs, so a callback that starts another ScrollIntoView
		/// keeps its new callback.
		/// </summary>
		void stopScrolling()
		{
			ScrollRect.normalizedPosition = scrollDestination;
			ScrollRect.enabled = true;
			state = EState.Active;
			scrollVelocity = scrollDestination = Vector2.zero;
			var callback = onScrollEnd;
			onScrollEnd = null;
			if (callback != null)
				callback();
		}

		void updateScrolling()
		{
			if (!XDebug.Verify(ScrollRect != null, XDebug.ParamArgs))
				return;
			Vector2 normalizedPosition = ScrollRect.normalizedPosition;
			// MoveTowards updates position and velocity by reference, and false ends the scroll.
			// The updated position is still written below after stopScrolling.
			if (!XMath.MoveTowards(ref normalizedPosition, scrollDestination, ref scrollVelocity))
			{
				// scrolling out
				// reset content position data
				// make scroll-area scrollable again
				stopScrolling();
			}
			// update scrolling
			ScrollRect.normalizedPosition = normalizedPosition;
		}

		/// <summary>
		/// These pointer flags feed the outside-click check in Update.
		/// </summary>
		public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
		{
			pointerInside = true;
		}
		public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
		{
			pointerInside = false;
		}
		public void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData)
		{
			pointerCaptured = true;
		}
		public void OnPointerUp(UnityEngine.EventSystems.PointerEventData eventData)
		{
			pointerCaptured = false;
		}
		#endregion
	};
}
