// Stands in for TextMeshPro (namespace TMPro): text components that keep their text and style, and
// a plain measurer that sizes text by character count and font size and splits it into lines.
// Nothing is drawn.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Center = 514, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, MidlineRight = 4100 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }
    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_FontAsset : UnityEngine.Object { }
    public class TMP_SpriteAsset : UnityEngine.Object { }

    public struct VertexGradient
    {
        public Color topLeft, topRight, bottomLeft, bottomRight;
    }

    public struct TMP_LineInfo
    {
        public float ascender, descender;
    }

    public class TMP_TextInfo
    {
        public int lineCount;
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[0];
    }

    public class TMP_Text : MaskableGraphic
    {
        string _text = "";
        public virtual string text { get => _text; set => _text = value ?? ""; }
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public TMP_SpriteAsset spriteAsset;
        public float fontSize = 36f, fontSizeMin = 18f, fontSizeMax = 72f;
        public bool enableAutoSizing, enableVertexGradient, richText = true;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public float characterSpacing, wordSpacing, lineSpacing, extraPadding;
        public VertexGradient colorGradient;
        public Vector4 margin;
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();

        float LineHeight => fontSize * (1.2f + lineSpacing / 100f);

        static string[] Lines(string s) => Regex.Replace(s ?? "", "<[^>]*>", "").Split('\n');

        // Half the font size per character, a line height per line.
        public Vector2 GetPreferredValues(string s)
        {
            var lines = Lines(s);
            return new Vector2(lines.Max(l => l.Length) * (fontSize * 0.5f + characterSpacing), lines.Length * LineHeight);
        }

        // Lays the lines out from the top of the rect down.
        public void ForceMeshUpdate()
        {
            var lines = Lines(text);
            float top = rectTransform != null ? rectTransform.rect.yMax : 0f;
            textInfo.lineCount = lines.Length;
            textInfo.lineInfo = lines.Select((_, i) => new TMP_LineInfo { ascender = top - i * LineHeight, descender = top - i * LineHeight - fontSize }).ToArray();
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
