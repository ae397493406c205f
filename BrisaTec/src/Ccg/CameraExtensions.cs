using UnityEngine;

namespace BrisaTec.Ccg
{
    public static class CameraExtensions
    {
        /// <summary>
        /// Moves a world point along the camera ray through it, offset units towards the camera, so it
        /// keeps its place on screen (never past the near plane).
        /// </summary>
        public static Vector3 ProjectToCameraPlane(this Camera camera, Vector3 position, float offset)
        {
            var origin = camera.transform.position;
            var ray = position - origin;
            float depth = Vector3.Dot(ray, camera.transform.forward);
            if (depth <= 0f) return position;
            float newDepth = Mathf.Max(depth - offset, camera.nearClipPlane);
            return origin + ray * (newDepth / depth);
        }
    }
}
