/*
 * A UI Image that adds a second UV set and packs glow values into its vertex color. When the mesh
 * is built, each vertex's uv1 is its position relative to the rect's corner, divided by the
 * preferred size. Each frame the red, green and blue channels are set to Glow, GlowAdd and a
 * screen-position offset.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
public class ButtonImage : Image
{
    public float Glow;
    public float GlowAdd;
    public float GlowOffset;

    protected override void Start()
    {
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        base.OnPopulateMesh(vh);

        if (vh.currentVertCount > 0)
        {
            Rect r = GetPixelAdjustedRect();

            UIVertex uiVertex = new UIVertex();

            float width = preferredWidth;
            float height = preferredHeight;

            if (width > 0 && height > 0)
            {
                // calc uv from vertex position
                float dx = 1.0f / width;
                float dy = 1.0f / height;
                for (int i = 0; i < vh.currentVertCount; i++)
                {
                    vh.PopulateUIVertex(ref uiVertex, i);
                    // Example: with rect x at -50 and a preferred width of 100, a vertex at x 0
                    // gets uv1.x 0.5.
                    uiVertex.uv1.x = (uiVertex.position.x - r.x) * dx;
                    uiVertex.uv1.y = (uiVertex.position.y - r.y) * dy;
                    vh.SetUIVertex(uiVertex, i);
                }
            }
        }
    }

    void Update()
    {
        if (Camera.main == null)
        {
            return;
        }

        Vector3 pos = Camera.main.WorldToViewportPoint(transform.position);
        // Averages the viewport coordinates, so a viewport point of (0.2, 0.6) gives an offset of
        // 0.4.
        GlowOffset = ((pos.x + pos.y) * .5f) / 1.0f;

        // The color is only assigned when it differs, which avoids marking the graphic dirty every
        // frame.
        if (color.r != Glow || color.g != GlowAdd || color.b != GlowOffset)
        {
            color = new Color(Glow, GlowAdd, GlowOffset, color.a);
        }
    }

    public void ForceUpdate()
    {
        Update();
    }
}
}
