using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;
using BrisaTec.Ccg;
using Caldavo;
using UnityEngine;

/// <summary>
/// Extends Typogenic Text to support computing text extents.
/// </summary>
namespace BrisaTec.Util {

	// This class is needed in order to compute the text size.
	public static class TypogenicExt {

	    /// <summary>Helper for ComputeTypogenicTextHeight().</summary>
	    public static float ComputeTypogenicTextHeight(this TypogenicText text) {
		    float height;
		    ComputeTypogenicTextHeight(text, out height);
		    return height;
	    }

		/// <summary>Computes how tall this text will be when rendered with the current settings.</summary>
		public static void ComputeTypogenicTextHeight(this TypogenicText text, out float height) {
			float width;
			ComputeTypogenicTextSize(text, out height, out width);
		}
		
		/// <summary>Computes how tall and wide this text will be when rendered with the current settings.</summary>
		public static void ComputeTypogenicTextSize(this TypogenicText text, out float height, out float width) {
			// Both outputs stay 0 when there is no font or the text is null or empty, so callers
			// get a zero size rather than an exception.
			height = 0f;
			width = 0f;
			if (text.Font == null) {
				return;
			}

			if (string.IsNullOrEmpty(text.Text)) {
                return;
			}
				
			float curlinewidth = 0;
			float totalheight = 0;
			// CRLF is folded to LF before splitting, so a Windows line ending counts as one break
			// rather than leaving a stray carriage return to be measured.
			string[] lines = Regex.Split(Regex.Replace(text.Text, @"\r\n", "\n"), @"\n");

            // In the case of a text component that hasn't had OnValidate called (which can happen during an assetbundle long load step)
            // then FontToDesiredSizeMultiplier may be 0. So, just call the function to set it.
            if (text.IsDirty)
            {
                text.RhRebuildFontToDesiredSizeMultiplier();
            }


			// A WordWrap of zero or less means no wrapping: each source line is one rendered line,
			// and only the widest line sets the width.
			if (text.WordWrap <= 0) // no wordwrap
			{
				foreach (string line in lines)
				{
					// measure the width of the text
					width = XMath.Max(width, text.GetStringWidth(line));

					// measure one entire text line height 
					totalheight += text.Font.LineHeight * text.FontToDesiredSizeMultiplier + text.Leading + text.ParagraphSpacing;
				}
			}
			else // wordwrap needed
			{
				foreach (string line in lines)
				{
					// measure individual words and font is capable of measuring spaces, so we need to
					// separate out paragraphs first
					string[] words = line.Split(' ');

					curlinewidth = 0;

					// measure individual words
					foreach (string word in words)
					{
						string w = word;

                        // The space goes in front of the word for right alignment, after it otherwise
                        if( text.Alignment == TTextAlignment.Right )
                        {
                            // The space sits on the side the line grows from, so a right-aligned
                            // line measures its leading space and not a trailing one.
                            w = " " + w;
                        }
                        else
                        {
						    w += " ";
                        }

                        // measure the width of the word
                        float wordwidth = text.GetStringWidth(w);

						// check for wordwrap
						if (curlinewidth + wordwidth > text.WordWrap)
                        {
                            // measure the total width of this block
                            width = XMath.Max(width, curlinewidth);

                            // start a new line;
                            curlinewidth = 0;
                            // A wrapped break adds Leading but no ParagraphSpacing; that spacing
                            // is added only once, after each source line.
                            totalheight += text.Font.LineHeight * text.FontToDesiredSizeMultiplier + text.Leading;
						}

						// The word that caused the wrap starts the new line, so curlinewidth
						// restarts at its width, not at zero.
						curlinewidth += wordwidth;
					}

                    // measure the total width of this block
                    width = XMath.Max(width, curlinewidth);

					// measure one entire text line height 
					totalheight += text.Font.LineHeight * text.FontToDesiredSizeMultiplier + text.Leading + text.ParagraphSpacing;
				}
			}

			// It may have to be adjusted to include the desired size multiplier...
			height = totalheight;
		}

