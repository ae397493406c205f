// Stand-in for the Unity engine (module Core): Camera, Screen and Gizmos (drawing is a no-op), written from the project's callers.
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public static Camera main => EngineLoop.s_Objects.ToArray().OfType<Camera>().FirstOrDefault(c => !c.m_Destroyed && c.isActiveAndEnabled && c.CompareTag("MainCamera"));
        public static Camera[] allCameras => EngineLoop.s_Objects.ToArray().OfType<Camera>().Where(c => !c.m_Destroyed && c.isActiveAndEnabled).ToArray();
        public static int allCamerasCount => allCameras.Length;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public static int GetAllCameras(Camera[] cameras) { Camera[] all = allCameras; int n = System.Math.Min(all.Length, cameras.Length); System.Array.Copy(all, cameras, n); return n; }
        /// <summary>
        /// Draws nothing and only sets the target texture's clear colour to the background colour,
        /// whereas Unity renders the scene into it.
        /// </summary>
        public void Render() { if (targetTexture != null) targetTexture.m_Clear = backgroundColor; }
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix;
        public Matrix4x4 projectionMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.zero; float n = nearClipPlane, f = farClipPlane;
                if (orthographic) { m[0, 0] = 1f / (orthographicSize * aspect); m[1, 1] = 1f / orthographicSize; m[2, 2] = -2f / (f - n); m[2, 3] = -(f + n) / (f - n); m[3, 3] = 1f; }
                else { float c = 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad); m[0, 0] = c / aspect; m[1, 1] = c; m[2, 2] = -(f + n) / (f - n); m[2, 3] = -2f * f * n / (f - n); m[3, 2] = -1f; }
                return m;
            }
        }
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public int pixelWidth => (int)(Screen.width * rect.width);
        public int pixelHeight => (int)(Screen.height * rect.height);
        public float aspect { get => m_Aspect ?? (pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight); set => m_Aspect = value; }
        float? m_Aspect;

        Vector2 HalfExtent(float z) { float h = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * z; return new Vector2(h * aspect, h); }
        public Vector3 ViewportToWorldPoint(Vector3 p)
        {
            Vector2 e = HalfExtent(p.z);
            return transform.position + transform.rotation * new Vector3((p.x * 2f - 1f) * e.x, (p.y * 2f - 1f) * e.y, p.z);
        }
        public Vector3 WorldToViewportPoint(Vector3 w)
        {
            Vector3 c = Quaternion.Inverse(transform.rotation) * (w - transform.position);
            Vector2 e = HalfExtent(c.z);
            return new Vector3(e.x == 0 ? 0.5f : c.x / e.x * 0.5f + 0.5f, e.y == 0 ? 0.5f : c.y / e.y * 0.5f + 0.5f, c.z);
        }
        public Vector3 ScreenToViewportPoint(Vector3 p) => new Vector3(p.x / pixelWidth, p.y / pixelHeight, p.z);
        public Vector3 ViewportToScreenPoint(Vector3 p) => new Vector3(p.x * pixelWidth, p.y * pixelHeight, p.z);
        public Vector3 ScreenToWorldPoint(Vector3 p) => ViewportToWorldPoint(ScreenToViewportPoint(p));
        public Vector3 WorldToScreenPoint(Vector3 w) => ViewportToScreenPoint(WorldToViewportPoint(w));
        public Ray ViewportPointToRay(Vector3 p)
        {
            if (orthographic) return new Ray(ViewportToWorldPoint(new Vector3(p.x, p.y, nearClipPlane)), transform.forward);
            // Perspective rays start at the camera position here, whereas Unity starts them on the
            // near clip plane, in the same direction.
            return new Ray(transform.position, ViewportToWorldPoint(new Vector3(p.x, p.y, 1f)) - transform.position);
        }
        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(ScreenToViewportPoint(p));
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }
}
