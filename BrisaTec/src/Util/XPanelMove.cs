/*
 * Animates the panel's anchored position toward a target, reading and writing the position through
 * the XPanel on the same object. MoveTo either snaps when the target is within reach or sets an
 * end time and enables the component. Update then covers the remaining offset linearly in time;
 * once the end time passes, it snaps to the target and calls StopMovement, which notifies
 * XPanel.OnMoveEnd.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrisaTec.Util
{
    public class XPanelMove : MonoBehaviour
    {
        public Vector2 TargetPosition { get; set; }
        public Vector2 AnchoredPosition
        {
            get
            {
                XPanel panel = GetComponent<XPanel>();
                if(!XDebug.Verify(panel != null)) return Vector2.zero;
                return panel.AnchoredPosition;
            }
            set
            {
                XPanel panel = GetComponent<XPanel>();
                if(XDebug.Verify(panel != null))
                {
                    panel.AnchoredPosition = value;
                }
            }
        }

        /// <summary>
        /// Zero means idle; StopMovement checks it so that OnMoveEnd is sent only when a move is
        /// actually running.
        /// </summary>
        private float endTime = 0.0f;
        public void Update()
        {
            if(Time.time < endTime)
            {
                Vector2 toward = TargetPosition - AnchoredPosition;
                // Same scheme as the fade: with 0.3 s left before the frame and a dt of 0.1, a
                // third of the remaining offset is covered, so motion is linear and ends at
                // TargetPosition.
                float t = XMath.Clamp(Time.deltaTime / (endTime - Time.time + Time.deltaTime),
                    0.0f, 1.0f);
                AnchoredPosition = AnchoredPosition + toward * t;
            }
            else
            {
                AnchoredPosition = TargetPosition;
                StopMovement();
            }
        }
        public void StopMovement()
        {
            if(endTime != 0.0f)
            {
                endTime = 0.0f;
                enabled = false;
                XPanel panel = GetComponent<XPanel>();
                if(panel != null)
                {
                    panel.OnMoveEnd();
                }
            }
        }
        private bool setTargetPosition(Vector2 target)
        {
            // A squared distance below 0.1, about 0.32 units, counts as arrived: the position
            // snaps and OnMoveBegin and OnMoveEnd both fire right away.
            if((target - AnchoredPosition).sqrMagnitude < 0.1f)
            {
                XPanel panel = GetComponent<XPanel>();
                if(panel != null)
                {
                    panel.OnMoveBegin();
                }
                AnchoredPosition = target;
                TargetPosition = AnchoredPosition;
                if(panel != null)
                {
                    panel.OnMoveEnd();
                }
                return true;
            }
            TargetPosition = target;
            return false;
        }

        private void moveBegin(float animationTime)
        {
            endTime = Time.time + animationTime;
            enabled = true;
            XPanel panel = GetComponent<XPanel>();
            if(panel != null)
            {
                panel.OnMoveBegin();
            }
        }

        public bool MoveTo(Vector2 target, Vector2 expectedOrigin, float animationTime)
        {
            if(setTargetPosition(target))
            {
                return true;
            }

            float plannedDistance = (target - expectedOrigin).magnitude;
            float remainingDistance = (target - AnchoredPosition).magnitude;
            if(!XMath.Approximately(plannedDistance, remainingDistance))
            {
                // A move to (100, 0) planned from (0, 0) over 1 s that starts at (50, 0) takes 0.5
                // s.
                animationTime = animationTime * remainingDistance / plannedDistance;
            }

            moveBegin(animationTime);
            return false;
        }
        public bool MoveTo(Vector2 target, float velocity)
        {
            if(setTargetPosition(target) || !XDebug.Verify(velocity > 0.01f))
            {
                return true;
            }

            // 300 units at 600 per second takes 0.5 s; a velocity at or below 0.01 returns without
            // moving.
            float animationTime = (target - AnchoredPosition).magnitude / velocity;
            moveBegin(animationTime);
            return false;
        }
    }
}
