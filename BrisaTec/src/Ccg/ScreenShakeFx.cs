/*
 * Shakes the camera along a randomized camera-space direction. The displacement over time comes
 * either from an underdamped spring solution or from an animation curve. Initialization picks the
 * camera, precomputes the spring terms and estimates the duration. Start picks the direction,
 * records the camera position and runs a coroutine that moves the camera each frame by the change
 * in displacement while Started. Stop returns the camera and ends the coroutine, and start and
 * stop both do nothing while the player's ScreenShake setting is off.
 */
using System.Collections;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class ScreenShakeFx : FxNode
    {
        public enum StyleT
        {
            // Uses an idealized spring and damper system to emulate a mass at the
            // end of a string, oscillating in space as it comes to a stop.
            SpringSystem,

            // Directly drives movement of the screen using an animation curve.
            Curve,
        }

        public StyleT Style;

        public float InitialPosition;

        [Header("Tuning Parameters")]
        public Vector3 HitDirectionCameraSpace = Vector3.down;

        [Tooltip(
            "Maximum arc distance (in degrees) from the provided hit direction. 0 = use hit direction. 360 = ignore hit direction, since any angle is valid.")]
        public float RandomArcSize = 30;

        [Header("Spring System Parameters")]
        [Tooltip("Power of the initial hit.")]
        public float InitialVelocity = 5;
        [Tooltip("Stiffness of the spring system. Low stiffness will allow longer, slower movement.")]
        public float SpringConstant = 1000;
        [Tooltip(
            "Amount of damping in the spring system. Low damping will allow more oscillation.")]
        public float DampingCoefficient = 20;
        public float Mass = 1;

        [Header("Curve Parameters")]
        public AnimationCurve Curve;
        
        public float TimeScaler = 1;
        public float ValueScaler = 1;

        [Header("Generally Ignorable Parameters")]
        public float PositionEpsilon = 0.001f;
        public Camera CameraOverride;

        public bool ResetAbsoluatePositionOnStop = true;

        Coroutine updateCameraPositionCoroutine;

        /// <summary>
        /// Unit direction in camera space, turned by the camera's current rotation each time it is
        /// applied.
        /// </summary>
        Vector3 direction;
        float startTime;
        /// <summary>
        /// Displacement already applied. Each frame moves only by the difference, and stop can
        /// subtract exactly what was added.
        /// </summary>
        float lastPosition;
        float zeta;
        float omega0;
        float omegaD;
        float a;
        float b;
        float c;
        float d;

        Vector3 startPosition;

        Camera Camera
        {
            get {
                return CameraOverride != null ? CameraOverride : Camera.main;
            }
        }

        protected override bool OnInitializeNode()
        {
            if(Camera == null)
            {
                XDebug.LogWarning("ScreenShakeFx has no camera to shake.");
                return false;
            }

            if(Style == StyleT.SpringSystem)
            {
                // Damping ratio ζ = c/(2√(mk)) is clamped below 1 to keep the motion oscillating.
                // The natural frequency is ω0 = √(k/m) and the damped one is ωd = ω0√(1−ζ²). a and
                // b fit x(t) = e^(−ζω0t)(a·cos ωd t + b·sin ωd t) to the initial position and
                // velocity, and c and d are the matching velocity terms.
                zeta = DampingCoefficient / (2 * Mathf.Sqrt(Mass * SpringConstant));
                zeta = zeta.Clamp(0, 0.999f);
                omega0 = Mathf.Sqrt(SpringConstant / Mass);
                omegaD = omega0 * Mathf.Sqrt(1 - (zeta * zeta));
                a = InitialPosition;
                b = (1 / omegaD) * (zeta * omega0 * InitialPosition + InitialVelocity);
                c = a * omegaD + b * zeta * omega0;
                d = a * zeta * omega0 - b * omegaD;

                // The peak of the cosine/sine term sets the envelope size, and the duration solves
                // size·e^(−ζω0t) = PositionEpsilon. Defaults (velocity 5, k 1000, damping 20, mass
                // 1, position 0) give ζ ≈ 0.32, ω0 ≈ 31.6, ωd ≈ 30 and b ≈ 0.167. b/a is then
                // infinite, its Atan is π/2, and the duration is about 0.51 s.
                float timeOfMinimum = Mathf.Atan(b / a) / omegaD;
                float minimumPosition = Mathf.Abs(
                    a * Mathf.Cos(omegaD * timeOfMinimum) +
                    b * Mathf.Sin(omegaD * timeOfMinimum));

                float estimatedDuration = Mathf.Log(PositionEpsilon / minimumPosition) /
                    (-zeta * omega0);

                IntrinsicDuration = estimatedDuration;
            }
            else
            {
                // The curve style lasts until the last key's time, stretched by TimeScaler. No
                // curve or no keys gives 0.
                float t = Curve != null && Curve.keys.Length > 0
                              ? Curve.keys[Curve.keys.Length - 1].time
                              : 0;
                IntrinsicDuration = t * TimeScaler;
            }

            return true;
        }

        protected override void OnStartFx()
        {
            // If the player wants no screenshake, don't show any.
            if(!ClientController.Instance.ScreenShake)
                return;

            if(HitDirectionCameraSpace == Vector3.zero)
            {
                // A zero direction is replaced by forward and stays in the field for later starts.
                HitDirectionCameraSpace = Vector3.forward;
            }

            direction = XMath.RandomVectorWithinSolidAngle(
                HitDirectionCameraSpace,
                RandomArcSize).normalized;
            startTime = Time.time;

            startPosition = Camera.transform.position;
            lastPosition = 0;

            this.SafeStartSingleCoroutine(
                ref updateCameraPositionCoroutine,
                updateCameraPosition());
        }

        protected override bool OnStopFx(bool hardStop)
        {
            // If the player wants no screenshake, don't show any.
            if(!ClientController.Instance.ScreenShake)
                return true;

            if(Camera != null)
            {
                if(ResetAbsoluatePositionOnStop)
                {
                    // Restores the absolute position recorded at start, which drops any other
                    // camera movement made meanwhile.
                    Camera.transform.position = startPosition;
                }
                // When stopping, put the camera back to its initial position.
                else
                {
                    MoveCamera(-lastPosition);
                }
            }

            this.SafeStopCoroutine(ref updateCameraPositionCoroutine);
            return true;
        }

        public IEnumerator updateCameraPosition()
        {
            // The loop ends by itself once Status leaves Started.
            while(Status == StatusT.Started)
            {
                float t = Time.time - startTime;

                float position = ComputePosition(t);
                // Moving by the delta instead of setting the position keeps other changes made to
                // the camera.
                MoveCamera(position - lastPosition);
                lastPosition = position;

                yield return 0;
            }
        }

        private void MoveCamera(float positionDelta)
        {
            var c = Camera;
            c.transform.position = c.transform.position +
                c.transform.rotation * direction * positionDelta;
        }

        float ComputePosition(float t)
        {
            if(Style == StyleT.SpringSystem)
            {
                return Mathf.Exp(-zeta * omega0 * t) *
                    (a * Mathf.Cos(omegaD * t) + b * Mathf.Sin(omegaD * t));
            }
            else
            {
                return Curve == null ? 0 : Curve.Evaluate(t) * ValueScaler;
            }
        }

        float ComputeVelocity(float t)
        {
            if(Style == StyleT.SpringSystem)
            {
                return -Mathf.Exp(-zeta * omega0 * t) *
                    (c * Mathf.Sin(omegaD * t) + d * Mathf.Cos(omegaD * t));
            }
            else
            {
                // The curve style estimates velocity with a forward difference over 0.01 s.
                return (ComputePosition(t + 0.01f) - ComputePosition(t)) / 0.01f;
            }
        }
    }
}
