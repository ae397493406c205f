/*
 * Plays a clip on the Animation component of a scene object found by name, on a chosen layer. The
 * fx's duration is taken from the clip's length, and stopping fades the clip out over 0.01 s
 * before the status becomes Stopped.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class LightAnimationFx : FxNode
    {
        public string LightName = "MainLight";
        public AnimationClip AnimationClip;
        public int AnimationLayer;

        private Animation referenceAnimation;

        #region FxNode
        /// <summary>
        /// Without a clip, the duration is left unchanged and initialization still succeeds.
        /// </summary>
        protected override bool OnInitializeNode()
        {
            if (AnimationClip != null)
            {
                IntrinsicDuration = AnimationClip.length;
            }
            return true;
        }

        /// <summary>
        /// Each failed lookup logs a warning and returns without playing anything.
        /// </summary>
        protected override void OnStartFx()
        {
            GameObject light = GameObject.Find(LightName);
            if (light == null)
            {
                XDebug.LogWarning("LightAnimationFx.StartFx: failed to find light named {0}", LightName);
                return;
            }

            referenceAnimation = light.GetComponent<Animation>();
            if (referenceAnimation == null)
            {
                XDebug.LogWarning("LightAnimationFx.StartFx: failed to animation component on {0}", LightName);
                return;
            }

            if (AnimationClip == null)
            {
                XDebug.LogWarning("LightAnimationFx.StartFx: AnimationClip is null");
                return;
            }

            referenceAnimation.AddClip(AnimationClip, AnimationClip.name);
            referenceAnimation[AnimationClip.name].layer = AnimationLayer;
            referenceAnimation.Play(AnimationClip.name);
        }

        /// <summary>
        /// When nothing is playing, it stops at once. Otherwise it blends the clip to zero weight,
        /// returns false, and sets Status to Stopped itself after the same 0.01 s.
        /// </summary>
        protected override bool OnStopFx(bool hardStop)
        {
            if (referenceAnimation == null || AnimationClip == null)
            {
                return true;
            }

            AnimationState state = referenceAnimation[AnimationClip.name];
            if (state == null || !state.enabled || state.weight <= 0f)
            {
                return true;
            }

            referenceAnimation.Blend(AnimationClip.name, 0f, 0.01f);
            this.DoAfterDelay(0.01f, () => this.Status = StatusT.Stopped);
            return false;
        }

        #endregion
    }
}
