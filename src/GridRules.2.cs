/*
 * Sets the inventory grid's size rules: width fixed at 8, height held between 4 and 8 rows, with
 * the grid one row taller than the bag. Needed and Grow turn occupied slot indexes into the size
 * the slots require, and Resolve weighs a requested size against it, refusing any dimension
 * smaller than that need. TotalRows chooses between a stored setting and the game's row count by
 * way of a saved key. The two pass structs are equality snapshots of column and scale inputs.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Inventory {
    public static class GridRules {
        public const int VanillaWidth = 8;
        public const int VanillaHeight = 4;

        /// <summary>
        /// Minimum and maximum are equal, so ClampWidth returns 8 whatever it is given.
        /// </summary>
        public const int MinWidth = 8;
        public const int MaxWidth = 8;

        // Four rows is the vanilla shape.
        public const int MinHeight = 4;
        public const int MaxHeight = 8;

        public const int LoadWidth = 12;

        /// <summary>
        /// The grid is one row taller than the bag and held to 4..8 rows: 3 bag rows give 4, and 10
        /// give 8. BagHeight goes the other way, so bag heights land between 3 and 7.
        /// </summary>
        public static int GridHeight(int bagRows) {
            return ClampHeight(bagRows + 1);
        }

        public static int BagHeight(int gridRows) {
            return ClampHeight(gridRows) - 1;
        }

        public static int ClampWidth(int width) {
            return Math.Max(MinWidth, Math.Min(MaxWidth, width));
        }

        public static int ClampHeight(int height) {
            return Math.Max(MinHeight, Math.Min(MaxHeight, height));
        }

        /// <summary>
        /// True only for managed cells inside the width whose row lies at or past bagRows and
        /// before totalRows.
        /// </summary>
        public static bool ProtectsExtraCell(bool managed, int x, int y, int width, int bagRows, int totalRows) {
            return managed && x >= 0 && x < width && y >= bagRows && y < totalRows;
        }

        // One past the largest slot index.
        public static int Needed(IEnumerable<int> slotIndexes) {
            int needed = 0;

            foreach (int s in slotIndexes)
                needed = Grow(needed, s);

            return needed;
        }

        /// <summary>
        /// Raises needed to one past a non-negative index; negative indexes leave it alone, so
        /// Needed over {0, 5, 2} gives 6 and over an empty list gives 0.
        /// </summary>
        public static int Grow(int needed, int slotIndex) {
            return slotIndex >= 0 && slotIndex + 1 > needed ? slotIndex + 1 : needed;
        }

        // x grows columns; y grows rows unless the row is hidden.
        public static void IncludeCell(int x, int y, bool hiddenRow, ref int columns, ref int rows) {
            columns = Grow(columns, x);
            if (!hiddenRow) rows = Grow(rows, y);
        }

        public struct Size {
            public int Width;
            public int Height;
            public bool WidthRefused;
            public bool HeightRefused;
            public bool Refused { get { return WidthRefused || HeightRefused; } }
        }

        // A refused dimension keeps the larger of the current size and what
        // the slots need.
        public static Size Resolve(int currentWidth, int currentHeight,
            int wantWidth, int wantHeight, int neededWidth, int neededHeight) {
            // Example: current 8x5, wanted 8x4 and slots needing 8x6 refuse the height and keep 6
            // rows, while the wanted width of 8 is accepted.
            var s = new Size();

            s.WidthRefused = wantWidth < neededWidth;
            s.HeightRefused = wantHeight < neededHeight;

            s.Width = s.WidthRefused ? Math.Max(currentWidth, neededWidth) : wantWidth;
            s.Height = s.HeightRefused ? Math.Max(currentHeight, neededHeight) : wantHeight;

            return s;
        }

        /// <summary>
        /// Falls back to 4 when the key does not parse, otherwise clamps to 4..9, a range one row
        /// wider than ClampHeight.
        /// </summary>
        public static int VanillaRows(string keyValue) {
            int rows;
            if (!int.TryParse(keyValue, out rows)) return VanillaHeight;

            return Math.Max(4, Math.Min(9, rows));
        }

        public static int TotalRows(int setting, string savedKey, int gameRows) {
            int remembered;

            // While the saved key still matches the game's rows the setting
            // applies; otherwise the game's rows are the baseline again.
            if (int.TryParse(savedKey, out remembered) && remembered == gameRows)
                return ClampHeight(setting);

            // With a setting of 6 and 5 game rows, a saved key of "5" yields 6, while "4" or an
            // unparseable key yields 5.
            return ClampHeight(gameRows);
        }

        /// <summary>
        /// Hashing by Revision alone stays consistent with Equals, since equal passes share it.
        /// </summary>
        public struct ColumnPass : IEquatable<ColumnPass> {
            public readonly object Inventory;
            public readonly int Revision, ItemCount, Width;
            public ColumnPass(object inventory, int revision, int itemCount, int width) {
                Inventory = inventory; Revision = revision;
                ItemCount = itemCount; Width = width;
            }

            public bool Equals(ColumnPass other) {
                return Inventory == other.Inventory && Revision == other.Revision
                    && ItemCount == other.ItemCount && Width == other.Width;
            }

            public override bool Equals(object obj) {
                return obj is ColumnPass && Equals((ColumnPass)obj);
            }

            public override int GetHashCode() { return Revision; }
        }

        // One geometry snapshot; the guard collapses every unchanged
        // per-frame callback.
        public struct ScalePass : IEquatable<ScalePass> {
            public readonly object Grid, LastElement;
            public readonly int ElementCount;

            public ScalePass(object grid, int elementCount, object lastElement) {
                Grid = grid;
                ElementCount = elementCount;
                LastElement = lastElement;
            }

            public bool Equals(ScalePass other) {
                return Grid == other.Grid && ElementCount == other.ElementCount
                    && LastElement == other.LastElement;
            }

            public override bool Equals(object obj) {
                return obj is ScalePass && Equals((ScalePass)obj);
            }

            public override int GetHashCode() { return ElementCount; }
        }
    }
}
