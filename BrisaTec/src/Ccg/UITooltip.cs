/*
 * Shows a tooltip that fades through a LerpToggle, reports the end of each fade through OnFade,
 * and sets its text, alignment and preferred size. It keeps itself inside the screen margins that
 * TooltipManager provides. SetBias stores a requested position and clamps from it, and each size
 * change while active clamps again from that same position.
 */
using System;
using BrisaTec.Util;
using Caldavo;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// This class knows the internals of the Tooltip prefab we have for the main game.
  /// To be used with the static wrapper class ProxyTooltip.
  /// </summary>
  public class UITooltip : MonoBehaviour,
    ITooltip
  {
    /// <summary>
    /// Receives true when a fade in completes and false when a fade out completes.
    /// </summary>
    public Action<bool> OnFade { get; set; }
    public Text Text;
    public LerpToggleBase LerpToggle;
    public LayoutElement TextLayoutElement;

    /// <summary>
    /// The requested position is reapplied before every clamp, so clamp offsets never build up over
    /// repeated calls.
    /// </summary>
    protected Vector3 Bias;

    public void FadeIn()
    {
      // The tooltip is activated before fading in. FadeOut doesn't deactivate it.
      gameObject.SetActive(true);
      if (XDebug.Verify(LerpToggle != null))
      {
        LerpToggle.SetIsOnWithComplete(true, OnFadeComplete);
      }
    }

    public void FadeOut()
    {
      if (XDebug.Verify(LerpToggle != null))
      {
        LerpToggle.SetIsOnWithComplete(false, OnFadeComplete);
      }
    }

    protected void OnFadeComplete(object sender, LerpCompleteArgs args)
    {
      OnFade?.Invoke(args.IsOn);
    }

    public void Destroy()
    {
      Destroy(gameObject);
    }

    public virtual void SetBias(Vector3 bias)
    {
      Bias = bias;
      clampToScreen();
    }

    public bool SetValues(string text, TextAnchor alignment)
    {
      if (XDebug.Verify(Text != null))
      {
        Text.text = text;
        Text.alignment = alignment;
      }

      // Returns true even when Text is missing.
      return true;
    }

    public void SetPreferredSize(float? width, float? height = null)
    {
      if (XDebug.Verify(TextLayoutElement != null))
      {
        // A null size becomes -1, which LayoutElement treats as no preferred size, so the layout
        // sizes the text.
        TextLayoutElement.preferredWidth = width ?? -1;
        TextLayoutElement.preferredHeight = height ?? -1;
      }
    }

    protected void clampToScreen()
    {
      // If not nested, no clamping required.
      if (!XDebug.Verify(transform.parent != null))
      {
        return;
      }

      var transformParentRect = transform.parent.GetComponentInParent<RectTransform>();
      if (transformParentRect == null)
      {
        return;
      }

      var tooltipRect = GetComponent<RectTransform>();

      // Assure we are still bound to the correct RectTransform.
      //
      if (!XDebug.Verify(tooltipRect != null))
      {
        return;
      }

      transform.localPosition = Bias;
      tooltipRect.anchoredPosition = Bias;

      var margins = TooltipManager<UITooltip>.GetMargins();

      var screenLowerLeft = new Vector2(margins.left, margins.bottom);
      var screenUpperRight = new Vector2(
        Screen.width - margins.right,
        Screen.height - margins.top);

      Vector2 bottomLeftCanvasCoords;
      // The screen corners inside the margins are converted into the parent's local space through
      // Camera.main.
      RectTransformUtility.ScreenPointToLocalPointInRectangle(
        transformParentRect,
        screenLowerLeft,
        Camera.main,
        out bottomLeftCanvasCoords);

      Vector2 topRightCanvasCoords;
      RectTransformUtility.ScreenPointToLocalPointInRectangle(
        transformParentRect,
        screenUpperRight,
        Camera.main,
        out topRightCanvasCoords);

      // Both corners are shifted so they are measured from the parent rect's minimum corner
      // instead of its pivot.
      bottomLeftCanvasCoords -= transformParentRect.rect.position;
      topRightCanvasCoords -= transformParentRect.rect.position;

      var positionOffset = Vector2.zero;
      var boundsRect = tooltipRect.rect;
      // This puts the tooltip's bounds in the same space as the corners.
      boundsRect.position += tooltipRect.anchoredPosition;

      // Only one side is fixed per axis, and a tooltip wider than the area stays pinned on the
      // left. For example, an xMin of -20 against a left limit of 10 gives an offset of +30.
      if (boundsRect.xMin < bottomLeftCanvasCoords.x)
      {
        positionOffset.x += bottomLeftCanvasCoords.x - boundsRect.xMin;
      }
      else if (boundsRect.xMax > topRightCanvasCoords.x)
      {
        positionOffset.x -= boundsRect.xMax - topRightCanvasCoords.x;
      }

      // Bottom/top are flipped, so the Ys have to flip too.
      if (boundsRect.yMax > topRightCanvasCoords.y)
      {
        positionOffset.y -= boundsRect.yMax - topRightCanvasCoords.y;
      }
      else if (boundsRect.yMin < bottomLeftCanvasCoords.y)
      {
        positionOffset.y += bottomLeftCanvasCoords.y - boundsRect.yMin;
      }

      if (positionOffset != Vector2.zero)
      {
        tooltipRect.anchoredPosition += positionOffset;
      }
    }

    /// <summary>
    /// Unity calls this when the rect size changes. An inactive tooltip isn't clamped until it is
    /// next positioned.
    /// </summary>
    protected void OnRectTransformDimensionsChange()
    {
      if (gameObject.activeSelf)
      {
        clampToScreen();
      }
    }
  }
}
