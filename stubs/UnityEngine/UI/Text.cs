// Stands in for the Unity engine's UI Text and its text generator: fixed-advance glyphs (half the font size wide, one font size high per line, in pixels: times scaleFactor), wrapping and alignment.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public struct TextGenerationSettings
    {
        public Color color;
        public int fontSize;
        public float lineSpacing;
        public float scaleFactor;
        public TextAnchor textAnchor;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents, pivot;
    }

    /// <summary>Lays text out in pixels as quads, four vertices a character, each advance half the font size.</summary>
    public class TextGenerator
    {
        readonly List<UIVertex> m_Verts = new List<UIVertex>();
        public IList<UIVertex> verts => m_Verts;

        static float Scale(TextGenerationSettings s) => s.scaleFactor > 0 ? s.scaleFactor : 1f;
        static float Advance(TextGenerationSettings s) => Mathf.Max(1, s.fontSize) * 0.5f * Scale(s);
        static float LineHeight(TextGenerationSettings s) => Mathf.Max(1, s.fontSize) * (s.lineSpacing > 0 ? s.lineSpacing : 1f) * Scale(s);

        static List<string> Lines(string text, TextGenerationSettings s)
        {
            var lines = new List<string>();
            float max = s.horizontalOverflow == HorizontalWrapMode.Wrap && s.generationExtents.x > 0 ? s.generationExtents.x : float.MaxValue;
            int perLine = Math.Max(1, (int)(max / Advance(s)));
            foreach (string para in (text ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                string rest = para;
                while (rest.Length > perLine)
                {
                    int cut = rest.LastIndexOf(' ', perLine);
                    if (cut <= 0) cut = perLine;
                    lines.Add(rest.Substring(0, cut));
                    rest = rest.Substring(cut).TrimStart(' ');
                }
                lines.Add(rest);
            }
            return lines;
        }

        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            int longest = 0;
            foreach (string l in Lines(str, new TextGenerationSettings { fontSize = settings.fontSize, scaleFactor = settings.scaleFactor, horizontalOverflow = HorizontalWrapMode.Overflow })) longest = Math.Max(longest, l.Length);
            return longest * Advance(settings);
        }

        public float GetPreferredHeight(string str, TextGenerationSettings settings) => Lines(str, settings).Count * LineHeight(settings);

        /// <summary>Builds the quads inside generationExtents around its pivot, aligned by textAnchor.</summary>
        public bool Populate(string str, TextGenerationSettings settings)
        {
            m_Verts.Clear();
            var lines = Lines(str, settings);
            float adv = Advance(settings), lh = LineHeight(settings);
            Vector2 ext = settings.generationExtents;
            int a = (int)settings.textAnchor;
            float top = ext.y * (1 - settings.pivot.y) - (a / 3 == 0 ? 0 : a / 3 == 1 ? (ext.y - lines.Count * lh) / 2 : ext.y - lines.Count * lh);
            for (int li = 0; li < lines.Count; li++)
            {
                string line = lines[li];
                float w = line.Length * adv, left = -ext.x * settings.pivot.x + (a % 3 == 0 ? 0 : a % 3 == 1 ? (ext.x - w) / 2 : ext.x - w);
                float y1 = top - li * lh, y0 = y1 - lh;
                for (int i = 0; i < line.Length; i++)
                {
                    float x0 = left + i * adv, x1 = line[i] == ' ' ? x0 : x0 + adv;
                    float yb = line[i] == ' ' ? y1 : y0;
                    foreach (var p in new[] { new Vector3(x0, y1), new Vector3(x1, y1), new Vector3(x1, yb), new Vector3(x0, yb) })
                    {
                        var v = UIVertex.simpleVert;
                        v.position = p;
                        v.color = settings.color;
                        m_Verts.Add(v);
                    }
                }
                if (li < lines.Count - 1) for (int k = 0; k < 4; k++) m_Verts.Add(UIVertex.simpleVert);
            }
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : MaskableGraphic, ILayoutElement
    {
        [SerializeField] protected string m_Text = string.Empty;
        readonly TextGenerator m_Generator = new TextGenerator(), m_LayoutGenerator = new TextGenerator();
        [field: SerializeField] public Font font { get; set; }
        [field: SerializeField] public int fontSize { get; set; } = 14;
        [field: SerializeField] public TextAnchor alignment { get; set; }
        [field: SerializeField] public bool resizeTextForBestFit { get; set; }
        [field: SerializeField] public int resizeTextMinSize { get; set; } = 10;
        [field: SerializeField] public int resizeTextMaxSize { get; set; } = 40;
        [field: SerializeField] public HorizontalWrapMode horizontalOverflow { get; set; }
        [field: SerializeField] public VerticalWrapMode verticalOverflow { get; set; }
        public float pixelsPerUnit => canvas != null && canvas.scaleFactor > 0 ? canvas.scaleFactor : 1f;
        /// <summary>
        /// Only the vertices are marked dirty. Unity's Text also marks its layout dirty, so layout
        /// groups do not hear of a text change from this stub.
        /// </summary>
        public virtual string text { get => m_Text; set { value ??= ""; if (m_Text == value) return; m_Text = value; SetVerticesDirty(); } }

        /// <summary>The generator holding the current text laid out in the rect (in pixels).</summary>
        public TextGenerator cachedTextGenerator
        {
            get { m_Generator.Populate(m_Text, GetGenerationSettings((rectTransform != null ? rectTransform.rect.size : Vector2.zero) * pixelsPerUnit)); return m_Generator; }
        }

        /// <summary>
        /// resizeTextForBestFit, its size limits, verticalOverflow and font are never read, and
        /// lineSpacing is fixed at 1. Unity's Text shrinks text to fit when best fit is on,
        /// truncates lines by verticalOverflow and takes spacing from its lineSpacing property.
        /// </summary>
        public TextGenerationSettings GetGenerationSettings(Vector2 extents) => new TextGenerationSettings
        {
            generationExtents = extents, fontSize = fontSize, textAnchor = alignment, color = color, lineSpacing = 1f, scaleFactor = pixelsPerUnit, horizontalOverflow = horizontalOverflow,
            pivot = rectTransform != null ? rectTransform.pivot : new Vector2(0.5f, 0.5f),
        };

        public virtual float preferredWidth => m_LayoutGenerator.GetPreferredWidth(m_Text, GetGenerationSettings(Vector2.zero)) / pixelsPerUnit;
        public virtual float preferredHeight => m_LayoutGenerator.GetPreferredHeight(m_Text, GetGenerationSettings(new Vector2(rectTransform != null ? rectTransform.rect.width * pixelsPerUnit : 0f, 0f))) / pixelsPerUnit;

        public virtual float minWidth => 0;
        public virtual float flexibleWidth => -1;
        public virtual float minHeight => 0;
        public virtual float flexibleHeight => -1;
        public virtual int layoutPriority => 0;

        protected override void OnPopulateMesh(VertexHelper toFill)
        {
            // Quads are built even when no font is set, whereas Unity's Text draws nothing when
            // font is null.
            toFill.Clear();
            var gen = cachedTextGenerator;
            for (int i = 0; i + 3 < gen.verts.Count; i += 4)
            {
                int n = toFill.currentVertCount;
                for (int k = 0; k < 4; k++) { var v = gen.verts[i + k]; v.position /= pixelsPerUnit; toFill.AddVert(v); }
                toFill.AddTriangle(n, n + 1, n + 2);
                toFill.AddTriangle(n + 2, n + 3, n);
            }
        }
    }
}
