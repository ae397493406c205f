// Stands in for the TextMesh Pro package: TMP_Text and its UI (TextMeshProUGUI) and world (TextMeshPro) forms, FontStyles; sizes come from the UI text generator's fixed-advance layout.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [System.Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = string.Empty;
        readonly TextGenerator m_Generator = new TextGenerator();
        public virtual string text { get => m_text; set { value ??= ""; if (m_text == value) return; m_text = value; SetVerticesDirty(); } }
        [field: SerializeField] public FontStyles fontStyle { get; set; }
        [field: SerializeField] public float fontSize { get; set; } = 36f;
        public Material fontSharedMaterial { get => material; set => material = value; }
        public float alpha { get => color.a; set { Color c = color; c.a = value; color = c; } }

        TextGenerationSettings Settings(float width) => new TextGenerationSettings
        {
            fontSize = Mathf.Max(1, Mathf.RoundToInt(fontSize)), scaleFactor = 1f, lineSpacing = 1f, generationExtents = new Vector2(width, 0f),
            horizontalOverflow = width > 0 && width < float.MaxValue ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow,
        };
        public float preferredWidth => m_Generator.GetPreferredWidth(m_text, Settings(0f));
        /// <summary>The width and height the text needs when wrapped at width.</summary>
        public Vector2 GetPreferredValues(float width, float height) =>
            new Vector2(Mathf.Min(width, m_Generator.GetPreferredWidth(m_text, Settings(0f))), m_Generator.GetPreferredHeight(m_text, Settings(width)));
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}
