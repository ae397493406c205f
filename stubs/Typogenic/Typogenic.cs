// Stands in for Typogenic (bitmap-font 3D text): TypogenicText with its font, size, colours and layout settings, TTextAlignment; glyphs here advance half a line height.
using UnityEngine;

public enum TTextAlignment { Left, Center, Right }

public class TypogenicFont : ScriptableObject
{
    public float LineHeight = 1f;
}

public class TypogenicText : MonoBehaviour
{
    [SerializeField] string m_Text = "";
    [SerializeField] float m_Size = 16f;
    public TypogenicFont Font;
    public float Leading, ParagraphSpacing, WordWrap;
    public TTextAlignment Alignment;
    public Color ColorTopLeft = Color.white, ColorTopRight = Color.white, ColorBottomLeft = Color.white, ColorBottomRight = Color.white;
    public float FontToDesiredSizeMultiplier { get; private set; }
    public bool IsDirty { get; private set; } = true;

    public string Text { get => m_Text; set { if (m_Text == value) return; m_Text = value ?? ""; IsDirty = true; } }
    public float Size { get => m_Size; set { if (m_Size == value) return; m_Size = value; IsDirty = true; } }

    /// <summary>Scales the font's native line height to the wanted Size.</summary>
    public void RhRebuildFontToDesiredSizeMultiplier() { FontToDesiredSizeMultiplier = Font != null && Font.LineHeight > 0 ? m_Size / Font.LineHeight : 0f; }

    /// <summary>Width of one line of text at the current size.</summary>
    public float GetStringWidth(string text)
    {
        if (IsDirty) RhRebuildFontToDesiredSizeMultiplier();
        return Font == null || text == null ? 0f : text.Length * Font.LineHeight * 0.5f * FontToDesiredSizeMultiplier;
    }

    public void RebuildMesh() { RhRebuildFontToDesiredSizeMultiplier(); IsDirty = false; }
}
