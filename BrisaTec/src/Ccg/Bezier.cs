using UnityEngine;

namespace BrisaTec.Ccg
{
    public static class Bezier
    {
        /// <summary>Point at t (0..1) on the cubic Bezier curve p0, p1, p2, p3.</summary>
        public static Vector3 Bezier3(float t, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
        {
            float u = 1f - t;
            return u * u * u * p0 + 3f * u * u * t * p1 + 3f * u * t * t * p2 + t * t * t * p3;
        }
    }
}
