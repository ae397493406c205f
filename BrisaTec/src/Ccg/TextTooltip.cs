/*
 * Builds a text tooltip with a padded background that is sized and placed around the measured
 * text. The text and background positions depend on the current alignment. Init caches the two
 * fade toggles and applies the starting alignment once, guarded by a flag. Changing the text or
 * the alignment re-measures the text and repositions both parts. FadeIn and FadeOut switch both
 * toggles together.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class TextTooltip : MonoBehaviour
	{
		public TypogenicText TypogenicText;
		public NineSliceMesh Background;
		public float BackgroundPadding;

		/// <summary>
		/// Subscribers are forwarded to the text's lerp toggle, which is only assigned in Init.
		/// </summary>
		public event System.EventHandler<LerpCompleteArgs> OnFade
		{
			add { TypogenicLerp.OnLerpComplete += value; }
			remove { TypogenicLerp.OnLerpComplete -= value; }
		}

		void Start()
		{
			Init();
		}

		/// <summary>
		/// Can be called before Start. The flag makes any later call a no-op.
		/// </summary>
		public void Init()
		{
			if (!initialized)
			{
				BackgroundLerp = Background.gameObject.GetComponent<LerpToggleMesh>();
				TypogenicLerp = TypogenicText.GetComponent<LerpToggleTypogenic>();
				// The tooltip's alignment is seeded from the text component, then pushed back so
				// the positions match it.
				alignment = TypogenicText.Alignment;
				onAlignmentChanged();
				initialized = true;
			}
		}

		public void FadeIn()
		{
			TypogenicLerp.IsOn = true;
			BackgroundLerp.IsOn = true;
		}

		public void FadeOut()
		{
			TypogenicLerp.IsOn = false;
			BackgroundLerp.IsOn = false;
		}

		/// <summary>
		/// Rebuilds the background mesh at the new size, then repositions the text and the
		/// background.
		/// </summary>
		public void RefreshVisuals()
		{
			float textHeight, textWidth;
			TypogenicText.ComputeTypogenicTextSize(out textHeight, out textWidth);
			updateTextPosition(textWidth, textHeight);
			updateBackgroundSize(textWidth, textHeight);
		}

		public string LocalizedText
		{
			get { return TypogenicText.Text; }
			set {
				TypogenicText.Text = value;
				RefreshVisuals();
			}
		}

		public TTextAlignment Alignment
		{
			get
			{
				return alignment;
			}

			set
			{
				if (alignment != value)
				{
					alignment = value;
					onAlignmentChanged();
				}
			}
		}

		/// <summary>
		/// Clears the lerp-complete subscribers before destroying the object so no handlers stay
		/// attached.
		/// </summary>
		public void Destroy()
		{
			TypogenicLerp.ClearOnLerpComplete();
			Destroy(gameObject);
		}

		void updateTextPosition(float textWidth, float textHeight)
		{
			// Text is anchored at padding from the left edge, at the centre, or at padding from
			// the right edge. Its y is half the text height.
			switch (alignment)
			{
				case TTextAlignment.Left:
					TypogenicText.transform.localPosition = new Vector3(BackgroundPadding, textHeight / 2.0f, 0.0f);
					break;
				case TTextAlignment.Center:
					TypogenicText.transform.localPosition = new Vector3(0.0f, textHeight / 2.0f, 0.0f);
					break;
				case TTextAlignment.Right:
					TypogenicText.transform.localPosition = new Vector3(-BackgroundPadding, textHeight / 2.0f, 0.0f);
					break;
			}
		}

		void updateBackgroundPosition()
		{
			float textHeight, textWidth;
			TypogenicText.ComputeTypogenicTextSize(out textHeight, out textWidth);
			updateBackgroundPosition(textWidth, textHeight);
		}

		/// <summary>
		/// With width 10, height 4 and padding 1, y is -3. The x offset is 0 for Left, -6 for
		/// Center and -12 for Right. These match the 12-wide background.
		/// </summary>
		void updateBackgroundPosition(float textWidth, float textHeight)
		{
			var y = -textHeight / 2.0f - BackgroundPadding;
			switch (alignment)
			{
				case TTextAlignment.Left:
					Background.transform.localPosition = new Vector3(0.0f, y, 0.0f);
					break;
				case TTextAlignment.Center:
					Background.transform.localPosition = new Vector3(-textWidth / 2.0f - BackgroundPadding, y, 0.0f);
					break;
				case TTextAlignment.Right:
					Background.transform.localPosition = new Vector3(-textWidth - 2.0f * BackgroundPadding, y, 0.0f);
					break;
			}
		}

		void updateBackgroundSize(float textWidth, float textHeight)
		{
			// The background is the text size plus padding on every side, so text of size 10 by 4
			// with padding 1 gets a 12 by 6 background.
			Background.Width = textWidth + BackgroundPadding * 2.0f;
			Background.Height = textHeight + BackgroundPadding * 2.0f;
			Background.CreateMesh();
			updateBackgroundPosition(textWidth, textHeight);
		}

		void onAlignmentChanged()
		{
			TypogenicText.Alignment = alignment;
			float textHeight, textWidth;
			TypogenicText.ComputeTypogenicTextSize(out textHeight, out textWidth);
			updateTextPosition(textWidth, textHeight);
			updateBackgroundPosition(textWidth, textHeight);
		}

		bool initialized = false;
		LerpToggle BackgroundLerp;
		LerpToggle TypogenicLerp;
		TTextAlignment alignment;
	}
}
