/*
 * Relays drop, pointer enter and pointer exit events from the EventSystem to inspector-assigned
 * UnityEvents, so other components can react without implementing the handler interfaces; any
 * event left unassigned is skipped.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
    public class DropTarget : MonoBehaviour, IDropHandler, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Serializable subclass, so the UnityEvent with a PointerEventData argument can be set in
        /// the inspector.
        /// </summary>
        [Serializable]
        public class PointerEvent : UnityEngine.Events.UnityEvent<PointerEventData> { }

        public PointerEvent OnDropEvent;
        public PointerEvent OnPointerEnterEvent;
        public PointerEvent OnPointerExitEvent;

        public void OnDrop(PointerEventData eventData)
        {
            if (OnDropEvent != null)
            {
                OnDropEvent.Invoke(eventData);
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (OnPointerEnterEvent != null)
            {
                OnPointerEnterEvent.Invoke(eventData);
            }
        }
        public void OnPointerExit(PointerEventData eventData)
        {
            if (OnPointerExitEvent != null)
            {
                OnPointerExitEvent.Invoke(eventData);
            }
        }
    }
}
