using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Bar graph of a series of samples scaled between min and max, drawn through a CanvasMesh.
    /// </summary>
    public class Graph : MonoBehaviour
    {
        public float[] Data { get; private set; }
        public float Min { get; private set; }
        public float Max { get; private set; }

        public void UpdateData(float[] data, float min, float max)
        {
            Data = data;
            Min = min;
            Max = max;
        }

        /// <summary>One bar per sample, left to right, filling the rect's height at Max.</summary>
        public void Populate(VertexHelper vh, Rect rect, Color32 color)
        {
            if (Data == null || Data.Length == 0 || Max <= Min) return;
            float w = rect.width / Data.Length;
            for (int i = 0; i < Data.Length; i++)
            {
                float h = Mathf.Clamp01((Data[i] - Min) / (Max - Min)) * rect.height;
                float x = rect.xMin + i * w;
                int v = vh.currentVertCount;
                vh.AddVert(new Vector3(x, rect.yMin), color, Vector2.zero);
                vh.AddVert(new Vector3(x, rect.yMin + h), color, Vector2.zero);
                vh.AddVert(new Vector3(x + w, rect.yMin + h), color, Vector2.zero);
                vh.AddVert(new Vector3(x + w, rect.yMin), color, Vector2.zero);
                vh.AddTriangle(v, v + 1, v + 2);
                vh.AddTriangle(v + 2, v + 3, v);
            }
        }
    }
}
