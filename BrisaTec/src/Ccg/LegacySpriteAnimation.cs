using UnityEngine;

namespace BrisaTec.Ccg
{
/// Added for animating the sprites for the 12th card packs.
[ExecuteInEditMode]
public class LegacySpriteAnimation : MonoBehaviour
{
  public SpriteRenderer SpriteRenderer;
  public Sprite[] Frames;
  public float FrameIndex;

  public void Update()
  {
    if (SpriteRenderer != null)
    {
      int index = (int)FrameIndex;
      // FrameIndex is a float so it can be animated. It is truncated here, and out of range clears
      // the sprite.
      if (index >= 0 && index < Frames.Length)
        SpriteRenderer.sprite = Frames[index];
      else
        SpriteRenderer.sprite = null;
    }
  }
}
}
