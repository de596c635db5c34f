/*
 * Holds the pure rules behind the inventory grid: stack-count labels, row-major cell lookup,
 * hiding rows, projecting items from outside the bag into the grid, and picking a selectable cell
 * by a wrapping search. RevisionGate subscribes one change callback to the watched player
 * inventory and one to the watched container, and it raises integer revisions on every change or
 * swap. Callers therefore compare numbers instead of inventory contents. The pass structs record
 * the inputs of a redraw, and a caller compares a new one with the last to skip work when nothing
 * changed; their object fields are compared by reference. CountText keeps the label for the last
 * stack value and hands back text only when the field differs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Inventory
{
    public static class GridPresentationRules
    {
        public const float CountSize = 14f;
        public const float CountInset = 5f;

        /// <summary>
        /// Stacks of 1, 0 or below get no label. Other values are printed with the invariant
        /// culture, so the text does not vary with the system culture.
        /// </summary>
        public static string Count(int stack) =>
            stack <= 1 ? "" : stack.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// The index is row-major, y * width + x. For example, width 8, x 3, y 2 gives 19. With
        /// elements 19 that same cell returns -1, because the index must be below elements. y has
        /// no upper bound except through elements.
        /// </summary>
        public static int Element(int x, int y, int width, int elements)
        {
            if (x < 0 || y < 0 || width <= 0 || x >= width)
                return -1;
            int index = y * width + x;
            return index < elements ? index : -1;
        }

        /// <summary>
        /// A row is hidden only when layout is on, the row is not the first one, and equipped is
        /// true. Row 0 is always visible.
        /// </summary>
        public static bool Visible(bool layout, int row, bool equipped) =>
            !layout || row == 0 || !equipped;

        /// <summary>
        /// The row is returned unchanged, so the layout argument has no effect on the result.
        /// </summary>
        public static int DisplayRow(bool layout, int row) => row;

        /// <summary>
        /// Cells in the panel get -1 and bag cells keep their index. Beyond the bag, empty cells
        /// are dropped and occupied ones are packed right after the bag, using guests and then
        /// incrementing it. For example, with bagCells 32 and guests 0, occupied source 40 maps to
        /// 32 and occupied source 45 then maps to 33. The caller must reset guests before each
        /// pass.
        /// </summary>
        public static int ProjectCell(int source, int bagCells, bool occupied, bool inPanel, ref int guests)
        {
            if (inPanel)
                return -1;
            if (source < bagCells)
                return source;
            if (!occupied)
                return -1;
            return bagCells + guests++;
        }

        /// <summary>
        /// Adds enough rows to hold guests, rounding up. For example, bagRows 4, width 8 and guests
        /// 9 give 4 + (9 + 7) / 8 = 6. Negative guests count as zero. Width must be positive, or
        /// the division fails.
        /// </summary>
        public static int GuestRows(int bagRows, int width, int guests) =>
            bagRows + (Math.Max(0, guests) + width - 1) / width;

        /// <summary>
        /// Clamps requested into range, then walks forward, or backward when direction is negative,
        /// wrapping around. It returns the first index that visible accepts, or -1 if it accepts
        /// none. For example, count 5, requested 1 and direction -1 try 1, 0, 4, 3, 2. Adding count
        /// before the modulo keeps the candidate non-negative, since step stays below count.
        /// </summary>
        public static int SelectProjected(int requested, int count, Func<int, bool> visible, int direction = 1)
        {
            if (count <= 0)
                return -1;
            requested = Math.Max(0, Math.Min(count - 1, requested));
            for (int step = 0; step < count; step++)
            {
                int candidate = (requested + (direction < 0 ? -step : step) + count) % count;
                if (visible(candidate))
                    return candidate;
            }
            return -1;
        }

        /// <summary>
        /// Searches forward only, wrapping around. Any cell in the first row (candidate below
        /// width) is taken at once. Later cells are skipped when equipped says so. For example,
        /// width 8, height 4 and requested 40 clamp to 31, then try 31, 0, and so on.
        /// </summary>
        public static int SelectVisible(int requested, int width, int height, Func<int, bool> equipped)
        {
            int total = width * height;
            if (width <= 0 || height <= 0)
                return -1;
            requested = Math.Max(0, Math.Min(total - 1, requested));
            for (int step = 0; step < total; step++)
            {
                int candidate = (requested + step) % total;
                if (candidate >= width && equipped(candidate))
                    continue;
                return candidate;
            }
            return -1;
        }

        // Pure observer state used by the widget and exercised without Unity.
        public sealed class RevisionGate<TInventory> where TInventory: class
        {
            /// <summary>
            /// The subscribe and unsubscribe callbacks come from the caller, so the gate itself
            /// never touches an inventory type.
            /// </summary>
            readonly Action<TInventory, Action> _subscribe;
            readonly Action<TInventory, Action> _unsubscribe;
            readonly Action _onChanged;
            readonly Action _onPlayerChanged;
            TInventory _player;
            TInventory _container;

            /// <summary>
            /// Both counters start at 1. Revision rises on a change to either watched inventory,
            /// and PlayerRevision rises only on player changes and player swaps.
            /// </summary>
            public int Revision { get; private set; } = 1;
            public int PlayerRevision { get; private set; } = 1;
            public TInventory WatchedPlayer => _player;
            public TInventory WatchedContainer => _container;

            public RevisionGate(Action<TInventory, Action> subscribe, Action<TInventory, Action> unsubscribe)
            {
                _subscribe = subscribe;
                _unsubscribe = unsubscribe;
                // Both handlers are stored once, so the delegate instance passed to subscribe is
                // the same instance later passed to unsubscribe.
                _onChanged = Bump;
                _onPlayerChanged = BumpPlayer;
            }

            public void Bump() => Revision++;
            void BumpPlayer()
            {
                PlayerRevision++;
                Bump();
            }

            /// <summary>
            /// When the reference differs, unsubscribes the old player, subscribes the new one and
            /// bumps both counters. Passing the same reference changes nothing. Null means no
            /// player is watched.
            /// </summary>
            public int WatchPlayer(TInventory inventory)
            {
                if (!ReferenceEquals(inventory, _player))
                {
                    if (_player != null)
                        _unsubscribe(_player, _onPlayerChanged);
                    _player = inventory;
                    if (inventory != null)
                        _subscribe(inventory, _onPlayerChanged);
                    BumpPlayer();
                }
                return Revision;
            }

            /// <summary>
            /// Works like WatchPlayer for the container, but raises only Revision.
            /// </summary>
            public int WatchContainer(TInventory inventory)
            {
                if (!ReferenceEquals(inventory, _container))
                {
                    if (_container != null)
                        _unsubscribe(_container, _onChanged);
                    _container = inventory;
                    if (inventory != null)
                        _subscribe(inventory, _onChanged);
                    Revision++;
                }
                return Revision;
            }

            public void ClearContainer()
            {
                // With no container watched this does nothing, so repeated calls do not raise the
                // revision.
                if (_container == null)
                    return;
                _unsubscribe(_container, _onChanged);
                _container = null;
                Revision++;
            }

            public void ClearAll()
            {
                // The player's counters are bumped before the container is cleared. When neither
                // inventory is watched, the call changes nothing.
                if (_player != null)
                {
                    _unsubscribe(_player, _onPlayerChanged);
                    _player = null;
                    BumpPlayer();
                }
                ClearContainer();
            }
        }

        /// <summary>
        /// Records the inputs of a count-label pass. The object fields are typed object, so ==
        /// compares references. The hash is Revision alone, which equal passes always share.
        /// </summary>
        public struct CountPass: IEquatable<CountPass>
        {
            public readonly object Grid, Inventory, LastElement, Font;
            public readonly int Revision, ItemCount, Width, ElementCount;

            public CountPass(object grid, object inventory, int revision, int itemCount, int width,
                int elementCount, object lastElement, object font)
            {
                Grid = grid;
                Inventory = inventory;
                Revision = revision;
                ItemCount = itemCount;
                Width = width;
                ElementCount = elementCount;
                LastElement = lastElement;
                Font = font;
            }

            public bool Equals(CountPass other) =>
                Grid == other.Grid && Inventory == other.Inventory && Revision == other.Revision &&
                ItemCount == other.ItemCount && Width == other.Width && ElementCount == other.ElementCount &&
                LastElement == other.LastElement && Font == other.Font;
            public override bool Equals(object obj) => obj is CountPass pass && Equals(pass);
            public override int GetHashCode() => Revision;
        }

        /// <summary>
        /// Records the inputs of a lock pass. It can be compared only through its own Equals, and
        /// its private fields are set only by the constructor.
        /// </summary>
        internal readonly struct LockPass
        {
            internal readonly object Grid;
            readonly object _bag, _firstElement;
            readonly int _count, _width, _rows, _locks, _theme;
            readonly bool _mode;

            internal LockPass(object grid, object bag, object firstElement, int count, int width,
                int rows, int locks, int theme, bool mode)
            {
                Grid = grid; _bag = bag; _firstElement = firstElement; _count = count; _width = width;
                _rows = rows; _locks = locks; _theme = theme; _mode = mode;
            }

            internal bool Equals(LockPass other) =>
                Grid == other.Grid && _bag == other._bag && _firstElement == other._firstElement &&
                _count == other._count && _width == other._width && _rows == other._rows &&
                _locks == other._locks && _theme == other._theme && _mode == other._mode;
        }

        /// <summary>
        /// Records the inputs of a cell pass, including each equipment slot object, the packed
        /// flags and the slot counts. A change in any field makes Equals false, and ElementSpace is
        /// compared with exact float equality.
        /// </summary>
        public struct CellPass: IEquatable<CellPass>
        {
            public readonly object Grid, Player, Inventory, LastElement;
            public readonly object Helmet, Chest, Legs, Shoulder, Utility, Trinket, Right, Left, HiddenRight, HiddenLeft, Ammo;
            public readonly int Revision, ItemCount, Width, ElementCount, BagCells, Flags, WornVersion, ThemeRevision;
            public readonly int FoodSlots, MeadSlots, AmmoSlots;
            public readonly float ElementSpace;

            public CellPass(
                object grid, object player, object inventory, int revision, int itemCount, int width,
                int elementCount, object lastElement, float elementSpace, int bagCells, int flags,
                int foodSlots, int meadSlots, int ammoSlots, int wornVersion, int themeRevision,
                object helmet, object chest, object legs, object shoulder, object utility, object trinket,
                object right, object left, object hiddenRight, object hiddenLeft, object ammo)
            {
                Grid = grid;
                Player = player;
                Inventory = inventory;
                LastElement = lastElement;
                Revision = revision;
                ItemCount = itemCount;
                Width = width;
                ElementCount = elementCount;
                ElementSpace = elementSpace;
                BagCells = bagCells;
                Flags = flags;
                FoodSlots = foodSlots;
                MeadSlots = meadSlots;
                AmmoSlots = ammoSlots;
                WornVersion = wornVersion;
                ThemeRevision = themeRevision;
                Helmet = helmet;
                Chest = chest;
                Legs = legs;
                Shoulder = shoulder;
                Utility = utility;
                Trinket = trinket;
                Right = right;
                Left = left;
                HiddenRight = hiddenRight;
                HiddenLeft = hiddenLeft;
                Ammo = ammo;
            }

            /// <summary>
            /// Each option sets one bit, from active = 1 to handEnabled = 128. For example, active
            /// plus banded packs to 5.
            /// </summary>
            public static int PackFlags(bool active, bool hideWorn, bool banded, bool slotsActive,
                bool storageActive, bool equipmentPanel, bool packsEnabled, bool handEnabled) =>
                (active ? 1 : 0) | (hideWorn ? 2 : 0) | (banded ? 4 : 0) | (slotsActive ? 8 : 0) |
                (storageActive ? 16 : 0) | (equipmentPanel ? 32 : 0) | (packsEnabled ? 64 : 0) |
                (handEnabled ? 128 : 0);

            public bool Equals(CellPass other) =>
                Grid == other.Grid && Player == other.Player && Inventory == other.Inventory &&
                LastElement == other.LastElement && Revision == other.Revision &&
                ItemCount == other.ItemCount && Width == other.Width && ElementCount == other.ElementCount &&
                ElementSpace == other.ElementSpace && BagCells == other.BagCells && Flags == other.Flags &&
                FoodSlots == other.FoodSlots && MeadSlots == other.MeadSlots && AmmoSlots == other.AmmoSlots &&
                WornVersion == other.WornVersion && ThemeRevision == other.ThemeRevision &&
                Helmet == other.Helmet && Chest == other.Chest && Legs == other.Legs &&
                Shoulder == other.Shoulder && Utility == other.Utility && Trinket == other.Trinket &&
                Right == other.Right && Left == other.Left && HiddenRight == other.HiddenRight &&
                HiddenLeft == other.HiddenLeft && Ammo == other.Ammo;
            public override bool Equals(object obj) => obj is CellPass pass && Equals(pass);
            public override int GetHashCode() => Revision;
        }

        /// <summary>A cell's count, so the caller writes the text only when it has to.</summary>
        public sealed class CountText
        {
            /// <summary>
            /// Starts at -1. Count(-1) is also empty, so the initial Shown already matches it.
            /// </summary>
            int _stack = -1;
            public string Shown { get; private set; } = "";

            public void Stack(int stack)
            {
                // Count runs again only when the stack value changes.
                if (_stack == stack)
                    return;
                _stack = stack;
                Shown = GridPresentationRules.Count(stack);
            }

            /// <returns>the text to write onto the field, or null when it already shows it</returns>
            public string Write(string current) => current == Shown ? null : Shown;
        }
    }
}
