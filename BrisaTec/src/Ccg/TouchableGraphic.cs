using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// A graphic that only catches pointer events; it draws its colour only while Visible.
    /// </summary>
    public class TouchableGraphic : Graphic
    {
        public bool Visible;

        public void SetVisible(bool visible)
        {
            Visible = visible;
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            if (Visible) base.OnPopulateMesh(vh);
            else vh.Clear();
        }
    }
}
