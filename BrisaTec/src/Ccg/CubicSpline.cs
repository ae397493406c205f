using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Natural cubic spline through timed points: the second derivatives come from the tridiagonal
    /// system over the node times (zero at both ends), solved once after the nodes change; Get samples
    /// it by time.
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
        private Vector3[] second;

        public CubicSpline(int count) { nodes = new Node[count]; }

        public Node this[int index]
        {
            get { return nodes[index]; }
            set { nodes[index] = value; second = null; }
        }

        public Vector3 Get(float time)
        {
            int n = nodes.Length;
            if (n == 0) return Vector3.zero;
            if (n == 1 || time <= nodes[0].Time) return nodes[0].Position;
            if (time >= nodes[n - 1].Time) return nodes[n - 1].Position;
            if (second == null) solve();
            int i = 0;
            while (time > nodes[i + 1].Time) ++i;
            float h = nodes[i + 1].Time - nodes[i].Time;
            if (h <= 0f) return nodes[i + 1].Position;
            float a = (nodes[i + 1].Time - time) / h, b = 1f - a;
            return a * nodes[i].Position + b * nodes[i + 1].Position
                 + ((a * a * a - a) * second[i] + (b * b * b - b) * second[i + 1]) * (h * h / 6f);
        }

        private void solve()
        {
            int n = nodes.Length;
            var m = new TriDiagonalMatrix(n);
            float[] dx = new float[n], dy = new float[n], dz = new float[n];
            m.B[0] = m.B[n - 1] = 1f;
            for (int i = 1; i < n - 1; i++)
            {
                // Coincident times would divide by zero; a tiny span keeps the system solvable.
                float h0 = Mathf.Max(nodes[i].Time - nodes[i - 1].Time, 1e-4f), h1 = Mathf.Max(nodes[i + 1].Time - nodes[i].Time, 1e-4f);
                m.A[i] = h0; m.B[i] = 2f * (h0 + h1); m.C[i] = h1;
                Vector3 d = 6f * ((nodes[i + 1].Position - nodes[i].Position) / h1 - (nodes[i].Position - nodes[i - 1].Position) / h0);
                dx[i] = d.x; dy[i] = d.y; dz[i] = d.z;
            }
            float[] x = m.Solve(dx), y = m.Solve(dy), z = m.Solve(dz);
            second = new Vector3[n];
            for (int i = 0; i < n; i++) second[i] = new Vector3(x[i], y[i], z[i]);
        }
    }
}
