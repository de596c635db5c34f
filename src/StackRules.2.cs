using CyriBex.Core;
using System;
namespace CyriBex.Inventory;

/// <summary>
/// Reading and indexing of the per-item stack-limit table.
/// </summary>
public static class StackTableRules
{
	/// <summary>Module the stack table belongs to.</summary>
	public const string Module = "inventory";

	/// <summary>Stack-limit table file name.</summary>
	public const string Name = "stacks";
	public const int MaxName = 64;
	/// <summary>Largest stack a table may set.</summary>
	public const int MaxStack = 9999;
	public const int MaxRows = 1024;

	/// <summary>Reads one row: the exact item name, and a stack in one through 9999. Coins and keys are refused.</summary>
	public static bool Read(System.Collections.Generic.Dictionary<string, object> fields, out StackRow row, out string? error)
	{
		row = default;
		// A name that is only whitespace counts as missing.
		if (!BulkTableRules.TryText(fields, "item", MaxName, out var item) || item!.Trim().Length == 0) { error = "item is missing"; return false; }
		item = item.Trim();
		// Coin and key checks run on the trimmed name, so padding does not get a coin or key past
		// them.
		if (CoinRules.IsCoin(item, null)) { error = "coins keep their own limit"; return false; }
		if (KeyRingRules.IsGameKey(item)) { error = "keys keep their own limit"; return false; }
		if (!BulkTableRules.TryWhole(fields, "stack", 1, MaxStack, out int stack))
			{ error = "stack must be 1 to " + MaxStack; return false; }
		row = new StackRow { Item = item, Stack = stack };
		error = null;
		return true;
	}

	/// <summary>Builds an item-to-stack lookup from the table rows, capped to <see cref="MaxStack"/>.</summary>
	public static System.Collections.Generic.Dictionary<string, int> Index(System.Collections.Generic.IReadOnlyList<StackRow>? rows)
	{
		var index = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
		if (rows == null) return index;
		for (int i = 0; i < rows.Count; i++)
			if (!string.IsNullOrEmpty(rows[i].Item) && rows[i].Stack >= 1)
				index[rows[i].Item] = Math.Min(MaxStack, rows[i].Stack);
		return index;
	}

	/// <summary>True when both lookup tables have the same items with the same stacks.</summary>
	public static bool Same(System.Collections.Generic.Dictionary<string, int>? a, System.Collections.Generic.Dictionary<string, int>? b)
	{
		// Two null tables are not the same, so a missing table always reads as changed.
		if (a == null || b == null || a.Count != b.Count) return false;
		foreach (var pair in a)
			if (!b.TryGetValue(pair.Key, out int total) || total != pair.Value) return false;
		return true;
	}

	/// <summary>The stack a stackable item gets: the listed limit when a row supplies one, else the multiplied native limit.</summary>
	public static int Maximum(int native, int factor, int listed)
	{
		// Items that do not stack keep their limit even when the table lists them.
		if (native <= 1) return native;
		// Example: native 50, factor 3 and no row gives 150; a row of 20 gives 20, even though
		// that is below native.
		return listed >= 1 ? Math.Min(MaxStack, listed) : StackRules.Maximum(native, factor);
	}
}

/// <summary>
/// Arithmetic for the configurable pile-height multiplier.
/// </summary>
public static class StackRules
{
	/// <summary>Rounds the configured number and clamps it to one through ten; a non-number gives 2.</summary>
	public static int Factor(float value)
	{
		// Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
		if (float.IsNaN(value)) return 2;
		return Math.Max(1, Math.Min(10, (int)Math.Round(value)));
	}

	/// <summary>The native stack maximum times the factor, capped at 65535; items that do not stack stay unchanged.</summary>
	public static int Maximum(int original, int factor)
		=> original > 1 ? (int)Math.Min((long)ushort.MaxValue, (long)original * factor) : original;

	/// <summary>The per-item weight, divided by the factor for stackable items.</summary>
	public static float Weight(float original, int maximum, int factor)
		=> maximum > 1 ? original / factor : original;
}
