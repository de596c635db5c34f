// Stands in for the core plug-in's HUD and window pieces (CyriBex.UI): the effect board and gear
// effects providers of the character sheet, boxes and tip cards, rounded boxes, the map cover,
// the side column, the item slot sizing, inventory window groups and the window input state.
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.UI
{
    public enum HudRegion { Nothing, Inventory }

    public static class HudEffectBoard
    {
        public class Line
        {
            public string Name, Time, Detail, Tip;
            public Sprite Icon;
            public HudEffectTone Tone;
        }

        // The player's active effects, one line each. The stand-in player carries no status
        // effects, so the board is left empty.
        public static void Read(Player player, List<Line> into) => into.Clear();

        public static Color ToneColor(HudEffectTone tone) => tone == HudEffectTone.Ending ? Theme.Heading : Theme.HudDim;

        public static string ComfortHover(Player player) =>
            Lang.T("inventory.comfort_hover", "Comfort lengthens the rested bonus; it grows with the pieces near you.");

        public static string TimeCaption(string time) => string.IsNullOrEmpty(time) ? "" : Lang.T("inventory.time_left", "{0} left", time);
    }

    // Named gear effects of a player, when another plug-in installs a reader.
    public static class GearEffects
    {
        public static Func<Player, KeyValuePair<string, string>[]> Read;
    }

    // A rounded box with a fill and a border, kept on an object.
    public class RoundedBox : MonoBehaviour
    {
        public Image Fill, Border;
        public float RadiusOverride = -1f, BorderOverride = -1f;

        public static RoundedBox Attach(GameObject go)
        {
            var box = go.GetComponent<RoundedBox>() ?? go.AddComponent<RoundedBox>();
            box.Fill = go.GetComponent<Image>() ?? go.AddComponent<Image>();
            if (box.Border == null) box.Border = Kit.Make<Image>(go.transform, "Border");
            box.Refresh();
            return box;
        }

        // Stretches the rect over its parent, pulled in by inset on every side.
        public static void Inset(RectTransform rt, float inset)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
        }

        // The border shows only with a width.
        public void Refresh() => Border.enabled = (BorderOverride < 0f ? 1f : BorderOverride) > 0f;
    }

    public static class HudParts
    {
        // Draws a box on the rect: returns its fill.
        public static Image Box(Transform rect, Color fill, Color border, float radius, float borderWidth)
        {
            var box = RoundedBox.Attach(rect.gameObject);
            box.Fill.color = fill;
            box.Border.color = border;
            box.RadiusOverride = radius;
            box.BorderOverride = borderWidth;
            box.Refresh();
            return box.Fill;
        }
    }

    // Tip cards: a padded box whose parts stack from the top.
    public static class TipParts
    {
        public static RectTransform Box(Transform parent, string name, Color fill, Color border, float radius, float borderWidth, RectOffset padding, float spacing)
        {
            var card = Kit.Rect(parent, name);
            HudParts.Box(card, fill, border, radius, borderWidth);
            var stack = card.gameObject.AddComponent<VerticalLayoutGroup>();
            stack.padding = padding;
            stack.spacing = spacing;
            return card;
        }

        public static void Gap(RectTransform card, float height)
        {
            var gap = Kit.Make<LayoutElement>(card, "Gap");
            gap.minHeight = gap.preferredHeight = height;
        }

        public static TextMeshProUGUI Label(RectTransform card, string name, string text, float size, Color color, bool bold, bool upper, bool wrap, TextAlignmentOptions alignment)
        {
            var label = Kit.Label(card, name, upper ? (text ?? "").ToUpperInvariant() : text);
            label.fontSize = size;
            label.color = color;
            label.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            label.alignment = alignment;
            return label;
        }

        public static KitStat Stat(RectTransform card, string label, string value, string baseline = null, StatMath.Tone tone = StatMath.Tone.None, string glyph = null)
        {
            var stat = Kit.Stat(card, label, value);
            stat.Set(value, baseline, tone);
            if (glyph != null) Kit.Make<Image>(stat.transform, "Glyph").sprite = Glyphs.Get(glyph);
            return stat;
        }
    }

    // Windows that cover a HUD region of the map, by key; a null window uncovers.
    public static class MapHide
    {
        static readonly Dictionary<string, (GameObject window, HudRegion region)> Covers = new Dictionary<string, (GameObject, HudRegion)>();

        public static void CoverInventoryWindow(string key, GameObject window, HudRegion region = HudRegion.Nothing)
        {
            if (window == null) Covers.Remove(key);
            else Covers[key] = (window, region);
        }
    }

    // The column beside the inventory that other windows (crafting, stations) line up with: here it seats
    // the game's crafting panel, drawn at the zoom with its left edge at the given x, or at its own place.
    public static class SideColumn
    {
        static bool _shown;
        static float _width, _side;
        static float? _left;
        static RectTransform _seated;
        static Vector2 _home;
        static readonly Vector3[] Corners = new Vector3[4];
        public static float Zoom { get; private set; } = 1f;

        public static void Set(bool shown, float width) { _shown = shown; _width = width; }
        public static void SetLeft(float? left) { _left = left; Seat(); }
        public static void SetZoom(float zoom, float side) { Zoom = zoom; _side = side; Seat(); }

        static void Seat()
        {
            var column = InventoryGui.instance != null ? InventoryGui.instance.m_crafting : null;
            if (column == null) return;
            if (_seated != column) (_seated, _home) = (column, column.anchoredPosition);
            column.localScale = Vector3.one * Zoom;
            column.anchoredPosition = _home;
            if (_left is not float left) return;
            column.GetWorldCorners(Corners);
            column.position += new Vector3(left - Corners[0].x, 0f, 0f);
        }
    }

    // Whether the core plug-in's restyle of the game's windows is applied; the stand-in applies none.
    public static class VanillaSkin
    {
        public static bool Applied { get; internal set; }
    }

    // Sizes the game's inventory grid cells as kit slots while kit grids are in use.
    public static class ItemSlotSizing
    {
        // A kit cell leaves a gap inside the grids' 62-unit pitch.
        const float SlotSide = 58f;
        static bool _kit;

        public static void UseKitGrids(bool on) => _kit = on;

        public static void Grid(InventoryGrid grid)
        {
            if (!_kit || grid == null) return;
            foreach (var element in grid.m_elements)
                if (element != null && element.transform is RectTransform rt) rt.sizeDelta = new Vector2(SlotSide, SlotSide);
        }
    }

    public static class ItemSlots
    {
        // Shows the item in the slot (icon, count, worn), or clears it.
        public static void Refresh(KitSlot slot, ItemDrop.ItemData item)
        {
            if (slot == null) return;
            if (item == null) { slot.Clear(); return; }
            slot.Icon = Glyphs.Get(item.m_shared.m_name);
            slot.Count = item.m_stack;
            slot.Worn = item.m_equipped;
        }
    }

    // Panels docked to the inventory window, in order; they close with it.
    public static class KitInventoryGroup
    {
        static readonly List<(KitPanel panel, int order)> Docked = new List<(KitPanel, int)>();

        public static void Attach(InventoryGui gui, int order, KitPanel panel, bool first)
        {
            Detach(panel);
            Docked.Add((panel, order));
            Docked.Sort((a, b) => a.order.CompareTo(b.order));
            if (first) panel.transform.SetAsFirstSibling();
        }

        public static void Detach(KitPanel panel) => Docked.RemoveAll(d => d.panel == panel || !d.panel);
    }

    public static class WindowInput
    {
        // A kit field is taking the keyboard.
        public static bool Active => KitTextField.Typing;

        // A kit window that takes input is open: the settings window or a prompt.
        public static bool AnyWindowOpen => SettingsWindow.IsOpen || Active;
    }

    public static class SettingsWindow
    {
        public static bool IsOpen { get; internal set; }
    }
}

namespace CyriBex.UI
{
    // The windows on screen that other windows keep clear of, and the floor they stay above;
    // Changed fires when the set or the floor changes.
    public static class ScreenWindows
    {
        static readonly List<RectTransform> Windows = new List<RectTransform>();
        static float _floor = float.NaN;
        public static event Action Changed;

        public static void Add(RectTransform window)
        {
            if (window == null || Windows.Contains(window)) return;
            Windows.Add(window);
            Invalidate();
        }

        public static void Remove(RectTransform window)
        {
            if (Windows.Remove(window)) Invalidate();
        }

        // NaN takes the floor away.
        public static void SetFloor(float y)
        {
            if (y.Equals(_floor)) return;
            _floor = y;
            Invalidate();
        }

        public static void Invalidate() => Changed?.Invoke();
    }
}
