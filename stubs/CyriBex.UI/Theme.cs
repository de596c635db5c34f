// Stands in for the core plug-in's UI look (CyriBex.UI): the theme's colours, radii, fonts and text
// sizes per role, the look-changed events, glyph sprites by name and the typography rules.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace CyriBex.UI
{
    public enum TextRole { Ui, Body, Caption, Label, Small, Value, Row, Glance, Control }

    public static class Theme
    {
        public static Color Text = new Color(0.92f, 0.90f, 0.85f), TextDim = new Color(0.62f, 0.60f, 0.56f), HudDim = new Color(0.7f, 0.7f, 0.7f, 0.8f);
        public static Color Heading = new Color(0.95f, 0.72f, 0.35f), Line = new Color(1f, 1f, 1f, 0.12f), Border = new Color(1f, 1f, 1f, 0.18f);
        public static Color Tip = new Color(0.08f, 0.08f, 0.09f, 0.96f), Good = new Color(0.45f, 0.85f, 0.45f);
        public static float Radius = 4f, RadiusSmall = 3f, RadiusTip = 6f, RadiusWindow = 8f;
        public static TMP_FontAsset BodyFont = new TMP_FontAsset { name = "Body" }, HeadingFont = new TMP_FontAsset { name = "Heading" };

        // Raised when the look changes.
        public static event Action Changed;

        public static Color Soft(Color c, float alpha) => new Color(c.r, c.g, c.b, alpha);

        public static float TextSize(TextRole role) => role switch
        {
            TextRole.Caption or TextRole.Small or TextRole.Label or TextRole.Glance => 14f,
            TextRole.Value or TextRole.Row or TextRole.Control => 16f,
            _ => 18f,
        };

        public static void StyleText(TMP_Text text, TextRole role)
        {
            NormalizeText(text);
            text.fontSize = TextSize(role);
        }

        // The body font, the theme's text colour and no auto sizing.
        public static void NormalizeText(TMP_Text text)
        {
            text.font = BodyFont;
            text.color = Text;
            text.enableAutoSizing = false;
        }
    }

    public static class PanelLook
    {
        public static event Action Changed;
    }

    public static class TypographyRules
    {
        // Section labels are shown in capitals.
        public static string SectionLabel(string text) => (text ?? "").ToUpperInvariant();
    }

    // Glyph sprites by name, made once each.
    public static class Glyphs
    {
        static readonly Dictionary<string, Sprite> Made = new Dictionary<string, Sprite>();

        public static Sprite Get(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!Made.TryGetValue(name, out var s))
                Made[name] = s = Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f);
            if (s.name == null) s.name = name;
            return s;
        }

        public static Sprite GetSkillCue(string name) => Get("skill:" + name);
    }

    public static class HudText
    {
        // HUD text: the theme's text style with an outline-free body size.
        public static void Style(TMP_Text text) => Theme.StyleText(text, TextRole.Body);
    }
}
