// Stands in for Unity UI Extensions: UILineRenderer (a polyline drawn as quads) and UIParticleSystem.
using System.Collections.Generic;

namespace UnityEngine.UI.Extensions
{
    public class UILineRenderer : MaskableGraphic
    {
        [SerializeField] List<Vector2> m_Points = new List<Vector2>();
        [SerializeField] float lineThickness = 2f;
        public List<Vector2> Points { get => m_Points; set { m_Points = value; SetVerticesDirty(); } }
        public float LineThickness { get => lineThickness; set { lineThickness = value; SetVerticesDirty(); } }

        /// <summary>One quad per segment, LineThickness wide.</summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (m_Points == null) return;
            Color32 c = color;
            for (int i = 1; i < m_Points.Count; i++)
            {
                // Segments are drawn as separate quads with no joins or caps between them, and
                // zero-length ones are skipped, unlike the UI Extensions renderer, which can bevel
                // or miter joins.
                Vector2 a = m_Points[i - 1], b = m_Points[i], d = b - a;
                if (d.sqrMagnitude <= 0f) continue;
                Vector2 n = new Vector2(-d.y, d.x).normalized * (lineThickness * 0.5f);
                int k = vh.currentVertCount;
                vh.AddVert(a - n, c, new Vector2(0f, 0f));
                vh.AddVert(a + n, c, new Vector2(0f, 1f));
                vh.AddVert(b + n, c, new Vector2(1f, 1f));
                vh.AddVert(b - n, c, new Vector2(1f, 0f));
                vh.AddTriangle(k, k + 1, k + 2);
                vh.AddTriangle(k + 2, k + 3, k);
            }
        }
    }

    /// <summary>
    /// The body is empty, so no particles are ever drawn into the UI, unlike the UI Extensions
    /// class.
    /// </summary>
    public class UIParticleSystem : MaskableGraphic { }
}
