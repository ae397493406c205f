/*
 * Current and target proportions stay in 0..1 and are shared by every member. LerpTo and IsOn move
 * only the target, so nothing changes until Update steps toward it, calls UpdateAffected and
 * raises OnLerpComplete on arrival. SnapTo and ConversionProportion apply a value at once.
 * Subclasses override UpdateAffected to push the proportion onto what they drive.
 */
using System;
using UnityEngine;

namespace BrisaTec.Ccg {

    public class LerpCompleteArgs : EventArgs {
        public bool IsOn { get; private set; }
        public LerpCompleteArgs(bool isOn) { IsOn = isOn; }
    }

    /// <summary>
    /// Lerps a conversion proportion toward its target (0 off, 1 on) over TransitionSec in Update and
    /// applies it through UpdateAffected; OnLerpComplete fires when the target is reached or snapped to.
    /// </summary>
    public class LerpToggleBase : MonoBehaviour {

        public float TransitionSec = 0.25f;

        protected float conversionProportion;
        private float targetConversion;

        public event EventHandler<LerpCompleteArgs> OnLerpComplete;

        public bool IsOn {
            // Reads the target, not the current value, so it turns true as soon as a lerp toward
            // any non-zero target starts.
            get { return targetConversion > 0f; }
            set { LerpTo(value ? 1f : 0f); }
        }

        public float TargetConversion { get { return targetConversion; } }

        public float ConversionProportion {
            get { return conversionProportion; }
            set { conversionProportion = Mathf.Clamp01(value); UpdateAffected(); }
        }

        /// <summary>
        /// An exact float compare is enough because MoveTowards lands exactly on the target.
        /// </summary>
        public bool IsLerping { get { return conversionProportion != targetConversion; } }
        public bool IsLerpComplete { get { return !IsLerping; } }

        public void LerpTo(float target) { targetConversion = Mathf.Clamp01(target); }

        public void SnapTo(float target) {
            targetConversion = conversionProportion = Mathf.Clamp01(target);
            UpdateAffected();
            raiseLerpComplete();
        }

        public void Snap() { SnapTo(targetConversion); }

        /// <summary>
        /// The target is set first, so a handler added while already at that target runs at once.
        /// </summary>
        public void SetIsOnWithComplete(bool isOn, EventHandler<LerpCompleteArgs> onComplete = null) {
            IsOn = isOn;
            if (onComplete != null) AddOnCompleteHandlerAndCallIfComplete(onComplete);
        }

        public void AddOnCompleteHandlerAndCallIfComplete(EventHandler<LerpCompleteArgs> handler) {
            OnLerpComplete += handler;
            // The handler stays subscribed after this immediate call, so it also runs on later
            // completions.
            if (IsLerpComplete) handler(this, new LerpCompleteArgs(IsOn));
        }

        public void ClearOnLerpComplete() { OnLerpComplete = null; }

        /// <summary>Moves the proportion from the old endpoints to the new ones so the applied value stays.</summary>
        public void AdjustConversionAfterEndpointChange(float oldOff, float oldOn, float newOff, float newOn) {
            // Equal new endpoints would divide by zero, so the proportion is left as is. For
            // example, old 0..10 at 0.5 gives 5, and new 0..20 gives 0.25.
            if (newOn != newOff) {
                conversionProportion = Mathf.Clamp01((Mathf.Lerp(oldOff, oldOn, conversionProportion) - newOff) / (newOn - newOff));
            }
        }

        /// <summary>Runs the enable setup again, e.g. after the object was activated by hand.</summary>
        public void Initialize() { OnEnable(); }

        protected virtual void OnEnable() { UpdateAffected(); }

        protected virtual void Update() {
            if (!IsLerping) return;
            // With TransitionSec 0.25 and a frame of 0.05 s, each step is 0.2, so a full swing
            // takes five frames.
            conversionProportion = TransitionSec <= 0f ? targetConversion
                : Mathf.MoveTowards(conversionProportion, targetConversion, Time.deltaTime / TransitionSec);
            UpdateAffected();
            if (!IsLerping) raiseLerpComplete();
        }

        protected virtual void UpdateAffected() { }

        private void raiseLerpComplete() {
            OnLerpComplete?.Invoke(this, new LerpCompleteArgs(IsOn));
        }
    }
}
