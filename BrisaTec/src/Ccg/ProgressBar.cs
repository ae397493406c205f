/*
 * Draws a horizontal bar whose Fill width follows CurrentValue out of MaximumValue, with an
 * optional value label and an anchor moved to the fill's right edge. Changing either value,
 * enabling the object or resizing its rect runs UpdateDisplay again. Nothing is redrawn while the
 * maximum is zero or negative. Until the bar is full, the fill keeps InitialMaskSize pixels at
 * each edge for the glow.
 */
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class ProgressBar : MonoBehaviour
    {
        /// <summary>
        /// Receives current then maximum, and N0 formats each with group separators and no
        /// decimals.
        /// </summary>
        public string TextFormatter = @"{0:N0}/{1:N0}";
        public RectTransform Background;
        public RectTransform Fill;
        public RectTransform Filled;
        public Text Text;

        public RectTransform FillRightAnchor;

        [Tooltip("How much of the image is the initial glow on the edges in pixels.")]
        public float InitialMaskSize;

        [SerializeField]
        private float maximumValue;
        public float MaximumValue
        {
            get { return this.maximumValue; }
            set
            {
                if (this.maximumValue != value)
                {
                    this.maximumValue = value;
                    this.UpdateDisplay();
                }
            }
        }

        [SerializeField]
        private float currentValue;
        public float CurrentValue
        {
            get { return this.currentValue; }
            set
            {
                if (this.currentValue != value)
                {
                    this.currentValue = value;
                    this.UpdateDisplay();
                }
            }
        }

        public float CompletedProportion
        {
            // A zero maximum counts as complete. Otherwise the ratio is clamped to 0..1, so values
            // above the maximum or below zero are fine.
            get { return this.maximumValue == 0f ? 1f : Mathf.Clamp(this.currentValue / this.maximumValue, 0f, 1f); }
        }

        private void OnEnable()
        {
            this.UpdateDisplay();
        }

        /// <summary>
        /// Unity calls this when this rect's size changes, so the bar is worked out again against
        /// the new background width.
        /// </summary>
        private void OnRectTransformDimensionsChange()
        {
            this.UpdateDisplay();
        }

        private void UpdateDisplay()
        {
            // When the maximum is not positive the previous display is left as it was, even though
            // CompletedProportion would report 1.
            if (this.maximumValue > 0)
            {
                float containerWidth = this.Background.rect.width;
                if (XDebug.Verify(this.Filled != null))
                {
                    // Filled always spans the full background width and keeps its own height.
                    this.Filled.sizeDelta = new Vector2(containerWidth, this.Filled.sizeDelta.y);
                }

                float fillWidthMin = this.InitialMaskSize;
                float fillWidthMax = containerWidth - this.InitialMaskSize;
                float fillWidth = 0;

                // The proportion maps into the space between the two edge margins. E.g. width 200,
                // mask 10, proportion 0.5 gives (200-20)*0.5+10 = 100; proportion 0 gives 10, so
                // an empty bar still shows its edge glow. If the mask is more than half the width,
                // the width stays 0.
                if (fillWidthMin <= fillWidthMax)
                {
                    fillWidth = XMath.Clamp((containerWidth - this.InitialMaskSize * 2f) * this.CompletedProportion
                                            + this.InitialMaskSize,
                                fillWidthMin,
                                fillWidthMax);
                }

                // A full bar ignores the margins and spans the whole background, e.g. 200 rather
                // than 190.
                if (this.CompletedProportion >= 1f)
                {
                    fillWidth = containerWidth;
                }

                
                this.Fill.sizeDelta = new Vector2(fillWidth, this.Fill.sizeDelta.y);

                if (this.Text != null)
                {
                    this.Text.text = string.Format(
                                            TextFormatter, 
                                            this.currentValue, 
                                            this.maximumValue);
                }

                if (FillRightAnchor != null)
                {
                    // Moves the anchor's x to the fill width and keeps its y.
                    this.FillRightAnchor.anchoredPosition = new Vector2(fillWidth, this.FillRightAnchor.anchoredPosition.y);
                }
            }
        }
    }
}
