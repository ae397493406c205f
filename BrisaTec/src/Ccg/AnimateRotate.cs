/*
 * Spins the object about one axis at speed degrees per second, scaled by frame time.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class AnimateRotate : MonoBehaviour
    {
        public enum Axis { X, Y, Z }
        public Axis axis;
        public float speed;
        
        private void OnEnable()
        {
            // Applies one frame's rotation step as soon as the component is enabled.
            Update();
        }
        
        private void Update()
        {
            switch (axis)
            {
                case Axis.X:
                    // transform.Rotate uses local space by default; for example speed 90 at 0.02 s
                    // per frame turns 1.8 degrees.
                    transform.Rotate(speed * Time.deltaTime, 0f, 0f);
                    break;
                case Axis.Y:
                    transform.Rotate(0f, speed * Time.deltaTime, 0f);
                    break;
                case Axis.Z:
                    transform.Rotate(0f, 0f, speed * Time.deltaTime);
                    break;
            }
        }
    }
}
