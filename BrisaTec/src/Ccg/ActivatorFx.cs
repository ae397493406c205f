/*
 * Forwards the FX lifecycle to UnityEvents assigned in the inspector: starting the effect invokes
 * ActivateEvent, and stopping it invokes DeactivateEvent.
 */
using UnityEngine;
using UnityEngine.Events;

namespace BrisaTec.Ccg
{
    public class ActivatorFx : FxNode
    {
        [Tooltip("Event to fire on activation")]
        public UnityEvent ActivateEvent;

        [Tooltip("Event to fire on deactivation")]
        public UnityEvent DeactivateEvent;

        protected override void OnStartFx()
        {
            if (ActivateEvent != null)
                ActivateEvent.Invoke();
        }

        protected override bool OnStopFx(bool hardStop)
        {
            if (DeactivateEvent != null)
                DeactivateEvent.Invoke();

            // Returns true whether or not hardStop is set, because the hardStop flag is never
            // consulted.
            return true;
        }
    }
}
