/*
 * Turns the ground around its vertical axis by pointer drag, with coasting after release. When
 * CameraOrbits is set it hands drags and taps to the camera orbitter instead. While dragging,
 * Update measures the angle that the pointer's ground-plane hit has swept around the world origin
 * since the last frame. It rotates by that angle and records the rate. After release the rate
 * decays by AngularDrag until it stops.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
    public class CrucibleGround : MonoBehaviour, IPointerDownHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public CrucibleCameraOrbitter CrucibleCameraOrbitter;
        public bool CameraOrbits;
        public float AngularDrag;
        [Tooltip("Minimum angular velocity when releasing. Otherwise, stop")]
        public float AngularVelocityReleaseMin;
        public float AngularVelocityMax;
        public float NoPointerTrackDistanceMin;
        public float NoPointerTrackDistanceMax;

        /// <summary>
        /// Degrees per second, positive or negative.
        /// </summary>
        public System.Single AngularVelocity { get; set; }

        private bool dragging;
        private Vector3 lastPointerIntercept;

        private void Update()
        {
            if (dragging)
            {
                Vector3 pointerIntercept = GetPointerIntercept();

                float lastPointerIntercept_angle = Mathf.Atan2(lastPointerIntercept.z, lastPointerIntercept.x);
                // The sign comes from the change in heading; the negation below makes the ground
                // follow the pointer, since a positive Unity y rotation runs clockwise seen from
                // above.
                float signedAngle = Mathf.Sign(Mathf.Atan2(pointerIntercept.z, pointerIntercept.x) - lastPointerIntercept_angle);
                float angle = -Vector3.Angle(lastPointerIntercept, pointerIntercept) * signedAngle;

                // Lerp clamps t to 0..1, so hits within NoPointerTrackDistanceMin of the origin
                // turn nothing. With Min 1 and Max 4, a hit 3 units out gives t 0.5 and half the
                // angle, and 5 or more gives the full angle.
                float t = (pointerIntercept.magnitude - NoPointerTrackDistanceMin) / NoPointerTrackDistanceMax;
                angle = Mathf.Lerp(0f, angle, t);

                // Kept as the release velocity for coasting.
                AngularVelocity = angle / Time.deltaTime;
                transform.rotation *= Quaternion.Euler(0f, angle, 0f);

                lastPointerIntercept = pointerIntercept;

                // Slow drags stop dead on release instead of coasting.
                if (Mathf.Abs(AngularVelocity) < AngularVelocityReleaseMin)
                {
                    AngularVelocity = 0f;
                }
            }
            else if (AngularVelocity != 0f)
            {
                float amount = AngularDrag * Time.deltaTime;
                // Linear decay that snaps to zero within one step: velocity 10, drag 30 and
                // deltaTime 0.1 give amount 3, so 7 next frame, while a velocity of 2 becomes 0.
                if (AngularVelocity < amount && AngularVelocity > -amount)
                {
                    AngularVelocity = 0f;
                }
                else
                {
                    AngularVelocity -= amount * Mathf.Sign(AngularVelocity);                    
                }

                // The maximum is enforced only while coasting, not during a drag.
                AngularVelocity = Mathf.Clamp(AngularVelocity, -AngularVelocityMax, AngularVelocityMax);

                transform.Rotate(0f, AngularVelocity * Time.deltaTime, 0f);
            }
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (CameraOrbits)
            {
                CrucibleCameraOrbitter.TrackPointerPosition(true);
                return;
            }

            dragging = true;
            lastPointerIntercept = GetPointerIntercept();
        }

        /// <summary>
        /// Empty because Update reads the pointer directly; Unity's EventSystem only sends begin
        /// and end drag to objects that also handle drag.
        /// </summary>
        public void OnDrag(PointerEventData eventData)
        {
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (CameraOrbits)
            {
                CrucibleCameraOrbitter.TrackPointerPosition(false);
                return;
            }

            dragging = false;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (CameraOrbits)
            {
                CrucibleCameraOrbitter.Stop();
                return;
            }

            // A tap stops any coasting spin.
            AngularVelocity = 0f;
        }

        private Vector3 GetPointerIntercept()
        {
            Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
            Plane plane = new Plane(Vector3.up, 0f);

            float hitDist;
            if (plane.Raycast(ray, out hitDist))
            {
                return ray.GetPoint(hitDist);
            }

            // Returned when the ray misses the y=0 plane; with zero magnitude, t is negative
            // whenever NoPointerTrackDistanceMin is positive, so no rotation results.
            return Vector3.zero;
        }
    }
}
