/*
 * Parses and indexes the per-chest size table. Each row names a chest covered by the size
 * settings, with a width and height inside the slider ranges, and a listed size replaces the
 * slider value for that chest.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;

namespace CyriBex.Inventory;

public static class ChestSizeTableRules
{
    public const string Module = "inventory";
    public const string Name = "chests";
    public const int MaxName = 64;
    public const int MaxRows = 64;

    /// <summary>
    /// The chest name is read with the MaxName limit, trimmed, and must be non-empty and one of the
    /// sized prefabs. Width and height must be whole numbers inside the slider bounds. On failure,
    /// row stays default and error gives the reason.
    /// </summary>
    public static bool Read(Dictionary<string, object> fields, out ChestSizeRow row, out string error)
    {
        row = default;
        if (!BulkTableRules.TryText(fields, "chest", MaxName, out var chest) || chest.Trim().Length == 0) { error = "chest is missing"; return false; }
        chest = chest.Trim();
        if (!ChestSizeRules.Sized(chest)) { error = "chest is not one the size settings cover"; return false; }
        if (!BulkTableRules.TryWhole(fields, "width", ChestSizeRules.MinColumns, ChestSizeRules.MaxColumns, out var width))
        { error = $"width must be {ChestSizeRules.MinColumns} to {ChestSizeRules.MaxColumns}"; return false; }
        if (!BulkTableRules.TryWhole(fields, "height", ChestSizeRules.MinRows, ChestSizeRules.MaxRows, out var height))
        { error = $"height must be {ChestSizeRules.MinRows} to {ChestSizeRules.MaxRows}"; return false; }
        row = new ChestSizeRow { Chest = chest, Width = width, Height = height };
        error = null;
        return true;
    }

    /// <summary>
    /// Builds an ordinal, case-sensitive lookup. A null list gives an empty index, unsized names
    /// are skipped, and a later row for the same chest replaces an earlier one.
    /// </summary>
    public static Dictionary<string, ChestSizeRow> Index(IReadOnlyList<ChestSizeRow> rows)
    {
        var index = new Dictionary<string, ChestSizeRow>(StringComparer.Ordinal);
        if (rows != null)
            for (int i = 0; i < rows.Count; i++)
                if (!string.IsNullOrEmpty(rows[i].Chest) && ChestSizeRules.Sized(rows[i].Chest)) index[rows[i].Chest] = rows[i];
        return index;
    }

    /// <summary>
    /// Compares only width and height per chest; a null on either side counts as different.
    /// </summary>
    public static bool Same(Dictionary<string, ChestSizeRow> a, Dictionary<string, ChestSizeRow> b)
    {
        if (a == null || b == null || a.Count != b.Count) return false;
        foreach (var pair in a)
            if (!b.TryGetValue(pair.Key, out var other) || other.Width != pair.Value.Width || other.Height != pair.Value.Height) return false;
        return true;
    }

    /// <summary>
    /// A listed size below 1, as for an unlisted chest, falls back to the setting.
    /// </summary>
    public static int Columns(int nativeColumns, int setting, int listed)
        => ChestSizeRules.RequestedColumns(nativeColumns, listed >= 1 ? listed : setting);

    public static int Rows(int nativeRows, int setting, int listed)
        => ChestSizeRules.RequestedRows(nativeRows, listed >= 1 ? listed : setting);

    /// <summary>
    /// Only a registered table on a client that does not own the world has to wait for the server's
    /// copy.
    /// </summary>
    public static bool Ready(bool registered, bool ownsWorld, bool fromServer) => !registered || ownsWorld || fromServer;
}
