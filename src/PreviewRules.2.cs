using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Inventory
{
    /// <summary>
    /// Rules for the hover-preview card.
    /// </summary>
    public static class PreviewRules
    {
        /// <summary>
        /// Rows per column. Below this a stack stays in one column; above it, the stack grows a second
        /// column instead of a longer one.
        /// </summary>
        public const int RowsPerColumn = 10;

        /// <summary>
        /// Joinable entries merged and ordered: the items may repeat one name more than once; the card must
        /// add those, and its order has to stay readable when two names differ only by case. Empty or unnamed
        /// entries count for nothing and never print a row.
        /// </summary>
        public static Entry[] Merge(IEnumerable<Entry> items)
        {
            // GroupBy under CurrentCulture, the sort by CurrentCultureIgnoreCase. Ordinal would put every
            // capital letter first ("Wood" above "folk").
            return items
                .Where(i => i.Count > 0 && !string.IsNullOrEmpty(i.Name))
                .GroupBy(i => i.Name, StringComparer.CurrentCulture)
                .Select(g => new Entry(g.Key, g.Sum(i => i.Count)))
                .OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
        }

        /// <summary>How many columns a stack of this many entries needs; at least one, so an empty card is no
        /// narrower than its own title.</summary>
        public static int Columns(int count)
        {
            // Example: 0 gives 1, 10 gives 1, 11 gives 2, 25 gives 3; a negative count counts as
            // 0.
            return Math.Max(1, (Math.Max(0, count) + RowsPerColumn - 1) / RowsPerColumn);
        }

        /// <summary>
        /// Keeps angle brackets in a name from being read as rich-text tags.
        /// </summary>
        public static string Escape(string name)
        {
            // A null name becomes an empty string rather than throwing.
            return (name ?? "").Replace("<", "‹").Replace(">", "›");
        }

        /// <summary>
        /// One row of the card: a display name and its count.
        /// </summary>
        public struct Entry
        {
            public string Name;
            /// <summary>
            /// Long, so summing many int stacks of one name cannot overflow an int.
            /// </summary>
            public long Count;
            public Entry(string name, long count) { Name = name; Count = count; }
        }
    }
}
