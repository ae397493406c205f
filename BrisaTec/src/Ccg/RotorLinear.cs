/*
 * Spins the object about Axis every frame at RotationsPerMinute.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class RotorLinear : MonoBehaviour
    {
        public float RotationsPerMinute;
        public Vector3 Axis;

        private void Update()
        {
            // For example, 10 rpm gives 10/60*360 = 60 degrees per second.
            float degreesPerSecond = RotationsPerMinute / 60 * 360;
            transform.Rotate(Axis, degreesPerSecond * Time.deltaTime);
        }
    }
}
