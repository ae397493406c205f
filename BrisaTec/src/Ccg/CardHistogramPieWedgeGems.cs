/*
 * Sets up one wedge of the gem pie. It shows up to three gem icons, sizes the label by how many
 * icons show, and uses the base setup for colour, rotation and label placement. The second colour
 * from GetWedgeColors fills an inner wedge over the same arc, and the inner wedge is hidden when
 * that colour is clear.
 */
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
  public class CardHistogramPieWedgeGems : CardHistogramPieWedgeBase
  {
    public Image   InnerWedge;
    public Image[] Gems;

    public void Init(CardHistogramPieGems pie, CardHistogramPieGems.WedgeData wedgeData, float rotation, float arc, List<Rect> labelPositions)
    {
      if (!XDebug.Verify(Wedge != null && InnerWedge != null))
      {
        return;
      }

      Color color1, color2;
      CardHistogramPieGems.GetWedgeColors(wedgeData, out color1, out color2);
      
      // Gem icons
      int iconCount = initGems(wedgeData);
      // The icon count picks the width entry, e.g. one icon gives LabelWidths[1] = 60, halved to
      // 30; three icons clamp to index 2.
      float labelWidth = CardHistogramPieGems.LabelWidths[XMath.Clamp(iconCount, 0, 2)] * 0.5f;
      float labelHeight = CardHistogramPieGems.LabelHeight * 0.5f;
      string label = $"x{wedgeData.count}";

      Init(color1, rotation, arc, new Vector2(labelWidth, labelHeight), CardHistogramPieGems.LeftAdj, label, labelPositions);

      if (color2 != Color.clear)
      {
        if (!InnerWedge.gameObject.activeSelf)
        {
          InnerWedge.gameObject.SetActive(true);
        }
        InnerWedge.color = color2;
        InnerWedge.fillAmount = XMath.Clamp(arc, 0, 1);
      }
      else
      {
        if (InnerWedge.gameObject.activeSelf)
        {
          InnerWedge.gameObject.SetActive(false);
        }
      }
    }

    /// <summary>
    /// Single-colour wedges show mana1 in the first gems slots, two-colour wedges show mana1 then
    /// mana2 in slots 0 and 1, and multi-colour wedges show none. Unused slots are hidden, and the
    /// method returns how many slots are shown.
    /// </summary>
    private int initGems(CardHistogramPieGems.WedgeData wedgeData)
    {
      if (!XDebug.Verify(Gems != null))
      {
        return 0;
      }

      int count = 0;
      for (int i = 0; i < 3; i++)
      {
        if (XDebug.Verify(Gems[i] != null))
        {
          ManaType mana = ManaType.Clear;
          if ((int)wedgeData.mana1 < (int)ManaType.Count)
          {
            if ((int)wedgeData.mana2 >= (int)ManaType.Count)
            {
              if (i < wedgeData.gems)
              {
                mana = wedgeData.mana1;
              }
            }
            else if (i < 2)
            {
              mana = i == 0 ? wedgeData.mana1 : wedgeData.mana2;
            }
          }

          if (mana != ManaType.Clear)
          {
            if (!Gems[i].gameObject.activeSelf)
            {
              Gems[i].gameObject.SetActive(true);
            }
            Gems[i].sprite = GameDatabase.Instance.uiData.manaSymbols[(int)mana];
            ++count;
          }
          else
          {
            if (Gems[i].gameObject.activeSelf)
            {
              Gems[i].gameObject.SetActive(false);
            }
          }
        }
      }
      return count;
    }
  }
}
