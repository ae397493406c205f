using System;
using UnityEngine;

namespace BrisaTec.Ccg {
    /// <summary>
    /// Makes the transform of the Target gameobject animate to the position of the Anchor transform, using spring behavior.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The anchor stops animating once it reaches its position and does not resume animation until the anchor moves to
    /// another location.  To keep the anchor animating after becoming stationary, attach the script to a transform
    /// that is continuously animating.
    /// </para>
    /// </remarks>
    public class SpringAnchor : MonoBehaviour {

        #region Variables

        /// <summary>
        /// GameObject that will animate its transform to follow the Anchor transform.
        /// </summary>
        public Transform Target;

        /// <summary>
        /// The transform that the Target transform will spring towards.
        /// </summary>
        public Transform Anchor;

        /// <summary>
        /// Spring constant (Hooke)
        /// </summary>
        public float SpringConstant;

        /// <summary>
        /// Damping constant
        /// </summary>
        public float Damping;

        /// <summary>
        /// Velocity is carried across frames; Rebuild does not reset it.
        /// </summary>
        private Vector3 velocity = Vector3.zero;

        [SerializeField]
        private float maxDistance;

        [SerializeField]
        private float minDistance;

        // Stored as squared distances for efficiency.
        private float minDistanceSqr;
        private float maxDistanceSqr;

        private bool atRest = false;

        #endregion
        
        #region Properties

        /// <summary>
        /// True if the motion of the Target transform has come to a stop and the Target has snapped to the Anchor.
        /// </summary>
        public bool AtRest { get { return atRest; } }

        #endregion

        #region Events

        /// <summary>
        /// This event is raised when the move of the anchor has completed, and the anchor is parked at
        /// the destination.
        /// </summary>
        public event EventHandler OnAtRest;

        #endregion

        #region Methods

        /// <summary>
        /// Called when the script is starting. This is the first time the script will be evaluated
        /// in the game loop. This allows all members to be constructed before continuing.
        /// </summary>
        public void Start() {

        }

        /// <summary>
        /// Get or set the maximum distance of the Target from the Anchor.
        /// </summary>
        public float MaxDistance {
            get { return maxDistance; }
            // Keep the squared copy in step with the value. Setting the field directly needs a
            // Rebuild.
            set { maxDistance = value; maxDistanceSqr = value * value; }
        }

        /// <summary>
        /// Get or set the radius of the Target from the Anchor at which its motion will stop.
        /// </summary>
        public float MinDistance {
            get { return minDistance; }
            set { minDistance = value; minDistanceSqr = value * value; }
        }

        void OnEnable() {
            Rebuild();
        }

        /// <summary>
        /// Call this method to rebuild the max and min distances squared. This call is optional and is
        /// only required when you are updating the maxDistance or minDistance members of this script. Otherwise
        /// you can use the MaxDistance and MinDistance properties.
        /// </summary>
        public void Rebuild() {
            maxDistanceSqr = maxDistance * maxDistance;
            minDistanceSqr = minDistance * minDistance;
            atRest = false;
        }

        /// <summary>
        /// Updates the spring position and velocity only if either the motion hasn't stopped yet or
        /// the target transform hasn't moved back to the anchor position. Once both of those conditions
        /// are true, then we are resting.
        /// </summary>
        private void updateSpringPosition() {
            var delta = Target.position - Anchor.position;
            float deltaLengthSquared = delta.sqrMagnitude;
            // Keeps moving while either the distance or the speed is above minDistance. Stopping
            // needs both to be small.
            if (deltaLengthSquared > minDistanceSqr || velocity.sqrMagnitude > minDistanceSqr) {
                // Uses the fixed timestep even though this runs in LateUpdate, so the motion speed
                // depends on frame rate.
                var springAccel = -delta * SpringConstant * Time.fixedDeltaTime;
                var dampAccel = -velocity * Damping * Time.fixedDeltaTime;
                velocity += springAccel;

                // If damping would be bigger than the speed, the velocity is zeroed rather than
                // reversed.
                if(velocity.sqrMagnitude < dampAccel.sqrMagnitude) {
                    // Stop decelerating, otherwise an overdamped situation results in motion away from the anchor
                    velocity = Vector3.zero;
                } else {
                    velocity += dampAccel;
                }

                Target.transform.position += velocity * Time.fixedDeltaTime;
                atRest = false;
            } else if (!atRest) {
                atRest = true;
                velocity = Vector3.zero;
                // Snaps exactly onto the anchor and raises OnAtRest once, until motion starts
                // again.
                Target.transform.position = Anchor.position;
                var handler = OnAtRest;
                if (handler != null) {
                    handler(this, EventArgs.Empty);
                }
            }
        }

        private void LateUpdate() {
            updateSpringPosition();
            
            // make sure camera didn't move below the top of the hand ignore any spring motion that might drive us passed it
            if (Target.transform.position.y < Anchor.transform.position.y) 
                Target.transform.position = new Vector3(Target.transform.position.x, Anchor.transform.position.y, Target.transform.position.z);     

            var delta = Target.position - Anchor.position;
            // With a maxDistance of zero the target stays locked to the anchor at all times.
            if (delta.sqrMagnitude > maxDistanceSqr) { 
                //handle a special case case that occurs when the screen boundary is flipped into the spring distance
                //in which case we need to snap the spring circle across the screen boundary.
                //prevents card drawing from oscillating when you flip the world vertically allowing the card (anchor)
                //to overlap the hand (target spring) center
                delta.Normalize();
                Target.transform.position = Anchor.position + delta * MaxDistance;
            }

            // The speed is capped at MaxDistance, which compares a velocity against a distance.
            if (velocity.sqrMagnitude > maxDistanceSqr) {
                velocity.Normalize();
                velocity *= MaxDistance;
            }
        }

        #endregion Methods
    }
}
