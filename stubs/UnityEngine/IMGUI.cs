// Stand-in for Unity's immediate-mode GUI: GUI calls record what they draw on the Repaint pass (for
// EngineHost.Drawn), and GUIStyle measures text plainly so layout code gets consistent numbers.
using System;
using System.Text;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Ignore = 11,
        Used = 12,
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8,
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3,
    }

    public enum TextClipping
    {
        Overflow = 0,
        Clip = 1,
    }

    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleAndCrop = 1,
        ScaleToFit = 2,
    }

    public sealed class Event
    {
        public static Event current { get; internal set; }

        public EventType type { get; set; }

        public Vector2 delta { get; set; }

        /// <summary>GUI pixels, origin at the top left.</summary>
        public Vector2 mousePosition { get; set; }

        public void Use() => type = EventType.Used;
    }

    public sealed class GUIContent
    {
        public GUIContent()
            : this(string.Empty)
        {
        }

        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; set; }

        /// <summary>
        /// Each read returns a new instance in this stub. Unity's GUIContent.none is one shared
        /// static object.
        /// </summary>
        public static GUIContent none => new GUIContent(string.Empty);
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;

    }

    public sealed class GUIStyle
    {
        /// <summary>Unity's label font size when a style leaves it at 0.</summary>
        internal const int DefaultFontSize = 13;

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            font = other.font;
            alignment = other.alignment;
            richText = other.richText;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; }

        public Font font { get; set; }

        public TextAnchor alignment { get; set; }

        public bool richText { get; set; } = true;

        public bool wordWrap { get; set; }

        public TextClipping clipping { get; set; }

        public RectOffset padding { get; set; } = new RectOffset();

        public GUIStyleState normal { get; set; } = new GUIStyleState();

        internal int EffectiveFontSize => fontSize > 0 ? fontSize : font != null && font.fontSize > 0 ? font.fontSize : DefaultFontSize;

        public float lineHeight => EffectiveFontSize * TextMeasure.LineFactor;

        /// <summary>Width of the widest line and height of all lines, plus padding.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string text = Visible(content?.text);
            string[] lines = text.Split('\n');
            float width = 0f;
            // Unity measures the font's glyphs. Here each character counts as 0.55 em (1 em from
            // U+2E80 up), times the font size, and bold text is 6% wider. So "Hello" at the
            // default size 13 is 5 × 0.55 × 13 = 35.75 wide and 1 × 13 × 1.25 = 16.25 high, before
            // padding is added.
            foreach (string line in lines) width = MathF.Max(width, TextMeasure.Width(line, EffectiveFontSize, fontStyle));
            return new Vector2(width + padding.horizontal, lines.Length * lineHeight + padding.vertical);
        }

        private string Visible(string text) => richText ? TextMeasure.StripTags(text ?? string.Empty) : text ?? string.Empty;
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true, padding = new RectOffset(2, 2, 1, 2) };
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;

        public static GUISkin skin { get; set; } = new GUISkin();

        public static void Label(Rect position, string text) => Label(position, text, skin.label);

        public static void Label(Rect position, string text, GUIStyle style) =>
            EngineHost.Record("Label", text, position, style ?? skin.label, color * (style ?? skin.label).normal.textColor);

        public static void Label(Rect position, GUIContent content, GUIStyle style) => Label(position, content?.text, style);

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill);

        /// <summary>
        /// scaleMode is ignored and nothing is drawn: only the texture's name, the rect and
        /// GUI.color are recorded. Unity fits the image into the rect according to that mode.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) =>
            EngineHost.Record("Texture", image != null ? image.name : null, position, null, color);
    }

    /// <summary>The plain text metrics the stand-in uses everywhere: 0.55 em per Latin character, 1 em per wide one.</summary>
    internal static class TextMeasure
    {
        internal const float LineFactor = 1.25f;
        private const float NarrowEm = 0.55f;
        private const float BoldFactor = 1.06f;

        internal static float Width(string line, float fontSize, FontStyle style)
        {
            float ems = 0f;
            foreach (char c in line ?? string.Empty)
            {
                if (c == '\r') continue;
                ems += c >= '\u2E80' ? 1f : NarrowEm;
            }
            float width = ems * fontSize;
            return style == FontStyle.Bold || style == FontStyle.BoldAndItalic ? width * BoldFactor : width;
        }

        internal static string StripTags(string text)
        {
            if (text.IndexOf('<') < 0) return text;
            var plain = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                int close = text[i] == '<' ? text.IndexOf('>', i + 1) : -1;
                if (close > i && close - i < 64 && IsTag(text.AsSpan(i + 1, close - i - 1)))
                {
                    i = close;
                    continue;
                }
                plain.Append(text[i]);
            }
            return plain.ToString();
        }

        private static bool IsTag(ReadOnlySpan<char> inside)
        {
            if (inside.Length == 0) return false;
            int start = inside[0] == '/' ? 1 : 0;
            return start < inside.Length && char.IsLetter(inside[start]);
        }
    }
}
