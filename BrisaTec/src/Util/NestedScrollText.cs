/*
 * A Text that passes drag gestures up to the nearest ancestor handler, so dragging over a label
 * scrolls whatever contains it. Pointer enter, exit, down, up and click go to optional callbacks
 * set through its properties. The label does no scrolling itself: each drag callback only calls
 * doForParent.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;


namespace BrisaTec.Util
{
	public class NestedScrollText : Text,
		IInitializePotentialDragHandler,
		IDragHandler,
		IBeginDragHandler,
		IEndDragHandler,
		IPointerClickHandler,
		IPointerEnterHandler,
		IPointerExitHandler,
		IPointerDownHandler,
		IPointerUpHandler
	{
		/// <summary>
		/// Any of these callbacks may be left null, and the matching handler then does nothing.
		/// </summary>
		public Action<PointerEventData> onPointerEnter { get; set; }
		public Action<PointerEventData> onPointerExit { get; set; }
		public Action<PointerEventData> onPointerDown { get; set; }
		public Action<PointerEventData> onPointerUp { get; set; }
		public Action<PointerEventData> onPointerClick { get; set; }


		public void OnInitializePotentialDrag(PointerEventData eventData)
		{
			doForParent<IInitializePotentialDragHandler>((parent) =>
			{
				parent.OnInitializePotentialDrag(eventData);
			});
		}

		public void OnDrag(PointerEventData eventData)
		{
			doForParent<IDragHandler>((parent) =>
			{
				parent.OnDrag(eventData);
			});
		}

		public void OnBeginDrag(PointerEventData eventData)
		{
			doForParent<IBeginDragHandler>((parent) =>
			{
				parent.OnBeginDrag(eventData);
			});
		}

		public void OnEndDrag (PointerEventData eventData)
		{
			doForParent<IEndDragHandler>((parent) =>
			{
				parent.OnEndDrag(eventData);
			});
		}


		public void OnPointerEnter(PointerEventData eventData)
		{
			if (onPointerEnter != null) onPointerEnter(eventData);
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			if (onPointerExit != null) onPointerExit(eventData);
		}

		public void OnPointerDown(PointerEventData eventData)
		{
			if (onPointerDown != null) onPointerDown(eventData);
		}

		public void OnPointerUp(PointerEventData eventData)
		{
			if (onPointerUp != null) onPointerUp(eventData);
		}

		public void OnPointerClick(PointerEventData eventData)
		{
			// A release that ends a drag is not reported as a click.
			if (eventData.dragging) return;

			if (onPointerClick != null) onPointerClick(eventData);
		}

		void doForParent<T>(Action<T> action) where T : IEventSystemHandler
		{
			// This is the same search as in NestedScrollRect: the nearest ancestor that has a T,
			// and only its first component. If there is none, the event is dropped.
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
