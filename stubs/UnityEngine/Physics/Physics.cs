// Stand-in for the Unity engine (module Physics): rays against box and sphere colliders, written from the project's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    [Serializable]
    public struct LayerMask
    {
        int m_Mask;
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
        static readonly string[] s_Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        /// <summary>
        /// Only the six names in this table are known, and any other name gives -1, unlike Unity,
        /// which also finds user layers named in the project settings.
        /// </summary>
        public static int NameToLayer(string layerName) => Array.IndexOf(s_Names, layerName);
    }

    public struct Ray
    {
        Vector3 m_Direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; m_Direction = direction.normalized; }
        public Vector3 origin { get; set; }
        public Vector3 direction { get => m_Direction; set => m_Direction = value.normalized; }
        public Vector3 GetPoint(float distance) => origin + m_Direction * distance;
        public override string ToString() => "Origin: " + origin + ", Dir: " + m_Direction;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider?.transform;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static bool queriesHitTriggers { get; set; } = true;

        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, q);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, q);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, q);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return new RaycastHit[0];
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (Collider c in EngineLoop.s_Objects.ToArray().OfType<Collider>())
            {
                if (c.m_Destroyed || !c.enabled || !c.gameObject.activeInHierarchy || (layerMask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && !triggers)) continue;
                Transform t = c.transform;
                Vector3 o = t.InverseTransformPoint(origin), d = t.InverseTransformPoint(origin + dir) - o;
                if (!c.LocalHit(o, d, out float s, out Vector3 n)) continue;
                Vector3 p = t.TransformPoint(o + d * s);
                float dist = (p - origin).magnitude;
                if (dist <= maxDistance) hits.Add(new RaycastHit { point = p, normal = t.TransformDirection(n).normalized, distance = dist, collider = c });
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Bounds bounds
        {
            get
            {
                Transform t = transform; Vector3 c = t.TransformPoint(Vector3.zero); var b = new Bounds(c, Vector3.zero);
                // Only a BoxCollider gets real extents here. Any other collider's bounds collapse
                // to a point at the transform origin, unlike Unity, which bounds the actual shape.
                Vector3 e = this is BoxCollider bc ? bc.size * 0.5f : Vector3.zero, o = this is BoxCollider b2 ? b2.center : Vector3.zero;
                for (int i = 0; i < 8; i++) b.Encapsulate(t.TransformPoint(o + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Transform t = transform; Vector3 o = t.InverseTransformPoint(ray.origin), d = t.InverseTransformPoint(ray.origin + ray.direction) - o;
            if (!enabled || !LocalHit(o, d, out float s, out Vector3 n)) return false;
            Vector3 p = t.TransformPoint(o + d * s);
            float dist = (p - ray.origin).magnitude;
            if (dist > maxDistance) return false;
            hitInfo = new RaycastHit { point = p, normal = t.TransformDirection(n).normalized, distance = dist, collider = this };
            return true;
        }
        internal virtual bool LocalHit(Vector3 o, Vector3 d, out float s, out Vector3 n) { s = 0f; n = default; return false; }
        internal override bool EngineEnabled => enabled;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override bool LocalHit(Vector3 o, Vector3 d, out float s, out Vector3 n)
        {
            // Starting tmin at 0 makes a ray whose origin is inside the box hit it at distance 0,
            // unlike Unity's Physics.Raycast, which does not detect colliders that contain the ray
            // origin.
            float tmin = 0f, tmax = float.MaxValue; n = default; s = 0f;
            Vector3 min = center - size * 0.5f, max = center + size * 0.5f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f) { if (o[i] < min[i] || o[i] > max[i]) return false; continue; }
                float a = (min[i] - o[i]) / d[i], b = (max[i] - o[i]) / d[i];
                Vector3 na = default; na[i] = -Mathf.Sign(d[i]);
                if (a > b) (a, b) = (b, a);
                if (a > tmin) { tmin = a; n = na; }
                if (b < tmax) tmax = b;
                if (tmin > tmax) return false;
            }
            s = tmin;
            return true;
        }
    }


    /// <summary>
    /// No LocalHit override here, so rays never hit a MeshCollider, unlike Unity, which tests rays
    /// against the mesh's triangles.
    /// </summary>
    public class MeshCollider : Collider { public Mesh sharedMesh { get; set; } }



    public class Collision
    {
        public Vector3 relativeVelocity { get; set; }
    }
}
