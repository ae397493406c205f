/*
 * Resolves the project's sorting-layer names to sorting-layer IDs once and keeps them in static
 * fields for renderers to use.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
class SortingLayers
{
  public class Names
  {
    public const string Default = "Default";
    public const string ScreenCanvas = "ScreenCanvas";
    public const string FullScreenOverlay = "FullScreenOverlay";
    public const string AboveOverlay = "AboveOverlay";
  }

  public static readonly int Default;
  public static readonly int ScreenCanvas;
  public static readonly int FullScreenOverlay;
  public static readonly int AboveOverlay;

  /// <summary>
  /// Runs once on first use of the class, and logs the ScreenCanvas ID when it resolves.
  /// </summary>
  static SortingLayers()
  {
    Default = SortingLayer.NameToID( Names.Default );
    ScreenCanvas = SortingLayer.NameToID( Names.ScreenCanvas );
    XDebug.Log( "ScreenCanvas sorting layer:{0}", ScreenCanvas );
    FullScreenOverlay = SortingLayer.NameToID( Names.FullScreenOverlay );
    AboveOverlay = SortingLayer.NameToID( Names.AboveOverlay );
  }
}
}
