using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Curve through timed points (Catmull-Rom tangents over the node times); Get samples it by time.
    /// </summary>
    public class CubicSpline
    {
        public struct Node
        {
            public Vector3 Position;
            public float Time;
            public Node(Vector3 position, float time) { Position = position; Time = time; }
        }

        private readonly Node[] nodes;

        public CubicSpline(int count) { nodes = new Node[count]; }

        public Node this[int index]
        {
            get { return nodes[index]; }
            set { nodes[index] = value; }
        }

        public Vector3 Get(float time)
        {
            int n = nodes.Length;
            if (n == 0) return Vector3.zero;
            if (n == 1 || time <= nodes[0].Time) return nodes[0].Position;
            if (time >= nodes[n - 1].Time) return nodes[n - 1].Position;
            int i = 0;
            while (time > nodes[i + 1].Time) ++i;
            float dt = nodes[i + 1].Time - nodes[i].Time;
            if (dt <= 0f) return nodes[i + 1].Position;
            float t = (time - nodes[i].Time) / dt;
            Vector3 m0 = tangent(i) * dt, m1 = tangent(i + 1) * dt;
            float t2 = t * t, t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * nodes[i].Position + (t3 - 2f * t2 + t) * m0
                 + (-2f * t3 + 3f * t2) * nodes[i + 1].Position + (t3 - t2) * m1;
        }

        private Vector3 tangent(int i)
        {
            int a = Mathf.Max(i - 1, 0), b = Mathf.Min(i + 1, nodes.Length - 1);
            float dt = nodes[b].Time - nodes[a].Time;
            return dt > 0f ? (nodes[b].Position - nodes[a].Position) / dt : Vector3.zero;
        }
    }
}
