/*
 * CardTextMaterials holds short marker strings that tag card text by color group, and can swap the
 * default-scheme markers for the gray ones. BuildCardTextDataBase supplies default card text build
 * settings. It reads font sizes, text area height and flavor materials from GameDatabase.UiData,
 * and reports no editor, no highlighted ability and no broken stealth. Each of these can be
 * overridden.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
  public class CardTextMaterials
  {
    /// <summary>
    /// Shared instance that uses the default-scheme markers.
    /// </summary>
    public static readonly CardTextMaterials Default = new CardTextMaterials();

    // These are color-group tags, by color scheme:
    public string NormalTextMaterial = DefaultTextMaterial;
    public string LinkTextMaterial = DefaultLinkTextMaterial;
    public string GlyphTextMaterial = DefaultGlyphTextMaterial;

    // These are used to recolor card text.
    public const string DefaultTextMaterial = "\\0";  // Default.Text
    public const string DefaultLinkTextMaterial = "\\1";  // Default.Link
    public const string DefaultGlyphTextMaterial = "\\2";  // Default.Glyph
    public const string GrayTextMaterial = "\\3";  // Gray.Text
    public const string GrayLinkTextMaterial = "\\4"; // Gray.Link
    public const string GrayGlyphTextMaterial = "\\5"; // Gray.Glyph

    /// <summary>
    /// Each marker is a backslash followed by a digit; for example, backslash-0 "Draw" backslash-2
    /// becomes backslash-3 "Draw" backslash-5. The gray markers never match a default marker, so
    /// the order of the three replacements cannot replace any marker twice.
    /// </summary>
    public static string ReplaceWithGrayMaterials(string text)
    {
      text = text.Replace(DefaultTextMaterial, GrayTextMaterial);
      text = text.Replace(DefaultLinkTextMaterial, GrayLinkTextMaterial);
      text = text.Replace(DefaultGlyphTextMaterial, GrayGlyphTextMaterial);

      return text;
    }
  }

  public class BuildCardTextDataBase : IBuildCardTextData
  {
    public virtual bool IsEditor { get { return false; } }
    /// <summary>
    /// -1 means no ability is highlighted.
    /// </summary>
    public virtual int HighlightedAbilityIndex { get { return -1; } }
    public virtual float CardTextFontSize { get { return GameDatabase.UiData.CardFontSize; } }
    public virtual float CardTextMinFontSize { get { return GameDatabase.UiData.CardFontSizeMin; } }
    public virtual float CardTextAreaHeight { get { return GameDatabase.UiData.CardTextAreaHeight; } }
    public virtual Material FlavorMaterial { get { return GameDatabase.UiData.CardFlavorTextMaterial; } }
    /// <summary>
    /// A highlighted ability's flavor text uses the gray flavor material.
    /// </summary>
    public virtual Material HighlightedAbilityFlavorMaterial { get { return GameDatabase.UiData.CardFlavorTextMaterialGray; } }
    public virtual bool HasBrokenStealth { get { return false; } }
  }
}
