/*
 * Copies Alpha into the sprite colour's alpha on enable and every frame, keeping RGB, so an
 * animation can drive the field.
 */
using UnityEngine;

namespace BrisaTec.Ccg;

public class AnimateAlpha : MonoBehaviour
{
    public SpriteRenderer SpriteRenderer;

    [Range(0f, 1f)]
    public float Alpha;

    private void OnEnable()
    {
        Update();
    }

    private void Update()
    {
        if (SpriteRenderer != null)
        {
            Color color = SpriteRenderer.color;
            color.a = Alpha;
            SpriteRenderer.color = color;
        }
    }
}
