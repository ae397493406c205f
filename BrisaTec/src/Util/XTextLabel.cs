namespace BrisaTec.Util
{
	using UnityEngine;
	using UnityEngine.UI;

	/// Extension of Text to get back to the string key used to set the label text. We only
	/// use unity's text component in the HU.
	public class XTextLabel : XPanel, IRefreshText
	{
		/// Key of the key-emoji pair used to resolve the string in the label text. Unlike with the
		/// `CcgTextLabel`, we don't provide an Emoji field for the `XTextLabel`. To customize emojis
		/// in regular HU labels, overwrite the Key to contain `{emoji_name}` and resolve it
		/// using `MCcgText.Prepare(Key)`.
		public string Key;

		// Don't always want to resolve, eg if we just want a simple counter, or if someone sets
		//  the text manually
		bool doNotResolve = false;

		// Only one or the other will exist but not both
		Text labelText;
		TypogenicText labelTypogenic;

		protected override void Awake()
		{
			init();
		}

		/// Definitely not thread safe. Framework isn't setup for that anyway so don't do this.
		void init()
		{
			// Returns early once either component is cached, so every setter can call this safely
			// even before Awake has run.
			if (labelText != null || labelTypogenic != null) return;

			labelText = GetComponent<Text>();
			// A Text component wins; TypogenicText is only looked up when there is no Text on the
			// object.
			if (labelText == null)
			{
				labelTypogenic = GetComponent<TypogenicText>();
			}

			XDebug.Verify(labelText != null || labelTypogenic != null);
		}

		protected override void Start()
		{
			base.Start();
			// Resolving in Start, after Awake has cached the component, shows a Key set in the
			// inspector without any call from code.
			resolve();
		}

		public string Text
		{
			// With neither component present, reads return the raw Key rather than a translated
			// string.
			get { return labelText != null ? labelText.text : labelTypogenic != null ? labelTypogenic.Text : Key; }
			set
			{
				init();
				// Manual text turns off key resolution, so a later RefreshText can't overwrite it.
				// Only SetKey turns resolution back on.
				doNotResolve = true;

				if (labelText != null)
				{
					this.labelText.text = value;
				}
				else if (labelTypogenic != null)
				{
					labelTypogenic.Text = value;
				}
			}
		}

		/// Mapped to text anchor, and *only intended to be used* when we're using the contents of
		///  an XTextLabel to indicate a specific class of item, e.g. as an indicator for a status
		///  or an error. NOT for managing standard dynamic scrolling text.
		public TextAnchor Alignment
		{
			get
			{
				if (labelText != null) return labelText.alignment;
				if (labelTypogenic != null)
				{
					// TypogenicText has only horizontal alignment, so reads always report the
					// middle row. For example, setting UpperLeft and reading it back gives
					// MiddleLeft.
					switch (labelTypogenic.Alignment)
					{
						case TTextAlignment.Left:
							return TextAnchor.MiddleLeft;
						case TTextAlignment.Right:
							return TextAnchor.MiddleRight;
						case TTextAlignment.Center:
							return TextAnchor.MiddleCenter;
					}
				}

				return TextAnchor.MiddleCenter;
			}
			set
			{
				init();

				if (labelText != null)
				{
					labelText.alignment = value;
				}
				else if (labelTypogenic != null)
				{
					switch (value)
					{
						case TextAnchor.UpperLeft:
						case TextAnchor.MiddleLeft:
						case TextAnchor.LowerLeft:

							labelTypogenic.Alignment = TTextAlignment.Left;
							break;

						case TextAnchor.UpperCenter:
						case TextAnchor.MiddleCenter:
						case TextAnchor.LowerCenter:

							labelTypogenic.Alignment = TTextAlignment.Center;
							break;

						case TextAnchor.UpperRight:
						case TextAnchor.MiddleRight:
						case TextAnchor.LowerRight:

							labelTypogenic.Alignment = TTextAlignment.Right;
							break;
					}
				}
			}
		}

		public Color Color
		{
			get
			{
				if (labelText != null) return labelText.color;
				// Only the top-left corner color is reported.
				if (labelTypogenic != null) return labelTypogenic.ColorTopLeft;
				return Color.white;
			}
			set
			{
				init();

				if (labelText != null)
				{
					labelText.color = value;
				}
				else if (labelTypogenic != null)
				{
					labelTypogenic.SetColor(value);
				}
			}
		}

		// Only matters for text, but create these getters/setters as a shortcut to interact
		//  with our label
		public int FontSize
		{
			get
			{
				if (labelText != null) return labelText.fontSize;
				// The cast drops any fractional part, so a size of 12.7 reads back as 12.
				if (labelTypogenic != null) return (int)labelTypogenic.Size;
				return 0;
			}
			set
			{
				init();

				if (labelText != null)
				{
					labelText.fontSize = value;
				}
				else if (labelTypogenic != null)
				{
					labelTypogenic.Size = value;
				}
			}
		}
		public int MaxFontSize
		{
			get
			{
				// There is no TypogenicText equivalent, so reads give 0 and writes are ignored for
				// it.
				if (labelText != null) return labelText.resizeTextMaxSize;
				return 0;
			}
			set
			{
				init();

				if (labelText != null)
				{
					labelText.resizeTextMaxSize = value;
				}
			}
		}

		public void SetKey(string key)
		{
			this.Key = key;
			// Clears the flag set by the Text setter, so this key and later refreshes are resolved
			// again.
			this.doNotResolve = false;
			resolve();
		}

		public void RefreshText()
		{
			resolve();
		}

		void resolve()
		{
			if (doNotResolve)
			{
				return;
			}

			// A null or empty Key clears the label instead of looking up a translation.
			string text = string.IsNullOrEmpty(Key) ? "" : BrisaTec.Ccg.Localization.Get(Key);
			init();

			if (labelText != null)
			{
				labelText.text = text;
			}
			else if (labelTypogenic != null)
			{
				labelTypogenic.Text = text;
			}
		}


	}
}
