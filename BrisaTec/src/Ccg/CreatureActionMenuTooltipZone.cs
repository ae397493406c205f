/*
 * Forwards Unity pointer enter, exit and click events on this object to UnityEvents assigned in
 * the inspector, each passing the PointerEventData along. Exit events are dropped while
 * GameController.IsGameValid is false.
 */
using BrisaTec;
using BrisaTec.Util;
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
    public class CreatureActionMenuTooltipZone : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        /// <summary>
        /// Serializable so that the events can be assigned in the inspector.
        /// </summary>
        [Serializable]
        public class PointerEvent : UnityEngine.Events.UnityEvent<PointerEventData> { }

        public PointerEvent OnPointerEnterEvent;
        public PointerEvent OnPointerExitEvent;
        public PointerEvent OnPointerClickEvent;

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (OnPointerEnterEvent != null)
            {
                OnPointerEnterEvent.Invoke(eventData);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (!GameController.IsGameValid)
                return;

            if (OnPointerExitEvent != null)
            {
                OnPointerExitEvent.Invoke(eventData);
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (OnPointerClickEvent != null)
            {
                OnPointerClickEvent.Invoke(eventData);
            }
        }
    }
}
