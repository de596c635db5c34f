/*
 * Restyles and rearranges the player and chest grids by patching InventoryGrid, InventoryGui,
 * UITooltip and ScrollRect. After each grid's UpdateGui, the Update postfix restyles stack counts,
 * and for the player grid it also hides or moves cells, places placeholder frames, draws lock
 * marks, reveals newly arrived items and keeps the selection in view. A transpiler inside
 * UpdateGui routes root sizing, cell text writes, hover reads and the equipped check through this
 * class. The count, cell and lock passes each compare a fingerprint struct with the one from their
 * last run and return early when nothing changed, so inventory change revisions, a theme revision
 * and the cached fingerprints are shared state. Init installs the patches and registers a teardown
 * that restores styled text, reactivates cells and drops every cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.Inventory {
    internal static class GridPresentation {
        /// <summary>
        /// Maps each styled stack-count text to the CountLook that saved its original look; Counts
        /// adds entries, Restore and the teardown remove them, and Counts prunes entries whose text
        /// object has been destroyed.
        /// </summary>
        private static readonly Dictionary<TMP_Text, CountLook> Looks = new Dictionary<TMP_Text, CountLook>();
        /// <summary>
        /// Scratch list reused by Counts: one stack size per grid element, zero for empty cells,
        /// rebuilt on each full count pass.
        /// </summary>
        private static readonly List<int> Stacks = new List<int>();
        /// <summary>
        /// Scratch list reused by the Update postfix: the item placed at each grid element, null
        /// where the cell is empty.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> CellItems = new List<ItemDrop.ItemData>();
        /// <summary>
        /// One SelectionCells per player inventory, created on the first gamepad selection so its
        /// predicates are built once and then reused.
        /// </summary>
        private static readonly Dictionary<global::Inventory, SelectionCells> Selections = new Dictionary<global::Inventory, SelectionCells>();
        /// <summary>
        /// Scratch list of destroyed text keys gathered during pruning, because the dictionary
        /// cannot be modified while it is being enumerated.
        /// </summary>
        private static readonly List<TMP_Text> Dead = new List<TMP_Text>();

        /// <summary>
        /// Component added to a count text that keeps its original font, sizing, alignment,
        /// overflow and rect layout so Restore can put them back; Count holds the formatting state
        /// that decides what the text shows.
        /// </summary>
        private sealed class CountLook : MonoBehaviour {
            public TMP_Text Text;
            public TMP_FontAsset Font;
            public float Size;
            public float Min;
            public float Max;
            public bool Auto;
            public TextAlignmentOptions Align;
            public TextOverflowModes Overflow;
            public Vector2 AnchorMin;
            public Vector2 AnchorMax;
            public Vector2 Pivot;
            public Vector2 Pos;
            public Vector2 RectSize;
            public readonly GridPresentationRules.CountText Count = new GridPresentationRules.CountText();

            /// <summary>
            /// Writes every saved value back to the text and its RectTransform; does nothing when
            /// the text object is gone.
            /// </summary>
            public void Restore() {
                if (Text == null) {
                    return;
                }
                Text.font = Font;
                Text.fontSize = Size;
                Text.enableAutoSizing = Auto;
                Text.fontSizeMin = Min;
                Text.fontSizeMax = Max;
                Text.alignment = Align;
                Text.overflowMode = Overflow;
                RectTransform r = Text.rectTransform;
                r.anchorMin = AnchorMin;
                r.anchorMax = AnchorMax;
                r.pivot = Pivot;
                r.anchoredPosition = Pos;
                r.sizeDelta = RectSize;
            }
        }

        /// <summary>
        /// Pair of cell predicates for one inventory, handed to the selection searches in
        /// GridPresentationRules.
        /// </summary>
        private sealed class SelectionCells {
            private readonly global::Inventory _inventory;
            /// <summary>
            /// Both predicates take a flat row-major cell index by inventory width, and are created
            /// once in the constructor so every selection call passes the same delegate instances.
            /// </summary>
            internal readonly Func<int, bool> Projected;
            internal readonly Func<int, bool> Equipped;

            internal SelectionCells(global::Inventory inventory) {
                _inventory = inventory;
                Projected = IsProjected;
                Equipped = IsEquipped;
            }

            private bool IsProjected(int index) {
                int width = _inventory.GetWidth();
                ItemDrop.ItemData item = _inventory.GetItemAt(index % width, index / width);
                // True when the item is not one Slots.PanelItem accepts and the cell is either
                // inside the first Slots.Rows rows or occupied. With width 8 and 2 reserved rows,
                // index 12 passes even when empty, while index 20 passes only if it holds an item.
                return !Slots.PanelItem(item) && (index < Slots.Rows(_inventory) * width || item != null);
            }

            private bool IsEquipped(int index) {
                int width = _inventory.GetWidth();
                ItemDrop.ItemData item = _inventory.GetItemAt(index % width, index / width);
                // Empty cells and unequipped items both give false.
                return item != null && item.m_equipped;
            }
        }

        /// <summary>
        /// Bumped on every theme change and folded into the lock and cell fingerprints, so a theme
        /// change makes both passes redraw on the next update.
        /// </summary>
        private static int _themeRevision = 1;
        /// <summary>
        /// Tracks one player and one container inventory, attaching its handler through m_onChanged
        /// and detaching it with the second delegate; the revisions it hands out are the change
        /// counters the fingerprints compare.
        /// </summary>
        private static readonly GridPresentationRules.RevisionGate<global::Inventory> Gate =
            new GridPresentationRules.RevisionGate<global::Inventory>((inv, handler) => inv.m_onChanged += handler, (inv, handler) => inv.m_onChanged -= handler);
        /// <summary>
        /// Each flag says whether the matching fingerprint below holds a real earlier pass; the
        /// default struct alone is not used as a match.
        /// </summary>
        private static bool _playerCountsValid;
        private static bool _containerCountsValid;
        private static bool _cellsValid;
        private static GridPresentationRules.CountPass _playerCounts;
        private static GridPresentationRules.CountPass _containerCounts;
        private static GridPresentationRules.CellPass _cells;
        /// <summary>
        /// Separate arrival watches for the bag and the open chest, each holding what its grid
        /// looked like at its last pass.
        /// </summary>
        private static readonly GridRevealRules.Watch PlayerArrivals = new GridRevealRules.Watch();
        private static readonly GridRevealRules.Watch ContainerArrivals = new GridRevealRules.Watch();
        private static readonly List<int> GainedCells = new List<int>();
        /// <summary>
        /// Grid that ReadArrivals reads from; ShowArrivals sets it immediately before calling Pass.
        /// </summary>
        private static InventoryGrid _arrivalGrid;

        private static void OnThemeChanged() {
            _themeRevision++;
        }

        /// <summary>
        /// Returns the current change revision of the player inventory through Gate.
        /// </summary>
        internal static int WatchPlayer(global::Inventory inv) {
            return Gate.WatchPlayer(inv);
        }

        private static int WatchContainer(global::Inventory inv) {
            return Gate.WatchContainer(inv);
        }

        /// <summary>
        /// Registers the inventory as the watched player inventory, then returns the player-side
        /// revision.
        /// </summary>
        internal static int BagRevision(global::Inventory inventory) {
            WatchPlayer(inventory);
            return Gate.PlayerRevision;
        }

        /// <summary>
        /// Static delegate with no captured state. It fills the cells list, one entry per grid
        /// element, with name, quality and stack for each item whose position maps to an element;
        /// positions outside the grid give a negative index and are skipped.
        /// </summary>
        private static readonly Action<List<GridRevealRules.Cell>> ReadArrivals = delegate (List<GridRevealRules.Cell> cells) {
            global::Inventory inv = _arrivalGrid.m_inventory;
            int width = inv.GetWidth();
            foreach (ItemDrop.ItemData item in inv.GetAllItems()) {
                int element = GridPresentationRules.Element(item.m_gridPos.x, item.m_gridPos.y, width, cells.Count);
                if (element >= 0) {
                    cells[element] = new GridRevealRules.Cell(item.m_shared.m_name, item.m_quality, item.m_stack);
                }
            }
        };

        private static void ShowArrivals(InventoryGrid grid, GridRevealRules.Watch seen, int revision) {
            global::Inventory inv = grid.m_inventory;
            // A grid without an inventory, or one the viewport does not own, drops its baseline so
            // a later pass does not compare against a stale snapshot.
            if (inv == null || !BagViewport.Owns(grid)) {
                seen.Forget();
                return;
            }
            _arrivalGrid = grid;
            // Pass receives this revision, the frame number, the width, the element count and the
            // reader, and writes the newly gained element indices into GainedCells.
            seen.Pass(inv, revision, UnityEngine.Time.frameCount, inv.GetWidth(), grid.m_elements.Count, ReadArrivals, GainedCells);
            // Each gained cell is scrolled into view in the order Pass listed it.
            for (int g = 0; g < GainedCells.Count; g++) {
                BagViewport.Reveal(grid, GainedCells[g]);
            }
        }

        /// <summary>
        /// Resets only the chest side: its arrival watch, its watched inventory and its count
        /// fingerprint. The player caches stay intact.
        /// </summary>
        internal static void ClearContainerWatch() {
            ContainerArrivals.Forget();
            Gate.ClearContainer();
            _containerCountsValid = false;
            _containerCounts = default(GridPresentationRules.CountPass);
        }

        // Drops every fingerprint so no count is served across sessions or languages.
        internal static void ClearWatches() {
            // Returns early when nothing is watched or cached; in that case Selections and the
            // column watch are left untouched.
            if (Gate.WatchedPlayer == null && Gate.WatchedContainer == null && !_playerCountsValid && !_containerCountsValid && !_cellsValid) {
                return;
            }
            Gate.ClearAll();
            PlayerArrivals.Forget();
            ContainerArrivals.Forget();
            Selections.Clear();
            _cellsValid = _containerCountsValid = _playerCountsValid = false;
            _playerCounts = _containerCounts = default(GridPresentationRules.CountPass);
            _cells = default(GridPresentationRules.CellPass);
            GridSize.ClearColumnWatch();
        }

        /// <summary>
        /// Marks the grid's count fingerprint stale first, so the next active Counts call restyles
        /// from scratch; an unrecognised grid invalidates both sides.
        /// </summary>
        private static void Restore(InventoryGrid grid) {
            InventoryGui gui = InventoryGui.instance;
            if (gui != null && grid == gui.m_playerGrid) {
                _playerCountsValid = false;
            } else if (gui != null && grid == gui.ContainerGrid) {
                _containerCountsValid = false;
            } else {
                _playerCountsValid = _containerCountsValid = false;
            }
            // With no styled texts there is nothing to undo, which saves a GetComponent call per
            // element.
            if (Looks.Count == 0) {
                return;
            }
            foreach (InventoryElement e in grid.m_elements) {
                TMP_Text t = e != null ? e.m_amount : null;
                CountLook l = t != null ? t.GetComponent<CountLook>() : null;
                if (l == null) {
                    continue;
                }
                // The text is restored before its component is destroyed; removing the map entry
                // keeps Counts from finding the destroyed look.
                l.Restore();
                Looks.Remove(t);
                UnityEngine.Object.Destroy(l);
            }
        }

        /// <summary>
        /// Saves the text's current look into a new CountLook, then pins the text to a bottom strip
        /// with auto sizing between 12 and 14 points, bottom-right alignment and truncation.
        /// </summary>
        private static CountLook Style(TMP_Text text) {
            RectTransform r = text.rectTransform;
            CountLook look = text.gameObject.AddComponent<CountLook>();
            look.Text = text;
            look.Font = text.font;
            look.Size = text.fontSize;
            look.Auto = text.enableAutoSizing;
            look.Min = text.fontSizeMin;
            look.Max = text.fontSizeMax;
            look.Align = text.alignment;
            look.Overflow = text.overflowMode;
            look.AnchorMin = r.anchorMin;
            look.AnchorMax = r.anchorMax;
            look.Pivot = r.pivot;
            look.Pos = r.anchoredPosition;
            look.RectSize = r.sizeDelta;
            text.enableAutoSizing = true;
            text.fontSizeMin = 12f;
            text.fontSizeMax = text.fontSize = 14f;
            text.alignment = TextAlignmentOptions.BottomRight;
            text.overflowMode = TextOverflowModes.Truncate;
            // Anchors span the bottom edge. Offsets (5,3) and (-5,21) leave 5 units on each side
            // and make the strip 18 units tall, starting 3 units above the bottom. In a 64-wide
            // parent the strip is 54 by 18.
            r.anchorMin = Vector2.zero;
            r.anchorMax = new Vector2(1f, 0f);
            r.pivot = new Vector2(0.5f, 0f);
            r.offsetMin = new Vector2(5f, 3f);
            r.offsetMax = new Vector2(-5f, 21f);
            return look;
        }

        /// <summary>
        /// Restyles stack counts only when active; an inactive call restores the original text
        /// looks instead. The work is skipped when this side's fingerprint matches its last pass.
        /// </summary>
        private static void Counts(InventoryGrid grid, bool active) {
            if (!active) {
                Restore(grid);
                return;
            }
            if (grid.m_inventory == null) {
                return;
            }
            int cells = grid.m_elements.Count;
            int width = grid.m_inventory.GetWidth();
            List<ItemDrop.ItemData> items = grid.m_inventory.GetAllItems();
            // Any grid other than the player grid is treated as the container side.
            bool player = InventoryGui.instance != null && grid == InventoryGui.instance.m_playerGrid;
            // Keyed by the inventory, not the grid: a grid carries whichever source it last
            // searched through.
            int revision = player ? WatchPlayer(grid.m_inventory) : WatchContainer(grid.m_inventory);
            // The fingerprint covers grid, inventory, revision, item count, width, element count,
            // last element and body font, so a new item, a resized grid or a font change forces a
            // rebuild.
            GridPresentationRules.CountPass pass = new GridPresentationRules.CountPass(grid, grid.m_inventory, revision, items.Count, width, cells,
                cells > 0 ? grid.m_elements[cells - 1] : null, Theme.BodyFont);
            if (player ? _playerCountsValid && _playerCounts.Equals(pass) : _containerCountsValid && _containerCounts.Equals(pass)) {
                return;
            }
            if (player) {
                _playerCounts = pass;
                _playerCountsValid = true;
            } else {
                _containerCounts = pass;
                _containerCountsValid = true;
            }
            // Stacks is sized to the element count; items whose position maps outside the grid are
            // left out.
            Stacks.Clear();
            for (int i = 0; i < cells; i++) {
                Stacks.Add(0);
            }
            foreach (ItemDrop.ItemData item in items) {
                int cell = GridPresentationRules.Element(item.m_gridPos.x, item.m_gridPos.y, width, cells);
                if (cell >= 0) {
                    Stacks[cell] = item.m_stack;
                }
            }
            for (int i = 0; i < cells; i++) {
                InventoryElement element = grid.m_elements[i];
                TMP_Text text = element != null ? element.m_amount : null;
                if (text == null) {
                    continue;
                }
                // The map is checked first, then the component itself, and only a text with
                // neither gets styled, so each text is styled at most once while its component
                // lives.
                if (!Looks.TryGetValue(text, out CountLook look) || look == null) {
                    look = text.GetComponent<CountLook>();
                    if (look == null) {
                        look = Style(text);
                    }
                    Looks[text] = look;
                }
                // The stack is read by the element's own position rather than by list order, so an
                // element whose position falls off the grid shows zero.
                int cellStack = GridPresentationRules.Element(element.Position.x, element.Position.y, width, cells);
                int stack = cellStack >= 0 ? Stacks[cellStack] : 0;
                look.Count.Stack(stack);
                // Write returns a string only when the text needs a new value; null leaves the
                // text as it is.
                if (look.Count.Write(text.text) is string shown) {
                    text.text = shown;
                }
                if (text.font != Theme.BodyFont) {
                    text.font = Theme.BodyFont;
                }
            }
            // Pruning runs only when the map outgrows twice the element count plus 128, for
            // example past 192 entries for a 32-cell grid. Destroyed Unity texts compare equal to
            // null and are dropped.
            if (Looks.Count > cells * 2 + 128) {
                Dead.Clear();
                foreach (KeyValuePair<TMP_Text, CountLook> p in Looks) {
                    if (p.Key == null) {
                        Dead.Add(p.Key);
                    }
                }
                foreach (TMP_Text t in Dead) {
                    Looks.Remove(t);
                }
                Dead.Clear();
            }
        }

        // One writer for cell text wherever it rebuilds: it writes ours or the bare number.
        internal static void CellText(TMP_Text text, string value) {
            // The Looks count test skips the lookup entirely when nothing is styled; a styled text
            // gets the look's Shown value in place of the value passed in.
            if (Looks.Count > 0 && text != null && Looks.TryGetValue(text, out CountLook look) && look != null) {
                value = look.Count.Shown;
            }
            // Writing only on change avoids reassigning identical text on every rebuild.
            if (text.text != value) {
                text.text = value;
            }
        }

#region Cell locks

        /// <summary>
        /// One lock mark per bag cell, created lazily by DrawLock the first time a cell is locked
        /// or hovered.
        /// </summary>
        private static readonly Dictionary<InventoryElement, KitSlotLock> LockMarks = new Dictionary<InventoryElement, KitSlotLock>();
        /// <summary>
        /// One placeholder frame per hidden player cell. The Update postfix owns these frames and
        /// destroys each one when its cell shows again or visibility mode ends.
        /// </summary>
        private static readonly Dictionary<InventoryElement, RectTransform> EmptyFrames = new Dictionary<InventoryElement, RectTransform>();
        /// <summary>
        /// Scratch list reused by both the lock pass and the frame pass to collect keys before
        /// removing them from their dictionary.
        /// </summary>
        private static readonly List<InventoryElement> Retired = new List<InventoryElement>();
        /// <summary>
        /// Fingerprint of the last full lock draw; the default value means nothing has been drawn.
        /// </summary>
        private static GridPresentationRules.LockPass _lockPass;

        /// <summary>
        /// Resets the fingerprint so the next DrawLocks redraws every mark, and forgets any
        /// remembered hover.
        /// </summary>
        internal static void InvalidateLocks() {
            _lockPass = default(GridPresentationRules.LockPass);
            _nativeLockHover = null;
            _lockHover = null;
            _nativeLockHoverGrid = null;
        }

        /// <summary>
        /// Destroys every mark object before clearing the map, then invalidates so a later draw
        /// starts over.
        /// </summary>
        private static void ClearLocks() {
            foreach (KitSlotLock mark in LockMarks.Values) {
                if (mark != null) {
                    UnityEngine.Object.Destroy(mark.gameObject);
                }
            }
            LockMarks.Clear();
            InvalidateLocks();
        }

        /// <summary>
        /// Draws lock marks over bag cells. A full redraw happens only when the fingerprint
        /// changes; otherwise only the previously hovered cell and the newly hovered cell are
        /// redrawn.
        /// </summary>
        private static void DrawLocks(InventoryGrid grid, global::Inventory bag, bool cellsMoved, bool hoverRead, InventoryElement nativeHover) {
            bool present = BagLocks.HasLocks;
            bool interacting = Layout3.LockMode;
            // Marks exist only while the panel layout is active and either a lock is present or
            // lock mode is on; otherwise any leftover marks are destroyed.
            if (!Layout3.Active || (!present && !interacting)) {
                if (_lockPass.Grid != null || LockMarks.Count > 0) {
                    ClearLocks();
                }
                return;
            }
            int width = bag.GetWidth();
            int rows = Slots.Rows(bag);
            List<InventoryElement> gridCells = grid.m_elements;
            GridPresentationRules.LockPass pass = new GridPresentationRules.LockPass(grid, bag, gridCells.Count == 0 ? null : gridCells[0],
                gridCells.Count, width, rows, BagLocks.Revision, _themeRevision, interacting);
            // drew is true when grid, bag, first element, element count, width, rows, lock
            // revision, theme revision or lock mode differ from the last full draw.
            bool drew = !_lockPass.Equals(pass);
            // The hover captured inside UpdateGui is reused only when nothing is redrawn, no cell
            // moved and it was read this update; otherwise hover is queried fresh.
            InventoryElement hover = interacting ? LockHovered(grid, !drew && !cellsMoved && hoverRead, nativeHover) : null;
            // Hover on a cell outside the region BagLockRules.InBag accepts counts as no hover.
            if (hover != null && !BagLockRules.InBag(hover.Position, width, rows)) {
                hover = null;
            }
            if (drew) {
                _lockPass = pass;
                Retired.Clear();
                // A mark is retired when its element is gone, falls outside the bag region, or no
                // longer sits at the grid index its position maps to.
                foreach (InventoryElement cellKey in LockMarks.Keys) {
                    int cellIndex = cellKey != null && BagLockRules.InBag(cellKey.Position, width, rows) ? GridPresentationRules.Element(cellKey.Position.x, cellKey.Position.y, width, gridCells.Count) : -1;
                    if (cellIndex < 0 || gridCells[cellIndex] != cellKey) {
                        Retired.Add(cellKey);
                    }
                }
                foreach (InventoryElement element in Retired) {
                    if (LockMarks[element] != null) {
                        UnityEngine.Object.Destroy(LockMarks[element].gameObject);
                    }
                    LockMarks.Remove(element);
                }
                Retired.Clear();
                // Cells outside the bag region get no mark.
                foreach (InventoryElement cell in gridCells) {
                    if (BagLockRules.InBag(cell.Position, width, rows)) {
                        DrawLock(cell, cell == hover);
                    }
                }
            } else if (_lockHover != hover) {
                DrawLock(_lockHover, false);
                DrawLock(hover, true);
            }
            // Stored after either branch, so the next light update compares against it.
            _lockHover = hover;
        }

        /// <summary>
        /// ReadHover sets these during the transpiled UpdateGui, and the Update postfix reads and
        /// then clears them, so a captured hover is used for at most one update.
        /// </summary>
        private static InventoryGrid _nativeLockHoverGrid;

        private static InventoryElement _lockHover;
        private static InventoryElement _nativeLockHover;

        /// <summary>
        /// Gamepad selection takes precedence over the pointer. With a pointer, the value ReadHover
        /// captured is used when hoverRead is set; otherwise the patched GetHoveredElement is
        /// called.
        /// </summary>
        private static InventoryElement LockHovered(InventoryGrid grid, bool hoverRead, InventoryElement nativeHover) {
            if (ZInput.IsGamepadActive()) {
                return grid.GetGamepadSelectedElement()?.GetComponent<InventoryElement>();
            }
            return hoverRead ? nativeHover : grid.GetHoveredElement();
        }

        private static void DrawLock(InventoryElement cell, bool hover) {
            if (cell == null) {
                return;
            }
            bool locked = BagLocks.Locked(cell.Position);
            // A cell without a mark that is neither locked nor hovered gets nothing, so untouched
            // unlocked cells carry no extra objects.
            if (!LockMarks.TryGetValue(cell, out KitSlotLock mark) || mark == null) {
                if (!locked && !hover) {
                    return;
                }
                // The mark is parented to the cell and given the icon's transform, which is null
                // when the cell has no icon.
                LockMarks[cell] = mark = Kit.SlotLock(cell.transform, cell.m_icon?.transform);
            }
            // Once a mark exists it is always updated, so clearing a lock or a hover reaches the
            // mark without destroying it.
            mark.Show(locked, hover);
        }

#endregion

        // --- Hover cell ---
        private sealed class HoverCell {
            public InventoryGrid Grid;
            public InventoryElement Element;
            /// <summary>
            /// Flat index of Element in Grid.m_elements.
            /// </summary>
            public int Index;

            /// <summary>
            /// Valid only while the grid still holds the same element at that index; a rebuilt or
            /// shrunk grid invalidates the cache.
            /// </summary>
            public bool Valid {
                get { return Grid != null && Element != null && Index < Grid.m_elements.Count && Grid.m_elements[Index] == Element; }
            }
        }

        /// <summary>
        /// Caches the cell behind each tooltip without keeping the tooltip alive; on teardown it is
        /// replaced with a new table rather than cleared.
        /// </summary>
        private static ConditionalWeakTable<UITooltip, HoverCell> HoverCells = new ConditionalWeakTable<UITooltip, HoverCell>();
        /// <summary>
        /// Last grid and projected index chosen by banded selection, used to tell whether the
        /// gamepad moved backwards.
        /// </summary>
        private static InventoryGrid _selectionGrid;
        private static int _selection = -1;

        /// <summary>
        /// Returns the grid cell that owns this tooltip, or null when the tooltip is not an
        /// element's own tooltip.
        /// </summary>
        private static HoverCell TooltipCell(UITooltip tooltip) {
            // A cached entry is reused only if it is still valid and the element still points at
            // this tooltip; otherwise it is dropped and rebuilt.
            if (HoverCells.TryGetValue(tooltip, out HoverCell cached)) {
                if (cached.Valid && cached.Element.m_tooltip == tooltip) {
                    return cached;
                }
                HoverCells.Remove(tooltip);
            }
            InventoryElement element = tooltip.GetComponentInParent<InventoryElement>();
            if (element == null || element.m_tooltip != tooltip) {
                return null;
            }
            InventoryGrid grid = element.GetComponentInParent<InventoryGrid>();
            if (grid == null) {
                return null;
            }
            // Row-major index by the grid's width; width 8 and position (3,2) give 19. The index
            // must land on this same element, or the tooltip is not treated as a cell.
            int index = element.Position.y * grid.m_width + element.Position.x;
            if (index < 0 || index >= grid.m_elements.Count || grid.m_elements[index] != element) {
                return null;
            }
            cached = new HoverCell() { Grid = grid, Element = element, Index = index };
            HoverCells.Add(tooltip, cached);
            return cached;
        }

        internal static void Init() {
            PanelLook.Changed -= OnThemeChanged; // Init is not once-only
            PanelLook.Changed += OnThemeChanged;
            // LedgerTrack.Patch is handed the Harmony instance before PatchAll applies every patch
            // in Patches.
            Harmony harmony = new Harmony("miteren.cyribex.inventory.presentation");
            LedgerTrack.Patch(harmony, "inventory presentation");

            harmony.PatchAll(typeof(Patches));

            // Teardown stops theme tracking, drops caches, frames and locks, restores count text
            // on both grids, reactivates every player cell and then empties Looks.
            Ledger.Add("inventory presentation", delegate {
                PanelLook.Changed -= OnThemeChanged;
                ClearWatches();
                foreach (RectTransform f in EmptyFrames.Values) {
                    if (f != null) {
                        UnityEngine.Object.Destroy(f.gameObject);
                    }
                }
                EmptyFrames.Clear();
                ClearLocks();
                Selections.Clear();
                CellItems.Clear();
                // A new table discards all cached tooltip cells at once.
                HoverCells = new ConditionalWeakTable<UITooltip, HoverCell>();
                _selectionGrid = null;
                _selection = -1;
                InventoryGui gui = InventoryGui.instance;
                if (gui != null && gui.m_playerGrid != null) {
                    // Counts with active false goes through Restore, which puts the saved text
                    // looks back.
                    Counts(gui.m_playerGrid, false);
                    if (gui.ContainerGrid != null) {
                        Counts(gui.ContainerGrid, false);
                    }
                    foreach (InventoryElement element in gui.m_playerGrid.m_elements) {
                        element.gameObject.SetActive(true);
                    }
                    // -1 matches no inventory width, so the grid's stored width no longer agrees
                    // with its inventory.
                    gui.m_playerGrid.m_width = -1;
                }
                // Cleared last, after Restore has undone and removed each styled text it found on
                // both grids.
                Looks.Clear();
            });
        }

        private static class Patches {
            [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> RootSize(IEnumerable<CodeInstruction> instructions) {
                // Method handles are resolved first. The loop then swaps three kinds of calls in
                // place, injects one equipped check and counts each kind.
                MethodInfo native = AccessTools.Method(typeof(RectTransform), "SetSizeWithCurrentAnchors");
                MethodInfo replacement = AccessTools.Method(typeof(BagViewport), "SizeRoot");
                MethodInfo nativeText = AccessTools.PropertySetter(typeof(TMP_Text), "text");
                MethodInfo cellText = AccessTools.Method(typeof(GridPresentation), "CellText");
                FieldInfo equipped = AccessTools.Field(typeof(ItemDrop.ItemData), "m_equipped");
                MethodInfo showEquipped = AccessTools.Method(typeof(Patches), "ShowEquipped");
                MethodInfo nativeHover = AccessTools.Method(typeof(InventoryGrid), "GetHoveredElement");
                MethodInfo readHover = AccessTools.Method(typeof(Patches), "ReadHover");
                int sizes = 0;
                int texts = 0;
                int frames = 0;
                CodeInstruction previous = null;
                foreach (CodeInstruction instruction in instructions) {
                    // Each replacement is a static call that takes the operands the original call
                    // left on the stack, with the instance first.
                    if (instruction.Calls(native)) {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = replacement;
                        sizes++;
                    } else if (instruction.Calls(nativeText)) {
                        // Cell text: our counts write through the same write-if-different route.
                        instruction.opcode = OpCodes.Call;
                        // CellText(text, value) consumes the same two stack values as the text
                        // setter.
                        instruction.operand = cellText;
                        texts++;
                    } else if (instruction.Calls(nativeHover)) {
                        // ReadHover receives the grid and returns the same element, recording it
                        // for the lock pass when lock mode is on.
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = readHover;
                    } else if (instruction.LoadsField(equipped) && previous != null && previous.IsLdloc()) {
                        yield return instruction;
                        yield return new CodeInstruction(previous.opcode, previous.operand);
                        yield return new CodeInstruction(OpCodes.Ldarg_1);
                        yield return new CodeInstruction(OpCodes.Call, showEquipped);
                        frames++;
                        // Clearing previous stops an injected instruction from being taken as the
                        // local load before another field read.
                        previous = null;
                        continue;
                    }
                    yield return instruction;
                    previous = instruction;
                }
                // The transpiler throws unless it found exactly one size call, three text writes
                // and one equipped read, so an UpdateGui of a different shape is rejected rather
                // than partly patched. Hover swaps are not counted.
                if (sizes != 1 || texts != 3) {
                    throw new InvalidOperationException("Grid presentation: expected one root size call and three cell text writes, found " + sizes + " and " + texts);
                }
                if (frames != 1) {
                    throw new InvalidOperationException("Grid presentation: expected one equipped frame read, found " + frames);
                }
            }

            /// <summary>
            /// The field value is discarded; the result is whatever IsItemEquiped reports for this
            /// player and item.
            /// </summary>
            private static bool ShowEquipped(bool flag, ItemDrop.ItemData item, Player player) {
                return player.IsItemEquiped(item);
            }

            private static InventoryElement ReadHover(InventoryGrid grid) {
                InventoryElement element = grid.GetHoveredElement();
                // Only the player grid in lock mode is recorded; the Update postfix consumes the
                // record.
                if (Layout3.LockMode && grid == InventoryGui.instance?.m_playerGrid) {
                    _nativeLockHoverGrid = grid;
                    _nativeLockHover = element;
                }
                return element;
            }

            /// <summary>
            /// Moves the player grid's gamepad selection onto an allowed cell. It returns false
            /// when no allowed cell is found, which skips the original under the Gamepad prefix;
            /// other grids and unhandled cases return true.
            /// </summary>
            private static bool SelectVisible(InventoryGrid grid) {
                InventoryGui gui = InventoryGui.instance;
                if (gui == null || grid != gui.m_playerGrid || grid.m_inventory == null) {
                    return true;
                }
                global::Inventory inventory = grid.m_inventory;
                if (!Selections.TryGetValue(inventory, out SelectionCells cells)) {
                    Selections.Add(inventory, cells = new SelectionCells(inventory));
                }
                // Banded bags move the selection onto a projected cell, searching in the direction
                // of travel.
                if (Slots.Banded(inventory)) {
                    int index = grid.m_selected.y * inventory.GetWidth() + grid.m_selected.x;
                    // The search runs backward only when the same grid's raw index is below the
                    // last chosen cell. With width 8, selection (3,1) is index 11, and a last
                    // choice of 12 makes the direction -1.
                    int direction = _selectionGrid == grid && index < _selection ? -1 : 1;
                    int projected = GridPresentationRules.SelectProjected(index, grid.m_elements.Count, cells.Projected, direction);
                    if (projected < 0) {
                        return false;
                    }
                    _selectionGrid = grid;
                    _selection = projected;
                    // The chosen index is split back into column and row by the inventory width.
                    grid.m_selected = new Vector2i(projected % inventory.GetWidth(), projected / inventory.GetWidth());
                    return true;
                }
                // Without banding or the panel layout, the native selection stands.
                if (!Layout3.Active) {
                    return true;
                }
                int width = inventory.GetWidth();
                // With the panel layout, the cell is picked using the equipped predicate across
                // the full inventory height.
                int visible = GridPresentationRules.SelectVisible(grid.m_selected.y * width + grid.m_selected.x, width, inventory.GetHeight(), cells.Equipped);
                if (visible < 0) {
                    return false;
                }
                grid.m_selected = new Vector2i(visible % width, visible / width);
                return true;
            }

            [HarmonyPatch(typeof(InventoryGrid), "UpdateGamepad")]
            [HarmonyPrefix]
            private static bool Gamepad(InventoryGrid __instance, bool __runOriginal = true) {
                // An original that another prefix skipped stays skipped.
                if (!__runOriginal) {
                    return false;
                }
                return SelectVisible(__instance);
            }

            /// <summary>
            /// Corrects the selection before the native lookup; the result is ignored, so the
            /// original always runs.
            /// </summary>
            [HarmonyPatch(typeof(InventoryGrid), "GetGamepadSelectedElement")]
            [HarmonyPrefix]
            private static void SelectedElement(InventoryGrid __instance) { SelectVisible(__instance); }

            /// <summary>
            /// The selection is corrected before the item is read, then scrolled into view.
            /// </summary>
            [HarmonyPatch(typeof(InventoryGrid), "GetGamepadSelectedItem")]
            [HarmonyPrefix]
            private static void SelectedItem(InventoryGrid __instance) {
                SelectVisible(__instance);
                BagViewport.RevealSelection(__instance);
            }

            /// <summary>
            /// Priority 904 orders this prefix among the other prefixes on OnSelectedItem.
            /// </summary>
            [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
            [HarmonyPrefix]
            [HarmonyPriority(904)]
            private static bool CellAction(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod, bool __runOriginal = true) {
                // An action on a cell the viewport does not allow is swallowed.
                if (!__runOriginal || !BagViewport.CanAct(grid, pos)) {
                    return false;
                }
                // In lock mode a click on the bag toggles that cell's lock in place of the native
                // action, and the UI group is deactivated.
                if (Layout3.LockMode && grid == __instance.m_playerGrid) {
                    __instance.SetActiveGroup(grid.m_uiGroup, false);
                    BagLocks.Flip(grid.GetInventory(), pos);
                    return false;
                }
                // A Select-modifier click runs the original only when TryMoveMatching did not
                // handle it; other modifiers never call it.
                return (mod != InventoryGrid.Modifier.Select || !ChestPanel.TryMoveMatching(__instance, grid, item));
            }

            [HarmonyPatch(typeof(InventoryGrid), "OnLeftClick")]
            [HarmonyPrefix]
            private static bool TouchLock(InventoryGrid __instance, UIInputHandler clickHandler, bool __runOriginal = true) {
                if (!__runOriginal) {
                    return false;
                }
                // Only touch clicks on the player grid in lock mode, with no drop focus shown, are
                // taken over; all others run natively.
                if (!Layout3.LockMode || __instance != InventoryGui.instance?.m_playerGrid || !ZInput.IsTouchActive() || __instance.m_showDropFocus) {
                    return true;
                }
                Vector2i pos = __instance.GetButtonPos(clickHandler.gameObject);
                if (BagViewport.CanAct(__instance, pos)) {
                    BagLocks.Flip(__instance.GetInventory(), pos);
                }
                // The native click is skipped even when the cell cannot act, so a lock-mode tap
                // never picks up an item.
                return false;
            }

            /// <summary>
            /// Right-click use runs only when the viewport allows acting on that cell.
            /// </summary>
            [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
            [HarmonyPrefix]
            [HarmonyPriority(904)]
            private static bool CellUse(InventoryGrid grid, Vector2i pos, bool __runOriginal = true)
                => __runOriginal && BagViewport.CanAct(grid, pos);

            [HarmonyPatch(typeof(ScrollRect), "OnScroll")]
            [HarmonyPrefix]
            private static bool Scroll(ScrollRect __instance, PointerEventData __0, bool __runOriginal = true) {
                // BagViewport.Scroll returns true when it handled the wheel, which skips the
                // ScrollRect's own scrolling.
                return __runOriginal && !BagViewport.Scroll(__instance, __0);
            }

            /// <summary>
            /// After a view reset, the root is refreshed and the grid is shown from its top.
            /// </summary>
            [HarmonyPatch(typeof(InventoryGrid), "ResetView")]
            [HarmonyPostfix]
            private static void ResetView(InventoryGrid __instance) {
                BagViewport.RefreshRoot(__instance);
                BagViewport.ShowFromTop(__instance);
            }

            [HarmonyPatch(typeof(InventoryGui), "Show", new Type[] { typeof(Container), typeof(int) })]
            [HarmonyPostfix]
            private static void ChestOpened(InventoryGui __instance, Container container) {
                // A null container leaves the chest grid's scroll position as it is.
                if (container != null) {
                    BagViewport.ShowFromTop(__instance.m_containerGrid);
                }
            }

            /// <summary>
            /// Runs after UpdateGui, so the cells already exist and ReadHover has recorded any
            /// lock-mode hover.
            /// </summary>
            [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
            [HarmonyPostfix]
            private static void Update(InventoryGrid __instance, Player player) {
                BagViewport.RefreshRoot(__instance);
                InventoryGui gui = InventoryGui.instance;
                if (gui != null && (__instance == gui.m_playerGrid || __instance == gui.ContainerGrid)) {
                    // Counts restore themselves when the panel layout is off.
                    Counts(__instance, Layout3.Active);
                }
                // The chest grid gets its cell placement and arrival highlights here; the player
                // grid gets them further down.
                if (gui != null && __instance == gui.ContainerGrid) {
                    ChestPanel.PlaceCells(__instance);
                    if (__instance.m_inventory != null) {
                        ShowArrivals(__instance, ContainerArrivals, WatchContainer(__instance.m_inventory));
                    }
                }
                if (gui == null || __instance != gui.m_playerGrid || player == null) {
                    return;
                }
                global::Inventory inventory = player.GetInventory();
                InventoryGrid grid = __instance;
                // The captured hover counts only if ReadHover recorded it for this grid. Both
                // fields are cleared so the hover cannot leak into a later update.
                bool nativeHovered = _nativeLockHoverGrid == grid;
                InventoryElement nativeHover = _nativeLockHover;
                _nativeLockHoverGrid = null;
                _nativeLockHover = null;
                bool panel = Layout3.Active;
                // visibility means the panel layout hides cells by equip state; banded bags
                // project cells instead and never use it.
                bool visibility = panel && !Slots.Banded(inventory);
                bool banded = Slots.Banded(inventory);
                // reserved is the number of cells in the reserved rows; 2 rows of width 8 give 16.
                int reserved = Slots.Rows(inventory) * inventory.GetWidth();
                List<ItemDrop.ItemData> items = inventory.GetAllItems();
                int cells = grid.m_elements.Count;
                SlotCounts slotCounts = Slots.Counts;
                // The fingerprint covers everything that changes cell visibility or position:
                // revision, sizes, spacing, mode flags, slot counts, worn extras version, theme
                // revision and each equipped item, compared by reference.
                GridPresentationRules.CellPass probe = new GridPresentationRules.CellPass(grid, player, inventory, WatchPlayer(inventory), items.Count,
                    inventory.GetWidth(), cells, cells > 0 ? grid.m_elements[cells - 1] : null, grid.m_elementSpace, reserved,
                    GridPresentationRules.CellPass.PackFlags(panel, visibility, banded, Slots.Active, Slots.StorageActive,
                    EquipmentPanel.Enabled, PackAvailability.Enabled, HandEquipment.Current.Enabled),
                    slotCounts.Food, slotCounts.Mead, slotCounts.Ammo, WornExtras.Version, _themeRevision,
                    player.m_helmetItem, player.m_chestItem, player.m_legItem, player.m_shoulderItem, player.m_utilityItem, player.m_trinketItem,
                    player.m_rightItem, player.m_leftItem, player.m_hiddenRightItem, player.m_hiddenLeftItem, player.m_ammoItem);
                // When the layout is unchanged, only locks, arrivals and the selection reveal run.
                if (_cellsValid && _cells.Equals(probe)) {
                    DrawLocks(grid, inventory, false, nativeHovered, nativeHover);
                    ShowArrivals(grid, PlayerArrivals, BagRevision(inventory));
                    BagViewport.RevealSelection(grid);
                    return;
                }
                _cells = probe;
                _cellsValid = true;
                int row = 0;
                CellItems.Clear();
                // One slot per element; when two items share a position, the first in GetAllItems
                // wins.
                for (int c = 0; c < cells; c++) {
                    CellItems.Add(null);
                }
                foreach (ItemDrop.ItemData item in items) {
                    int c = GridPresentationRules.Element(item.m_gridPos.x, item.m_gridPos.y, inventory.GetWidth(), CellItems.Count);
                    if (c >= 0 && CellItems[c] == null) {
                        CellItems[c] = item;
                    }
                }
                bool positionsChanged = false;
                for (int i = 0; i < grid.m_elements.Count; i++) {
                    int gridY = i / inventory.GetWidth();
                    int gridX = i % inventory.GetWidth();
                    InventoryElement element = grid.m_elements[i];
                    ItemDrop.ItemData item = CellItems[i];
                    // Visual order supplies the cell; the backend column still supplies the item.
                    int visual = banded ? GridPresentationRules.ProjectCell(i, reserved, item != null, Slots.PanelItem(item), ref row) : i;
                    // A negative visual index means the cell has no place in the banded layout; it
                    // keeps its grid coordinates and is hidden below.
                    int displayY = visual >= 0 ? visual / inventory.GetWidth() : gridY;
                    int displayX = visual >= 0 ? visual % inventory.GetWidth() : gridX;
                    // Items in either hand slot, shown or hidden, are pinned, so the visibility
                    // rule never hides them.
                    bool pinned = item != null && (item == player.m_rightItem || item == player.m_leftItem || item == player.m_hiddenRightItem || item == player.m_hiddenLeftItem);
                    bool show = visual >= 0 && GridPresentationRules.Visible(visibility && !pinned, gridY, item != null && item.m_equipped);
                    // SetActive is called only when the state changes.
                    if (element.gameObject.activeSelf != show) {
                        element.gameObject.SetActive(show);
                    }
                    RectTransform rect = (RectTransform)element.transform;
                    // x is column times spacing. y runs downward, by Layout3Rules.RowY in the
                    // panel layout and by row times spacing otherwise. With spacing 70, visual 19
                    // and width 8, the cell lands at column 3, row 2: x 210 and, without the
                    // panel, y -140.
                    Vector2 target = new Vector2(0f + displayX * grid.m_elementSpace, -(panel ? Layout3Rules.RowY(displayY, grid.m_elementSpace) : displayY * grid.m_elementSpace));
                    if (rect.anchoredPosition != target) {
                        rect.anchoredPosition = target;
                        // A moved cell notifies the viewport and sets positionsChanged, which
                        // makes DrawLocks query hover again.
                        BagViewport.Touch(grid);
                        positionsChanged = true;
                    }
                    // In visibility mode, a hidden cell below the first row gets a placeholder
                    // tile under the grid root that copies its rect.
                    if (visibility && gridY > 0 && !show) {
                        if (!EmptyFrames.TryGetValue(element, out RectTransform frame)) {
                            KitSlot tile = Kit.Slot(grid.m_gridRoot, SlotSize.List);
                            tile.name = "CyriBex.OccupiedCell";
                            frame = (RectTransform)tile.transform;
                            // Raycasts are turned off on every graphic, so the frame never
                            // intercepts pointer hover or clicks.
                            foreach (Graphic graphic in tile.GetComponentsInChildren<Graphic>()) {
                                graphic.raycastTarget = false;
                            }
                            EmptyFrames[element] = frame;
                        }
                        // Each rect property is copied only when it differs, keeping the frame
                        // aligned with its hidden cell.
                        RectTransform cell = (RectTransform)element.transform;
                        if (frame.anchorMin != cell.anchorMin) {
                            frame.anchorMin = cell.anchorMin;
                        }
                        if (frame.anchorMax != cell.anchorMax) {
                            frame.anchorMax = cell.anchorMax;
                        }
                        if (frame.pivot != cell.pivot) {
                            frame.pivot = cell.pivot;
                        }
                        if (frame.sizeDelta != cell.sizeDelta) {
                            frame.sizeDelta = cell.sizeDelta;
                        }
                        if (frame.anchoredPosition != cell.anchoredPosition) {
                            frame.anchoredPosition = cell.anchoredPosition;
                        }
                        if (frame.localScale != cell.localScale) {
                            frame.localScale = cell.localScale;
                        }
                    }
                }
                Retired.Clear();
                foreach (KeyValuePair<InventoryElement, RectTransform> pair in EmptyFrames) {
                    // A frame is retired when its cell is destroyed or shown again, or when
                    // visibility mode is off.
                    if (pair.Key == null || pair.Key.gameObject.activeSelf || !visibility) {
                        Retired.Add(pair.Key);
                    }
                }
                foreach (InventoryElement cellKey in Retired) {
                    if (EmptyFrames[cellKey] != null) {
                        UnityEngine.Object.Destroy(EmptyFrames[cellKey].gameObject);
                    }
                    EmptyFrames.Remove(cellKey);
                }
                // positionsChanged tells DrawLocks that a captured hover may point at a cell that
                // has moved.
                DrawLocks(grid, inventory, positionsChanged, nativeHovered, nativeHover);
                ShowArrivals(grid, PlayerArrivals, BagRevision(inventory));
                BagViewport.RevealSelection(grid);
            }

            /// <summary>
            /// Builds the tooltip for a grid cell, including cells that BarHold reports as holding
            /// an item.
            /// </summary>
            [HarmonyPatch(typeof(UITooltip), "OnHoverStart", new Type[] { typeof(GameObject) })]
            [HarmonyPrefix]
            private static void TooltipHover(UITooltip __instance) {
                HoverCell hover = TooltipCell(__instance);
                if (hover == null) {
                    return;
                }
                InventoryGrid grid = hover.Grid;
                InventoryElement element = hover.Element;
                // On touch, a tooltip appears only after the grid has a touch selection.
                if (ZInput.IsTouchActive() && !grid.m_hasTouchSelected) {
                    return;
                }
                Vector2i p = element.Position;
                // Only the player grid asks BarHold for a reserved item at this position.
                ItemDrop.ItemData held = grid == InventoryGui.instance?.m_playerGrid ? BarHold.Reserved(p.x, p.y) : null;
                // An unused cell with nothing held, empty tooltip text and topic, and no ItemTips
                // entry is left to the native handler.
                if (!element.m_used && held == null && __instance.m_text == "" && __instance.m_topic == "" && !ItemTips.TryGet(__instance, out _)) {
                    return;
                }
                // The inventory's item takes precedence; the held item fills in for an empty cell.
                ItemDrop.ItemData item = grid.GetInventory()?.GetItemAt(p.x, p.y) ?? held;
                ItemTips.Bind(__instance, item);
                Selectable selectable = __instance.m_selectable;
                // m_selectable is cleared only while the tooltip is built; the finally block
                // restores it even if tooltip creation throws.
                __instance.m_selectable = null;
                try {
                    if (item != null) {
                        grid.CreateItemTooltip(item, __instance);
                    } else {
                        // An empty cell with nothing held gets a blank tooltip at the grid's
                        // anchor.
                        __instance.Set("", "", grid.m_tooltipAnchor);
                    }
                } finally {
                    __instance.m_selectable = selectable;
                }
            }

            /// <summary>
            /// Replaces the hover lookup for grids the viewport owns, and for the player grid when
            /// the panel or banded layout is on; other grids use the native lookup.
            /// </summary>
            [HarmonyPatch(typeof(InventoryGrid), "GetHoveredElement")]
            [HarmonyPrefix]
            private static bool Hover(InventoryGrid __instance, ref InventoryElement __result, bool __runOriginal = true) {
                if (!__runOriginal) {
                    return false;
                }
                InventoryGui gui = InventoryGui.instance;
                if (gui == null || (!BagViewport.Owns(__instance) && (__instance != gui.m_playerGrid || (!Layout3.Active && !Slots.Banded(__instance.m_inventory))))) {
                    return true;
                }
                // The result starts as null and the original is always skipped for handled grids,
                // so a pointer outside the viewport hovers nothing.
                __result = null;
                if (!BagViewport.Contains(__instance, ZInput.pointerPosition)) {
                    return false;
                }
                // Native order and strictness preserved; containment alone admits clipped cells.
                foreach (InventoryElement element in __instance.m_elements) {
                    // Hidden cells, including those the Update postfix deactivated, can never be
                    // hovered.
                    if (!element.gameObject.activeInHierarchy) {
                        continue;
                    }
                    RectTransform rect = element.GetElementRectTransform();
                    // The pointer must lie inside the element's rect, and the viewport must also
                    // report the cell as shown.
                    if (rect.rect.Contains(rect.InverseTransformPoint(ZInput.pointerPosition)) && BagViewport.ContainsCell(__instance, element)) {
                        __result = element;
                        break;
                    }
                }
                return false;
            }
        }
    }
}
