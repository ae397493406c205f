/*
 * Counts the cards in a CardList by card type and shows each non-empty type as a pie wedge.
 * computeWedgeData buckets card counts into five type slots. InitEntries turns the buckets into
 * start and arc fractions and drives reused or new child wedges, and GetWedgeColor supplies each
 * wedge's colour from a lazily built static table.
 */
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BrisaTec.Ccg
{
  public class CardHistogramPieType : MonoBehaviour
  {
    public CardHistogramPieWedgeType WedgePrefab;

    public static float LabelWidth = 40;
    public static float LabelHeight = 18;
    public static float LeftAdj = 2;

    public class WedgeData
    {
      public CardType type;
      public int count;

      public WedgeData(CardType type, int count)
      {
        this.type = type;
        this.count = count;
      }
    }

    /// <summary>
    /// Indexes 0..3 have their own colours. Type 4 gets white, the same colour used for unknown types.
    /// </summary>
    private static Color[] ColorLookup = null;

    private static Color mc(uint cc)
    {
      return new Color32((byte)((cc >> 16) & 0xff), (byte)((cc >>  8) & 0xff), (byte)((cc >>  0) & 0xff), 0xff);
    }

    private static void initColorLookup()
    {
      if (ColorLookup == null)
      {
        ColorLookup      = new Color[5];
        ColorLookup[0]   = mc(0xFFD8A1);
        ColorLookup[1]   = mc(0xC5ACD3);
        ColorLookup[2]   = mc(0xD5E6AF);
        ColorLookup[3]   = mc(0xABB7DD);
        ColorLookup[4]   = Color.white;
      }
    }

    /// <summary>
    /// Hides the object and returns false when no countable cards exist or the prefab is missing.
    /// Otherwise it reuses child wedges, destroys extras and instantiates the rest, each starting
    /// at the running fraction accum/total.
    /// </summary>
    public bool InitEntries(CardList cards)
    {
      initColorLookup();
      
      int total;
      List<WedgeData> wedges = computeWedgeData(cards, out total);
      if (total <= 0 || !XDebug.Verify(WedgePrefab != null && wedges != null))
      {
        gameObject.SetGameObjectActive(false);
        return false;
      }
      gameObject.SetGameObjectActive(true);

      List<Rect> labelPositions = new List<Rect>();
      List<CardHistogramPieWedgeType> entryWedges = transform.GetChildrenOfType<CardHistogramPieWedgeType>();

      int accum = 0;
      int i;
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
        CardHistogramPieWedgeType entry = Instantiate(WedgePrefab, transform);
        entry.transform.localPosition = Vector3.zero;
        entry.Init(this, wedges[i], (float)accum / total, (float)wedges[i].count / total, labelPositions);
        accum += wedges[i].count;
      }

      return true;
    }

    private List<WedgeData> computeWedgeData(CardList cards, out int total)
    {
      total = 0;
      if (!XDebug.Verify(cards != null))
      {
        return null;
      }

      // One slot per card type index 0..4; entries with zero count, no card data or a type of 5 or
      // more are skipped and are not added to total.
      int[] wedgeCounts = new int[5];
      foreach (KeyValuePair<GUID, CardList.CardInfo> entry in cards)
      {
        if (entry.Value.Count > 0)
        {
          CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(entry.Key, "");
          if (XDebug.Verify(cardData != null && (int)cardData.type < 5))
          {
            wedgeCounts[(int)cardData.type] += (int)entry.Value.Count;
            total += (int)entry.Value.Count;
          }
        }
      }

      // Only non-empty types become wedges, in type order; e.g. slot counts {10, 0, 5, 0, 0} give
      // two wedges, types 0 and 2, with total 15.
      List<WedgeData> results = new List<WedgeData>();
      for (int i = 0; i < wedgeCounts.Length; i++)
      {
        if (wedgeCounts[i] > 0)
        {
          results.Add(new WedgeData((CardType)i, wedgeCounts[i]));
        }
      }

      return results;
    }

    /// <summary>
    /// Returns white when the table is not built yet or the type falls outside it, instead of
    /// indexing.
    /// </summary>
    public static Color GetWedgeColor(WedgeData wedge)
    {
      if (!XDebug.Verify(ColorLookup != null && (int)wedge.type < ColorLookup.Length))
      {
        return Color.white;
      }
      return ColorLookup[(int)wedge.type];
    }
  }
}
