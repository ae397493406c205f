/*
 * Sets up one wedge of the card-type pie with its type colour, a type icon and an xN count label
 * of fixed width, then hands placement to the base setup.
 */
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
  public class CardHistogramPieWedgeType : CardHistogramPieWedgeBase
  {
    public Image   Icon;

    public void Init(CardHistogramPieType pie, CardHistogramPieType.WedgeData wedgeData, float rotation, float arc, List<Rect> labelPositions)
    {
      if (!XDebug.Verify(Wedge != null))
      {
        return;
      }

      Color color = CardHistogramPieType.GetWedgeColor(wedgeData);
      initIcon(wedgeData);

      // Label size is half the configured width and height, as in the gem pie.
      float labelWidth = CardHistogramPieType.LabelWidth * 0.5f;
      float labelHeight = CardHistogramPieType.LabelHeight * 0.5f;
      string label = $"x{wedgeData.count}";

      Init(color, rotation, arc, new Vector2(labelWidth, labelHeight), CardHistogramPieType.LeftAdj, label, labelPositions);
    }

    /// <summary>
    /// Each failed check returns early and leaves the icon's current sprite in place.
    /// </summary>
    private void initIcon(CardHistogramPieType.WedgeData wedgeData)
    {
      if (!XDebug.Verify(Icon != null && wedgeData != null && (int)wedgeData.type < 5))
      {
        return;
      }
      Sprite[] icons = GameDatabase.UiData.CardTypeIcons;
      if (!XDebug.Verify(icons != null && (int)wedgeData.type < icons.Length))
      {
        return;
      }
      if (XDebug.Verify(icons[(int)wedgeData.type] != null))
      {
        Icon.sprite = icons[(int)wedgeData.type];
      }
    }
  }
}
