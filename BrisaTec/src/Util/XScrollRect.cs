/*
 * A ScrollRect subclass that exposes begin-drag, end-drag and value-change callbacks as settable
 * properties. The drag callbacks run after the base handling, and the other overrides only pass
 * the event on to the base.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace BrisaTec.Util
{
    // derive to intercept callback for specific internal purpose
    public class XScrollRect : ScrollRect
    {
        /// <summary>
        /// Null means no callback; the drag overrides check for it before calling.
        /// </summary>
        Action<PointerEventData> onBeginDrag = null;
        Action<PointerEventData> onEndDrag = null;
        Action<Vector2> onScroll = null;

        // scroll-rect processes
        public override void OnInitializePotentialDrag(PointerEventData eventData)
        {
            base.OnInitializePotentialDrag(eventData);
        }
        public override void OnDrag(PointerEventData eventData)
        {
            base.OnDrag(eventData);
        }
        public override void OnBeginDrag(PointerEventData eventData)
        {
            base.OnBeginDrag(eventData);
            if (onBeginDrag != null)
                onBeginDrag(eventData);
        }
        public Action<PointerEventData> OnBeginDragHandler
        {
            get { return onBeginDrag; }
            set { onBeginDrag = value; }
        }

        public override void OnEndDrag(PointerEventData eventData)
        {
            base.OnEndDrag(eventData);
            if (onEndDrag != null)
                onEndDrag(eventData);
        }
        public Action<PointerEventData> OnEndDragHandler
        {
            get { return onEndDrag; }
            set { onEndDrag = value; }
        }

        public override void OnScroll(PointerEventData data)
        {
            base.OnScroll(data);
        }

        public Action<Vector2> onScrollHandler
        {
            get { return onScroll; }
            set
            {
                // Setting this removes every listener on onValueChanged, including ones added
                // elsewhere, so at most this one handler stays. Assigning null only clears them.
                onValueChanged.RemoveAllListeners();
                onScroll = value;
                if (onScroll != null)
                {
                    onValueChanged.AddListener(delegate (Vector2 v)
                    {
                        // Reads the field when the event fires.
                        onScroll(v);
                    });
                }
            }
        }
    };
}
