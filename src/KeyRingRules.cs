/*
 * Pure helpers behind the key ring. They cover the seen-kinds record, stored as a comma-joined
 * string in the player's custom data, the order of panel cells, the grid's row count, and a
 * tooltip cache. Reading and writing the record both drop blanks and duplicates, so a record
 * survives a round trip unchanged. TipCache rebuilds its text only when the key set or the
 * language revision changes.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Inventory
{
    public static class KeyRingRules
    {
        public const string SeenKey = "CyriBex.KeysSeen";
        public const int KeyStack = 10;
        /// <summary>
        /// Must match the four grid columns set in KeyRingPanel.Toggle, since Rows divides by it.
        /// </summary>
        public const int Columns = 4;

        // The vanilla door keys.
        public static readonly string[] GameKeys =
        {
            "CryptKey", "HildirKey_forestcrypt", "HildirKey_mountaincave",
            "HildirKey_plainsfortress", "DvergrKey", "BloodGoldKey"
        };

        public static bool IsGameKey(string prefab)
        {
            return prefab != null && System.Array.IndexOf(GameKeys, prefab) >= 0;
        }

        /// <summary>
        /// A missing or empty record gives an empty list. For example, "A,,B,A" gives A, B.
        /// </summary>
        public static List<string> ParseSeen(string record)
        {
            var kinds = new List<string>();
            if (string.IsNullOrEmpty(record)) return kinds;
            foreach (var k in record.Split(','))
                if (k.Length > 0 && !kinds.Contains(k)) kinds.Add(k);
            return kinds;
        }

        /// <summary>
        /// Names containing a comma are dropped, because ParseSeen would split them into two kinds
        /// when reading the record back.
        /// </summary>
        public static string FormatSeen(IEnumerable<string> seen)
        {
            var kept = new List<string>();
            foreach (var k in seen)
                if (!string.IsNullOrEmpty(k) && k.IndexOf(',') < 0 && !kept.Contains(k)) kept.Add(k);
            return string.Join(",", kept.ToArray());
        }

        /// <summary>Kinds held now that the record has not seen. A player with no record yet
        /// gets none, so new kinds only count once a record exists.</summary>
        public static List<string> NewKinds(IEnumerable<string> held, IList<string> seen, bool hasRecord)
        {
            var fresh = new List<string>();
            if (!hasRecord) return fresh;
            foreach (var k in held)
                if (!string.IsNullOrEmpty(k) && !seen.Contains(k) && !fresh.Contains(k)) fresh.Add(k);
            return fresh;
        }

        /// <summary>Seen kinds first (so the layout is stable), then anything held that was
        /// never recorded.</summary>
        public static List<string> Cells(IEnumerable<string> seen, IEnumerable<string> held)
        {
            var cells = new List<string>();
            foreach (var k in seen) if (!string.IsNullOrEmpty(k) && !cells.Contains(k)) cells.Add(k);
            foreach (var k in held) if (!string.IsNullOrEmpty(k) && !cells.Contains(k)) cells.Add(k);
            return cells;
        }

        /// <summary>
        /// Ceiling division with a floor of one row: 0 cells give 1 row, 4 give 1, and 5 give 2.
        /// </summary>
        public static int Rows(int cells)
        {
            return System.Math.Max(1, (cells + Columns - 1) / Columns);
        }

        /// <summary>
        /// Holds the current kind-to-(name, count) map and a spare map that each SetKeys refills.
        /// The two are swapped on a change, so neither is reallocated.
        /// </summary>
        internal sealed class TipCache
        {
            Dictionary<string, KeyValuePair<string, int>> _keys = new Dictionary<string, KeyValuePair<string, int>>();
            Dictionary<string, KeyValuePair<string, int>> _next = new Dictionary<string, KeyValuePair<string, int>>();
            string _tip;
            int _languageRevision;

            internal void SetKeys(IEnumerable<KeyValuePair<string, KeyValuePair<string, int>>> keys)
            {
                _next.Clear();
                // Duplicate kinds are merged: the first name is kept and the counts add, so stacks
                // of 1 and 2 give a count of 3.
                foreach (var key in keys)
                {
                    KeyValuePair<string, int> found;
                    if (_next.TryGetValue(key.Key, out found))
                        _next[key.Key] = new KeyValuePair<string, int>(found.Key, found.Value + key.Value.Value);
                    else
                        _next.Add(key.Key, key.Value);
                }

                // Same size, with every kind mapping to an equal name and count, means nothing
                // changed, so the cached tip stays valid.
                if (_next.Count == _keys.Count)
                {
                    var same = true;
                    foreach (var key in _next)
                    {
                        KeyValuePair<string, int> found;
                        if (!_keys.TryGetValue(key.Key, out found) || !found.Equals(key.Value))
                        {
                            same = false;
                            break;
                        }
                    }
                    if (same) return;
                }

                var old = _keys;
                _keys = _next;
                _next = old;
                // Clearing the tip makes the next Read rebuild it from the new map.
                _tip = null;
            }

            /// <summary>
            /// Each line is the localized name, followed by " ×n" only when the count is above 1.
            /// The lines are sorted and joined with newlines.
            /// </summary>
            internal string Read(int languageRevision, Func<string, string> localize)
            {
                if (_tip == null || _languageRevision != languageRevision)
                {
                    _languageRevision = languageRevision;
                    var visible = new List<string>();
                    foreach (var key in _keys.Values)
                        visible.Add(localize(key.Key) + (key.Value > 1 ? " ×" + key.Value : ""));
                    visible.Sort(delegate(string left, string right) { return string.Compare(left, right); });
                    _tip = string.Join("\n", visible.ToArray());
                }
                return _tip;
            }
        }
    }
}
