/*
 * Groups one interactable's selection, submit and pointer callbacks into serializable UnityEvent
 * fields. Each field is created up front, so listeners can be added or invoked without a null
 * check.
 */
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// The serialized event set of a button: selection, submit and pointer events.
    /// </summary>
    [Serializable]
    public class InteractableEvents
    {
        /// <summary>
        /// UnityEvent&lt;T&gt; is generic, so these empty subclasses give each payload type a
        /// concrete serializable type that the Inspector can show and save.
        /// </summary>
        [Serializable] public class BaseEvent : UnityEvent<BaseEventData> { }
        [Serializable] public class PointerEvent : UnityEvent<PointerEventData> { }

        public BaseEvent onSubmit = new BaseEvent();
        public BaseEvent onSelect = new BaseEvent();
        public BaseEvent onDeselect = new BaseEvent();
        public PointerEvent onPointerClick = new PointerEvent();
        public PointerEvent onPointerDown = new PointerEvent();
        public PointerEvent onPointerUp = new PointerEvent();
        public PointerEvent onPointerEnter = new PointerEvent();
        public PointerEvent onPointerExit = new PointerEvent();
    }
}
