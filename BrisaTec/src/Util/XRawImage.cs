/*
 * RawImage whose mesh also carries a second UV set holding each vertex's position normalised to
 * the pixel-adjusted rect, with 0 at the bottom-left and 1 at the top-right, so a shader can read
 * a rect-relative coordinate independent of the texture UVs.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Util
{
    public class XRawImage : RawImage
    {
        protected XRawImage()
        {

        }
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            base.OnPopulateMesh(vh);
            if(vh.currentVertCount > 0)
            {
                Rect rect = GetPixelAdjustedRect();
                UIVertex uiVertex = new UIVertex();
                // Degenerate rects are skipped to avoid dividing by zero; for a rect at x -50 with
                // width 100, a vertex at x 0 gets a uv1.x of 0.5.
                if(rect.width > 0 && rect.height > 0)
                {
                    for(int i = 0; i < vh.currentVertCount; ++i)
                    {
                        vh.PopulateUIVertex(ref uiVertex, i);
                        uiVertex.uv1.x = (uiVertex.position.x - rect.x) / rect.width;
                        uiVertex.uv1.y = (uiVertex.position.y - rect.y) / rect.height;
                        vh.SetUIVertex(uiVertex, i);
                    }
                }
            }
        }
    }
}