		/// <summary>
		/// Returns the largest size that fits through a binary search approach.
		/// Returned number is the number of lines that fit in total, from the first, rather than last inserted.
		/// </summary>
		public static int ComputeTypogenicTextSizeBestFit(this TypogenicText text, List<string> lines, float fontSizeMin, float fontSizeMax, float textAreaHeight, out float height, out float width) {
			// OPTIMIZATION: preallocate string builder once
			StringBuilder strb = new StringBuilder();

			// start with the text on a single line while measuring 
			text.Size = fontSizeMax;
			height = 0.0f;
			width = 0.0f;
			// Starts measuring with every line joined at the largest font size; lines are dropped
			// later only if no size fits.
			text.Text = buildStringFromLines(strb, lines, lines.Count);

			float minfs = fontSizeMin;

			// Find the smallest font that fits by doubling the size,  might not be the largest that fits; 2 below should reduce the range size by 2^2=4, to 1/4th the search space
            const int doublingIterations = 3;
            for (int ii = 0; ii < doublingIterations; ++ii)
            {
                ComputeTypogenicTextSize(text, out height, out width);

                // Text height scales roughly linearly with size, so this predicts the size that
                // would just fill the area. For example, size 40 giving height 200 in a 100-high
                // area predicts 20, clamped to [fontSizeMin, fontSizeMax].
                minfs = XMath.Clamp(text.Size * textAreaHeight / height, minfs, fontSizeMax);
				// If the prediction equals the current size, the current size already fills the
				// area and every line is kept.
				if (Mathf.Approximately(text.Size, minfs)) {
					text.Size = minfs;
					return lines.Count;
				}

                // Unlikely case where it is larger than a single single line size
                // only use this font returned from above because minfs will be beyond max if single line too large
                if (height <= textAreaHeight)
                {
                    // A size that fits becomes the new lower bound for the search below.
                    fontSizeMin = text.Size;
                }

                // Steps halfway toward the prediction rather than jumping to it, since wrapping
                // makes height not strictly linear in size.
                text.Size = ((text.Size + minfs) * 0.5f);
			}

			// Reset font size to new optimized size, and then clip lines until they fit
			text.Size = fontSizeMin;

			// count down to one line until it fits or doesn't fit
            int linecount;
			// Drops lines from the end, keeping the earliest, until the text fits at the
			// lower-bound size; if none fit, linecount ends at 0.
			for (linecount = lines.Count; linecount > 0; linecount--)
			{
                ComputeTypogenicTextSize(text, out height, out width);
                if (height < textAreaHeight)
                {
                    // That's the size we will use...
                    break;
				}

                text.Text = buildStringFromLines(strb, lines, linecount - 1);
			}

			float deltafs = (fontSizeMax - fontSizeMin) * 0.5f;
			int showIterations = 3;

			ComputeTypogenicTextSize(text, out height, out width);
			// The iteration count covers halving deltafs down to about one unit, plus
			// showIterations extra passes. Log of a deltafs of 1 or less is 0 or negative, leaving
			// fewer passes.
			int binSearchIterations = (int)Mathf.Ceil(Mathf.Log(deltafs, 2.0f)) + showIterations;
			for (int ii = 0; ii < binSearchIterations; ++ii)
			{
				float newheight, newwidth;
				ComputeTypogenicTextSize(text, out newheight, out newwidth);

				// Always fits, also suitable for when showing "all" strings, just temporarily
				if (newheight < textAreaHeight)
				{
					// minfs tracks the last size that fitted, and height and width hold its
					// measurements, so the final size always fits unless no tried size did.
					minfs = text.Size;
					height = newheight;
					width = newwidth;
				}

				// .. Binary search: if we're too big, split the difference, if we're small, add the difference
				text.Size = XMath.Clamp(minfs + deltafs, fontSizeMin, fontSizeMax);
				deltafs *= 0.5f;
			}

			// Currently smallest font that fits, instead of largest...
			text.Size = minfs;

			// This is the number of leading lines kept, not a size; text.Text holds only those
			// lines.
			return linecount;
		}

		public static string buildStringFromLines(StringBuilder strb, List<string> lines, int count) {
			strb.Clear();
			// A count larger than the list is clamped, so passing lines.Count or more joins every
			// line.
			count = XMath.Min(count, lines.Count);
			for (int ii = 0; ii < count; ++ii) {
				if (ii > 0) {
					strb.Append("\n");
				}
				strb.Append(lines[ii]);
			}
			return strb.ToString();
		}
			
		/// <summary>Sets all the colors. Handle this differently if you want individual colors.</summary>
		public static void SetColor(this TypogenicText text, Color color) {
			text.ColorBottomLeft = color;
			text.ColorBottomRight = color;
			text.ColorTopRight = color;
			text.ColorTopLeft = color;
		}
		
		/// <summary>Helper to center a multi-line text object.</summary>
		public static void VerticallyCenter(this TypogenicText text, float dy = 0) {
			float totalHeight;
			ComputeTypogenicTextHeight(text, out totalHeight);
			// Raises the text by half its height so a block that grows downward from its origin is
			// centred on dy.
			text.transform.localPosition = new Vector3(text.transform.localPosition.x, totalHeight / 2 + dy, text.transform.localPosition.z);
		}
	}
}
