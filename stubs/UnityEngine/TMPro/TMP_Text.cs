// Stand-in for TextMesh Pro's text components and font assets: they hold their text and style; sizes and bounds
// are measured with a fixed advance of half the font size per visible character.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196,
        Converted = 65535
    }

    public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024, Baseline = 2048, Geometry = 4096, Capline = 8192 }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public class TMP_Asset : UnityEngine.Object
    {
        public TMP_Asset() { s_assets.Add(this); }
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public Material material { get; set; }
        public Font sourceFontFile { get; set; }
        public Texture2D atlasTexture { get; set; }
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();
        public bool TryAddCharacters(string characters, out string missingCharacters, bool includeFontFeatures = false) { missingCharacters = string.Empty; return true; }
        public static TMP_FontAsset CreateFontAsset(Font font) => new TMP_FontAsset { name = font.name, sourceFontFile = font, material = new Material(Shader.Find("TextMeshPro/Distance Field")) };
        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding, UnityEngine.TextCore.LowLevel.GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            if (!System.IO.File.Exists(fontFilePath)) return null;
            TMP_FontAsset asset = CreateFontAsset(new Font(System.IO.Path.GetFileNameWithoutExtension(fontFilePath)));
            asset.atlasTexture = new Texture2D(atlasWidth, atlasHeight, TextureFormat.Alpha8, false);
            return asset;
        }
    }

    public abstract class TMP_Text : MaskableGraphic, ILayoutElement
    {
        private string m_text = string.Empty;

        public virtual string text { get => m_text; set => m_text = value ?? string.Empty; }
        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, float arg0) => text = string.Format(sourceText, arg0);
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public VerticalAlignmentOptions verticalAlignment { get => (VerticalAlignmentOptions)((int)alignment & 0xFF00); set => alignment = (TextAlignmentOptions)(((int)alignment & 0xFF) | (int)value); }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float wordSpacing { get; set; }
        public Vector4 margin { get; set; }
        public Color outlineColor { get; set; } = Color.black;
        public float outlineWidth { get; set; }
        public TMP_TextInfo textInfo => TMP_TextInfo.Layout(this);
        public void ForceMeshUpdate() { }
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing) { }

        internal string VisibleText => richText ? Regex.Replace(m_text, "<[^>]*>", string.Empty) : m_text;

        public Vector2 GetPreferredValues() => GetPreferredValues(m_text);
        public Vector2 GetPreferredValues(string text)
        {
            string visible = richText ? Regex.Replace(text ?? string.Empty, "<[^>]*>", string.Empty) : text ?? string.Empty;
            if (visible.Length == 0) return Vector2.zero;
            string[] lines = visible.Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * fontSize * 0.5f + margin.x + margin.z, lines.Length * fontSize * 1.2f + margin.y + margin.w);
        }
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues();
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            Vector2 size = GetPreferredValues(text);
            if (width <= 0f || textWrappingMode != TextWrappingModes.Normal || size.x <= width) return size;
            string visible = richText ? Regex.Replace(text, "<[^>]*>", string.Empty) : text;
            int perLine = Math.Max(1, (int)((width - margin.x - margin.z) / (fontSize * 0.5f))), lines = 0;
            foreach (string l in visible.Split('\n')) lines += Math.Max(1, (l.Length + perLine - 1) / perLine);
            return new Vector2(width, lines * fontSize * 1.2f + margin.y + margin.w);
        }
        public float alpha { get => color.a; set { Color c = color; c.a = value; color = c; } }
        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;
        public Vector2 GetRenderedValues(bool onlyVisibleCharacters) => GetPreferredValues();
        public float minWidth => 0f;
        public float minHeight => 0f;
        public float flexibleWidth => -1f;
        public float flexibleHeight => -1f;

        public Bounds textBounds
        {
            get
            {
                Vector2 size = GetPreferredValues();
                if (size == Vector2.zero) return new Bounds(Vector3.zero, Vector3.zero);
                Rect r = rectTransform.rect;
                int h = (int)alignment & 0xFF, v = (int)alignment & 0xFF00;
                float x = (h & 2) != 0 ? r.center.x - size.x / 2f : (h & 4) != 0 ? r.xMax - size.x : r.xMin;
                float y = v == 256 ? r.yMax - size.y : v == 1024 ? r.yMin : r.center.y - size.y / 2f;
                return new Bounds(new Vector3(x + size.x / 2f, y + size.y / 2f, 0f), new Vector3(size.x, size.y, 0f));
            }
        }
        public Bounds bounds => textBounds;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_SubMeshUI : MaskableGraphic { }

    public static class ShaderUtilities
    {
        public static int ID_MainTex => Shader.PropertyToID("_MainTex");
    }

    public class TextMeshPro : TMP_Text { }
}
