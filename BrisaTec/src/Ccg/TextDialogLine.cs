/*
 * Draws a dialog box's speech tail toward a target point on the parent canvas, and tints and fills
 * the box. Start tints the configured graphics and then lays out the tail. Update repeats the
 * layout whenever dirtyLines is set, which Start and the TargetPosition setter do. The layout
 * mirrors LineContainer toward the Anchor corner, then rotates and stretches Tail from the box's
 * corner to the target. Setting Text or LocalizeText pushes the string to the first TextMeshPro
 * label among the children.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  [ExecuteInEditMode]
  public class TextDialogLine : MonoBehaviour
  {
    /// <summary>
    /// Setting this only marks the layout dirty; Update recomputes the tail on a following frame.
    /// </summary>
    public Vector2 TargetPosition {
      get { return targetPosition; }
      set {
        targetPosition = value;
        dirtyLines = true;
      }
    }
    /// <summary>
    /// Point the tail aims at, in the local space of this object's parent RectTransform.
    /// </summary>
    [SerializeField]
    private Vector2 targetPosition;

    public GameObject LineContainer;
    public RectTransform Tail;

    [SerializeField]
    [TextArea(3, 10)]
    private string _Text;
    public string Text {
      get { return _Text; }
      set {
        _Text = value;
        refreshText();
      }
    }

    [SerializeField]
    private bool _LocalizeText;
    public bool LocalizeText {
      get { return _LocalizeText; }
      set {
        _LocalizeText = value;
        refreshText();
      }
    }

    /// <summary>
    /// Tail length is the canvas distance times MulTailLength plus AddTailLength, so a 50-unit gap
    /// with the defaults gives 75.
    /// </summary>
    public float MulTailLength = 1.5f;
    public float AddTailLength;

    public Color Color = Color.white;
    public Color ColorGlow = Color.white;
    public Graphic[] TintedObjects;
    public Graphic[] GlowTintedObjects;

    public StoryData.AnchorType Anchor;

    private bool dirtyLines;
    private Camera canvasCamera;
    private RectTransform textTransform;

    private void refreshText()
    {
      // With localization on, _Text is a lookup key; a null or empty key skips the lookup and is
      // passed through as is.
      var text = LocalizeText && !string.IsNullOrEmpty(_Text) ? Localization.Get(_Text) : _Text;
      var label = gameObject.GetComponentInChildren<TMPro.TextMeshProUGUI>();
      if (label != null)
        label.text = text;
    }

    private void Start()
    {
      XDebug.Verify(LineContainer != null);
      XDebug.Verify(Tail != null);

      textTransform = GetComponent<RectTransform>();
      XDebug.Verify(textTransform != null);

      // Particle graphics take Color as their start color and Images take it as their tint; any
      // other Graphic type is left untouched.
      foreach (var graphic in TintedObjects)
      {
        if (graphic is UIParticleSystem)
        {
          var particleSystem = graphic.GetComponent<ParticleSystem>();
          if (particleSystem != null)
          {
            var main = particleSystem.main;
            main.startColor = Color;

            var colorBySpeed = particleSystem.colorBySpeed;
            if (colorBySpeed.enabled)
            {
              colorBySpeed = particleSystem.colorBySpeed;
              var colorByGrad = colorBySpeed.color;
              // Only RGB is replaced, so each gradient end keeps its own alpha, and the max end
              // takes the glow hue.
              colorByGrad.color = new Color(Color.r, Color.g, Color.b, colorByGrad.color.a);
              colorByGrad.colorMin = new Color(Color.r, Color.g, Color.b, colorByGrad.colorMin.a);
              colorByGrad.colorMax = new Color(ColorGlow.r, ColorGlow.g, ColorGlow.b, colorByGrad.colorMax.a);
              colorBySpeed.color = colorByGrad;
            }
          }
        }
        else if (graphic is Image)
        {
          (graphic as Image).color = Color;
        }
      }

      foreach (var graphic in GlowTintedObjects)
      {
        if (graphic is Image)
        {
          (graphic as Image).color = ColorGlow;
        }
      }

      dirtyLines = true;
      refreshLines();
    }

    /// <summary>
    /// Reused buffer for GetLocalCorners; index 0 is the bottom-left corner of the text rect.
    /// </summary>
    private Vector3[] localCorners = new Vector3[4];

    /// <summary>
    /// LineContainer follows this component's enabled state, and OnEnable can run before Start, so
    /// LineContainer must already be assigned.
    /// </summary>
    private void OnEnable()
    {
      LineContainer.gameObject.SetActive(true);
    }

    private void OnDisable()
    {
      LineContainer.gameObject.SetActive(false);
    }

    private void refreshLines()
    {
      if (!XDebug.Verify(Tail != null))
        return;

      // The canvas camera is looked up once and cached; while it is null, nothing is laid out.
      if (canvasCamera == null)
      {
        var canvas = GetComponentInParent<Canvas>();
        if (XDebug.Verify(canvas != null))
          canvasCamera = canvas.worldCamera;
      }

      if (canvasCamera != null)
      {
        textTransform.GetLocalCorners(localCorners);
        var canvasTransform = textTransform.parent.GetComponent<RectTransform>();

        var targetWorldPosition = canvasTransform.TransformPoint(TargetPosition);
        var targetPosition = canvasCamera.WorldToScreenPoint(targetWorldPosition);

        Vector2 anchor, testPosition;
        bool flipX, flipY;

        // Both the target and the box's pivot are converted to canvas-local points through screen
        // space, so the None case can compare them directly.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasTransform, targetPosition, canvasCamera, out anchor);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasTransform, canvasCamera.WorldToScreenPoint(textTransform.position), canvasCamera, out testPosition);

        switch (Anchor)
        {
          case StoryData.AnchorType.TopLeft:
            flipX = false;
            flipY = true;
            break;
          case StoryData.AnchorType.TopRight:
            flipX = true;
            flipY = true;
            break;
          case StoryData.AnchorType.BottomLeft:
            flipX = false;
            flipY = false;
            break;
          case StoryData.AnchorType.BottomRight:
            flipX = true;
            flipY = false;
            break;
          case StoryData.AnchorType.None:
          default:
            // Mirror toward the target: a target to the right of or above the box flips that axis,
            // so the tail leaves from the nearer side.
            flipX = anchor.x > testPosition.x;
            flipY = anchor.y > testPosition.y;
            break;
        }
        LineContainer.transform.localScale = new Vector3(flipX ? -1 : 1, flipY ? -1 : 1, LineContainer.transform.localScale.z);

        // The tail root is the bottom-left corner offset by Tail.anchoredPosition, mirrored like
        // LineContainer so it lands on the matching corner.
        var tailStart = (Vector2)localCorners[0];
        tailStart += Tail.anchoredPosition;

        if (flipX)
          tailStart.x *= -1;
        if (flipY)
          tailStart.y *= -1;

        var tailStartWorldPosi = textTransform.TransformPoint(tailStart);
        var tailStartPosi = canvasCamera.WorldToScreenPoint(tailStartWorldPosi);
        Vector2 unscaledTailStart;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasTransform, tailStartPosi, canvasCamera, out unscaledTailStart);

        var diff = unscaledTailStart - anchor;
        var scaledDiff = diff;
        // Mirror the vector back into LineContainer's unflipped space before taking the angle; a
        // diff of (30, 40) with no flip gives about 53 degrees.
        if (flipX) scaledDiff.x *= -1;
        if (flipY) scaledDiff.y *= -1;
        var angle = Mathf.Atan2(scaledDiff.y, scaledDiff.x) * Mathf.Rad2Deg;
        Tail.localRotation = Quaternion.Euler(0f, 0f, angle);
        // Length uses the unmirrored distance, so flipping never changes it.
        Tail.sizeDelta = new Vector2(diff.magnitude * MulTailLength + AddTailLength, Tail.sizeDelta.y);
      }
    }

    private void Update()
    {
      // dirtyLines is not reset anywhere in this class, so once it is set the tail is recomputed
      // every frame.
      if (dirtyLines && Tail != null)
      {
        refreshLines();
      }
    }
  }
}
