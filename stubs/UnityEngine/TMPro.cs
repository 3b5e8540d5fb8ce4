// Stand-in for TextMesh Pro: text components (UI and world-space) measured with the stand-in's plain
// metrics, font assets with their characters and fallbacks, and the global TMP settings.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        LowerCase = 8,
        UpperCase = 16,
        SmallCaps = 32,
        Strikethrough = 64,
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        Left = 513,
        Center = 514,
        Right = 516,
        BottomLeft = 1025,
        Bottom = 1026,
        BottomRight = 1028,
    }

    public class TMP_FontAsset : UnityEngine.Object
    {
        private readonly HashSet<uint> _characters = new();

        public TMP_FontAsset()
        {
        }

        public Font sourceFontFile { get; set; }

        public Il2CppSystem.Collections.Generic.List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new();

        /// <summary>An asset over a font; an asset with a source font adds glyphs when asked to (tryAddCharacter).</summary>
        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            if (font == null) return null;
            return new TMP_FontAsset
            {
                name = font.name + " SDF",
                sourceFontFile = font,
            };
        }

        /// <summary>Adds characters to the asset's table: the host's way to give an asset its glyphs.</summary>
        public void AddCharacters(string characters)
        {
            foreach (char c in characters ?? string.Empty) _characters.Add(c);
        }

        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            if (_characters.Contains(character)) return true;
            if (tryAddCharacter && sourceFontFile != null)
            {
                _characters.Add(character);
                return true;
            }
            if (!searchFallbacks || fallbackFontAssetTable == null) return false;
            var seen = new HashSet<TMP_FontAsset> { this };
            var queue = new Queue<TMP_FontAsset>();
            foreach (TMP_FontAsset fallback in fallbackFontAssetTable) queue.Enqueue(fallback);
            while (queue.Count > 0)
            {
                TMP_FontAsset asset = queue.Dequeue();
                if (asset == null || !seen.Add(asset)) continue;
                if (asset._characters.Contains(character)) return true;
                if (asset.fallbackFontAssetTable == null) continue;
                foreach (TMP_FontAsset next in asset.fallbackFontAssetTable) queue.Enqueue(next);
            }
            return false;
        }
    }

    /// <summary>The project-wide TMP settings; the host sets the default asset and the global fallbacks.</summary>
    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }

        public static Il2CppSystem.Collections.Generic.List<TMP_FontAsset> fallbackFontAssets { get; set; } = new();

        public static TMP_FontAsset GetFontAsset() => defaultFontAsset;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string _text = string.Empty;

        protected TMP_Text()
        {
        }

        protected TMP_Text(IntPtr pointer)
            : base(pointer)
        {
        }

        public virtual string text
        {
            get => _text;
            set => _text = value ?? string.Empty;
        }

        public TMP_FontAsset font { get; set; }

        public float fontSize { get; set; } = 36f;

        public FontStyles fontStyle { get; set; }

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public bool richText { get; set; } = true;

        public bool enableWordWrapping { get; set; } = true;

        public float alpha
        {
            get => color.a;
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        public float preferredWidth => GetPreferredValues(_text).x;

        public float preferredHeight => GetPreferredValues(_text).y;

        public Vector2 GetPreferredValues() => GetPreferredValues(_text);

        /// <summary>The widest line and the line count in the stand-in's metrics (0.55 em per Latin character, 1.25 em per line).</summary>
        public Vector2 GetPreferredValues(string text)
        {
            string visible = richText ? TextMeasure.StripTags(text ?? string.Empty) : text ?? string.Empty;
            if (visible.Length == 0) return Vector2.zero;
            FontStyle style = (fontStyle & FontStyles.Bold) != 0 ? FontStyle.Bold : FontStyle.Normal;
            string[] lines = visible.Split('\n');
            float width = 0f;
            foreach (string line in lines) width = MathF.Max(width, TextMeasure.Width(line, fontSize, style));
            return new Vector2(width, lines.Length * fontSize * TextMeasure.LineFactor);
        }

        public void SetText(string sourceText) => text = sourceText;

        /// <summary>Where the rendered text sits in the rect's local space: its preferred size placed by the alignment.</summary>
        internal Bounds LocalTextBounds()
        {
            Rect r = rectTransform != null ? rectTransform.rect : Rect.zero;
            Vector2 size = GetPreferredValues(_text);
            if (enableWordWrapping && r.width > 0f && size.x > r.width)
            {
                float lines = MathF.Ceiling(size.x / r.width) * (size.y / (fontSize * TextMeasure.LineFactor));
                size = new Vector2(r.width, lines * fontSize * TextMeasure.LineFactor);
            }
            int code = (int)alignment;
            float x = (code & 1) != 0 ? r.xMin + size.x / 2f : (code & 4) != 0 ? r.xMax - size.x / 2f : r.center.x;
            float y = code < 512 ? r.yMax - size.y / 2f : code >= 1024 ? r.yMin + size.y / 2f : r.center.y;
            return new Bounds(new Vector3(x, y, 0f), new Vector3(size.x, size.y, 0f));
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        public TextMeshProUGUI()
        {
        }

        public TextMeshProUGUI(IntPtr pointer)
            : base(pointer)
        {
        }
    }

    /// <summary>World-space text: drawn by a MeshRenderer whose bounds are the text's.</summary>
    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text
    {
        public TextMeshPro()
        {
        }

        public TextMeshPro(IntPtr pointer)
            : base(pointer)
        {
        }
    }
}

namespace UnityEngine
{
    /// <summary>Draws a mesh; its bounds are those of the TextMesh Pro text on the same object, if any.</summary>
    public sealed class MeshRenderer : Renderer
    {
        public MeshRenderer()
        {
        }

        public MeshRenderer(IntPtr pointer)
            : base(pointer)
        {
        }

        internal override Bounds LocalBounds()
        {
            TMPro.TMP_Text text = gameObject != null ? gameObject.GetComponent<TMPro.TMP_Text>() : null;
            return text != null && text.enabled ? text.LocalTextBounds() : base.LocalBounds();
        }
    }
}
