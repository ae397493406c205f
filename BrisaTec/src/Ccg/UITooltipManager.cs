using BrisaTec.Util;
using Caldavo;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// Manages a library-designated Tooltip implementation class for in-game
  /// tooltip display.  To be used with the ProxyTooltip class.
  /// 
  /// It assumes the presence of a single UITooltip instance in the scene which
  /// will be shared by ProxyTooltip on request.
  /// 
  /// This component is also expected to execute in a Canvas environment.
  /// </summary>
  public class UITooltipManager : TooltipManager<UITooltip>
  {
  }
}
