using UnityEngine;
namespace Caldavo {
    /// <summary>
    /// This class is mostly for static methods which facilitate 2.5D games (think top-down shooters), where we want to 
    /// change the distance and pan of audio voices relative to their on-screen position.
    /// </summary>
    public static class MFlatPanning {
        /// <summary>
        /// The running manager's config, read on each use so a restart's config applies.
        /// </summary>
        private static MConfig _config => MManager.Config;
        internal static Camera Cam;
        /// <summary>
        /// Allow sounds to pan / attenuate relative to their position in a "2.5D" manner, i.e. for top-down games where we want 
        /// positional audio effects only when a sound source is not on-screen. Enabling this here will override the CalculateBaseParameters 
        /// function in your instance, and include the updated values in all your instance callback events.
        /// </summary>
        public static void SetFlatPosition(this Instance target, Transform parent) {
            if (target != null) {
                target.SetPositioningOverride(UpdateFlatPosition);
                target.Parent = parent;
            }
        }
        internal static Instance.FunctionResult UpdateFlatPosition(Instance target, Vector3 position) {
            // Falls back to the main camera once and keeps it after that.
            if (Cam == null) {
                Cam = Camera.main;
            }
            // The z depth is dropped; only the screen position drives distance and pan.
            Vector2 viewportPoint = Cam.WorldToViewportPoint(position);
            double distance = ViewportToDistance(viewportPoint);
            float pan = ViewportToPan(viewportPoint.x);
            var prevParams = MRtpcManager.GetInstanceParameters(target);
            // Exact float compare: any change marks the parameters dirty, which triggers a
            // recompute.
            if (prevParams.Distance == distance && prevParams.Pan == pan) {
                return Instance.FunctionResult.NoActionNeeded;
            } else { 
                prevParams.Distance = distance;
                prevParams.Pan = pan;
                prevParams.IsDirty = true;
                return Instance.FunctionResult.UpdateRequested;
            }
        }
        /// <summary>
        /// Takes a relative horizontal screen position from 0-1 and converts it into a pan level from -1 to 1. 
        /// If you've set a pan curve in the MFlatPanning class configuration settings, it will use that value as 
        /// a linear inverse lerp. You can use this manually, or through MFlatPanning.SetFlatPosition.
        /// </summary>
        /// <param name="viewPosX">Horizontal position from 0 to 1</param>
        public static float ViewportToPan(float viewPosX) {
            // Maps screen x to a side: 0 gives -1, 0.5 gives 0, 1 gives 1. The curve shapes the
            // magnitude and the sign is kept.
            float pan = Mathf.Clamp(viewPosX * 2.0f - 1.0f, -1f, 1f);
            if(_config.FlatPanningDebth != null) {
                if (pan >= 0) {
                    return MManager.Config.FlatPanningDebth.Evaluate(Mathf.Abs(pan));
                } else {
                    return -1f * MManager.Config.FlatPanningDebth.Evaluate(Mathf.Abs(pan));
                }
            } else {
                return pan;
            }
        }
        /// <summary>
        /// Takes a 2D vector of viewport space (two floats from 0-1) and converts it to a float representing distance in 
        /// world space. It begins to approach the configured maximum distance at the outer margin, so sounds stay audible 
        /// regardless of distance and fade only when approaching the boundary of the screen. Returns a value from 0 to MaxDistance.
        /// </summary>
        /// <param name="viewportPos">X and Y position from 0 to 1.</param>
        public static float ViewportToDistance(Vector2 viewportPos) {
            // The margins are doubled to match the -1..1 space from centre to edge.
            float innerPos = _config.FlatInnerMargin * 2.0f;
            float outerMaxMargin = _config.FlatOuterMargin * 2.0f;
            // How far past the inner margin each axis lies. With an inner margin of 0.1, innerPos
            // is 0.2, so the fade starts at 0.8 from centre (viewport 0.1 or 0.9), and points
            // inside that area end up negative.
            Vector2 deltaViewportPos = new Vector2(Mathf.Abs(viewportPos.x * 2.0f - 1.0f), Mathf.Abs(viewportPos.y * 2.0f - 1.0f)) - new Vector2(1.0f - innerPos, 1.0f - innerPos);
            float fadeSpan = innerPos + outerMaxMargin;
            // Negative offsets clamp to 0, so sounds inside the inner area sit at distance 0.
            float clampedX = Mathf.Lerp(0, _config.FlatMaxDistance, Mathf.Clamp(deltaViewportPos.x / fadeSpan, 0, 1f));
            float clampedY = Mathf.Lerp(0, _config.FlatMaxDistance, Mathf.Clamp(deltaViewportPos.y / fadeSpan, 0, 1f));
            // In a corner both axes count, as a magnitude capped at the maximum distance.
            return Mathf.Min(Mathf.Sqrt(clampedX * clampedX + clampedY * clampedY), _config.FlatMaxDistance);
        }
    }
}
