/*
 * Keeps a toggle label beside its anchor graphic by setting the label's horizontal RectTransform
 * offsets every frame, in the editor as well.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
  [ExecuteInEditMode]
  public class ToggleLabelAnchor : MonoBehaviour
  {
    public enum LabelAnchor
    {
      Left,
      Right
    }

    public LabelAnchor Anchor = LabelAnchor.Right;
    public RectTransform AnchorTransform;
    public float Padding;

    RectTransform rectTransform;

    void Awake()
    {
      rectTransform = GetComponent<RectTransform>();
    }

    void updateAnchor()
    {
      // For Right, the label's left edge clears the anchor width plus Padding, so width 20 and
      // Padding 4 give offsetMin.x 24; Left mirrors this with offsetMax.x -24. Without
      // AnchorTransform the label fills the full width.
      if (Anchor == LabelAnchor.Right)
      {
        float leftDestance = 0f;
        if (AnchorTransform != null)
          leftDestance = AnchorTransform.sizeDelta.x + Padding;

        rectTransform.offsetMin = new Vector2(leftDestance, rectTransform.offsetMin.y);
        rectTransform.offsetMax = new Vector2(0, rectTransform.offsetMax.y);
      }
      else
      {
        float rightDestance = 0f;
        if (AnchorTransform != null)
          rightDestance = AnchorTransform.sizeDelta.x + Padding;

        rectTransform.offsetMin = new Vector2(0, rectTransform.offsetMin.y);
        rectTransform.offsetMax = new Vector2(-rightDestance, rectTransform.offsetMax.y);
      }
    }

    public void Start()
    {
      updateAnchor();
    }

    public void Update()
    {
      updateAnchor();
    }
  }
}
