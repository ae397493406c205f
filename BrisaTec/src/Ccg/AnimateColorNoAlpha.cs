/*
 * Copies the RGB of Color onto the sprite on enable and every frame, keeping the sprite's existing
 * alpha.
 */
using UnityEngine;

namespace BrisaTec.Ccg;

public class AnimateColorNoAlpha : MonoBehaviour
{
    public SpriteRenderer SpriteRenderer;

    public Color Color;

    private void OnEnable()
    {
        Update();
    }

    private void Update()
    {
        Color color = SpriteRenderer.color;
        color.r = Color.r;
        color.g = Color.g;
        color.b = Color.b;
        SpriteRenderer.color = color;
    }
}
