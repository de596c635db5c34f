// Stands in for the core plug-in's stack diagnostics: which stack fields keep piles of one item
// apart (quality, equipped state, custom data keys and values), written as one log line.
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Core
{
    public static class InventoryStackDiagnosticRules
    {
        // The fields on which the piles differ, e.g. "quality 1/2, data mw.a"; "" when none do.
        public static string Differences(IList<ItemDrop.ItemData> piles)
        {
            var parts = new List<string>();
            if (piles == null || piles.Count < 2) return "";
            if (piles.Select(p => p.m_quality).Distinct().Count() > 1) parts.Add("quality " + string.Join("/", piles.Select(p => p.m_quality)));
            if (piles.Select(p => p.m_equipped).Distinct().Count() > 1) parts.Add("equipped");
            var keys = piles.SelectMany(p => p.m_customData.Keys).Distinct()
                .Where(k => piles.Select(p => p.m_customData.TryGetValue(k, out var v) ? v : null).Distinct().Count() > 1).OrderBy(k => k, System.StringComparer.Ordinal);
            if (keys.Any()) parts.Add("data " + string.Join(" ", keys.Select(OneLine)));
            return string.Join(", ", parts);
        }

        // A text on one line: line breaks and tabs become spaces.
        public static string OneLine(string text) => (text ?? "").Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ');
    }
}
