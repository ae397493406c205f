/*
 * Sizes a two-panel tooltip and fills each panel with one row per tooltip key. buildKey fills left
 * and right key counts from deck and bar. Each panel's width comes from the largest gem total on
 * that side, and the height comes from the side with more rows. CalculateWidth repeats the width
 * rule, so a caller can get the width without building the tooltip.
 */
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

// Tooltip that appears on histogram mouseover to give additional info.

namespace BrisaTec.Ccg
{
  public class CardHistogramTooltip : CardHistogramTooltipBase
  {
    public CardHistogramTooltipEntry EntryPrefab;

    public RectTransform LeftPanel;

    public RectTransform RightPanel;
    public Text RightLabel;

    public static float TopMargin = 36;
    public static float VerticalMargin = 12;
    public static float Spacing = 30;
    public static float BaseWidth = 78;
    public static float MinWidth = 120;
    public static float GemSpacing = 26;
    /// <summary>
    /// Caps the gem total counted toward width, so keys with more gems do not widen the panel
    /// further.
    /// </summary>
    public static int   MaxWidthInGems = 4;

    public static float CalculateWidth(CardList deck, CardList bar)
    {
      SortedList<TooltipKey, int> leftCounts = new SortedList<TooltipKey, int>();
      SortedList<TooltipKey, int> rightCounts = new SortedList<TooltipKey, int>();
      buildKey(deck, bar, leftCounts, rightCounts);

      float leftWidth  = calculateWidth(leftCounts);
      float rightWidth = calculateWidth(rightCounts);

      return HorizontalMargin + leftWidth + rightWidth;
    }

    /// <summary>
    /// Panel width grows by GemSpacing per gem but never drops below MinWidth: 3 gems give 78 + 78
    /// = 156, while 1 gem gives 104, raised to 120.
    /// </summary>
    private static float calculateWidth(SortedList<TooltipKey, int> counts)
    {
      return XMath.Max(MinWidth, BaseWidth + GemSpacing * getMaxGems(counts));
    }

    public override void Init(CardList deck, CardList bar, string tooltipLabel)
    {
      if (!XDebug.Verify(EntryPrefab != null && deck != null && bar != null &&
                         LeftPanel != null && RightPanel != null))
      {
        return;
      }

      RectTransform rect = GetComponent<RectTransform>();

      if (!XDebug.Verify(rect != null))
      {
        return;
      }

      SortedList<TooltipKey, int> leftCounts = new SortedList<TooltipKey, int>();
      SortedList<TooltipKey, int> rightCounts = new SortedList<TooltipKey, int>();
      buildKey(deck, bar, leftCounts, rightCounts);

      // Size the outer panel
      float leftWidth = calculateWidth(leftCounts);
      float leftHeight = Spacing * leftCounts.Count;
      float rightWidth = calculateWidth(rightCounts);
      float rightHeight = Spacing * rightCounts.Count;

      float fullWidth = HorizontalMargin + leftWidth + rightWidth;
      // Height fits the longer column: 3 left rows and 2 right rows give 36 + 12 + 90 = 138.
      float fullHeight = TopMargin + VerticalMargin + XMath.Max(leftHeight, rightHeight);

      rect.sizeDelta = new Vector2(fullWidth, fullHeight);

      // Size the inner panels
      LeftPanel.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, leftWidth);
      RightPanel.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rightWidth);

      if (XDebug.Verify(RightLabel != null))
      {
        RightLabel.text = tooltipLabel;
      }

      // Fill in / remove the data panels
      initEntries(LeftPanel, leftCounts);
      initEntries(RightPanel, rightCounts);
    }

    /// <summary>
    /// Reuses existing entry children in order, destroys any surplus and instantiates the rest. Row
    /// i sits at y = -TopMargin - i * Spacing, e.g. row 2 at -96. Empty counts leave the panel with
    /// no entries.
    /// </summary>
    private void initEntries(RectTransform panel, SortedList<TooltipKey, int> counts)
    {
      List<CardHistogramTooltipEntry> entries = getExistingChildren(panel);
      int i = 0;
      for (; i < entries.Count && i < counts.Count; i++)
      {
        entries[i].Init(counts.Keys[i], counts.Values[i], -TopMargin - i * Spacing);
      }
      for (; i < entries.Count; i++)
      {
        Destroy(entries[i].gameObject);
      }
      for (; i < counts.Count; i++)
      {
        CardHistogramTooltipEntry entry = Instantiate(EntryPrefab, panel);
        entry.Init(counts.Keys[i], counts.Values[i], -TopMargin - i * Spacing);
      }
    }

    /// <summary>
    /// Sums each key's gem counts across all mana and takes the largest sum, capped at
    /// MaxWidthInGems; e.g. keys summing to 2 and 6 give 4.
    /// </summary>
    public static int getMaxGems(SortedList<TooltipKey, int> counts)
    {
      int maxGems = 0;
      foreach (KeyValuePair<TooltipKey, int> entry in counts)
      {
        var sum = 0;
        foreach (var v in entry.Key.GemCounts) { sum += v; }
        maxGems = XMath.Max(maxGems, sum);
      }
      return XMath.Min(maxGems, MaxWidthInGems);
    }

    /// <summary>
    /// Collects only direct children of the panel that carry an entry component, in child order.
    /// </summary>
    private List<CardHistogramTooltipEntry> getExistingChildren(RectTransform panel)
    {
      List<CardHistogramTooltipEntry> entries = new List<CardHistogramTooltipEntry>();
      foreach (Transform child in panel)
      {
        CardHistogramTooltipEntry entry = child.GetComponent<CardHistogramTooltipEntry>();
        if (entry != null)
        {
          entries.Add(entry);
        }
      }
      return entries;
    }
  }
}
