/*
 * Sizes the bag grid. Width is fixed at 8 and height is clamped to 4 through 8, with up to 5
 * pocket rows added on top. Needed sizes come from occupied slot indexes through Grow, and Resolve
 * weighs them against the requested size one dimension at a time. The row key is parsed into rows
 * and pocket rows, and RowsReport builds a status line. ColumnPass and ScalePass record inputs so
 * a caller can skip recalculation when nothing changed.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Inventory
{
    public static class GridRules
    {
        public const int VanillaWidth = 8;
        public const int VanillaHeight = 4;
        /// <summary>
        /// MinWidth equals MaxWidth, so ClampWidth always returns 8.
        /// </summary>
        public const int MinWidth = 8, MaxWidth = 8;
        public const int MinHeight = 4, MaxHeight = 8;
        public const int LoadWidth = 12;
        public const int VanillaMaxRows = 9;
        public const int MaxPocketRows = 5;
        /// <summary>
        /// 8 + 5 = 13.
        /// </summary>
        public const int MaxBagRows = MaxHeight + MaxPocketRows;

        /// <summary>
        /// Adds one row and clamps: bagRows 3 gives 4, and bagRows 9 gives 8. BagHeight clamps and
        /// then removes one row, so gridRows 2 gives 3.
        /// </summary>
        public static int GridHeight(int bagRows) => ClampHeight(bagRows + 1);
        public static int BagHeight(int gridRows) => ClampHeight(gridRows) - 1;

        public static int ClampWidth(int width) => Math.Max(MinWidth, Math.Min(MaxWidth, width));
        public static int ClampHeight(int height) => Math.Max(MinHeight, Math.Min(MaxHeight, height));

        /// <summary>
        /// True for managed cells inside the width whose row is at least bagRows and below
        /// totalRows.
        /// </summary>
        public static bool ProtectsExtraCell(bool managed, int x, int y, int width, int bagRows, int totalRows) => managed && x >= 0 &&
               x < width && y >= bagRows && y < totalRows;

        public static int Needed(IEnumerable<int> slotIndexes)
        {
            int needed = 0;
            foreach (var i in slotIndexes)
                needed = Grow(needed, i);
            return needed;
        }

        /// <summary>
        /// Returns the larger of needed and slotIndex + 1, and negative indexes are ignored. For
        /// example, needed 3 with index 5 gives 6, and with index 1 stays 3. Needed over no indexes
        /// is 0.
        /// </summary>
        public static int Grow(int needed, int slotIndex)
        {
            if (slotIndex < 0 || slotIndex + 1 <= needed)
                return needed;
            return slotIndex + 1;
        }

        public static void IncludeCell(int x, int y, bool hiddenRow, ref int columns, ref int rows)
        {
            columns = Grow(columns, x);
            // A hidden row still widens the columns but adds no rows.
            if (!hiddenRow)
                rows = Grow(rows, y);
        }

        /// <summary>
        /// A slotted cell at or beyond bagRows does not raise the row need.
        /// </summary>
        public static int BagNeed(int rows, int y, bool slotted, int bagRows) =>
            slotted && y >= bagRows ? rows : Grow(rows, y);

        public static bool Over(int rows, int wanted) => rows > wanted;

        public static bool Closes(int neededRows, int wanted) => neededRows <= wanted;

        public static string RowsReport(int rows, int height, bool server,
            int pocketRows, string key, int packRows = 0)
        {
            // For example, rows 14, height 8, pocket 3 and no pack rows give BagRows 11 and spare
            // 3, which ends the line with ", 3 more than these". A null key prints "none".
            var spare = rows - BagRows(height, pocketRows) - Math.Max(0, packRows);
            return "Bag rows " + rows + ": height " + ClampHeight(height) + (server ? " (server)" : " (own)") +
                ", pocket rows " + Math.Max(0, Math.Min(MaxPocketRows, pocketRows)) +
                " (rows key " + (key ?? "none") + ")" + (packRows > 0 ? ", pack rows " + packRows : "") +
                (spare > 0 ? ", " + spare + " more than these" : "");
        }

        /// <summary>
        /// Holds the result of Resolve. When a wanted size is below the needed one, that dimension
        /// is refused and keeps the larger of current and needed. For example, current 8x4, want
        /// 8x3 and needed 8x5 give a refused height of 5 with width 8 kept.
        /// </summary>
        public struct Size
        {
            public int Width, Height;
            public bool WidthRefused, HeightRefused;
            public bool Refused => WidthRefused || HeightRefused;
        }

        /// <summary>
        /// The valid width survives an invalid height, and the valid height can still
        /// apply with the old width.
        /// </summary>
        public static Size Resolve(int currentWidth, int currentHeight, int wantWidth, int wantHeight,
            int neededWidth, int neededHeight) => new Size
            {
                WidthRefused = wantWidth < neededWidth,
                HeightRefused = wantHeight < neededHeight,
                Width = wantWidth < neededWidth ? Math.Max(currentWidth, neededWidth) : wantWidth,
                Height = wantHeight < neededHeight ? Math.Max(currentHeight, neededHeight) : wantHeight
            };

        /// <summary>
        /// Text that is unparsable, including null, gives 4. Other values clamp to 4 through 9, so
        /// "12" gives 9 and "2" gives 4.
        /// </summary>
        public static int VanillaRows(string keyValue)
        {
            int value;
            return !int.TryParse(keyValue, out value) ?
                VanillaHeight : Math.Max(VanillaHeight, Math.Min(VanillaMaxRows, value));
        }

        /// <summary>
        /// True when nothing has been applied yet, or when fewer rows or fewer pockets are asked
        /// for than were applied.
        /// </summary>
        public static bool Lowered(int applied, int asked, int appliedPockets, int pockets) =>
            applied <= 0 || asked < applied || pockets < appliedPockets;

        /// <summary>
        /// Gives 0 through 5 pocket rows; for example, "7" gives 3.
        /// </summary>
        public static int PocketRows(string keyValue) => VanillaRows(keyValue) - VanillaHeight;

        /// <summary>
        /// For example, setting 10 with pocket 7 gives 8 + 5 = 13, which is MaxBagRows.
        /// </summary>
        public static int BagRows(int setting, int pocketRows) =>
            ClampHeight(setting) + Math.Max(0, Math.Min(MaxPocketRows, pocketRows));

        /// <summary>
        /// Records the inputs of a column pass, comparing Inventory by reference. Its hash is
        /// Revision.
        /// </summary>
        public struct ColumnPass: IEquatable<ColumnPass>
        {
            public readonly object Inventory;
            public readonly int Revision, ItemCount, Width;

            public ColumnPass(object inventory, int revision, int itemCount, int width)
            {
                Inventory = inventory;
                Revision = revision;
                ItemCount = itemCount;
                Width = width;
            }

            public bool Equals(ColumnPass other) =>
                Inventory == other.Inventory && Revision == other.Revision &&
                ItemCount == other.ItemCount && Width == other.Width;
            public override bool Equals(object obj) => obj is ColumnPass pass && Equals(pass);
            public override int GetHashCode() => Revision;
        }

        /// <summary>
        /// Records the grid, element count and last element of a scale pass, comparing objects by
        /// reference. Its hash is ElementCount.
        /// </summary>
        public struct ScalePass : IEquatable<ScalePass>
        {
            public readonly object Grid, LastElement;
            public readonly int ElementCount;

            public ScalePass(object grid, int elementCount, object lastElement)
            {
                Grid = grid;
                ElementCount = elementCount;
                LastElement = lastElement;
            }

            public bool Equals(ScalePass other) =>
                Grid == other.Grid && ElementCount == other.ElementCount && LastElement == other.LastElement;
            public override bool Equals(object obj) => obj is ScalePass pass && Equals(pass);
            public override int GetHashCode() => ElementCount;
        }
    }
}
