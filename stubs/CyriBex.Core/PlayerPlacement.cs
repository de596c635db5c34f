// Stands in for the core plug-in's player-inventory placement rules: a saved record per stack,
// the saved geometry (width, native rows, bag rows), the order records are restored in, and the
// placement policy a module hands back: claimed cells (with a stack maximum and an identity under
// which claims may share a cell), reserved cells that nothing else may take, and per-record
// maximums. Plan turns the policy into a cell per record; records that find none overflow.
using System;
using System.Collections.Generic;

namespace CyriBex.Core
{
    public static class OverflowRules
    {
        // One saved stack: its cell and count, and the item it was read from.
        public sealed class Record
        {
            public int X, Y, Count;
            internal ItemDrop.ItemData Item, Staged;
        }
    }

    public enum PlayerRestorePhase
    {
        Pack,
        Backpack,
        Slot,
        Utility,
        Ordinary,
        Outside,
        Overflow,
        Bag,
        Cleanup,
    }

    public static class PlayerInventoryRules
    {
        // The saved shape of an inventory: width, the native rows and the bag rows in use.
        public sealed class Geometry
        {
            public int Width { get; }
            public int BaseRows { get; }
            public int BagRows { get; }

            public Geometry(int width, int baseRows, int bagRows)
            {
                Width = Math.Max(1, width);
                BaseRows = Math.Max(0, baseRows);
                BagRows = Math.Max(0, bagRows);
            }

            public static Geometry FromGrid(int width, int baseRows, int bagRows) => new Geometry(width, baseRows, bagRows);
        }
    }

    public sealed class PlayerPlacementRules
    {
        sealed class Claimed
        {
            public int X, Y, Maximum;
            public string Identity;
        }

        readonly Dictionary<OverflowRules.Record, Claimed> _claims = new Dictionary<OverflowRules.Record, Claimed>();
        readonly Dictionary<OverflowRules.Record, int> _maximum = new Dictionary<OverflowRules.Record, int>();
        readonly HashSet<(int, int)> _reserved = new HashSet<(int, int)>();

        public int Width { get; }
        public int Rows { get; }
        // Whether records lying in pack rows that are not available now keep their cells.
        public bool PreserveUnavailablePackRows { get; set; } = true;

        public PlayerPlacementRules(int width, int rows)
        {
            Width = Math.Max(1, width);
            Rows = Math.Max(0, rows);
        }

        public static bool BagCell(int x, int y, int width, int rows) => x >= 0 && y >= 0 && x < width && y < rows;

        // Keeps every placed record at its own cell and lets the rest fill the native rows.
        public static PlayerPlacementRules ForeignLayout(int width, int height, int nativeRows, List<OverflowRules.Record> records, Func<OverflowRules.Record, bool> placed)
        {
            var rules = new PlayerPlacementRules(width, Math.Min(height, Math.Max(1, nativeRows)));
            foreach (var record in records)
                if (placed(record) && BagCell(record.X, record.Y, width, height)) rules.Claim(record, record.X, record.Y, 0, null);
            return rules;
        }

        public void Reserve(int x, int y) => _reserved.Add((x, y));

        public void SetMaximum(OverflowRules.Record record, int maximum) => _maximum[record] = Math.Max(1, maximum);

        // The record goes to (x, y); a positive maximum caps the stack there, and records claiming
        // one cell under the same identity share it.
        public void Claim(OverflowRules.Record record, int x, int y, int maximum, string identity) =>
            _claims[record] = new Claimed { X = x, Y = y, Maximum = maximum, Identity = identity };

        internal int MaximumOf(OverflowRules.Record record)
        {
            int max = _claims.TryGetValue(record, out var c) && c.Maximum > 0 ? c.Maximum : int.MaxValue;
            return _maximum.TryGetValue(record, out var m) ? Math.Min(max, m) : max;
        }

        // A cell per record in the given order, or null when it overflows. Claims come first, then
        // records keep a free bag cell of their own, then the rest take the first free bag cell;
        // the fallback names a cell for a record nothing claimed.
        internal Dictionary<OverflowRules.Record, (int X, int Y)?> Plan(IList<OverflowRules.Record> records, Func<OverflowRules.Record, Tuple<int, int>> fallback)
        {
            var plan = new Dictionary<OverflowRules.Record, (int X, int Y)?>();
            var taken = new Dictionary<(int, int), string>();
            foreach (var record in records)
            {
                if (!_claims.TryGetValue(record, out var c)) continue;
                var cell = (c.X, c.Y);
                if (taken.TryGetValue(cell, out var holder) && (holder == null || holder != c.Identity)) continue;
                taken[cell] = c.Identity;
                plan[record] = cell;
            }
            foreach (var record in records)
            {
                if (plan.ContainsKey(record)) continue;
                var slot = fallback?.Invoke(record);
                (int, int) own = slot != null ? (slot.Item1, slot.Item2) : (record.X, record.Y);
                bool inside = slot != null || BagCell(record.X, record.Y, Width, Rows) || PreserveUnavailablePackRows && record.Y >= Rows && record.X >= 0 && record.X < Width;
                if (inside && !taken.ContainsKey(own) && !_reserved.Contains(own)) { taken[own] = null; plan[record] = own; }
            }
            foreach (var record in records)
            {
                if (plan.ContainsKey(record)) continue;
                plan[record] = null;
                for (int y = 0; y < Rows && plan[record] == null; y++)
                    for (int x = 0; x < Width; x++)
                        if (!taken.ContainsKey((x, y)) && !_reserved.Contains((x, y))) { taken[(x, y)] = null; plan[record] = (x, y); break; }
            }
            return plan;
        }
    }
}
