/*
 * Finds the grid cells whose piles grew since the last look, so they can be highlighted. Gained
 * compares two equally long snapshots and lists new or larger piles, but only when the total units
 * rose. Watch keeps the last snapshot and refills it through the caller's read callback when the
 * revision changes. It reports gains only for the same inventory seen on consecutive frames at the
 * same width.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Inventory
{
    public static class GridRevealRules
    {
        public readonly struct Cell
        {
            public readonly string Name;
            public readonly int Quality, Units;
            public Cell(string name, int quality, int units) { Name = name; Quality = quality; Units = units; }
            public bool Same(Cell other) => Name == other.Name && Quality == other.Quality;
        }

        public static long Units(IList<Cell> cells)
        {
            // Only positive units are added, and the sum is a long so many large stacks cannot
            // overflow an int.
            long total = 0;
            for (int index = 0; index < cells.Count; index++)
                if (cells[index].Units > 0)
                    total += cells[index].Units;
            return total;
        }

        /// <summary>A pile was made. Pass null when indexes cannot be compared.</summary>
        public static void Gained(IList<Cell> before, IList<Cell> after, List<int> gained)
        {
            gained.Clear();
            if (before == null || after == null || before.Count != after.Count ||
                Units(after) <= Units(before))
                return;
            // An index is listed when it holds units and is not the same name and quality as
            // before with no more units. For example, wood 5 becoming wood 8 is listed, stone 3
            // where wood stood is listed, and wood 5 becoming wood 4 is not.
            for (int index = 0; index < after.Count; index++)
                if (after[index].Units > 0 &&
                    !(before[index].Units > 0 && after[index].Same(before[index]) &&
                      after[index].Units <= before[index].Units))
                    gained.Add(index);
        }

        /// <summary>
        /// True only when frame equals lastFrame or lastFrame + 1. A skipped frame or a frame going
        /// backwards breaks continuity.
        /// </summary>
        public static bool Continues(int frame, int lastFrame) =>
            frame - lastFrame <= 1 && frame >= lastFrame;

        public sealed class Watch
        {
            /// <summary>
            /// The two lists swap roles on each pass, so their storage is reused.
            /// </summary>
            List<Cell> _cells = new List<Cell>(), _next = new List<Cell>();
            object _inventory;
            int _revision, _width, _frame;

            /// <summary>A visual diff must never combine another container with the old one.</summary>
            public void Forget()
            {
                _inventory = null;
                _cells.Clear();
                _next.Clear();
            }

            public void Pass(object inventory, int revision, int frame, int width, int elements,
                Action<List<Cell>> read, List<int> reveal)
            {
                reveal.Clear();
                // seen is false for a different inventory or a broken frame run. The new snapshot
                // is then stored without a diff.
                var seen = _inventory == inventory && GridRevealRules.Continues(frame, _frame);
                _frame = frame;
                // Here _frame has already moved on, so an unchanged revision keeps the run going
                // without rereading.
                if (seen && _revision == revision)
                    return;
                _next.Clear();
                // Filled with default cells first so read can write by index. A default cell has a
                // null name and 0 units.
                for (int index = 0; index < elements; index++)
                    _next.Add(default);
                read(_next);
                // After a width change the indexes sit at other positions, so no diff is made.
                if (seen && _width == width)
                    Gained(_cells, _next, reveal);
                var swap = _cells; _cells = _next; _next = swap;
                _inventory = inventory;
                _revision = revision;
                _width = width;
                // Leaves reveal in descending index order.
                reveal.Reverse();
            }
        }
    }
}
