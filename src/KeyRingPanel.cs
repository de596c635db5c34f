/*
 * Shows the local player's door keys in a floating panel beside the inventory screen. Keys gathers
 * the ring items from the bag through Slots and caches them until a revision tuple changes, then
 * updates the seen-kinds record and the tooltip cache. Refresh lays out one cell per recorded or
 * held kind, and rebuilds only when a shape string changes. A Watcher on the open panel reruns
 * Refresh every 0.2 seconds and closes the panel when the screen hides or the player dies. KeyDrag
 * lets a held key be picked up and dropped on an inventory slot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyriBex.Core;
using CyriBex.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.Inventory
{
    internal static class KeyRingPanel
    {
        static KitPanel _panel;
        static RectTransform _cells;
        static string _shape;
        static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// Raised when a new kind appears while the panel is closed, and cleared when the panel
        /// opens.
        /// </summary>
        internal static bool Fresh { get; private set; }

        /// <summary>
        /// When set, the panel opens just to the right of this transform's top-right corner.
        /// </summary>
        internal static RectTransform Anchor;
        static readonly List<ItemDrop.ItemData> Held = new List<ItemDrop.ItemData>();
        /// <summary>
        /// The inputs Held was last built from. Null forces the next Keys call to rebuild.
        /// </summary>
        static Tuple<object, global::Inventory, int, int, bool, object> _source;
        static readonly KeyRingRules.TipCache Tips = new KeyRingRules.TipCache();
        /// <summary>
        /// Bumped by LanguageChanged so the tooltip cache rebuilds its text in the new language.
        /// </summary>
        static int _languageRevision;
        /// <summary>
        /// Falls back to the raw name when there is no localization instance or it returns null.
        /// </summary>
        static readonly Func<string, string> Localize = delegate(string name)
        {
            var found = Localization.instance;
            return found == null ? name : found.Localize(name) ?? name;
        };

        internal static void LanguageChanged()
        {
            _languageRevision++;
        }

        internal static string Tip
        {
            get { return Tips.Read(_languageRevision, Localize); }
        }

        internal static int Count { get; private set; }

        /// <summary>
        /// Tuple equality compares each component, so Held is reused until the player, bag, bag or
        /// ring revision, banding or scene instance changes. Callers get the same shared list
        /// either way.
        /// </summary>
        internal static List<ItemDrop.ItemData> Keys(Player player)
        {
            var bag = player.GetInventory();
            var source = new Tuple<object, global::Inventory, int, int, bool, object>(player, bag,
                GridPresentation.BagRevision(bag), Slots.RingRevision, Slots.Banded(bag),
                ZNetScene.instance);
            if (EqualityComparer<Tuple<object, global::Inventory, int, int, bool, object>>.Default.Equals(_source, source))
                return Held;

            _source = source;
            // Held is refilled in place, then the record, total count and tooltip map are all
            // updated from it.
            Slots.FillRingItems(bag, Held);
            Track(player, Held);
            Count = 0;
            // Count is the sum of stacks: two keys of stack 1 and one of stack 3 give 5.
            foreach (var key in Held) Count += key.m_stack;
            Tips.SetKeys(Held.Select(delegate(ItemDrop.ItemData item)
            {
                return new KeyValuePair<string, KeyValuePair<string, int>>(Kind(item),
                    new KeyValuePair<string, int>(item.m_shared.m_name, item.m_stack));
            }));
            return Held;
        }

        /// <summary>
        /// Does nothing when there is no cached source and no panel. Otherwise it clears the panel,
        /// anchor, cache and tooltip map.
        /// </summary>
        internal static void Reset()
        {
            if (_source == null && _panel == null) return;
            Close();
            Anchor = null;
            _source = null;
            Held.Clear();
            Count = 0;
            Tips.SetKeys(new KeyValuePair<string, KeyValuePair<string, int>>[] { });
        }

        /// <summary>
        /// The record, the cells and the tooltip map are all keyed by this value.
        /// </summary>
        internal static string Kind(ItemDrop.ItemData item)
        {
            return item.m_dropPrefab == null ? item.m_shared.m_name : item.m_dropPrefab.name;
        }

        // Compares what is held against the player's record, and signals new kinds
        // while the panel is closed. An unrecorded player is backfilled without
        // a signal, so new kinds only count once a record exists.
        static void Track(Player player, List<ItemDrop.ItemData> keys)
        {
            if (player == null) return;
            var custom = player.m_customData;
            string raw;
            var hasRecord = custom.TryGetValue(KeyRingRules.SeenKey, out raw);
            var seen = KeyRingRules.ParseSeen(raw);
            var kinds = keys.Select(Kind).ToList();
            var fresh = KeyRingRules.NewKinds(kinds, seen, hasRecord);
            // Example: with record "A" and A and B held, B is fresh, Fresh is raised if the panel
            // is closed, and the record becomes "A,B". With record "A" and only A held, nothing is
            // written.
            if (hasRecord && fresh.Count == 0) return;
            if (fresh.Count > 0 && _panel == null) Fresh = true;
            var updated = KeyRingRules.FormatSeen(KeyRingRules.Cells(seen, kinds));
            // The record is only written when it changes.
            if (!hasRecord || updated != raw) custom[KeyRingRules.SeenKey] = updated;
        }

        /// <summary>
        /// A second call closes the panel. Opening requires the inventory screen to be visible.
        /// </summary>
        internal static void Toggle()
        {
            if (_panel != null) { Close(); return; }
            var gui = InventoryGui.instance;
            if (gui == null || !InventoryGui.IsVisible()) return;

            Fresh = false;
            var width = 274f;
            _panel = Kit.Panel(gui.transform, Lang.T("inventory.key_ring", "KEY RING"), width);
            var rect = (RectTransform)_panel.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            // Centre anchors with a top-left pivot make the position set below place the panel's
            // top-left corner.
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = Vector2.zero;
            if (Anchor != null)
            {
                Anchor.GetWorldCorners(Corners);
                // GetWorldCorners fills bottom-left, top-left, top-right, then bottom-right, so
                // index 2 is the top-right corner. The 8-unit gap is scaled with the anchor.
                rect.position = Corners[2] + new Vector3(8f * Anchor.lossyScale.x, 0f, 0f);
            }
            _panel.AddClose(Close);

            var go = new GameObject("Cells",
                typeof(RectTransform), typeof(LayoutElement), typeof(GridLayoutGroup));
            _cells = (RectTransform)go.transform;
            _cells.SetParent(_panel.Content, false);
            var grid = go.GetComponent<GridLayoutGroup>();
            // 56 px cells with 6 px spacing give the 62 px row pitch that Refresh uses for height.
            grid.cellSize = new Vector2(56f, 56f);
            grid.spacing = new Vector2(6f, 6f);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 4;

            _panel.gameObject.AddComponent<Watcher>();
            // The first fill happens at once instead of waiting for the Watcher's next tick.
            Refresh();
        }

        internal static void Close()
        {
            if (_panel != null) UnityEngine.Object.Destroy(_panel.gameObject);
            _panel = null;
            _cells = null;
            // Clearing _shape makes the next opened panel build its cells.
            _shape = null;
        }

        // The cells are rebuilt only when the shape - the kinds, their counts and the
        // items held - changes.
        static void Refresh()
        {
            var player = Player.m_localPlayer;
            if (player == null || _cells == null) return;
            var keys = Keys(player);
            string raw;
            player.m_customData.TryGetValue(KeyRingRules.SeenKey, out raw);
            // Items are grouped by kind, so several stacks of one kind share one cell.
            var held = keys.GroupBy(Kind).ToDictionary(g => g.Key, g => g.ToList());
            var cells = KeyRingRules.Cells(KeyRingRules.ParseSeen(raw), held.Keys);
            // Example: kind A held as stacks of 1 and 2, plus kind B only recorded, gives
            // "A:3/h|B:0", where h is the hash code of the first A item.
            var shape = string.Join("|", cells.Select(delegate(string k)
            {
                List<ItemDrop.ItemData> group;
                return k + ":" + (held.TryGetValue(k, out group)
                    ? group.Sum(i => i.m_stack) + "/" + group[0].GetHashCode()
                    : "0");
            }));
            if (shape == _shape) return;
            _shape = shape;

            // The old cells are destroyed from the last child back before the new ones are added.
            for (var i = _cells.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_cells.GetChild(i).gameObject);
            var height = _cells.GetComponent<LayoutElement>();
            // Rows times the 62 px pitch, minus the trailing spacing. For example, 5 cells make 2
            // rows and 118 px.
            height.preferredHeight = height.minHeight = KeyRingRules.Rows(cells.Count) * 62f - 6f;

            foreach (var kind in cells)
            {
                var slot = Kit.Slot(_cells, SlotSize.Small);
                List<ItemDrop.ItemData> group;
                if (held.TryGetValue(kind, out group))
                {
                    var key = group[0];
                    slot.Icon = ItemIcons.Get(key);
                    var count = group.Sum(i => i.m_stack);
                    // A count of 1 shows no number.
                    slot.Number = count > 1 ? count.ToString(CultureInfo.InvariantCulture) : "";
                    // Clicking and dragging both hand the group's first item to Slots.PickKey.
                    slot.OnClick = delegate { Slots.PickKey(key); };
                    Kit.ItemTooltip(slot, key);
                    slot.gameObject.AddComponent<KeyDrag>().Item = key;
                }
                else
                {
                    // Recorded kinds not held now get a dimmed cell, with the prefab's default
                    // icon when ObjectDB has a prefab under the kind's name.
                    var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(kind) : null;
                    var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop != null) slot.Icon = ItemIcons.Default(drop);
                    slot.Dimmed = true;
                }
            }
        }

        sealed class Watcher : MonoBehaviour
        {
            float _next;

            void Update()
            {
                var player = Player.m_localPlayer;
                if (player == null || player.IsDead() || !InventoryGui.IsVisible())
                {
                    Close();
                    return;
                }
                // Unscaled time keeps the 0.2 s refresh running even when the game's time scale is
                // zero.
                if (Time.unscaledTime < _next) return;
                _next = Time.unscaledTime + 0.2f;
                Refresh();
            }
        }

        /// <summary>
        /// Drags a held key out of a cell and, when it ends over the inventory grid,
        /// hands it to the slot below.
        /// </summary>
        sealed class KeyDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            /// <summary>
            /// Set by Refresh to the first item of the cell's group.
            /// </summary>
            internal ItemDrop.ItemData Item;

            public void OnBeginDrag(PointerEventData e)
            {
                // Only the left button picks the key up.
                if (e.button == PointerEventData.InputButton.Left) Slots.PickKey(Item);
            }

            /// <summary>
            /// Unity sends begin and end drag events only to an object that also handles OnDrag, so
            /// this empty handler is needed.
            /// </summary>
            public void OnDrag(PointerEventData e) { }

            // Over a drop target, its OnDrop already ran and took the drag.
            public void OnEndDrag(PointerEventData e)
            {
                var gui = InventoryGui.instance;
                // Nothing to do unless the screen is still dragging this very key.
                if (gui == null || gui.m_dragItem != Item || gui.m_dragGo == null) return;
                var over = e.pointerCurrentRaycast.gameObject;
                if (over != null && ExecuteEvents.GetEventHandler<IDropHandler>(over) != null) return;
                var element = over != null ? over.GetComponentInParent<InventoryElement>() : null;
                var grid = element != null ? element.GetComponentInParent<InventoryGrid>() : null;
                if (grid == null) return;
                // The slot's grid position finds the item there, which is null for an empty slot,
                // and OnSelectedItem receives the grid, that item, the position and the Select
                // modifier.
                var pos = grid.GetButtonPos(element.gameObject);
                gui.OnSelectedItem(grid, grid.GetInventory().GetItemAt(pos.x, pos.y), pos, InventoryGrid.Modifier.Select);
            }
        }
    }
}
