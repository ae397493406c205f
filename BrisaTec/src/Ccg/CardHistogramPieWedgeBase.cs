/*
 * Shared wedge setup for both pie charts. It colours and rotates a radial-fill image to cover one
 * slice, then places the count label just outside the middle of the slice, stepping outward until
 * the label stops overlapping labels from earlier wedges. Every wedge of one pie must get the same
 * labelPositions list.
 */
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
  public class CardHistogramPieWedgeBase : MonoBehaviour
  {
    public Image        Wedge;
    public RectTransform Label;
    public Text          Text;

    protected void Init(Color color, float rotation, float arc, Vector2 labelSize, float leftAdj, string labelText, List<Rect> labelPositions)
    {
      if (!XDebug.Verify(Wedge != null))
      {
        return;
      }
      Wedge.color      = color;
      // rotation and arc are fractions of a full turn; rotation 0.25 becomes -90 degrees.
      float degrees = -XMath.Clamp(rotation * 360, 0, 360);
      Wedge.transform.localEulerAngles = new Vector3(0, 0, degrees);
      arc = XMath.Clamp(arc, 0, 1);
      Wedge.fillAmount = arc;

      if (!XDebug.Verify(Label != null && Text != null))
      {
        return;
      }
      RectTransform rect = GetComponent<RectTransform>();
      if (!XDebug.Verify(rect != null))
      {
        return;
      }

      float radius  = Wedge.rectTransform.rect.width * 0.5f;
      // Angle of the slice midpoint, measured from the top: rotation 0 with arc 0.5 gives 90 - 90
      // = 0 degrees, so the direction is (1, 0).
      float radians = (90 - (rotation * 360 + arc * 360 * 0.5f)) * Mathf.Deg2Rad;
      float xOffset = Mathf.Cos(radians); 
      float yOffset = Mathf.Sin(radians);
      Vector2 labelOffset = Vector2.zero;
      Rect labelRect = Rect.zero;

      // Makes up to 20 tries, each 10 units further out, and keeps the last position if all of
      // them overlap. An offset beyond 10 units on an axis pushes the label out by labelSize on
      // that axis.
      for (int i = 0; i < 20; ++i)
      {
        float offX = xOffset * radius;
        float offY = yOffset * radius;

        float moveX = 0;
        float moveY = 0;

        if      ( offX  >  10 )  moveX = labelSize.x;
        else if ( offX  < -10 )  moveX = -labelSize.x;
        if      ( offY  >  10 )  moveY = labelSize.y;
        else if ( offY  < -10 )  moveY = -labelSize.y;

        if ( offX < -10 )  moveX += leftAdj;  // The two pie graphs are not the same size

        labelOffset = new Vector2(offX + moveX, offY + moveY);
        labelRect = new Rect(rect.anchoredPosition + labelOffset, new Vector2(labelSize.x + 4, labelSize.y + 4));

        if (!checkOverlap(labelRect, labelPositions))
        {
          break;
        }

        radius += 10;
      }

      Label.anchoredPosition = labelOffset;
      labelPositions.Add(labelRect);

      Text.text = labelText;
    }

    private bool checkOverlap(Rect label, List<Rect> labelPositions)
    {
      foreach (Rect other in labelPositions)
      {
        if (label.Overlaps(other))
        {
          return true;
        }
      }
      return false;
    }
  }
}
