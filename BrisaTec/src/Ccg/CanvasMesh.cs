using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// A UI graphic whose mesh is built by a Graph on the same object; Reset rebuilds it.
    /// </summary>
    public class CanvasMesh : Graphic
    {
        public new void Reset()
        {
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var graph = GetComponent<Graph>();
            if (graph != null) graph.Populate(vh, rectTransform.rect, color);
        }
    }
}
