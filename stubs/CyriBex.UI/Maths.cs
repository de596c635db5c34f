// Stands in for the core plug-in's UI arithmetic (CyriBex.UI): slot sizes, what a slot shows,
// button and panel widths and gaps, stat tones, HUD shortcut captions and the scroll-to-reveal rules.
using System;
using CyriBex.Core;

namespace CyriBex.UI
{
    public enum SlotSize { Small, Action, List, Large, Equipment }

    public static class StatMath
    {
        public enum Tone { None, Up, Down }
    }

    public static class SlotMath
    {
        // Quality is shown only for items that can be upgraded, clamped to their limit.
        public static int ShownQuality(int quality, int maxQuality) => maxQuality <= 1 ? 0 : Math.Clamp(quality, 0, maxQuality);
        public static bool AboveQualityLimit(int quality, int maxQuality) => quality > Math.Max(1, maxQuality);

        // Content that misses a search is faded.
        public static float ContentAlpha(bool miss) => miss ? 0.25f : 1f;
        public static float SearchAlpha(bool miss) => ContentAlpha(miss);
    }

    public enum ButtonSize { Small }

    public static class ButtonMath
    {
        const float SmallPadding = 8f, SmallGlyph = 14f, GlyphGap = 4f;

        // A button's width: its label (and glyph) with padding on both sides, half of it when compact.
        public static float Width(ButtonSize size, bool glyph, float labelWidth, bool compact) =>
            (compact ? 1f : 2f) * SmallPadding + Math.Max(0f, labelWidth) + (glyph ? SmallGlyph + (labelWidth > 0f ? GlyphGap : 0f) : 0f);
    }

    public static class PanelMath
    {
        public const float CompactGap = 4f;
        const float Padding = 12f;

        // A panel's width less its padding on both sides.
        public static float BodyWidth(float width) => Math.Max(0f, width - 2f * Padding);
    }

    public static class VitalsMath
    {
        // The key caption of a HUD slot: its group's action "<group><n>" binding.
        public static string SlotShortcut(HudGroup group, int index, Func<string, string> bindingText) =>
            bindingText?.Invoke(group.ToString().ToLowerInvariant() + (index + 1)) ?? "";
    }

    public static class ScrollRevealRules
    {
        // How far the content must move so the item lies inside the view (0 when it already does):
        // up (or right) for an item past the view's low edge, down (or left) for one past its high edge.
        public static float Offset(float viewMin, float viewMax, float itemMin, float itemMax) =>
            itemMin < viewMin ? viewMin - itemMin : itemMax > viewMax ? Math.Max(viewMax - itemMax, viewMin - itemMin) : 0f;

        // A content move kept within how far the content still reaches past the view on each side.
        public static float Clamp(float offset, float areaMin, float areaMax, float lowReach, float highReach) =>
            Math.Clamp(offset, Math.Min(0f, areaMax - highReach), Math.Max(0f, areaMin - lowReach));

        // A scroll position moved by delta, kept between 0 and the content's overhang.
        public static float Moved(float position, float delta, float contentSize, float viewSize) =>
            Math.Clamp(position + delta, 0f, Math.Max(0f, contentSize - viewSize));

        // Wheel clicks turned into distance: one step per click.
        public static float Wheel(float clicks, float step, float scale = 1f) => clicks * step * scale;
    }
}
