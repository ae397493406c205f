using System.Linq;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Scales the canvases depending on the current screen size.
	/// 
	/// Note: This is to make sure UI menus are not to small on high resolution.
	/// </summary>
	[RequireComponent(typeof(Canvas))]
	[DisallowMultipleComponent]
	[ScriptOrder(-100)]
	public class ScreenSizeCanvasScaler : MonoBehaviour
	{
		/// <summary>
		/// Set the viewport size here.
		/// </summary>
		public Vector2 ReferenceResolution = new Vector3(1600, 1000);

		/// <summary>
		/// Set the minimum viewport size.
		/// </summary>
		public Vector2 MinimumResolution = new Vector3(800, 600);

		/// <summary>
		/// Reference DPI for <see cref="ReferenceResolution"/>.
		/// </summary>
		public float ReferenceDpi = 96;

		/// <summary>
		/// UI is scaled up by this rate multiplied by the ratio of the actual screen size to the ideal size.
		/// </summary>
		[Tooltip("UI is scaled up by this rate multiplied by the ratio of the actual screen size to the ideal size.")]
		[Range(0.0f, 1.0f)]
		public float GrowthRate = 0.8f;

		/// <summary>
		/// UI can be scaled up by at most this factor when the window size exceeds the ideal size.
		/// </summary>
		[Tooltip("UI can be scaled up by at most this factor when the window size exceeds the ideal size.")]
		[Range(1.0f, 12.0f)]
		public float MaxGrowthFactor = 4.0f;

		/// <summary>
		/// UI will resist shrinking until the shrinkage factor is greater than than this amount.
		/// This can be thought of as the percentage of screen space that the UI can grow into
		/// as the window shrinks.
		/// </summary>
		[Tooltip("UI will resist shrinking until the shrinkage factor is greater than than this amount. This can be thought of as the percentage of screen space that the UI can grow into as the window shrinks.")]
		[Range(0.0f, 1.0f)]
		public float ShrinkResistance = 0.25f;

		/// <summary>
		/// Canvas rect will be scaled in addition to canvas scale to avoid flashing menu border upon parent being
		/// scaled up and the canvas getting scaled down. For parent resizers.
		/// </summary>
		public bool ScaleCanvasRect = false;

		/// <summary>
		/// The scale factor of the Canvas.
		/// </summary>
		public float CanvasScaleFactor { get; private set; }

		private Canvas canvas;
		private RectTransform rectTransform;
		private int viewportWidth;
		private int viewportHeight;
		private float viewportDpi;
		private bool dirtyRectTransform;

		private static bool dpiWarningLogged;
		private static float screenDiagonal;

		/// <summary>
		/// The estimated diagonal of the screen in inches.
		/// </summary>
		public static float ScreenDiagonal { get { return screenDiagonal; } }

		/// <summary>
		/// Unity's Screen.dpi is broken; in fullscreen it is corrected by the ratio of the
		/// screen width to the widest supported resolution.
		/// See also: https://forum.unity.com/
		/// threads/ways-to-handle-display-dpi-in-windows.853947/#post-5691076
		/// </summary>
		public static float EstimateViewportDpi()
		{
			var viewportDpi = Screen.dpi;
			// In fullscreen the DPI is scaled by the screen width over the widest resolution; for
			// example, 1280 wide on a 2560 maximum halves it.
			if (viewportDpi > 0 && Screen.fullScreen && Screen.resolutions != null && Screen.resolutions.Any())
			{
				float efectiveScreenWidth = Screen.resolutions.Max(r => r.width);
				viewportDpi = (Screen.width / efectiveScreenWidth) * viewportDpi;
			}

			// A reported DPI of 0 falls back to 96, and the warning is logged only once per
			// process.
			if (viewportDpi == 0.0f)
			{
				viewportDpi = 96;
				if (!dpiWarningLogged)
				{
					XDebug.LogWarning("UnityEngine.Screen.dpi is 0. Assuming 96.");
					dpiWarningLogged = true;
				}
			}

			return viewportDpi;
		}

		/// <summary>
		/// Called when the script instance is being loaded.
		/// </summary>
		public void Awake()
		{
			canvas = GetComponent<Canvas>();
			rectTransform = GetComponent<RectTransform>();
			UpdateCanvasScaleFactor();
		}

		/// <summary>
		/// Called when an object becomes enabled and active.
		/// </summary>
		void OnEnable()
		{
			dirtyRectTransform = true;
		}

		/// <summary>
		/// Called every frame, to update the object.
		/// </summary>
		public void Update()
		{
			// The DPI is re-estimated every frame, so a move to a display with a different DPI
			// also triggers a rescale.
			if (viewportWidth != Screen.width ||
				viewportHeight != Screen.height ||
				viewportDpi != EstimateViewportDpi() ||
				dirtyRectTransform)
			{
				UpdateCanvasScaleFactor();
				dirtyRectTransform = false;
			}
		}

		public void OnRectTransformDimensionsChange()
		{
			dirtyRectTransform = true;
		}

		/// <summary>
		/// Managed <see cref="CanvasScaleFactor"/> using current screen parameters.
		/// </summary>
		public void UpdateCanvasScaleFactor()
		{
			if (canvas == null)
			{
				canvas = GetComponent<Canvas>();
			}

			if (canvas != null)
			{
				// CALC CHANGE
				viewportWidth = Screen.width;
				viewportHeight = Screen.height;
				viewportDpi = ScreenSizeCanvasScaler.EstimateViewportDpi();

				// Sizes are compared in physical inches; at the defaults the reference is 16.67 by
				// 10.42 inches.
				var currentInchWidth = viewportWidth / viewportDpi;
				var currentInchHeight = viewportHeight / viewportDpi;

				var referenceInchWidth = ReferenceResolution.x / ReferenceDpi;
				var referenceInchHeight = ReferenceResolution.y / ReferenceDpi;

				// The smaller axis ratio is used so the reference area always fits.
				var scaleFactor = Mathf.Min(currentInchWidth / referenceInchWidth, currentInchHeight / referenceInchHeight);
				CanvasScaleFactor = 1.0f;

				// Scale up
				if (scaleFactor > 1.0f)
				{
					// Growth is damped; a ratio of 2 with rate 0.8 gives 1.8, capped at
					// MaxGrowthFactor.
					CanvasScaleFactor = 1.0f + (scaleFactor - 1.0f) * GrowthRate;
					CanvasScaleFactor = Mathf.Min(CanvasScaleFactor, MaxGrowthFactor);
				}
				else if (scaleFactor >= 1.0f - ShrinkResistance)
				{
					// do nothing
				}
				// Scale down
				else
				{
					// Below that band, shrinking is measured against the reduced reference, so a
					// ratio of 0.6 gives 0.6 / 0.75 = 0.8 and the curve stays continuous.
					var scaleFactorWidth = currentInchWidth / (referenceInchWidth * (1.0f - ShrinkResistance));
					var scaleFactorHeight = currentInchHeight / (referenceInchHeight * (1.0f - ShrinkResistance));
					CanvasScaleFactor = Mathf.Min(scaleFactorWidth, scaleFactorHeight);
				}

				// Converts the physical scale into a pixel scale; at 192 DPI the factor doubles.
				CanvasScaleFactor *= viewportDpi / ReferenceDpi;

				// Fixed minimum scale factor
				if (MinimumResolution.x > 0 && MinimumResolution.y > 0)
				{
					// Caps the scale so that at least MinimumResolution in canvas units fits;
					// 1600x900 against 800x600 caps it at 1.5.
					var canvasScaleFactorMin = Mathf.Min(viewportWidth / MinimumResolution.x, viewportHeight / MinimumResolution.y);
					CanvasScaleFactor = Mathf.Min(CanvasScaleFactor, canvasScaleFactorMin);
				}

				screenDiagonal = Mathf.Sqrt(currentInchWidth * currentInchWidth + currentInchHeight * currentInchHeight);

				// APPLY CHANGE
				if (canvas.isRootCanvas)
				{
					if (canvas.scaleFactor != CanvasScaleFactor)
					{
						canvas.scaleFactor = CanvasScaleFactor;
					}
				}
				else
				{
					// A nested canvas inherits the root scale, so only the ratio against it is
					// applied as the local scale.
					var transformMultiplier = CanvasScaleFactor / canvas.scaleFactor;
					rectTransform.localScale = new Vector3(transformMultiplier, transformMultiplier, transformMultiplier);

					// The epsilon guard prevents division by zero or by a vanishing scale when the
					// rect is resized.
					if (ScaleCanvasRect && transformMultiplier > Mathf.Epsilon)
					{
						var parentRect = rectTransform.parent.GetComponent<RectTransform>().rect;
						rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, parentRect.width / transformMultiplier);
						rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, parentRect.height / transformMultiplier);
					}
				}
			}
		}
	}
}
