/*
 * Routes the inventory header buttons to a host tab strip or a column tab, and moves them clear of
 * the info card. HeaderIconRules holds the pure decisions: which page each icon opens, when the
 * card can go, and a left-to-right wrapped layout in world units with Y flipped. HeaderIcons
 * applies these decisions from an InventoryGui.Update postfix. Tick either parks the card's
 * buttons in the card's parent and hides the card, hides the card outright when every icon
 * redirects, or releases everything. Held buttons record their native state in Take and get it
 * back in Release, while cached geometry in Placed keeps Place from rewriting transforms every
 * frame.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.UI;
using UnityEngine;
using UnityEngine.UI;

using Object = UnityEngine.Object;

namespace CyriBex.Inventory
{
    /// <summary>
    /// Decides where the inventory header's Texts, Skills, Trophies and Achievements buttons lead and how they are laid out.
    /// </summary>
    public static class HeaderIconRules
    {
        /// <summary>
        /// Page id passed to the column's page opener for the skills icon.
        /// </summary>
        public const string SkillsPage = "Skills";
        /// <summary>
        /// Unscaled gap; Place multiplies it by the edge panel's world scale.
        /// </summary>
        public const float Gap = 8f;
        /// <summary>
        /// HideCard checks exactly these four icons.
        /// </summary>
        public static readonly HeaderIcon[] Icons = { HeaderIcon.Texts, HeaderIcon.Skills, HeaderIcon.Trophies, HeaderIcon.Achievements };

        /// <summary>
        /// One laid-out button. X and Y are its top-left corner in the flipped world space produced
        /// by Span, and W and H are its size.
        /// </summary>
        public readonly struct Entry
        {
            public readonly string Name;
            public readonly float X, Y, W, H;
            public readonly bool Visible, Clickable;

            public Entry(string name, float x, float y, float w, float h, bool visible, bool clickable)
            {
                Name = name;
                X = x;
                Y = y;
                W = w;
                H = h;
                Visible = visible;
                Clickable = clickable;
            }
        }

        /// <summary>
        /// Texts, trophies and achievements have a host tab; skills has none.
        /// </summary>
        public static string HostTab(HeaderIcon icon)
        {
            switch (icon)
            {
                case HeaderIcon.Texts: return "texts";
                case HeaderIcon.Trophies: return "trophies";
                case HeaderIcon.Achievements: return "achievements";
                default: return null;
            }
        }

        /// <summary>
        /// Skills goes to the column tab when there is a column; the others go to the host only when it offers their tab.
        /// </summary>
        public static HeaderTarget Target(HeaderIcon icon, bool restyled, bool column, bool strip,
            ICollection<string> offered)
        {
            if (!restyled)
                return HeaderTarget.Native;
            if (icon == HeaderIcon.Skills)
                return column ? HeaderTarget.ColumnTab : HeaderTarget.Native;
            // A null list, or one without the icon's tab, sends the icon to its native page.
            return strip && offered != null && offered.Contains(HostTab(icon)) ? HeaderTarget.HostTab : HeaderTarget.Native;
        }

        /// <summary>
        /// True only when the redirect opened the requested page; otherwise the caller opens the native page.
        /// </summary>
        public static bool Redirect(HeaderIcon icon, bool restyled, bool column, bool strip, ICollection<string> offered,
            Func<string, string> open, Func<string, bool> openPage)
        {
            HeaderTarget target = Target(icon, restyled, column, strip, offered);
            if (target == HeaderTarget.Native)
                return false;
            try
            {
                // Only a true result from openPage counts; a null delegate falls back to native.
                if (target == HeaderTarget.ColumnTab)
                    return openPage != null && openPage.Invoke(SkillsPage);
                if (open == null)
                    return false;
                string tab = HostTab(icon);
                // Success means the open callback reports the same tab id afterwards, so an open
                // that lands on another tab falls back to native.
                return tab != null && open(tab) == tab;
            }
            catch (Exception)
            {
                // Any exception from a callback is swallowed, and the native page opens instead.
                return false;
            }
        }

        /// <summary>
        /// The card is hidden only when every icon leads somewhere other than its native page.
        /// </summary>
        public static bool HideCard(bool restyled, bool layout3, bool column, bool strip, ICollection<string> offered)
        {
            // Without layout3 or a strip, the card always stays, even if every icon would
            // redirect.
            if (!restyled || !layout3 || !strip)
                return false;
            foreach (HeaderIcon icon in Icons)
                if (Target(icon, restyled, column, strip, offered) == HeaderTarget.Native)
                    return false;
            // For example, with a column and a strip offering texts, trophies and achievements,
            // all four icons leave native and the card is hidden. Without the column, Skills goes
            // native and the card stays.
            return true;
        }

        public static bool Park(bool craftingWindow, bool cardHidden)
        {
            // Buttons are parked only while the strip exists and the card itself is still shown.
            return craftingWindow && !cardHidden;
        }

        /// <summary>
        /// Visible buttons step left to right and wrap to a new row before crossing the right edge.
        /// </summary>
        public static Entry[] Entries(string[] names, float[] widths, float height, float invLeft, float invTop, float craftLeft, float gap,
            float invRight = float.PositiveInfinity)
        {
            int n = names == null ? 0 : names.Length;
            Entry[] e = new Entry[n];
            // right is the nearer of the crafting window's left edge and the inventory's right
            // edge, less the gap.
            float y = invTop + gap, start = invLeft + gap, x = start, right = Math.Min(craftLeft, invRight) - gap;
            for (int i = 0; i < n; i++)
            {
                float w = widths != null && i < widths.Length ? widths[i] : 0f;
                // The first button in a row never wraps, so one wider than the row still starts at
                // the left. Example: invLeft 0, invTop 0, gap 8, height 20, craftLeft 100 and
                // widths 40, 40. The first button sits at (8, 8) and x becomes 56; since 56 + 40 =
                // 96 passes right 92, the second wraps to (8, 36).
                if (x > start && x + w > right)
                {
                    x = start;
                    y += height + gap;
                }
                // A zero width or height makes an entry hidden and unclickable, yet it still
                // advances x by one gap.
                bool visible = w > 0f && height > 0f;
                e[i] = new Entry(names[i], x, y, w, height, visible, visible);
                x += w + gap;
            }
            return e;
        }

        public static bool Hits(float x, float y, float w, float h, float left, float top, float right, float bottom)
        {
            // Empty boxes never hit, and edges that only touch do not count.
            if (w <= 0f || h <= 0f || right <= left || bottom <= top)
                return false;
            return x < right && x + w > left && y < bottom && y + h > top;
        }
    }

    /// <summary>
    /// Moves the header buttons out of the info card while the host strip is shown. Releasing restores every native parent,
    /// sibling, scale, anchor, pivot and size value.
    /// </summary>
    internal static class HeaderIcons
    {
        /// <summary>
        /// Everything Release needs to put one button back: its native parent and sibling index,
        /// rect values, scale, and whether its LayoutElement was added here or only had
        /// ignoreLayout changed. W and H are the world size at take time, used for layout.
        /// </summary>
        private sealed class HeldButton
        {
            public Transform Button, Parent;
            public int Sibling;
            public Vector2 AnchorMin, AnchorMax, Pivot, Anchored, Size, OffsetMin, OffsetMax;
            public Vector3 Scale;
            public float W, H;
            public LayoutElement Layout;
            public bool Added, Ignore;
        }

        private static readonly List<HeldButton> _held = new List<HeldButton>();
        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// Last geometry written by Place; Put fills the ten slots in a fixed order.
        /// </summary>
        private static readonly float[] Placed = new float[10];
        private static CyriBex.UI.KitHostStrip _strip;
        /// <summary>
        /// The card object this code deactivated; ShowCard reactivates only that one.
        /// </summary>
        private static GameObject _hidden;
        /// <summary>
        /// Unscaled time before which the hide-card check in Tick is skipped.
        /// </summary>
        private static float _next;
        /// <summary>
        /// A value of -1 means nothing has been placed yet, which forces the next Place to write.
        /// </summary>
        private static int _placedCount = -1, _placedChildren = -1;
        private static Transform _placedWindow, _placedSpace;
        private static Transform _edgeOf;
        /// <summary>
        /// Cached edge rect for the player panel, looked up again when the panel transform changes.
        /// </summary>
        private static RectTransform _edge;

        public static void Init()
        {
            Harmony h = new Harmony("miteren.cyribex.inventory.headericons");
            h.PatchAll(typeof(Patches));
            LedgerTrack.Patch(h, "inventory header icons");
            Ledger.Add("inventory header icons", delegate
            {
                // Buttons go back first, then the card, then the cached strip and throttle are
                // cleared.
                Release();
                ShowCard();
                _strip = null;
                _next = 0f;
            });
        }

        private static CyriBex.UI.KitHostStrip Strip()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_crafting == null)
            {
                _strip = null;
                return null;
            }
            // Searches again when the cached strip is gone, disabled, or no longer under the
            // crafting panel; only active children are searched.
            if (_strip == null || !_strip.isActiveAndEnabled || !_strip.transform.IsChildOf(gui.m_crafting))
                _strip = gui.m_crafting.GetComponentInChildren<CyriBex.UI.KitHostStrip>(false);
            return _strip;
        }

        private static bool Redirect(HeaderIcon icon)
        {
            CyriBex.UI.KitHostStrip strip = Strip();
            return HeaderIconRules.Redirect(icon, VanillaSkin.Applied, EquipmentPanel.HasColumn, strip != null,
                strip != null ? CyriBex.UI.KitHostStrip.Offered() : null,
                delegate (string id)
                {
                    strip.Open(id);
                    // The active tab id is returned so HeaderIconRules.Redirect can confirm that
                    // the open took effect.
                    return strip.Active;
                },
                EquipmentPanel.OpenTab);
        }

        private static void ShowCard()
        {
            if (_hidden != null)
                _hidden.SetActive(true);
            _hidden = null;
        }

        private static void Release()
        {
            // With nothing held, the card is not touched here; Tick shows it separately.
            if (_held.Count == 0)
                return;
            for (int i = 0; i < _held.Count; i++)
            {
                HeldButton h = _held[i];
                if (h.Button == null)
                    continue;
                if (h.Parent != null)
                    h.Button.SetParent(h.Parent, false);
                RectTransform r = h.Button as RectTransform;
                if (r != null)
                {
                    r.anchorMin = h.AnchorMin;
                    r.anchorMax = h.AnchorMax;
                    r.pivot = h.Pivot;
                    r.anchoredPosition = h.Anchored;
                    r.sizeDelta = h.Size;
                    r.offsetMin = h.OffsetMin;
                    r.offsetMax = h.OffsetMax;
                    r.localScale = h.Scale;
                }
                // A LayoutElement added by Take is destroyed; one that already existed gets its
                // own ignoreLayout value back.
                if (h.Added && h.Layout != null)
                    Object.Destroy(h.Layout);
                else if (h.Layout != null)
                    h.Layout.ignoreLayout = h.Ignore;
                if (h.Parent != null)
                    h.Button.SetSiblingIndex(h.Sibling);
            }
            _held.Clear();
            // Clearing the cache makes the next Place do a full write.
            _placedCount = _placedChildren = -1;
            _placedSpace = null;
            _placedWindow = null;
            ShowCard();
        }

        private static void Tick(InventoryGui gui)
        {
            if (gui == null || gui.m_infoPanel == null)
                return;
            // A closed inventory returns every button and the card.
            if (!InventoryGui.IsVisible())
            {
                Release();
                return;
            }
            GameObject card = gui.m_infoPanel.gameObject;
            CyriBex.UI.KitHostStrip strip = Strip();
            bool hidden = HeaderIconRules.HideCard(VanillaSkin.Applied, Layout3.Active, EquipmentPanel.HasColumn, strip != null,
                strip != null ? CyriBex.UI.KitHostStrip.Offered() : null);
            // Parking happens while a strip exists but at least one icon still opens natively.
            if (HeaderIconRules.Park(strip != null, hidden))
            {
                Place(gui, strip);
                return;
            }
            Release();
            if (!hidden)
            {
                ShowCard();
                return;
            }
            // Rechecks every 0.25 s until the card is hidden, then every 1 s.
            if (Time.unscaledTime < _next)
                return;
            _next = Time.unscaledTime + (_hidden != null ? 1f : 0.25f);
            if (_hidden == card)
                return;
            // Restores any other card recorded earlier before taking this one.
            ShowCard();
            // A card made inactive elsewhere is left alone and not recorded, so ShowCard will not
            // turn it on.
            if (!card.activeSelf)
                return;
            card.SetActive(false);
            _hidden = card;
        }

        /// <summary>
        /// The write pass runs only when geometry, count or parent order changed.
        /// </summary>
        private static void Place(InventoryGui gui, CyriBex.UI.KitHostStrip strip)
        {
            Transform card = gui.m_infoPanel;
            // Take runs only when nothing is held. If it found no buttons or bailed, Place tries
            // again next frame.
            if (_held.Count == 0)
                Take(card);
            if (_held.Count == 0)
            {
                if (!card.gameObject.activeSelf)
                    ShowCard();
                return;
            }
            // Buttons land in the card's parent. The window falls back to the crafting panel when
            // the strip's transform is not a RectTransform.
            RectTransform window = strip.transform as RectTransform ?? gui.m_crafting, space = card.parent as RectTransform;
            if (_edgeOf != gui.m_player || _edge == null)
            {
                _edgeOf = gui.m_player;
                // Uses the player panel's Bkg child when present, otherwise the panel itself, as
                // the inventory edge.
                _edge = gui.m_player != null ? gui.m_player.Find("Bkg") as RectTransform ?? gui.m_player : null;
            }
            RectTransform edge = _edge;
            if (window == null || space == null || edge == null)
                return;
            float invLeft, invTop, invRight, invBottom, craftLeft, craftTop, craftRight, craftBottom, gap;
            Span(edge, out invLeft, out invTop, out invRight, out invBottom);
            Span(window, out craftLeft, out craftTop, out craftRight, out craftBottom);
            // The gap is scaled to world units so it matches the Span bounds.
            gap = HeaderIconRules.Gap * edge.lossyScale.x;
            Vector3 bz = space.lossyScale;
            Rect rr = space.rect;
            bool write = _placedWindow != window || _placedSpace != space || _placedCount != _held.Count
                || _placedChildren != space.childCount;
            int i = 0;
            // The non-short-circuit | makes every Put run, so all ten cached values refresh even
            // after an earlier one has already forced a write.
            write |= Put(ref i, invLeft) | Put(ref i, invTop) | Put(ref i, invRight)
                | Put(ref i, craftLeft) | Put(ref i, gap) | Put(ref i, space.position.z) | Put(ref i, bz.x) | Put(ref i, bz.y)
                | Put(ref i, rr.xMin) | Put(ref i, rr.yMax);
            RectTransform last = null;
            for (int k = 0; k < _held.Count; k++)
            {
                RectTransform r = _held[k].Button as RectTransform;
                if (r == null)
                    continue;
                if (r.parent != space)
                    write = true;
                last = r;
            }
            // Another child added after the buttons also forces a write, because the write pass
            // leaves the buttons last.
            if (last != null && last.parent == space && last.GetSiblingIndex() != space.childCount - 1)
                write = true;
            if (!write)
            {
                HideParkedCard(card);
                return;
            }
            string[] names = new string[_held.Count];
            float[] widths = new float[_held.Count];
            float height = 0f;
            for (int k = 0; k < _held.Count; k++)
            {
                names[k] = _held[k].Button.name;
                widths[k] = _held[k].W;
                // Rows share one height, taken from the tallest held button.
                if (_held[k].H > height)
                    height = _held[k].H;
            }
            HeaderIconRules.Entry[] entries = HeaderIconRules.Entries(names, widths, height,
                invLeft, invTop, craftLeft, gap, invRight);
            float z = space.position.z;
            Vector3 sc = bz;
            for (int k = 0; k < entries.Length; k++)
            {
                RectTransform r = _held[k].Button as RectTransform;
                if (r == null)
                    continue;
                if (r.parent != space)
                    r.SetParent(space, false);
                r.anchorMax = r.anchorMin = new Vector2(0f, 1f);
                r.pivot = new Vector2(0f, 1f);
                // Entry Y is flipped back to world Y, taken into the space's local frame, then
                // measured from the rect's top-left to match the (0, 1) anchors.
                Vector3 q = space.InverseTransformPoint(new Vector3(entries[k].X, -entries[k].Y, z));
                r.anchoredPosition = new Vector2(q.x - space.rect.xMin, q.y - space.rect.yMax);
                // World size divided by the space's world scale gives local size; for example, W
                // 80 at scale 2 gives 40. A near-zero scale keeps the world size.
                float sw = Mathf.Abs(sc.x) > 0.0001f ? entries[k].W / sc.x : entries[k].W;
                float sh = Mathf.Abs(sc.y) > 0.0001f ? entries[k].H / sc.y : entries[k].H;
                r.sizeDelta = new Vector2(sw, sh);
                // Applied in held order, so the last held button ends as the last sibling, which
                // the check above expects.
                r.SetAsLastSibling();
            }
            _placedWindow = window;
            _placedSpace = space;
            _placedCount = _held.Count;
            _placedChildren = space.childCount;
            HideParkedCard(card);
        }

        private static void HideParkedCard(Transform card)
        {
            // Only a card that this code turns off is recorded in _hidden.
            if (!card.gameObject.activeSelf)
                return;
            card.gameObject.SetActive(false);
            _hidden = card.gameObject;
        }

        private static bool Put(ref int at, float value)
        {
            // Uses an exact float compare, so any change at all triggers a write.
            bool changed = Placed[at] != value;
            Placed[at++] = value;
            return changed;
        }

        private static void Take(Transform card)
        {
            Transform source = card.parent;
            LayoutGroup layout = source != null ? source.GetComponent<LayoutGroup>() : null;
            List<RectTransform> buttons = new List<RectTransform>();
            for (int i = 0; i < card.childCount; i++)
            {
                Transform c = card.GetChild(i);
                // Only selectable children are taken as buttons.
                if (c.GetComponent<Selectable>() == null)
                    continue;
                RectTransform child = c as RectTransform;
                if (child == null)
                    continue;
                Vector3[] corners = new Vector3[4];
                child.GetWorldCorners(corners);
                float width = Vector3.Distance(corners[0], corners[3]), height = Vector3.Distance(corners[0], corners[1]);
                // A button under one world unit wide or tall aborts the whole take with none held,
                // so Place retries next frame.
                if (width < 1f || height < 1f)
                    return;
                buttons.Add(child);
            }
            for (int i = 0; i < buttons.Count; i++)
            {
                RectTransform button = buttons[i];
                Vector3[] corners = new Vector3[4];
                button.GetWorldCorners(corners);
                LayoutElement layoutElement = button.GetComponent<LayoutElement>();
                // Records whether ignoreLayout was already set, so Release can restore it.
                bool added = false, ignored = layoutElement != null && layoutElement.ignoreLayout;
                if (layout != null && layoutElement == null)
                {
                    // A LayoutElement is added only when the card's parent, where the buttons are
                    // parked, has a LayoutGroup, so that group leaves the parked button where
                    // Place puts it.
                    layoutElement = button.gameObject.AddComponent<LayoutElement>();
                    added = true;
                }
                if (layoutElement != null)
                    layoutElement.ignoreLayout = true;
                // W runs along the bottom edge (corners 0 to 3) and H along the left edge (corners
                // 0 to 1), both in world units.
                _held.Add(new HeldButton
                {
                    Button = button, Parent = card, Sibling = button.GetSiblingIndex(),
                    AnchorMin = button.anchorMin, AnchorMax = button.anchorMax, Pivot = button.pivot,
                    Anchored = button.anchoredPosition, Size = button.sizeDelta, OffsetMin = button.offsetMin, OffsetMax = button.offsetMax,
                    Scale = button.localScale,
                    W = Vector3.Distance(corners[0], corners[3]), H = Vector3.Distance(corners[0], corners[1]),
                    Layout = layoutElement, Added = added, Ignore = ignored
                });
            }
        }

        /// <summary>
        /// World-corner bounds of a rect, with Y negated so that top is smaller than bottom.
        /// </summary>
        private static void Span(RectTransform rt, out float left, out float top, out float right, out float bottom)
        {
            // Reuses the static Corners buffer instead of allocating on each call.
            Vector3[] c = Corners;
            rt.GetWorldCorners(c);
            left = right = c[0].x;
            float worldTop = c[0].y, worldBottom = c[0].y;
            for (int i = 1; i < 4; i++)
            {
                if (c[i].x < left) left = c[i].x;
                if (c[i].x > right) right = c[i].x;
                if (c[i].y > worldTop) worldTop = c[i].y;
                if (c[i].y < worldBottom) worldBottom = c[i].y;
            }
            // For example, world y from 100 to 300 gives top -300 and bottom -100.
            top = -worldTop;
            bottom = -worldBottom;
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(InventoryGui), "OnOpenTexts")]
            [HarmonyPrefix]
            private static bool Texts(bool __runOriginal = true) { return __runOriginal && !HeaderIcons.Redirect(HeaderIcon.Texts); }

            [HarmonyPatch(typeof(InventoryGui), "OnOpenSkills")]
            [HarmonyPrefix]
            private static bool Skills(bool __runOriginal = true) { return __runOriginal && !HeaderIcons.Redirect(HeaderIcon.Skills); }

            [HarmonyPatch(typeof(InventoryGui), "OnOpenTrophies")]
            [HarmonyPrefix]
            private static bool Trophies(bool __runOriginal = true) { return __runOriginal && !HeaderIcons.Redirect(HeaderIcon.Trophies); }

            [HarmonyPatch(typeof(InventoryGui), "OnOpenAchievements")]
            [HarmonyPrefix]
            private static bool Achievements(bool __runOriginal = true) { return __runOriginal && !HeaderIcons.Redirect(HeaderIcon.Achievements); }

            [HarmonyPatch(typeof(InventoryGui), "Show")]
            [HarmonyPostfix]
            private static void Show() { HeaderIcons._next = 0f; }

            [HarmonyPatch(typeof(InventoryGui), "Update")]
            [HarmonyPostfix]
            private static void Update(InventoryGui __instance) { HeaderIcons.Tick(__instance); }
        }
    }
}
