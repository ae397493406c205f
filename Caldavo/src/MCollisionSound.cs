/*
 * Plays an audio event at this object when a collision's relative speed reaches MinMagnitude, at
 * most once per MinTriggerDelay seconds.
 */
using UnityEngine;

namespace Caldavo {
    public class MCollisionSound : MonoBehaviour
    {
        public MObject AudioEvent;
        public float MinMagnitude = 5f;
        public float MinTriggerDelay = 0.5f;
        private float _lastCollisionTime;

        protected void OnCollisionEnter(Collision col)
        {
            if (AudioEvent != null)
            {
                float magnitude = col.relativeVelocity.magnitude;
                if (magnitude >= MinMagnitude && (Time.time - _lastCollisionTime) > MinTriggerDelay)
                {
                    // The input parameter grows with the speed above the threshold. With
                    // MinMagnitude 5, a speed of 15 gives log10(10) = 1 and a speed of 105 gives
                    // 2.
                    float vol = Mathf.Log10(magnitude- MinMagnitude);
                    AudioEvent.Play(transform, new MInstanceParameters(-1,-1) { InputParameter = vol});
                    _lastCollisionTime = Time.time;
                }
            }
        }
    }
}
