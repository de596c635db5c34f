/*
 * Works out stack limits. StackRules scales a native maximum by a whole factor capped at 65535 and
 * divides unit weight by that factor. StackTableRules validates rows of a per-item stack table,
 * indexes them by item name, compares indexes, and lets a listed limit replace the scaled one.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;

namespace CyriBex.Inventory {
  // Stack sizes scale by a whole factor and stay within UInt16 range.
  public static class StackRules {
    /// <summary>
    /// NaN gives 2; other values round to even and clamp to 1..10, so 2.5 gives 2 and 14 gives 10.
    /// </summary>
    public static int Factor(float value) { return float.IsNaN(value) ? 2 : Math.Max(1, Math.Min(10, (int)Math.Round(value))); }
    public static int Maximum(int original, int factor) {
      // Long math avoids overflow: 50 times 3 gives 150, and 40000 times 2 caps at 65535; items
      // with a limit of 1 or less keep it.
      return original > 1 ? (int)Math.Min(65535L, (long)original * factor) : original;
    }
    public static float Weight(float original, int maximum, int factor) { return maximum > 1 ? original / factor : original; }
  }

  public struct StackRow { public string Item; public int Stack; }

  public static class StackTableRules {
    public const string Module = "inventory", Name = "stacks";
    public const int MaxName = 64, MaxStack = 9999, MaxRows = 1024;

    public static bool Read(Dictionary<string, object> fields, out StackRow row, out string error) {
      row = default(StackRow);
      string item;
      if (!BulkTableRules.TryText(fields, "item", MaxName, out item) || item.Trim().Length == 0) { error = "item is missing"; return false; }
      item = item.Trim();
      if (CoinRules.IsCoin(item, null)) { error = "coins keep their own limit"; return false; }
      if (KeyRingRules.IsGameKey(item)) { error = "keys keep their own limit"; return false; }
      int stack;
      if (!BulkTableRules.TryWhole(fields, "stack", 1, MaxStack, out stack)) { error = "stack must be 1 to " + MaxStack; return false; }
      row = new StackRow { Item = item, Stack = stack };
      error = null;
      return true;
    }

    public static Dictionary<string, int> Index(IReadOnlyList<StackRow> rows) {
      var result = new Dictionary<string, int>(StringComparer.Ordinal);
      if (rows == null) return result;
      // Later rows for the same item overwrite earlier ones, and stacks above MaxStack are capped.
      for (int i = 0; i < rows.Count; i++) if (!string.IsNullOrEmpty(rows[i].Item) && rows[i].Stack >= 1) result[rows[i].Item] = Math.Min(MaxStack, rows[i].Stack);
      return result;
    }

    public static bool Same(Dictionary<string, int> a, Dictionary<string, int> b) {
      // The comparison ignores key order; a null argument on either side, even on both, counts as
      // different.
      if (a == null || b == null || a.Count != b.Count) return false;
      foreach (var pair in a) {
        int other;
        if (!b.TryGetValue(pair.Key, out other) || other != pair.Value) return false;
      }
      return true;
    }

    public static int Maximum(int native, int factor, int listed) {
      // A listed value applies only to items that already stack: native 1 with listed 20 stays 1
      // through StackRules.Maximum.
      return native > 1 && listed >= 1 ? Math.Min(MaxStack, listed) : StackRules.Maximum(native, factor);
    }
  }
}
