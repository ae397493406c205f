using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Keeps an object the same size on screen: its scale follows its distance from the main camera,
    /// relative to ReferenceDistance.
    /// </summary>
    public class CameraDistanceScalar : MonoBehaviour
    {
        public float ReferenceDistance = 10f;

        private Vector3 baseScale;
        private bool hasBaseScale;

        public void UpdateCameraPosition()
        {
            var cam = Camera.main;
            if (cam == null || ReferenceDistance <= 0f) return;
            if (!hasBaseScale) { baseScale = transform.localScale; hasBaseScale = true; }
            transform.localScale = baseScale * (Vector3.Distance(cam.transform.position, transform.position) / ReferenceDistance);
        }
    }
}
