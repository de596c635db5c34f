/*
 * Keeps a fixed key ring beside the inventory. Every key kind the player has held is remembered in
 * the player's custom data as a comma list, and each remembered kind keeps a grid cell, which is
 * dimmed when none is held. Track updates that list and raises Fresh when a new kind arrives while
 * the panel is closed. Toggle builds the panel, and a Watcher on it calls Refresh every 0.2 s of
 * unscaled time and closes the panel when the inventory hides or the player dies or is gone.
 * KeyRingRules holds the engine-free parsing, ordering and row math.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using CyriBex.Core;
using CyriBex.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.Inventory
{
    /// Неподвижная панель ключей: раз открывавшийся ключ остаётся ячейкой — вместо куска ключа
    /// или сбитой сетки игрок читает «сколько осталось» — пустая ячейка.
    internal static class KeyRingPanel
    {
        /// <summary>
        /// Reused buffer for GetWorldCorners, which fills bottom-left, top-left, top-right and
        /// bottom-right in that order.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        private static CyriBex.UI.KitPanel _panel;
        private static RectTransform _cells;
        /// <summary>
        /// Signature of the last rendered cells; null forces the next Refresh to rebuild, and Close
        /// relies on that.
        /// </summary>
        private static string _shape;

        /// <summary>
        /// The panel's top-left goes 8 scaled units right of this rect's top-right corner; when
        /// null, the panel's top-left sits at the parent's centre.
        /// </summary>
        internal static RectTransform Anchor;
        /// <summary>
        /// Set when Track sees a new kind while the panel is closed, and cleared on opening.
        /// </summary>
        internal static bool Fresh { get; private set; }

        /// <summary>
        /// One line per kind: the localized name of its first item, plus the summed stack when it
        /// is above one, so stacks of 1 and 2 give "name ×3"; lines are sorted by that final text.
        /// </summary>
        internal static string Tip => string.Join("\n", Slots.RingItems()
            .GroupBy(Kind)
            .Select(g => Localization.instance.Localize(g.First().m_shared.m_name)
                         + (g.Sum(i => i.m_stack) > 1 ? " ×" + g.Sum(i => i.m_stack) : ""))
            .OrderBy(n => n));

        /// Вид ключа — префаб: стопка CryptKey и открытый CryptKey — один ключ.
        internal static string Kind(ItemDrop.ItemData item) =>
            item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;

        /// Новые виды — в память.
        internal static void Track(Player player, List<ItemDrop.ItemData> keys)
        {
            if (player == null)
                return;
            var cd = player.m_customData;
            // With no record yet, NewKinds returns nothing, so the first call only writes the list
            // and never raises Fresh.
            bool has = cd.TryGetValue(KeyRingRules.SeenKey, out var record);
            var seen = KeyRingRules.ParseSeen(record);
            var held = keys.Select(Kind).ToList();

            var fresh = KeyRingRules.NewKinds(held, seen, has);
            // A record exists and every held kind is already in it, so the list's content cannot
            // change.
            if (has && fresh.Count == 0)
                return;

            if (fresh.Count > 0 && _panel == null)
                Fresh = true;

            // Seen kinds keep their order and new held kinds are appended after them, so existing
            // cells never move.
            var next = KeyRingRules.FormatSeen(KeyRingRules.Cells(seen, held));
            if (!has || next != record)
                cd[KeyRingRules.SeenKey] = next;
        }

        // ───────────────────────── панель ─────────────────────────

        internal static void Toggle()
        {
            if (_panel != null)
            {
                Close();
                return;
            }

            var gui = InventoryGui.instance;
            if (gui == null || !InventoryGui.IsVisible())
                return;

            Fresh = false;
            // Four 56 px cells with 6 px gaps take 4 × 62 − 6 = 242 px, plus 32 for padding, which
            // gives 274.
            const float width = 32 + 4 * 62 - 6;
            _panel = Kit.Panel(gui.transform, Lang.T("inventory.key_ring", "KEY RING"), width);

            // Левый верхний угол у правого угла склада со смещением.
            var rt = (RectTransform)_panel.transform;
            // A centred anchor with a top-left pivot, so the position set below places the panel's
            // top-left corner.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0, 1f);
            rt.anchoredPosition = Vector2.zero;
            if (Anchor != null)
            {
                Anchor.GetWorldCorners(Corners);
                // Corners[2] is the anchor's top-right; the 8 px gap is scaled by lossyScale
                // because this is a world-space offset.
                rt.position = Corners[2] + new Vector3(8f * Anchor.lossyScale.x, 0, 0);
            }

            _panel.AddClose(Close);

            var cellsGo = new GameObject("Cells", typeof(RectTransform), typeof(LayoutElement), typeof(GridLayoutGroup));
            _cells = (RectTransform)cellsGo.transform;
            _cells.SetParent(_panel.Content, false);
            var grid = cellsGo.GetComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(56, 56);
            grid.spacing = new Vector2(6, 6);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            // The LayoutElement height is set in Refresh from the row count for this column count.
            grid.constraintCount = KeyRingRules.Columns;

            // The Watcher lives on the panel, so it is destroyed along with the panel and stops
            // refreshing.
            _panel.gameObject.AddComponent<Watcher>();
            Refresh();
        }

        internal static void Close()
        {
            // Destroy takes effect at the end of the frame; the fields are cleared at once so
            // Refresh becomes a no-op.
            if (_panel != null)
                UnityEngine.Object.Destroy(_panel.gameObject);
            _panel = null;
            _cells = null;
            _shape = null;
        }

        // ───────────────────────── содержимое ─────────────────────────

        private static void Refresh()
        {
            var player = Player.m_localPlayer;
            if (player == null || _cells == null)
                return;

            var held = Slots.RingItems();
            // Track runs first, so the record read next already includes every held kind.
            Track(player, held);

            player.m_customData.TryGetValue(KeyRingRules.SeenKey, out var record);
            var byKind = held.GroupBy(Kind).ToDictionary(g => g.Key, g => g.ToList());
            var cells = KeyRingRules.Cells(KeyRingRules.ParseSeen(record), byKind.Keys);

            // Each cell contributes its kind, its summed stack and the first item's hash code, or
            // 0 when not held, as in "CryptKey:2/h|DvergrKey:0"; an equal string skips the
            // rebuild.
            var shape = string.Join("|", cells.Select(k =>
                k + ":" + (byKind.TryGetValue(k, out var st) ? st.Sum(i => i.m_stack) + "/" + st[0].GetHashCode() : "0")));
            if (shape == _shape)
                return;
            _shape = shape;

            // Cells are rebuilt from scratch, iterating backwards over the children.
            for (int i = _cells.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_cells.GetChild(i).gameObject);

            var le = _cells.GetComponent<LayoutElement>();
            // Five cells take two rows, so the height is 2 × 62 − 6 = 118 px.
            le.preferredHeight = le.minHeight = KeyRingRules.Rows(cells.Count) * 62 - 6;

            foreach (var key in cells)
            {
                var slot = Kit.Slot(_cells);
                if (byKind.TryGetValue(key, out var stack))
                {
                    // The kind's first item stands for the whole cell for icon, click, tooltip and
                    // drag.
                    var taken = stack[0];
                    slot.Icon = ItemIcons.Get(taken);
                    int count = stack.Sum(i => i.m_stack);
                    slot.Number = count > 1 ? count.ToString(CultureInfo.InvariantCulture) : "";
                    slot.OnClick = () => Slots.PickKey(taken);
                    Kit.ItemTooltip(slot, taken);
                    slot.gameObject.AddComponent<KeyDrag>().Item = taken;
                }
                else
                {
                    // Remembered kinds that are not held show the prefab's default icon; a kind
                    // taken from a shared name rather than a prefab name may find no prefab and
                    // stay without an icon.
                    var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(key) : null;
                    var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop != null)
                        slot.Icon = ItemIcons.Default(drop);
                    slot.Dimmed = true;
                }
            }
        }

        private sealed class Watcher : MonoBehaviour
        {
            private float _next;

            private void Update()
            {
                var p = Player.m_localPlayer;
                if (p == null || p.IsDead() || !InventoryGui.IsVisible())
                {
                    Close();
                    return;
                }

                // Throttles rebuild checks to five per second, independent of time scale.
                if (Time.unscaledTime < _next)
                    return;
                _next = Time.unscaledTime + 0.2f;
                Refresh();
            }
        }

        private sealed class KeyDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            internal ItemDrop.ItemData Item;

            public void OnBeginDrag(PointerEventData e)
            {
                // Only a left-button drag hands the key to Slots.PickKey.
                if (e.button == PointerEventData.InputButton.Left)
                    Slots.PickKey(Item);
            }

            public void OnDrag(PointerEventData e) { }

            public void OnEndDrag(PointerEventData e)
            {
                var gui = InventoryGui.instance;
                // Acts only while the game's drag still holds this same item and its drag visual
                // exists.
                if (gui == null || gui.m_dragItem != Item || gui.m_dragGo == null)
                    return;
                var target = e.pointerCurrentRaycast.gameObject;
                // A target that handles drops deals with the drop itself.
                if (target != null && ExecuteEvents.GetEventHandler<IDropHandler>(target) != null)
                    return;
                var slot = target != null ? target.GetComponentInParent<InventoryElement>() : null;
                var grid = slot != null ? slot.GetComponentInParent<InventoryGrid>() : null;
                if (grid == null)
                    return;
                var pos = grid.GetButtonPos(slot.gameObject);
                // A drop on an inventory slot is forwarded as a select on that slot, with whatever
                // item the slot holds.
                gui.OnSelectedItem(grid, grid.GetInventory().GetItemAt(pos.x, pos.y), pos, InventoryGrid.Modifier.Select);
            }
        }
    }

    /// Правила кольца ключей. Чистые правила без движка.
    public static class KeyRingRules
    {
        /// Ключи самой игры.
        public static readonly string[] GameKeys =
        {
            "CryptKey", "HildirKey_forestcrypt", "HildirKey_mountaincave",
            "HildirKey_plainsfortress", "DvergrKey", "BloodGoldKey",
        };

        /// <summary>
        /// Null-safe, exact, case-sensitive membership test against GameKeys.
        /// </summary>
        public static bool IsGameKey(string prefab) => prefab != null && Array.IndexOf(GameKeys, prefab) >= 0;

        /// <summary>
        /// Key in the player's custom data under which the comma list is stored.
        /// </summary>
        public const string SeenKey = "CyriBex.KeysSeen";

        public const int KeyStack = 10;
        public const int Columns = 4;

        /// Увиденное — одна строка, виды через запятую.
        public static List<string> ParseSeen(string record)
        {
            var seen = new List<string>();
            // Null or empty input gives an empty list; empty entries and repeats are dropped in
            // first-seen order, so "a,,b,a" becomes [a, b].
            if (string.IsNullOrEmpty(record))
                return seen;
            foreach (var k in record.Split(','))
                if (k.Length > 0 && !seen.Contains(k))
                    seen.Add(k);
            return seen;
        }

        /// <summary>
        /// Entries that are empty or contain a comma are dropped, because they could not be parsed
        /// back.
        /// </summary>
        public static string FormatSeen(IEnumerable<string> seen) =>
            string.Join(",", seen.Where(s => !string.IsNullOrEmpty(s) && s.IndexOf(',') < 0).Distinct());

        /// Новые виды относительно запомненного; до первого запоминания — пусто.
        public static List<string> NewKinds(IEnumerable<string> held, IList<string> seen, bool hasRecord)
        {
            var fresh = new List<string>();
            if (!hasRecord)
                return fresh;
            // Duplicates within held are reported once.
            foreach (var k in held.Distinct())
                if (!string.IsNullOrEmpty(k) && !seen.Contains(k))
                    fresh.Add(k);
            return fresh;
        }

        /// Увиденные видны всегда — даже если ключа сейчас нет.
        public static List<string> Cells(IEnumerable<string> seen, IEnumerable<string> held) =>
            seen.Concat(held).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();

        /// <summary>
        /// Ceiling division with at least one row: 0 and 4 cells give 1 row, 5 cells give 2.
        /// </summary>
        public static int Rows(int cells) => Math.Max(1, (cells + Columns - 1) / Columns);
    }
}
