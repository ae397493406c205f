/*
 * Keeps UI rects clear of the unsafe screen regions reported by Screen.safeArea. It recomputes on
 * enable, when rect dimensions change, and on frames after SetMargin or after a skipped pass.
 * ExpandRect grows along one edge by DefaultSize plus the unsafe strip on that edge. SafeRect is
 * anchored to the safe area on the sides the Fit flags choose, then shrunk further by Margin.
 * Screen pixels become root-canvas units by dividing by the screen size and multiplying by the
 * canvas rect size.
 */
namespace BrisaTec.Util
{
	using UnityEngine;
	using UnityEngine.EventSystems;
	using BrisaTec;
	using UnityEngine.UI;
	using UnityEngine.Serialization;

	public class SafeAreaFitter : UIBehaviour
	{
		// set to false if the safearea shouldn't be adapted to this dimension
		public RectTransform SafeRect;
		public bool FitLeft;
		public bool FitRight;
		public bool FitTop;
		public bool FitBottom;
		public Margin Margin;

		// set if a gameobject should be expanded by its size outside the screenspace
		public RectTransform ExpandRect;
		public RectTransform.Edge ExpandEdge;
		public float DefaultSize;

		/// <summary>
		/// Stays true until a pass finishes, so Update keeps retrying after any early return.
		/// </summary>
		private bool needsUpdate = true;

		public static Rect SafeArea => UnityEngine.Screen.safeArea;

		/// <summary>
		/// Returns the unsafe insets in canvas units, or all zeros when the canvas is missing or
		/// the screen has zero size. Example: screen width 1000, safe area xMin 50 and canvas width
		/// 2000 give Left 100.
		/// </summary>
		public static Margin GetOffsetsInCanvasCoordinates(Canvas canvas)
		{
            var result = new Margin();
			if (canvas != null && UnityEngine.Screen.width != 0 && UnityEngine.Screen.height != 0)
			{
				RectTransform canvasRect = canvas.GetComponent<RectTransform>();
				if (canvasRect != null)
				{
					Rect safeArea = SafeArea;

					result.Left = safeArea.xMin / UnityEngine.Screen.width * canvasRect.rect.width;
					result.Right = (UnityEngine.Screen.width - safeArea.xMin - safeArea.width) / UnityEngine.Screen.width * canvasRect.rect.width;

					result.Bottom = safeArea.yMin / UnityEngine.Screen.height * canvasRect.rect.height;
					result.Top = (UnityEngine.Screen.height - safeArea.yMin - safeArea.height) / UnityEngine.Screen.height * canvasRect.rect.height;
				}
			}

			return result;
		}

		protected override void OnEnable()
		{
			base.OnEnable();

			updateSafeArea();
		}

		private void Update()
		{
			if (needsUpdate)
			{
				updateSafeArea();
			}
		}

		protected override void OnRectTransformDimensionsChange()
		{
			base.OnRectTransformDimensionsChange();

			updateSafeArea();
		}

		public void SetMargin(Margin margin)
		{
			this.Margin = margin;
			needsUpdate = true;
		}

		private void updateSafeArea()
		{
			if (UnityEngine.Screen.width <= 0 || UnityEngine.Screen.height <= 0)
			{
				// does not work with negative screen sizes
				// may be an intermediate value e.g. at the first frame of quitting the application
				// skip this iteration
				return;
			}

			Rect safeArea = SafeArea;

			Canvas canvas = GetComponentInParent<Canvas>();
			if (canvas == null)
			{
				canvas = GetComponent<Canvas>();
			}
			// Returns with needsUpdate still set, so the pass is retried on the next frame.
			if (!XDebug.Verify(canvas != null))
			{
				return;
			}

			// Uses the root canvas so the conversions rely on the top-level canvas size.
			canvas = canvas.rootCanvas;

			if (ExpandRect != null)
			{
				RectTransform canvasRect = canvas.GetComponent<RectTransform>();
				if (canvasRect != null)
				{
					if (canvasRect.rect.width > 0)
					{
						if (canvasRect.rect.height > 0)
						{
							switch (ExpandEdge)
							{
								case RectTransform.Edge.Left:
									var leftWidth = DefaultSize + safeArea.xMin / UnityEngine.Screen.width * canvasRect.rect.width;
									ExpandRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, leftWidth);
									break;

								case RectTransform.Edge.Right:
									// Example: safe area xMax 950 on a 1000-wide screen leaves
									// 0.05, which is 100 units on a 2000-wide canvas, added to
									// DefaultSize.
									var rightWidth = DefaultSize + (1f - safeArea.xMax / UnityEngine.Screen.width) * canvasRect.rect.width;
									ExpandRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rightWidth);
									break;

								case RectTransform.Edge.Top:
									var topHeight = DefaultSize + (1f - safeArea.yMax / UnityEngine.Screen.height) * canvasRect.rect.height;
									ExpandRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, topHeight);
									break;

								case RectTransform.Edge.Bottom:
									var bottomHeight = DefaultSize + (safeArea.yMin / UnityEngine.Screen.height) * canvasRect.rect.height;
									ExpandRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, bottomHeight);
									break;
							}
						}
					}
				}
			}

			if (SafeRect != null)
			{
				// These are anchor fractions of the parent, and width and height hold the
				// anchorMax values. A side that is not fitted stays at 0 or 1.
				float xStart = FitLeft ? safeArea.xMin / UnityEngine.Screen.width : 0;
				float width = FitRight ? safeArea.xMax / UnityEngine.Screen.width : 1;
				float yStart = FitBottom ? safeArea.yMin / UnityEngine.Screen.height : 0;
				float height = FitTop ? safeArea.yMax / UnityEngine.Screen.height : 1;

				// add the margin in which we will not draw
				// those areas will draw the colors of the underlying cameras
				RectTransform canvasRect = canvas.GetComponent<RectTransform>();
				if (XDebug.Verify(canvasRect != null))
				{
					if (canvasRect.rect.width > 0)
					{
						if (canvasRect.rect.height > 0)
						{
							// Margin becomes a fraction of the canvas: Margin.Left 100 on a
							// 2000-wide canvas moves xStart in by 0.05.
							xStart += this.Margin.Left / canvasRect.rect.width;
							width += -this.Margin.Right / canvasRect.rect.width;
							yStart += this.Margin.Bottom / canvasRect.rect.height;
							height += -this.Margin.Top / canvasRect.rect.height;
						}
					}
				}

				SafeRect.anchorMin = new Vector2(xStart, yStart);
				SafeRect.anchorMax = new Vector2(width, height);
				// Zero offsets make the rect's edges sit exactly on the computed anchors.
				SafeRect.offsetMin = Vector2.zero;
				SafeRect.offsetMax = Vector2.zero;
			}

			// Reached only when no early return happened.
			needsUpdate = false;
		}
	}
}
