using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
    // Passes a 0-1 value based on the position of the vertex being rendered within the rect bounds
    // Used with the SliceMasked shader, which uses the value to clip the rendered image.
    public class SliceMaskedImage : Image {
        protected override void Start() {
            // Left empty on purpose so the base Image start-up, which sets the image alpha, does
            // not run.
            ; // Don't want to use set the alpha of the image like Image does
        }

        protected override void OnPopulateMesh(VertexHelper vh) {
            base.OnPopulateMesh(vh);

            if (vh.currentVertCount > 0) {   // Corner cases might not have valid vertices coming out of base.OnPopulateMesh, check first
                var rect = GetPixelAdjustedRect();
                var vertex = new UIVertex();

                // Skipping a zero-sized rect avoids dividing by zero.
                if (rect.width > 0 && rect.height > 0) {
                    for (int i = 0; i < vh.currentVertCount; ++i) {
                        vh.PopulateUIVertex(ref vertex, i);

                        // Maps each vertex to the range 0 to 1 across the rect. For a rect at x 10
                        // with width 100, a vertex at x 60 gets 0.5.
                        vertex.uv1.x = (vertex.position.x - rect.x) / rect.width;
                        vertex.uv1.y = (vertex.position.y - rect.y) / rect.height;

                        vh.SetUIVertex(vertex, i);
                    }
                }
            }
        }
    }
}
