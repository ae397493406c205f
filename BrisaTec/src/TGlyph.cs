using UnityEngine;



/// <summary>
/// Glyph data of a bitmap font.
/// </summary>
[System.Serializable]
public class TGlyph
{
    /// <summary>
    /// The rectangle.
    /// </summary>
    public Rect rect;

    /// <summary>
    /// The xoffset.
    /// </summary>
    public float xOffset;

    /// <summary>
    /// The yoffset.
    /// </summary>
    public float yOffset;

    /// <summary>
    /// The xadvance.
    /// </summary>
    public float xAdvance;

    /// <summary>
    /// Null unless assigned after construction. Maps a previous character code to a kerning amount.
    /// </summary>
    public KerningDictionary kerning;

    /// <summary>
    /// Initializes a new instance of the <see cref="TGlyph"/> class.
    /// </summary>
    /// <param name='rect'>
    /// Rectangle.
    /// </param>
    /// <param name='xOffset'>
    /// X offset.
    /// </param>
    /// <param name='yOffset'>
    /// Y offset.
    /// </param>
    /// <param name='xAdvance'>
    /// X advance.
    /// </param>
    public TGlyph(Rect rect, float xOffset, float yOffset, float xAdvance)
    {
        this.rect = rect;
        this.xOffset = xOffset;
        this.yOffset = yOffset;
        this.xAdvance = xAdvance;
    }


    /// <summary>
    /// Gets the kerning.
    /// </summary>
    /// <returns>
    /// The kerning.
    /// </returns>
    /// <param name='previousChar'>
    /// Previous char.
    /// </param>
    public float GetKerning(int previousChar)
    {
        float amount = 0;
        // With no table or no entry, the result stays 0.
        if (kerning != null)
			kerning.TryGetValue(previousChar, out amount);

        return amount;
    }

}
