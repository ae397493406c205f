/*
 * Turns tooltip keys and their card counts into pie wedges grouped by gem colour, then lays them
 * out as child wedge objects. InitEntries calls computeWedgeData, which folds each key into a
 * wedge through merge and categorizeWedge and then assigns shade indexes. Each wedge then gets a
 * start fraction and an arc fraction of the total. The static ColorLookup table is shared by all
 * instances, and initColorLookup must build it before GetWedgeColors reads it, which is why
 * InitEntries calls it first. One labelPositions list is passed to every wedge so each label can
 * avoid those placed before it.
 */
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BrisaTec.Ccg
{
  public class CardHistogramPieGems : MonoBehaviour
  {
    public CardHistogramPieWedgeGems WedgePrefab;

    public static float[] LabelWidths = { 42, 60, 81 };
    public static float LabelHeight = 18;
    public static float LeftAdj = 9;

    public class WedgeData
    {
      public ManaType mana1;
      public ManaType mana2;
      public int      gems;
      public int      colorIndex;
      public int      count;

      public WedgeData(ManaType mana1, ManaType mana2, int gems, int count)
      {
        this.mana1   = mana1;
        this.mana2   = mana2;
        this.gems    = gems;
        colorIndex   = 0;
        this.count   = count;
      }
    }

    private static Color[][] ColorLookup = null;

    private static Color mc(uint cc)
    {
      return new Color32((byte)((cc >> 16) & 0xff), (byte)((cc >>  8) & 0xff), (byte)((cc >>  0) & 0xff), 0xff);
    }

    private static void initColorLookup()
    {
      if (ColorLookup == null)
      {
        ColorLookup      = new Color[7][];
        ColorLookup[0]   = new[] { mc(0x40B8EA), mc(0x70C3ED), mc(0x96D1F3) };   // Blue
        ColorLookup[1]   = new[] { mc(0xF4EB20), mc(0xF6ED60), mc(0xF9F18C) };   // Yellow
        ColorLookup[2]   = new[] { mc(0xED1E24), mc(0xF15B40), mc(0xF68567) };   // Red
        ColorLookup[3]   = new[] { mc(0x71C055), mc(0x8EC975), mc(0xABD595) };   // Green
        ColorLookup[4]   = new[] { mc(0xFBA51A), mc(0xFDB64E), mc(0xFEC679) };   // Orange
        ColorLookup[5]   = new[] { mc(0x5B52A3), mc(0x756BB0), mc(0x9087C0) };   // Purple
        ColorLookup[6]   = new[] { mc(0x91E8EA), mc(0x91E8EA), mc(0x91E8EA) };   // Multi-color
      }
    }

    public bool InitEntries(SortedList<CardHistogramTooltipBase.TooltipKey, int> counts)
    {
      initColorLookup();
      
      int total;
      List<WedgeData> wedges = computeWedgeData(counts, out total);
      if (total <= 0 || !XDebug.Verify(WedgePrefab != null && wedges != null))
      {
        gameObject.SetGameObjectActive(false);
        return false;
      }
      gameObject.SetGameObjectActive(true);

      List<CardHistogramPieWedgeGems> entryWedges = transform.GetChildrenOfType<CardHistogramPieWedgeGems>();

      // Running count of cards in earlier wedges, so each wedge starts where the previous one
      // ended; e.g. counts 3 and 1 give wedge 0 rotation 0, arc 0.75 and wedge 1 rotation 0.75,
      // arc 0.25.
      int accum = 0;

      int i;
      List<Rect> labelPositions = new List<Rect>();
      // Existing child wedges are reused first, surplus children are destroyed and missing ones
      // are instantiated from WedgePrefab, all in wedge order so labelPositions fills in the same
      // order.
      for (i = 0; i < entryWedges.Count && i < wedges.Count; i++)
      {
        entryWedges[i].Init(this, wedges[i], (float)accum / total, (float)wedges[i].count / total, labelPositions);
        accum += wedges[i].count;
      }
      for (; i < entryWedges.Count; i++)
      {
        Destroy(entryWedges[i].gameObject);
      }
      for (; i < wedges.Count; i++)
      {
        CardHistogramPieWedgeGems entry = Instantiate(WedgePrefab, transform);
        entry.transform.localPosition = Vector3.zero;
        entry.Init(this, wedges[i], (float)accum / total, (float)wedges[i].count / total, labelPositions);
        accum += wedges[i].count;
      }

      return true;
    }

    private List<WedgeData> computeWedgeData(SortedList<CardHistogramTooltipBase.TooltipKey, int> counts, out int total)
    {
      total = 0;
      if (!XDebug.Verify(counts != null))
      {
        return null;
      }

      List<WedgeData> wedges = new List<WedgeData>();

      for (int i = 0; i < counts.Count; i++)
      {
        total += merge(wedges, counts.Keys[i], counts.Values[i]);
      }

      // Set indexing
      for (int i = 1; i < wedges.Count; i++)
      {
        // Consecutive wedges with the same colour pair get indexes 0, 1, 2 and so on, so they use
        // successive shades; e.g. adjacent single-blue wedges with 1, 2 and 3 gems get 0, 1, 2.
        // Matching wedges that are not adjacent restart at 0.
        if (wedges[i].mana1 == wedges[i - 1].mana1 &&
            wedges[i].mana2 == wedges[i - 1].mana2)
        {
          wedges[i].colorIndex = wedges[i - 1].colorIndex + 1;
        }
      }

      return wedges;
    }

    /// <summary>
    /// Adds count to the wedge whose colour pair and gem count match the key's category, or appends
    /// a new wedge; the linear search keeps first-seen order.
    /// </summary>
    private int merge(List<WedgeData> results, CardHistogramTooltipBase.TooltipKey tooltipKey, int count)
    {
      ManaType mana1;
      ManaType mana2;
      int gems;
      categorizeWedge(tooltipKey, out mana1, out mana2, out gems);

      foreach (WedgeData wedgeData in results)
      {
        if (wedgeData.mana1 == mana1 && wedgeData.mana2 == mana2 && wedgeData.gems == gems)
        {
          wedgeData.count += count;
          return count;
        }
      }
      results.Add(new WedgeData(mana1, mana2, gems, count));
      return count;
    }

    /// <summary>
    /// The first mana with gems becomes mana1, with gems capped at 3 (5 gems give 3); a second mana
    /// becomes mana2 and resets gems to 0; a third returns all Clear with 0. A key with no gems
    /// also yields all Clear and 0, so it shares the multi-colour wedge.
    /// </summary>
    private void categorizeWedge(CardHistogramTooltipBase.TooltipKey key, out ManaType mana1, out ManaType mana2, out int gems)
    {
      mana1 = ManaType.Clear;
      mana2 = ManaType.Clear;
      gems  = 0;
      for (int i = 0; i < (int)ManaType.Count; i++)
      {
        if (key.GemCounts[i] > 0)
        {
          if (mana1 == ManaType.Clear)
          {
            mana1 = (ManaType)i;
            gems  = XMath.Min(key.GemCounts[i], 3);
          }
          else if (mana2 == ManaType.Clear)
          {
            mana2 = (ManaType)i;
            gems  = 0;
          }
          else  // treat this as multi-color
          {
            mana1 = ManaType.Clear;
            mana2 = ManaType.Clear;
            gems  = 0;
            return;
          }
        }
      }
    }

    /// <summary>
    /// Multi-colour wedges get the row-6 colour twice, single-colour wedges get a shade chosen by
    /// colorIndex clamped to 0..2 plus a clear second colour, and two-colour wedges get the first
    /// shade of each.
    /// </summary>
    public static void GetWedgeColors(WedgeData wedge, out Color color1, out Color color2)
    {
      if ((int)wedge.mana1 >= (int)ManaType.Count)  // Greater than # mana types means multi-color type.
      {
        color1 = ColorLookup[6][0];
        color2 = ColorLookup[6][0];
        return;
      }
      if ((int)wedge.mana2 >= (int)ManaType.Count)  // Greater than # mana types means the 2nd and 3rd variations of the main color.
      {
        color1 = ColorLookup[(int)wedge.mana1][XMath.Clamp(wedge.colorIndex, 0, 2)];
        color2 = Color.clear;
        return;
      }
      color1 = ColorLookup[(int)wedge.mana1][0];
      color2 = ColorLookup[(int)wedge.mana2][0];
    }
  }
}
