/*
 * A ScrollRect that passes a gesture to the nearest ancestor drag or scroll handler when the
 * gesture moves along an axis this rect has switched off. For example, a vertical list inside a
 * horizontal pager still lets the pager swipe. OnBeginDrag picks the route once per drag and
 * stores it in routeToParent. OnDrag and OnEndDrag follow that route, and OnEndDrag clears it.
 * Wheel input in OnScroll is routed separately for each event, and doForParent does all the
 * forwarding.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;


namespace BrisaTec.Util
{
	public class NestedScrollRect : ScrollRect
	{
		/// <summary>
		/// Set when a drag begins and read by OnDrag and OnEndDrag, so one gesture never changes
		/// target partway through.
		/// </summary>
		bool routeToParent;
		UnityAction<Vector2> onScroll;


		public override void OnInitializePotentialDrag(PointerEventData eventData)
		{
			// Both the ancestor and this rect are prepared, because the route is only decided
			// later in OnBeginDrag.
			doForParent<IInitializePotentialDragHandler>((parent) =>
			{
				parent.OnInitializePotentialDrag(eventData);
			});
			base.OnInitializePotentialDrag(eventData);
		}

		public override void OnDrag(PointerEventData eventData)
		{
			if (routeToParent)
			{
				doForParent<IDragHandler>((parent) =>
				{
					parent.OnDrag(eventData);
				});
			}
			else
				base.OnDrag(eventData);
		}

		public override void OnBeginDrag(PointerEventData eventData)
		{
			// A drag whose x part outweighs its y part goes up when horizontal is off, and
			// likewise for a y-dominant drag when vertical is off. Equal parts, or a drag along an
			// enabled axis, stay here.
			if (!horizontal && XMath.Abs(eventData.delta.x) > XMath.Abs(eventData.delta.y))
				routeToParent = true;
			else if (!vertical && XMath.Abs(eventData.delta.x) < XMath.Abs(eventData.delta.y))
				routeToParent = true;
			else
				routeToParent = false;

			if (routeToParent)
			{
				doForParent<IBeginDragHandler>((parent) =>
				{
					parent.OnBeginDrag(eventData);
				});
			}
			else
				base.OnBeginDrag(eventData);
		}

		public override void OnEndDrag(PointerEventData eventData)
		{
			if (routeToParent)
			{
				doForParent<IEndDragHandler>((parent) =>
				{
					parent.OnEndDrag(eventData);
				});
			}
			else
				base.OnEndDrag(eventData);

			routeToParent = false;
		}

		public override void OnScroll(PointerEventData data)
		{
			// The x axis is checked first, so a wheel event with both parts non-zero on a rect
			// with horizontal off goes to the parent.
			if (!XMath.Approximately(data.scrollDelta.x, 0) && !horizontal)
			{
				doForParent<IScrollHandler>((parent) =>
				{
					parent.OnScroll(data);
				});
			}
			else if (!XMath.Approximately(data.scrollDelta.y, 0) && !vertical)
			{
				doForParent<IScrollHandler>((parent) =>
				{
					parent.OnScroll(data);
				});
			}
			else
				base.OnScroll(data);
		}


		public UnityAction<Vector2> ScrollHandler { 
			get => onScroll;
			set
			{
				// Runtime listeners of onValueChanged are cleared before the new one is added, so
				// only the latest assigned handler stays subscribed.
				onValueChanged.RemoveAllListeners();
				onScroll = value;
				onValueChanged.AddListener(value);
			}
		}

		void doForParent<T>(Action<T> action) where T : IEventSystemHandler
		{
			// The search starts at the parent, so this component is never its own target. It stops
			// at the first ancestor that has any T and calls only that ancestor's first one. If
			// nothing matches, the event is dropped.
			for (var transform = base.transform.parent; transform != null; transform = transform.parent)
			{
				var components = transform.GetComponents<T>();
				foreach (var component in components)
				{
					action(component);
					return;
				}
			}
		}
	}
}
