/*
 * Forwards Unity pointer click, down and up events on this GameObject to UnityEvents assigned in
 * the inspector, and on click also raises OnClick, an action assigned from code.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace BrisaTec.Util
{
	public class XUIEventHandler : MonoBehaviour, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler
	{
		public UnityEvent_PointerEventData OnPointerClickHandler;
		public UnityEvent_PointerEventData OnPointerDownHandler;
		public UnityEvent_PointerEventData OnPointerUpHandler;

		public System.Action OnClick;

		public void OnPointerClick(PointerEventData eventData)
		{
			if (OnPointerClickHandler != null)
				OnPointerClickHandler.Invoke(eventData);

			// OnClick runs after the inspector handler and receives no event data.
			if (OnClick != null) OnClick();
		}
		
		public void OnPointerDown(PointerEventData eventData)
		{
			if (OnPointerDownHandler != null)
				OnPointerDownHandler.Invoke(eventData);
		}

		public void OnPointerUp(PointerEventData eventData)
		{
			if (OnPointerUpHandler != null)
				OnPointerUpHandler.Invoke(eventData);
		}

	}


	/// <summary>
	/// A non-generic, serializable subclass of UnityEvent&lt;PointerEventData&gt;, so Unity can
	/// serialize the three handler fields and show them in the inspector.
	/// </summary>
	[Serializable]
	public class UnityEvent_PointerEventData : UnityEvent<PointerEventData> {}
}
