/*
 * Holds one glyph click: the text component that was clicked, the click point and the glyph index.
 */
using UnityEngine;

public struct TypogenicGlyphClickEvent
{
    // Constructors
    public TypogenicGlyphClickEvent(TypogenicText clickSource, Vector3 clickPoint, int clickIndex) {
        source = clickSource;
        point = clickPoint;
        index = clickIndex;
    }
    // Instance Variables
    public TypogenicText source;
    public Vector3 point;
    public int index;
}
