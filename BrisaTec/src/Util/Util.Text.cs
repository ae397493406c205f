/*
 * Text helpers for UI: colouring a GameObject that may carry a TypogenicText, a legacy Text, or
 * both; null-checked text assignment for TextMeshPro and legacy Text; and measuring how large a
 * string would render with a Text's current settings.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Util
{
    static class UITextUtility
    {
        public static void SetTextColor(GameObject textObject, Color color)
        {
            if(!XDebug.Verify(textObject != null)) return;

            // The two components are handled independently, so an object with both gets both
            // coloured.
            TypogenicText modernText = textObject.GetComponent<TypogenicText>();
            if (modernText != null)
            {
                modernText.ColorTopLeft = color;
                modernText.ColorTopRight = color;
                modernText.ColorBottomLeft = color;
                modernText.ColorBottomRight = color;
            }

            Text legacyText = textObject.GetComponent<Text>();
            if (legacyText != null)
            {
                legacyText.color = color;
            }
        }

        /// <summary>
        /// Assigns only when the check reports a non-null target.
        /// </summary>
        public static void VerifySetText(this TextMeshProUGUI textObject, string text)
        {
            if(XDebug.Verify(textObject != null))
            {
                textObject.text = text;
            }
        }

        public static void VerifySetText(this Text textObject, string text)
        {
            if (XDebug.Verify(textObject != null))
            {
                textObject.text = text;
            }
        }

        public static void SetTextColor(GameObject textObject, Color colorTopLeft, Color colorTopRight, Color colorBottomLeft, Color colorBottomRight)
        {
            if (!XDebug.Verify(textObject != null)) return;

            TypogenicText modernText = textObject.GetComponent<TypogenicText>();
            if (modernText != null)
            {
                modernText.ColorTopLeft = colorTopLeft;
                modernText.ColorTopRight = colorTopRight;
                modernText.ColorBottomLeft = colorBottomLeft;
                modernText.ColorBottomRight = colorBottomRight;
            }

            Text legacyText = textObject.GetComponent<Text>();
            if (legacyText != null)
            {
                // Legacy Text has a single colour, so it takes the top-left one.
                legacyText.color = colorTopLeft;
            }
        }

        //https://answers.unity.com/questions/1055157/get-string-bounds-with-variable-specified-sizerect.html
        /// <summary>
        /// Calculates the extents of the given string using a given width and the current setup of the given UI Text object.
        /// </summary>
        /// <param name="text">The UI Text being used.</param>
        /// <param name="str">The string to evaluate.</param>
        /// <param name="maxExtents"> The rectangle extents to evaluate with.</param>
        public static Vector3 GetTextExtents(Text text, string str, Vector2 maxExtents)
        {
            // Null or empty input, a scale factor at or below float.Epsilon, or no generated
            // vertices each yield zero extents.
            if (!XDebug.Verify(text != null && str != null) || str.Length <= 0) return Vector2.zero;
            TextGenerationSettings settings = text.GetGenerationSettings(maxExtents);

            if (!XDebug.Verify(settings.scaleFactor > float.Epsilon)) return Vector2.zero;

            // Populate replaces the cached generator's contents with this string's layout.
            TextGenerator generator = text.cachedTextGenerator;
            generator.Populate(str, settings);

            IList<UIVertex> verts = generator.verts;
            if (!XDebug.Verify(verts != null && verts.Count > 0)) return Vector2.zero;

            // The vertex bounds are built componentwise, starting from the first vertex.
            Vector3 min = verts[0].position, max = min;
            for (int i = 1; i < verts.Count; ++i)
            {
                Vector3 position = verts[i].position;
                max = Vector3.Max(position, max);
                min = Vector3.Min(position, min);
            }

            // Dividing by the scale factor converts generator units back to the rect's units, so
            // bounds of 200 by 40 at scale 2 give (100, 20, 0).
            return (max - min) / settings.scaleFactor;
        }
    }
}
