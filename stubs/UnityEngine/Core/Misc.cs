// Stand-in for the Unity engine (module Core): Plane, Bounds, Hash128, Resolution, ColorUtility, SystemInfo and other small types, written from the project's callers.
using System;

namespace UnityEngine
{
    public enum TouchScreenKeyboardType { Default, ASCIICapable, NumbersAndPunctuation, URL, NumberPad, PhonePad, NamePhonePad, EmailAddress }

    public struct Plane
    {
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Plane(Vector3 inNormal, Vector3 inPoint) { normal = inNormal.normalized; distance = -Vector3.Dot(normal, inPoint); }
        public Plane(Vector3 inNormal, float d) { normal = inNormal.normalized; distance = d; }
        public float GetDistanceToPoint(Vector3 point) => Vector3.Dot(normal, point) + distance;
        public bool Raycast(Ray ray, out float enter)
        {
            float vdot = Vector3.Dot(ray.direction, normal), ndot = -Vector3.Dot(ray.origin, normal) - distance;
            if (Mathf.Approximately(vdot, 0f)) { enter = 0f; return false; }
            enter = ndot / vdot;
            return enter > 0f;
        }
    }

    public struct Bounds
    {
        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
        public void Encapsulate(Vector3 p) { Vector3 lo = Vector3.Min(min, p), hi = Vector3.Max(max, p); center = (lo + hi) * 0.5f; extents = (hi - lo) * 0.5f; }
    }

    public struct Hash128 : IEquatable<Hash128>
    {
        readonly ulong m_A, m_B;
        public override string ToString() => m_A.ToString("x16") + m_B.ToString("x16");
        public bool Equals(Hash128 o) => m_A == o.m_A && m_B == o.m_B;
        public override bool Equals(object o) => o is Hash128 h && Equals(h);
        public override int GetHashCode() => m_A.GetHashCode() ^ m_B.GetHashCode();
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color) { Color32 c = color; return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2"); }
        public static string ToHtmlStringRGBA(Color color) { Color32 c = color; return ToHtmlStringRGB(color) + c.a.ToString("X2"); }
    }

    public static class StackTraceUtility { public static string ExtractStackTrace() => Environment.StackTrace; }
    public static class SleepTimeout { public const int NeverSleep = -1, SystemSetting = -2; }
    public static class SystemInfo
    {
        /// <summary>
        /// This stub returns a fixed name, whereas Unity reports the name of the actual graphics
        /// device.
        /// </summary>
        public static string graphicsDeviceName => "Stand-in graphics device";
    }
}
