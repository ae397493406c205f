/*
 * Resolves the project's render-layer names to layer indices once, so other code can compare and
 * assign layers by number.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
class Layers
{
  public class Names
  {
    public const string Default = "Default";
    public const string ScreenCanvas = "ScreenCanvas";
    public const string DragGuides = "DragGuides";
    public const string UI = "UI";
    public const string AboveOverlay = "AboveOverlay";
    public const string IgnoreRaycast = "Ignore Raycast";
  }

  public static readonly int Default;
  public static readonly int ScreenCanvas;
  public static readonly int DragGuides;
  public static readonly int UI;
  public static readonly int AboveOverlay;
  public static readonly int IgnoreRaycast;

  /// <summary>
  /// Runs once on first use. LayerMask.NameToLayer gives -1 for a name with no layer defined.
  /// </summary>
  static Layers()
  {
    Default = LayerMask.NameToLayer(Names.Default);
    ScreenCanvas = LayerMask.NameToLayer(Names.ScreenCanvas);
    DragGuides = LayerMask.NameToLayer( Names.DragGuides );
    UI = LayerMask.NameToLayer( Names.UI );
    AboveOverlay = LayerMask.NameToLayer( Names.AboveOverlay );
    IgnoreRaycast = LayerMask.NameToLayer( Names.IgnoreRaycast );
  }
}
}
