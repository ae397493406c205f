/*
 * Tints a UI graphic from three flags (on, pointer inside and pressed), which pointer events and
 * callers set through properties. Each setter re-derives the tint and cross-fades to it. A click
 * forwards the pip's Index to an optional callback. No tint is applied until Start has run.
 */
using BrisaTec.Util;
namespace BrisaTec.Ccg
{
  using UnityEngine.EventSystems;
  using System;
  using UnityEngine.UI;
  using UnityEngine;

  [RequireComponent(typeof(RectTransform))]
  public class Pip : UIBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
  {
    public Graphic Graphic;

    public Color NormalOffColor;
    public Color HighlightOffColor;
    public Color PressedOffColor;

    public Color NormalOnColor;
    public Color HighlightOnColor;
    public Color PressedOnColor;

    public float  CrossFadeTime;

    /// <summary>
    /// Set only in Start. Before then updateGraphic does nothing, so flags assigned earlier are
    /// just stored, and Start applies the first tint.
    /// </summary>
    private bool started;
    private bool isOn;
    private bool isPointerInside;
    private bool isPressed;

    /// <summary>
    /// Any assignment, even of the current value, recomputes the tint and starts a new cross-fade.
    /// </summary>
    public bool IsOn
    {
      get { return this.isOn; }

      set
      {
        this.isOn = value;
        this.updateGraphic();
      }
    }

    public bool IsPointerInside
    {
      get { return this.isPointerInside; }

      set
      {
        this.isPointerInside = value;
        this.updateGraphic();
      }
    }

    public bool IsPressed
    {
      get { return this.isPressed; }

      set
      {
        this.isPressed = value;
        this.updateGraphic();
      }
    }

    public Action<int>  OnClick { get; set; }
    public int          Index   { get; set; }

    protected override void Start()
    {
      base.Start();

      this.started = true;
      this.updateGraphic();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
      this.IsPointerInside = true;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
      this.IsPointerInside = false;
    }

    public void OnPointerDown(PointerEventData eventData)
    {
      this.IsPressed = true;
    }

    public void OnPointerUp(PointerEventData eventData)
    {
      this.IsPressed = false;
    }

    /// <summary>
    /// Passes Index rather than the pip, so one handler can tell a row of pips apart. Does nothing
    /// when OnClick is unset.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData)
    {
      if (this.OnClick != null)
        this.OnClick(this.Index);
    }

    public Rect Rect
    {
      get { return GetComponent<RectTransform>().rect; }
    }

    private void updateGraphic()
    {
      if ((this.started) && (XDebug.Verify(this.Graphic != null)))
      {
        Color newTintColor;

        // Pressed beats highlight, and highlight beats normal, within the on or off set. For
        // example, on, pressed and pointer inside gives PressedOnColor.
        if (this.IsOn)
        {
          if (this.IsPressed)
            newTintColor = this.PressedOnColor;
          else
            newTintColor = this.IsPointerInside ? this.HighlightOnColor : this.NormalOnColor;
        }
        else
        {
          if (this.IsPressed)
            newTintColor = this.PressedOffColor;
          else
            newTintColor = this.IsPointerInside ? this.HighlightOffColor : this.NormalOffColor;
        }

        // With ignoreTimeScale false the fade follows Time.timeScale, and useAlpha true fades
        // alpha as well.
        this.Graphic.CrossFadeColor(newTintColor, this.CrossFadeTime, false, true);
      }
    }
  }
}
