/*
 * Wraps a ScrollRect in an XPanel that passes drag events to it, drops them while not
 * Interactable, scrolls toward a target normalized position by driving the ScrollRect's velocity,
 * and tells short clicks from drags. ScrollTo stores targetScrollPosition and a velocity toward
 * it. Update keeps that velocity at ScrollVelocity and snaps once the target is reached or passed.
 * SnapTo jumps at once, and dragging drops any target. Pointer down and up record time and
 * position and call the virtual onClick hook.
 */
using UnityEngine;
using Caldavo;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace BrisaTec.Util
{
	[RequireComponent(typeof(ScrollRect))]
	public class XScrollView : XPanel,
		IInitializePotentialDragHandler,
		IPointerDownHandler, IPointerUpHandler,
		IBeginDragHandler, IDragHandler, IEndDragHandler
	{
		#region members

		public ScrollRect ScrollRect;

		/// <summary>
		/// Speed toward a target; ScrollTo with immediate uses ten times this.
		/// </summary>
		public float ScrollVelocity = 1500f;

		[Tooltip("Time threshold to distinguish between single clicks and drag scrolls.")]
		public int SingleClickMsecs = 1000;

		public MObject PressSound;
		public MObject ReleaseSound;
		public MObject SelectSound;

		#endregion

		#region properties

		public bool HasStarted { get; private set; }

		#endregion

		#region accessors

		public RectTransform Content
		{
			get { return ScrollRect.content; }
		}

		public ScrollRect.ScrollRectEvent onValueChanged
		{
			get { return ScrollRect.onValueChanged; }
		}

		public float horizontalNormalizedPosition
		{
			get { return ScrollRect.horizontalNormalizedPosition; }
			set { ScrollRect.horizontalNormalizedPosition = value; }
		}
		public float verticalNormalizedPosition
		{
			get { return ScrollRect.verticalNormalizedPosition; }
			set { ScrollRect.verticalNormalizedPosition = value; }
		}
		public void StopMovement()
		{
			// Going through the Velocity setter also nudges the horizontal position off the edges.
			Velocity = Vector3.zero;
			ScrollRect.StopMovement();
		}
		public Vector2 Velocity
		{
			get { return ScrollRect.velocity; }
			set
			{
				// avoid drag to start from edge
				ScrollRect.horizontalNormalizedPosition = XMath.Clamp(ScrollRect.horizontalNormalizedPosition, 0.001f, 0.999f);
				ScrollRect.velocity = value;
			}
		}
		public bool IsDragging { get; private set; }

		#endregion

		protected override void Start()
		{
			base.Start();

			HasStarted = true;
			// A target set by ScrollTo before Start is applied directly, with an unset axis going
			// to 0, and then cleared.
			if (targetScrollPosition.x >= 0 || targetScrollPosition.y >= 0)
			{
				horizontalNormalizedPosition = targetScrollPosition.x >= 0 ? targetScrollPosition.x : 0;
				verticalNormalizedPosition = targetScrollPosition.y >= 0 ? targetScrollPosition.y : 0;
				targetScrollPosition = new Vector2(-1, -1);
				onScroll(Vector2.zero, true);
			}

			// common scroll response
			onValueChanged.AddListener(onScroll);
		}

		#region methods
		protected float getDirection(float cur, float target)
		{
			// No target on this axis gives 0, which leaves that axis still.
			if (target < 0)
				return 0;
			// fix it to one-pixel width so that edge behavior is correct
			cur = XMath.Clamp(cur, 0.001f, 0.999f);
			target = XMath.Clamp(target, 0.001f, 0.999f);
			// The sign is the content's velocity: a positive velocity moves the content right or
			// up, which lowers the normalized position.
			if (!Mathf.Approximately(cur, target))
			{
				// Example: cur 0.2 and target 0.8 give -1, so ScrollTo sets a velocity of -1500.
				if (cur < target)
					return -1;
				if (cur > target)
					return 1;
			}
			return 0;
		}
		public virtual void Update()
		{
			// A drag controls the position, so targets are not pursued during it.
			if (IsDragging)
				return;
			if (targetScrollPosition.x >= 0 || targetScrollPosition.y >= 0)
			{
				if (targetScrollPosition.x >= 0)
				{
					// Positive velocity lowers the position, so reaching or passing the target
					// shows as position <= target, and the reverse holds for negative velocity.
					// Example: target 0.3, velocity +1500 and position 0.28 snap to 0.3 and clear
					// the x target.
					if (((Velocity.x > 0) && horizontalNormalizedPosition <= targetScrollPosition.x) ||
						((Velocity.x < 0) && horizontalNormalizedPosition >= targetScrollPosition.x))
					{
						horizontalNormalizedPosition = targetScrollPosition.x;
						targetScrollPosition.x = -1;
						Velocity = new Vector2(0, Velocity.y);
					}
					// Full speed is set again every frame so the ScrollRect's own velocity changes
					// do not slow the approach. An axis whose target was just cleared gets
					// direction 0.
					if (Velocity.sqrMagnitude > 0)
						Velocity = new Vector2(getDirection(horizontalNormalizedPosition, targetScrollPosition.x) * ScrollVelocity, Velocity.y);
				}
				if (targetScrollPosition.y >= 0)
				{
					if (((Velocity.y > 0) && verticalNormalizedPosition <= targetScrollPosition.y) ||
						((Velocity.y < 0) && verticalNormalizedPosition >= targetScrollPosition.y))
					{
						verticalNormalizedPosition = targetScrollPosition.y;
						targetScrollPosition.y = -1;
						Velocity = new Vector2(Velocity.x, 0);
					}
					if (Velocity.sqrMagnitude > 0)
						Velocity = new Vector2(Velocity.x, getDirection(verticalNormalizedPosition, targetScrollPosition.y) * ScrollVelocity);
				}
			}
		}	
		private void onScroll(Vector2 scrollDelta)
		{
			onScroll(scrollDelta, false);
		}
		/// <summary>
		/// A hook for subclasses; it returns false while not Interactable.
		/// </summary>
		protected virtual bool onScroll(Vector2 scrollDelta, bool immediate)
		{
			if (!Interactable)
			{
				return false;
			}
			return true;
		}
		/// <summary>
		/// Only the scrolling axis gets a target, and -1 leaves the other axis without one.
		/// </summary>
		public void ScrollTo(float target, bool immediate)
		{
			if (ScrollRect.horizontal)
			{
				ScrollTo(new Vector2(target, -1), immediate);
			}
			else
			{
				ScrollTo(new Vector2(-1, target), immediate);
			}
		}
		public void ScrollTo(Vector2 target, bool immediate)
		{
			// Targets are clamped to 0..0.9999, and a negative input means no target on that axis.
			targetScrollPosition = new Vector2(target.x >= 0 ? XMath.Clamp<float>(target.x, 0f, 0.9999f) : -1, target.y >= 0 ? XMath.Clamp<float>(target.y, 0f, 0.9999f) : -1);
			Velocity = new Vector2(getDirection(horizontalNormalizedPosition, targetScrollPosition.x), getDirection(verticalNormalizedPosition, targetScrollPosition.y)) * ScrollVelocity;
			if (immediate)
			{
				// Immediate is only ten times faster, not instant; Update still snaps at the end.
				Velocity *= 10;
			}
		}
		public void SnapTo(Vector2 target)
		{
			// Sets the position directly instead of moving by velocity, then clears the target and
			// reports an immediate scroll.
			targetScrollPosition = new Vector2(target.x >= 0 ? XMath.Clamp<float>(target.x, 0f, 0.9999f) : -1, target.y >= 0 ? XMath.Clamp<float>(target.y, 0f, 0.9999f) : -1);
			StopMovement();
			horizontalNormalizedPosition = targetScrollPosition.x;
			verticalNormalizedPosition = targetScrollPosition.y;
			targetScrollPosition = new Vector2(-1, -1);
			onScroll(Vector2.zero, true);
		}

		// interface IInitializePotentialDragHandler
		public void OnInitializePotentialDrag(PointerEventData data)
		{
			ScrollRect.OnInitializePotentialDrag(data);
		}

		// interface IBeginDragHandler
		public void OnBeginDrag(PointerEventData data)
		{
			if (!Interactable)
			{
				// Clearing pointerDrag stops the event system from keeping this object as the drag
				// target.
				data.pointerDrag = null;
				return;
			}
			ScrollRect.OnBeginDrag(data);
			IsDragging = true;
			// A user drag cancels any pending ScrollTo target.
			targetScrollPosition = new Vector2(-1, -1);
		}

		// interface IDragHandler
		public void OnDrag(PointerEventData data)
		{
			if (!Interactable)
			{
				return;
			}
			targetScrollPosition = new Vector2(-1, -1);
			ScrollRect.OnDrag(data);
		}

		// interface IEndDragHandler
		public virtual void OnEndDrag(PointerEventData data)
		{
			ScrollRect.OnEndDrag(data);
			IsDragging = false;
		}

		// interface IPointerDownHandler
		public void OnPointerDown(PointerEventData eventData)
		{
			if (!Interactable)
			{
				return;
			}
            if (PressSound != null)
            {
                PressSound.Play2D();
            }
			// The start point and time for the click test in OnPointerUp.
			clickPosition = eventData.position;
			clickTime = XTime.Milliseconds;
		}

		// interface IPointerUpHandler
		public void OnPointerUp(PointerEventData eventData)
		{
			if (!Interactable)
			{
				return;
			}
            if (ReleaseSound != null)
            {
                ReleaseSound.Play2D();
            }

			// check to see if it's single click with small moves
			if (XTime.Milliseconds - clickTime < SingleClickMsecs)
			{
				if ((eventData.position - clickPosition).sqrMagnitude < 10)
				{
					onClick(eventData);
				}
			}
		}
        
		/// <summary>
		/// An empty hook for subclasses to react to single clicks.
		/// </summary>
		public virtual void onClick(PointerEventData eventData) { }
		#endregion

		#region data
		// state
		private Vector2 targetScrollPosition = new Vector2(-1, -1);

		private Vector2 clickPosition;
		private long clickTime;
		#endregion
	};
}
