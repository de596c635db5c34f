/*
 * Prepares item lists for a preview laid out in columns of ten rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Inventory
{
    public static class PreviewRules
    {
        public const int RowsPerColumn = 10;
        public struct Entry
        {
            public string Name;
            public long Count;
            public Entry(string name, long count) { Name = name; Count = count; }
        }

        public static Entry[] Merge(IEnumerable<Entry> items)
        {
            // Drops non-positive counts and empty names, sums the counts for each exact name, and
            // sorts ignoring case.
            return items
                .Where(i => i.Count > 0 && !string.IsNullOrEmpty(i.Name))
                .GroupBy(i => i.Name, StringComparer.CurrentCulture)
                .Select(g => new Entry(g.Key, g.Sum(i => i.Count)))
                .OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Rounds up, with a minimum of one: 0 or 10 items give 1 column, and 11 give 2.
        /// </summary>
        public static int Columns(int count) =>
            Math.Max(1, (Math.Max(0, count) + RowsPerColumn - 1) / RowsPerColumn);

        /// <summary>
        /// Swaps angle brackets for look-alike characters so a name cannot form a rich-text tag.
        /// </summary>
        public static string Escape(string name) =>
            (name ?? "").Replace("<", "‹").Replace(">", "›");
    }
}
