using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// An image that catches pointer events and draws only while Visible.
    /// </summary>
    public class TouchableImage : Image
    {
        public bool Visible = true;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            if (Visible) base.OnPopulateMesh(vh);
            else vh.Clear();
        }
    }
}
