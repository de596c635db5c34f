/*
 * Makes the display decisions for an inventory grid: stack labels, mapping cells to row-major
 * element indexes, which rows show, packing occupied cells beyond the bag into slots after it, and
 * picking a selectable index with wraparound. RevisionGate watches a player and a container
 * inventory through subscribe and unsubscribe callbacks supplied by the caller, and raises its
 * Revision on every change. The pass structs are value-equality snapshots; when one is built with
 * that revision, any change to a watched inventory makes a fresh snapshot differ from the previous
 * one. CountText keeps a stack label current and hands back only strings that need writing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace CyriBex.Inventory {
    // Pure presentation decisions.
    public static class GridPresentationRules {
        public const float CountSize = 14f;
        public const float CountInset = 5f;

        /// <summary>
        /// Only stacks above one get a label, formatted with the invariant culture; 1, 0 and
        /// negatives all give the empty string, and 12 gives "12".
        /// </summary>
        public static string Count(int stack) { return stack > 1 ? stack.ToString(CultureInfo.InvariantCulture) : ""; }

        /// <summary>
        /// Maps a column and row to a row-major index, or -1 when the column lies outside the width
        /// or the index reaches the element count; the row is bounded only through that count. With
        /// width 8, (3, 2) gives 19, which becomes -1 when there are only 16 elements.
        /// </summary>
        public static int Element(int x, int y, int width, int elements) {
            if (x < 0 || y < 0 || width <= 0 || x >= width) return -1;
            int i = y * width + x;
            return i < elements ? i : -1;
        }

        /// <summary>
        /// A row is hidden only when the layout is on, the row is not the first and it is equipped;
        /// with the layout off every row shows, and row 0 always shows.
        /// </summary>
        public static bool Visible(bool layout, int row, bool equipped) { return !layout || row == 0 || !equipped; }

        // Rows arrive in their original X,Y order.
        public static int DisplayRow(bool layout, int row) { return row; }

        /// <summary>
        /// Bag cells keep their index and cells in the panel get -1; any other occupied cell is
        /// packed right after the bag by taking the next guests number, and empty ones get -1. The
        /// counter carries across calls, so packing follows call order: with 24 bag cells, the
        /// first two occupied extras become 24 and 25.
        /// </summary>
        public static int ProjectCell(int source, int bagCells, bool occupied, bool inPanel, ref int guests) {
            if (inPanel) return -1;
            if (source < bagCells) return source;
            if (!occupied) return -1;
            return bagCells + guests++;
        }

        /// <summary>
        /// Adds the rows the packed guests fill, rounding up, with a negative guest count treated
        /// as zero: 3 bag rows, width 8 and 9 guests give 3 + 2 = 5.
        /// </summary>
        public static int GuestRows(int bagRows, int width, int guests) { return bagRows + (Math.Max(0, guests) + width - 1) / width; }

        /// <summary>
        /// Clamps the request into range, then tries each index once, forward or backward for a
        /// negative direction, wrapping around, and returns the first the predicate accepts, or -1.
        /// With count 10, a request of 12 starts at 9; walking backward with only index 3 visible
        /// it tries 9, 8, ... and returns 3.
        /// </summary>
        public static int SelectProjected(int requested, int count, Func<int, bool> visible, int direction = 1) {
            if (count <= 0) return -1;
            requested = Math.Max(0, Math.Min(count - 1, requested));
            for (int n = 0; n < count; n++) {
                int i = (requested + (direction < 0 ? -n : n) + count) % count;
                if (visible(i)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Scans forward with wraparound from the clamped request and returns the first cell in row
        /// 0 or not equipped. Because every first-row index qualifies, any grid with positive width
        /// and height yields an index.
        /// </summary>
        public static int SelectVisible(int requested, int width, int height, Func<int, bool> equipped) {
            int count = width * height;
            if (width <= 0 || height <= 0) return -1;
            requested = Math.Max(0, Math.Min(count - 1, requested));
            for (int n = 0; n < count; n++) {
                int i = (requested + n) % count;
                if (i < width || !equipped(i)) return i;
            }
            return -1;
        }

        // Keeps two references, a player's inventory and a storage box's, and
        // produces one fresh value whenever either object changes.
        public sealed class RevisionGate<TInventory> where TInventory : class {
            private readonly Action<TInventory, Action> _subscribe;
            private readonly Action<TInventory, Action> _unsubscribe;
            /// <summary>
            /// Bump is wrapped once so the very same delegate instance goes to both subscribe and
            /// unsubscribe for either inventory.
            /// </summary>
            private readonly Action _onChanged;
            private TInventory _player;
            private TInventory _container;
            public TInventory WatchedPlayer { get { return _player; } }
            public TInventory WatchedContainer { get { return _container; } }
            /// <summary>
            /// Starts at 1 and only grows: each change of a watched reference, each clear that
            /// releases one and each Bump call adds one.
            /// </summary>
            public int Revision { get; private set; } = 1;

            public RevisionGate(Action<TInventory, Action> subscribe,
                Action<TInventory, Action> unsubscribe) {
                _subscribe = subscribe;
                _unsubscribe = unsubscribe;
                _onChanged = Bump;
            }

            public void Bump() { Revision++; }

            /// <summary>
            /// Swaps the watched player only when the reference differs, unsubscribing the old one
            /// before subscribing the new; null stops watching. Passing the same object again just
            /// returns the current revision.
            /// </summary>
            public int WatchPlayer(TInventory inventory) {
                if (!ReferenceEquals(inventory, _player)) {
                    if (_player != null) _unsubscribe(_player, _onChanged);
                    _player = inventory;
                    if (inventory != null) _subscribe(inventory, _onChanged);
                    Revision++;
                }
                return Revision;
            }

            /// <summary>
            /// Same swap rule as WatchPlayer, applied to the container reference.
            /// </summary>
            public int WatchContainer(TInventory inventory) {
                if (!ReferenceEquals(inventory, _container)) {
                    if (_container != null) _unsubscribe(_container, _onChanged);
                    _container = inventory;
                    if (inventory != null) _subscribe(inventory, _onChanged);
                    Revision++;
                }
                return Revision;
            }

            public void ClearContainer() {
                if (_container == null) return;
                _unsubscribe(_container, _onChanged);
                _container = null;
                Revision++;
            }

            /// <summary>
            /// Releases the player, then the container, adding one for each reference that was set,
            /// so the revision grows by 0, 1 or 2.
            /// </summary>
            public void ClearAll() {
                if (_player != null) {
                    _unsubscribe(_player, _onChanged);
                    _player = null;
                    Revision++;
                }
                ClearContainer();
            }
        }

        /// <summary>
        /// Object fields compare by reference; the hash uses only Revision, which equal passes
        /// always share.
        /// </summary>
        public struct CountPass : IEquatable<CountPass> {
            public readonly object Grid, Inventory, LastElement, Font;
            public readonly int Revision, ItemCount, Width, ElementCount;
            public CountPass(object grid, object inventory, int revision, int itemCount,
                int width, int elementCount, object lastElement, object font) {
                Grid = grid; Inventory = inventory; Revision = revision; ItemCount = itemCount;
                Width = width; ElementCount = elementCount; LastElement = lastElement; Font = font;
            }

            public bool Equals(CountPass other) {
                return Grid == other.Grid && Inventory == other.Inventory
                    && Revision == other.Revision && ItemCount == other.ItemCount
                    && Width == other.Width && ElementCount == other.ElementCount
                    && LastElement == other.LastElement && Font == other.Font;
            }

            public override bool Equals(object obj) {
                return obj is CountPass && Equals((CountPass)obj);
            }

            public override int GetHashCode() { return Revision; }
        }

        public struct CellPass : IEquatable<CellPass> {
            public readonly object Grid, Player, Inventory, LastElement;
            public readonly object Helmet, Chest, Legs, Shoulder, Utility, Trinket,
                Right, Left, HiddenRight, HiddenLeft, Ammo;
            public readonly int Revision, ItemCount, Width, ElementCount, BagCells;
            public readonly int Flags, WornVersion, ThemeRevision, FoodSlots,
                MeadSlots, AmmoSlots;
            public readonly float ElementSpace;
            public CellPass(object grid, object player, object inventory, int revision,
                int itemCount, int width, int elementCount, object lastElement,
                float elementSpace, int bagCells, int flags, int foodSlots, int meadSlots,
                int ammoSlots, int wornVersion, int themeRevision, object helmet,
                object chest, object legs, object shoulder, object utility, object trinket,
                object right, object left, object hiddenRight, object hiddenLeft,
                object ammo) {
                Grid = grid; Player = player; Inventory = inventory; LastElement = lastElement;
                Revision = revision; ItemCount = itemCount; Width = width;
                ElementCount = elementCount; ElementSpace = elementSpace; BagCells = bagCells;
                Flags = flags; FoodSlots = foodSlots; MeadSlots = meadSlots;
                AmmoSlots = ammoSlots; WornVersion = wornVersion;
                ThemeRevision = themeRevision; Helmet = helmet; Chest = chest;
                Legs = legs; Shoulder = shoulder; Utility = utility;
                Trinket = trinket; Right = right; Left = left;
                HiddenRight = hiddenRight; HiddenLeft = hiddenLeft;
                Ammo = ammo;
            }

            /// <summary>
            /// Packs the eight switches into bits 1 to 128 in parameter order; active with
            /// storageActive gives 1 | 16 = 17.
            /// </summary>
            public static int PackFlags(bool active, bool hideWorn, bool banded,
                bool slotsActive, bool storageActive, bool equipmentPanel,
                bool packsEnabled, bool handEnabled) {
                return (active ? 1 : 0) | (hideWorn ? 2 : 0) | (banded ? 4 : 0)
                    | (slotsActive ? 8 : 0) | (storageActive ? 16 : 0)
                    | (equipmentPanel ? 32 : 0) | (packsEnabled ? 64 : 0)
                    | (handEnabled ? 128 : 0);
            }

            /// <summary>
            /// Every field takes part, including all eleven equipment references compared by
            /// identity, so a change in any one makes the passes unequal.
            /// </summary>
            public bool Equals(CellPass other) {
                return Grid == other.Grid && Player == other.Player
                    && Inventory == other.Inventory && LastElement == other.LastElement
                    && Revision == other.Revision && ItemCount == other.ItemCount
                    && Width == other.Width && ElementCount == other.ElementCount
                    && ElementSpace == other.ElementSpace && BagCells == other.BagCells
                    && Flags == other.Flags && FoodSlots == other.FoodSlots
                    && MeadSlots == other.MeadSlots && AmmoSlots == other.AmmoSlots
                    && WornVersion == other.WornVersion && ThemeRevision == other.ThemeRevision
                    && Helmet == other.Helmet && Chest == other.Chest && Legs == other.Legs
                    && Shoulder == other.Shoulder && Utility == other.Utility
                    && Trinket == other.Trinket && Right == other.Right
                    && Left == other.Left && HiddenRight == other.HiddenRight
                    && HiddenLeft == other.HiddenLeft && Ammo == other.Ammo;
            }

            public override bool Equals(object obj) {
                return obj is CellPass && Equals((CellPass)obj);
            }

            public override int GetHashCode() { return Revision; }
        }

        /// <summary>
        /// Caches the label of the last stack size so the string is rebuilt only when the size
        /// changes; -1 marks that nothing has been set yet, and its label would be empty anyway.
        /// </summary>
        public sealed class CountText {
            private int _stack = -1;
            public string Shown { get; private set; } = "";
            public void Stack(int stack) { if (_stack != stack) { _stack = stack; Shown = Count(stack); } }
            // Returns null when the caller's current string already matches the logical value.
            public string Write(string current) { return current == Shown ? null : Shown; }
        }
    }
}
