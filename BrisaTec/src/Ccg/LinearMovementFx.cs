/*
 * Moves this transform from a resolved origin to a resolved destination over a time set by their
 * distance and Speed. Initialization fixes that duration and the span of the speed curve, and
 * start records the start time. Every LateUpdate while running resolves both endpoints again and
 * rebuilds the pose, so moving endpoints are followed. The pose comes from a progress value, which
 * can then be lifted into a parabola, offset by a rotating twist and turned toward the movement.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class LinearMovementFx : FxNode
    {
        public FxPosition OriginPosition =
            new FxPosition(FxPosition.Type.FxSource);

        public FxPosition DestinationPosition =
            new FxPosition(FxPosition.Type.FxTarget);

        [Tooltip(
            "This value sets the speed of movement in a straight line from the" +
            " source to the destination, not considering any ancillary movement " +
            "from the arc curve. This is really just used to compute the total " +
            "time the linear movement will take.")]
        public float Speed = 1.0f;

        [Tooltip(
            "This curve sets the relative position along the straight line from " +
            "source to destination. So, where the curve is below 0, it will be " +
            "lagging behind linear and where the curve is above 0, it will be " +
            "ahead of linear. The beginning and ending of the curve should " +
            "usually be at 0. " +
            "Note that the time scale on this curve will be automatically " +
            "rescaled to match the length of the linear movement.")]
        public AnimationCurve SpeedCurve;

        [Tooltip(
            "Set arc height > 0 to cause movement in a parabolic arc rather " +
            "than a straight line.")]
        public float ArcHeight;

        [Tooltip("Sets the angular speed (in degrees / second) of the twist.")]
        public float TwistRate;
        [Tooltip(
            "Sets the maximum position offset from the plane arc when twist is used.")]
        public float TwistOffset;

        [Tooltip(
            "Change the transform rotation so the forward vector points in the " +
            "direction of movement.")]
        public bool PointInDirectionOfMovement;


        float startTime;
        /// <summary>
        /// Time between the first and last key of SpeedCurve. It stays 0 when the curve has fewer
        /// than two keys, and that turns the curve off.
        /// </summary>
        float speedCurveTime;

        protected override bool OnInitializeNode()
        {
            if (IsInfinite)
            {
                XDebug.LogWarning(
                    "LinearMovementFx cannot have infinite duration.");
                return false;
            }

            computeEndPoints(out var origin, out var destination);
            // The duration is computed from the distance here only. For example, 10 units at Speed
            // 2 give 5 seconds, even if the endpoints move later.
            IntrinsicDuration = Vector3.Distance(origin, destination) / Speed;

            speedCurveTime = 0;
            if (SpeedCurve != null && SpeedCurve.length > 1)
            {
                speedCurveTime = SpeedCurve[SpeedCurve.length - 1].time
                    - SpeedCurve[0].time;
            }

            return true;
        }

        protected override void OnStartFx()
        {
            startTime = Time.time;
            updatePosition();
        }

        protected override bool OnStopFx(bool hardStop)
        {
            return true;
        }

        public void LateUpdate()
        {
            if (IsRunning)
            {
                updatePosition();
            }
        }

        void computeEndPoints(
            out Vector3 origin,
            out Vector3 destination)
        {
            OriginPosition.Resolve(
                FxRoot,
                out origin,
                out var unused1,
                out var unused2);

            DestinationPosition.Resolve(
                FxRoot,
                out destination,
                out unused1,
                out unused2);
        }

        void updatePosition()
        {
            computeEndPoints(
                out var origin,
                out var destination);

            float t = Time.time - startTime;
            // Progress is elapsed time over Duration, clamped so the object holds its end pose
            // once the time runs out.
            float u = t / Duration;
            u = Mathf.Clamp01(u);

            Vector3 direction = (destination - origin).normalized;
            Quaternion twistRotation = Quaternion.identity;

            Vector3 oldPosition = transform.position;
            Vector3 newPosition = transform.position;

            float speedCurveAmount = u;
            if (SpeedCurve != null && speedCurveTime > 0)
            {
                // The curve is sampled at u scaled to the curve's own span and is added to linear
                // progress. For example, u 0.5 with a 2-second span samples at 1.0, and a value of
                // 0.1 there gives 0.6. LerpUnclamped lets the sum overshoot either endpoint.
                speedCurveAmount += SpeedCurve.Evaluate(u * speedCurveTime);
            }

            newPosition = Vector3.LerpUnclamped(
                origin,
                destination,
                speedCurveAmount);

            // Movement along an arc or parabola.
            if (ArcHeight > 0)
            {
                // h is the destination's height over the origin. The offset b·s² + a·s is 0 at s =
                // 0 and a + b = h at s = 1, and its peak −a²/(4b) equals v, so the top sits
                // ArcHeight above the higher endpoint. Example: ArcHeight 1 and h 2 give v 3, w ≈
                // 3.46, a ≈ 9.46 and b ≈ −7.46, peaking 3 units up at s ≈ 0.63.
                float h = destination.y - origin.y;

                float v = ArcHeight + Mathf.Max(0, h);
                // Since v >= h and v > 0, v*v - v*h stays non-negative. Example:
                // ArcHeight 1 and h 0 give v 1, w 2, a 4, b -4, so the peak at s = 0.5 is 1 unit
                // above the origin.
                float w = 2 * Mathf.Sqrt(v * v - v * h);
                float a = 2 * v + w;
                float b = h - a;

                float offset = b * (speedCurveAmount * speedCurveAmount) +
                    a * speedCurveAmount;
                newPosition.y = origin.y + offset;
                float directionDelta = (2 * b * speedCurveAmount + a);
                // Adds the parabola's slope to the direction, so the twist offset below tilts with
                // the arc.
                direction.y += directionDelta;
            }

            // Movement spungsion style.
            if (TwistRate > 0)
            {
                float twistDegrees = t * TwistRate;
                var tr = Quaternion.Euler(0, 0, twistDegrees);
                twistRotation = twistRotation * tr;

                // The factor 4·s·(1−s) is 0 at both ends and 1 at s = 0.5. The offset therefore
                // grows to TwistOffset midway and fades out at the endpoints.
                float off = TwistOffset * 4 * speedCurveAmount *
                    (1 - speedCurveAmount);

                var pos2 = tr * Vector3.up;
                // Spins up around z by the twist angle, then turns z onto the movement direction,
                // so the offset stays across the path of travel.
                pos2 = Quaternion.FromToRotation(
                    Vector3.forward,
                    direction) * pos2;

                newPosition += pos2 * off;
            }

            // Optional pointing in the direction of movement.
            if (PointInDirectionOfMovement)
            {
                // Faces along this frame's displacement from the previous position, combined with
                // the twist roll.
                twistRotation *= Quaternion.LookRotation(
                    newPosition - oldPosition);
            }

            // Rotation is always written. With neither twist nor pointing enabled, it is reset to
            // identity each frame.
            transform.SetPositionAndRotation(
                newPosition,
                twistRotation);
        }
    }
}
