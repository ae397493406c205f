/*
 * Spins an anchor transform around the world Y axis as the pointer is dragged across the ground
 * plane, then lets it coast and slow after release. While tracking is on, Update turns the anchor
 * by the angle the pointer swept around the origin and stores it as an angular velocity in degrees
 * per second. Once tracking is off, that velocity decays by a fixed drag each second and is
 * clamped to a maximum. TrackPointerPosition switches between the two modes, and Stop cancels any
 * coasting.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class CrucibleCameraOrbitter : MonoBehaviour
    {
        public Transform Anchor;
        public Transform Target;

        public float AngularDrag;
        [Tooltip("Minimum angular velocity when releasing. Otherwise, stop")]
        public float AngularVelocityReleaseMin;
        public float AngularVelocityMax;

        public float NoPointerTrackDistanceMin;
        public float NoPointerTrackDistanceMax;

        public float AngularVelocity { get; set; }

        private Vector3 lastPointerIntercept;
        private bool trackPointerPosition;

        /// <summary>
        /// Samples the pointer when tracking starts, so the first frame measures from the current
        /// position instead of an old one.
        /// </summary>
        public void TrackPointerPosition(bool track)
        {
            if (trackPointerPosition != track)
            {
                trackPointerPosition = track;

                if (track)
                {
                    lastPointerIntercept = GetPointerIntercept();
                }
            }
        }

        public void Stop()
        {
            AngularVelocity = 0.0f;
        }

        private void Update()
        {
            if (trackPointerPosition)
            {
                Vector3 pointerIntercept = GetPointerIntercept();

                float lastPointerInterceptAngle = Mathf.Atan2(lastPointerIntercept.z, lastPointerIntercept.x);

                // Vector3.Angle is unsigned, so the sign of the change in the atan2 angle around
                // the Y axis supplies the direction.
                float dir = Mathf.Sign(Mathf.Atan2(pointerIntercept.z, pointerIntercept.x) - lastPointerInterceptAngle);
                float angle = Vector3.Angle(lastPointerIntercept, pointerIntercept) * dir;

                // Mathf.Lerp clamps the ratio to 0 to 1, so a pointer within
                // NoPointerTrackDistanceMin of the origin turns nothing. With a minimum of 1, a
                // maximum of 4 and a pointer 3 units out, the ratio is 0.5 and the anchor turns
                // half the swept angle.
                float ratio = (pointerIntercept.magnitude - NoPointerTrackDistanceMin) / NoPointerTrackDistanceMax;
                float amtDegrees = Mathf.Lerp(0.0f, angle, ratio);

                AngularVelocity = amtDegrees / Time.deltaTime;

                // Rebuilds the rotation from yaw alone, dropping any pitch or roll on the anchor.
                Anchor.rotation = Quaternion.Euler(0.0f, Anchor.rotation.eulerAngles.y + amtDegrees, 0.0f);

                // Sampled again after rotating, so the next frame's change is measured from the
                // intercept as it is after this rotation.
                lastPointerIntercept = GetPointerIntercept();

                // Slow drags end with zero velocity, so releasing them does not coast.
                if (Mathf.Abs(AngularVelocity) < AngularVelocityReleaseMin)
                {
                    AngularVelocity = 0.0f;
                }
            }
            else
            {
                if (AngularVelocity != 0.0f)
                {
                    float drag = AngularDrag * Time.deltaTime;

                    // Snaps to zero when one frame's drag would carry the velocity past zero,
                    // instead of reversing direction.
                    if (AngularVelocity < drag && AngularVelocity > -drag)
                    {
                        AngularVelocity = 0.0f;
                    }
                    else
                    {
                        AngularVelocity -= drag * Mathf.Sign(AngularVelocity);
                    }

                    AngularVelocity = Mathf.Clamp(AngularVelocity, -AngularVelocityMax, AngularVelocityMax);

                    Anchor.Rotate(0.0f, AngularVelocity * Time.deltaTime, 0.0f);
                }
            }
        }

        private Vector3 GetPointerIntercept()
        {
            // Intersects the pointer ray with the horizontal plane at y = 0; a ray that misses the
            // plane gives Vector3.zero.
            Ray rayToMouse = Camera.main.ScreenPointToRay(Input.mousePosition);
            Plane onPlane = new Plane(Vector3.up, 0.0f);

            float rayDistance;
            if (onPlane.Raycast(rayToMouse, out rayDistance))
            {
                Vector3 pointFromPlane = rayToMouse.GetPoint(rayDistance);
                return pointFromPlane;
            }

            return Vector3.zero;
        }
    }
}
