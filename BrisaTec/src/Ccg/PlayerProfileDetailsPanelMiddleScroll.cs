/*
 * A ScrollRect that passes begin, drag and end drag events on to the linked
 * PlayerProfileDetailsPanel before doing its own scrolling, and turns mouse wheel or horizontal
 * scroll input into page turns on that panel instead of scrolling. Init must be called first to
 * link the panel. Until then, drags scroll only this rect and wheel input goes no further than the
 * XDebug.Verify check.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
    public class PlayerProfileDetailsPanelMiddleScroll : ScrollRect
    {
        PlayerProfileDetailsPanel panel;

        public void Init(PlayerProfileDetailsPanel panel)
        {
            this.panel = panel;
        }

        /// <summary>
        /// The panel sees each drag event before the base ScrollRect handles it, for begin, drag
        /// and end alike.
        /// </summary>
        public override void OnBeginDrag(PointerEventData eventData)
        {
            if (panel != null)
            {
                panel.OnBeginDrag(eventData);
            }

            base.OnBeginDrag(eventData);
        }

        public override void OnEndDrag(PointerEventData eventData)
        {
            if (panel != null)
            {
                panel.OnEndDrag(eventData);
            }

            base.OnEndDrag(eventData);
        }

        public override void OnDrag(PointerEventData eventData)
        {
            if (panel != null)
            {
                panel.OnDrag(eventData);
            }

            base.OnDrag(eventData);
        }

        /// <summary>
        /// Time and direction of the last wheel input that actually turned a page; these feed the
        /// lockout check below.
        /// </summary>
        private float lastWheelTime;
        private float lastWheelDirection;
        private const float WheelLockout = 0.3f;

        /// <summary>
        /// Base ScrollRect wheel scrolling never runs here. The vertical wheel axis wins, and the
        /// event's horizontal scroll delta is used only when that axis reads about zero.
        /// </summary>
        public override void OnScroll(PointerEventData data)
        {
            float scrollWheel = UnityEngine.Input.GetAxis("Mouse ScrollWheel");
            if (!XMath.Approximately(scrollWheel, 0f))
            {
                this.handleScrollWheel(scrollWheel);
            }
            else if (!XMath.Approximately(data.scrollDelta.x, 0f))
            {
                this.handleScrollWheel(data.scrollDelta.x);
            }
        }

        private void handleScrollWheel(float scrollWheel)
        {
            // Further ticks in the same direction within 0.3 seconds of the last page turn are
            // dropped, so one flick turns one page, while a reversed direction passes at once.
            // E.g. a turn at t=5.0 with +0.1: another +0.1 at t=5.2 is ignored, and one at t=5.35
            // turns again.
            if (Time.time - this.lastWheelTime < WheelLockout &&
                XMath.IsSameSign(scrollWheel, this.lastWheelDirection))
            {
                return;
            }

            if (XDebug.Verify(this.panel != null))
            {
                // Time and direction are stored only when ScrollPage reports a turn, so a refused
                // turn starts no lockout.
                if (this.panel.ScrollPage(scrollWheel < 0.0f ? -1 : 1))
                {
                    this.lastWheelTime = Time.time;
                    this.lastWheelDirection = scrollWheel;
                }
            }
        }
    }
}
