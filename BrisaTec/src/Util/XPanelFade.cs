/*
 * Animates the panel's alpha toward a target over a time span and needs an XPanel on the same
 * object to read and write that alpha. FadeTo records the target, an end time and a one-shot
 * callback, then enables the component. Update moves alpha linearly in time until the end time
 * passes, then snaps to the target and calls the callback followed by XPanel.OnFadeEnd. Setting
 * Alpha here also sets the GameObject's active state.
 */
using UnityEngine;

namespace BrisaTec.Util
{
    public class XPanelFade : MonoBehaviour
    {
        public float FadeTime = 0.3f;

        // 在GameObject渐消后是否将GameObject置为不显示
        public bool DisableOnFadeOut = true;

        public float TargetAlpha { get; set; }

        /// <summary>
        /// endTime is -1 while idle; FadingIn and FadingOut compare the target with the current
        /// alpha, so both are false once the two match.
        /// </summary>
        public bool Fading { get { return endTime > 0.0f; } }
        public bool FadingIn { get { return Fading && TargetAlpha > Alpha; } }
        public bool FadingOut { get { return Fading && TargetAlpha < Alpha; } }
        public float Alpha
        {
            get
            {
                XPanel panel = GetComponent<XPanel>();
                if(panel != null)
                {
                    return panel.Alpha;
                }
                if(!gameObject.activeSelf) return 0;
                return 1;
            }
            set
            {
                XPanel panel = GetComponent<XPanel>();
                if(panel != null)
                {
                    panel.Alpha = value;
                }

                // Only an exact zero can deactivate, and only when DisableOnFadeOut is set; any
                // other value, even 0.01, activates the object. Mid-fade lerps do not land on zero
                // exactly, so deactivation comes from the final snap.
                bool activeSelf = (value == 0 ? !DisableOnFadeOut : true);
                gameObject.SetActive(activeSelf);
            }
        }

        public void Update()
        {
            if(Time.time < endTime)
            {
                // Gives the fraction of the remaining gap to cover this frame: with 0.3 s left
                // before the frame and a dt of 0.1, t is 0.1 / 0.3, so alpha advances linearly in
                // time and reaches the target at endTime.
                float t = XMath.Clamp(Time.deltaTime / (endTime - Time.time + Time.deltaTime),
                    0.0f, 1.0f);
                Alpha = XMath.Lerp(Alpha, TargetAlpha, t);
            }
            else
            {
                // State is reset before the callbacks run, so a callback can start a new fade
                // without its endTime and enabled flag being overwritten afterwards.
                endTime = -1.0f;
                enabled = false;
                Alpha = TargetAlpha;
                doEndAction();
                XPanel panel = GetComponent<XPanel>();
                if(panel != null)
                {
                    panel.OnFadeEnd();
                }
            }
        }

        private System.Action endAction;
        private void doEndAction()
        {
            if(endAction != null)
            {
                System.Action action = endAction;
                // Cleared before invoking, so each callback runs at most once per fade.
                endAction = null;
                action();
            }
        }
       
        /// <summary>
        /// Returns true when alpha is already approximately at the target, snapping both values to
        /// it so the caller can finish without animating.
        /// </summary>
        public bool setTargetAlpha(float alpha)
        {
            if(XMath.Approximately(Alpha, alpha))
            {
                Alpha = TargetAlpha = alpha;
                return true;
            }
            TargetAlpha = alpha;
            return false;
        }

        private float endTime = -1.0f;
        private void fadeBegin(float animationTime)
        {
            endTime = Time.time + animationTime;
            enabled = true;
            XPanel panel = GetComponent<XPanel>();
            if(panel != null)
            {
                panel.OnFadeBegin();
            }
        }

        public bool FadeTo(float target, float expectedOrigin, float animationTime, System.Action endAction = null)
        {
            // Replaces the callback of any fade still running, so that earlier callback never
            // runs.
            this.endAction = endAction;
            XPanel panel = GetComponent<XPanel>();
            if(!XDebug.Verify(panel != null))
            {
                doEndAction();
                return true;
            }

            if(animationTime <= 0)
            {
                panel.OnFadeBegin();
                this.enabled = false;
                Alpha = target;
                doEndAction();
                panel.OnFadeEnd();
                return true;
            }

            if(setTargetAlpha(target))
            {
                doEndAction();
                return true;
            }

            float plannedChange = target - expectedOrigin;
            float remainingChange = target - panel.Alpha;
            if(!XMath.Approximately(plannedChange, remainingChange))
            {
                // Scales the duration by the share of the change still left: a 0.3 s fade-in
                // planned from 0 that starts at alpha 0.4 has 0.6 of the change left, so it takes
                // 0.18 s.
                animationTime = animationTime * remainingChange / plannedChange;
            }

            fadeBegin(animationTime);
            return false;
        }
        public bool FadeTo(float target, float velocity, System.Action endAction)
        {
            this.endAction = endAction;
            if(!XDebug.Verify(GetComponent<XPanel>() != null))
            {
                doEndAction();
                return true;
            }

            // A velocity at or below 0.01 ends at once, running the callback without changing
            // alpha.
            if(setTargetAlpha(target) || !XDebug.Verify(velocity > 0.01f))
            {
                doEndAction();
                return true;
            }

            // Fading from alpha 0.2 to 1 at velocity 2 takes 0.4 s.
            float animationTime = Mathf.Abs(target - Alpha) / velocity;
            fadeBegin(animationTime);
            return false;
        }

    }
}
