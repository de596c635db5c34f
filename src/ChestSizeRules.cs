/*
 * Holds the size policy as pure functions over plain numbers and prefab names: which chests are
 * sized, the bounds, migration of old settings, and how requested, stored and occupied sizes
 * combine into the size a chest gets.
 */
using System;
using CyriBex.Core;

namespace CyriBex.Inventory;

/// <summary>Pure chest-size policy, deliberately independent of client settings and ZDOs.</summary>
public static class ChestSizeRules
{
    public const int MaxSavedRows = 256;
    public const int MinColumns = 3, MaxColumns = 8;
    public const int MinRows = 2, MaxRows = 8;
    public static int ClampColumns(int columns) => Math.Max(MinColumns, Math.Min(MaxColumns, columns));
    public static int ClampRows(int rows) => Math.Max(MinRows, Math.Min(MaxRows, rows));
    /// <summary>
    /// Old column values map so that 3 or less gives 3, 4 gives 6, and 5 or more gives 7.
    /// </summary>
    public static int MigratedColumns(int old) => old <= 3 ? MinColumns : 5 + Math.Min(5, old) - 3;
    public static int MigratedHeight(int old) => Math.Max(2, Math.Min(6, old));
    public static int MigratedRows(string preset) => preset switch
    {
        "Largest" => 6,
        "Larger" => 4,
        _ => MinRows,
    };
    public static int RequestedColumns(int nativeColumns, int columns) => Math.Max(nativeColumns, ClampColumns(columns));
    public static int RequestedRows(int nativeRows, int rows) => Math.Max(nativeRows, ClampRows(rows));
    /// <summary>
    /// An empty chest takes the request as it is. Otherwise the width is the largest of the
    /// request, the occupied columns and, unless shrinking, the previous width. For example,
    /// request 3, previous 5 and occupied 4 give 5, or 4 with shrink.
    /// </summary>
    public static int Columns(int requested, int previous, int count, int occupied, bool shrink = false)
    {
        if (count == 0) return requested;
        return Math.Max(requested, Math.Max(shrink ? 0 : previous, occupied));
    }

    /// <summary>Only player-built storage.</summary>
    public static bool Eligible(string prefab, long creator, bool hasDefaultLoot)
        => creator != 0 && !hasDefaultLoot && Sized(prefab);

    /// <summary>The settings' own scope, without requiring a world's ZNet state: the size table reads it outside a game session.</summary>
    public static bool Sized(string prefab) => prefab switch
    {
        "piece_chest_wood" or "piece_chest" or "piece_chest_blackmetal" or "piece_chest_private"
            or "piece_chest_barrel" or "piece_chest_grausten" or "piece_chest_warderobe" => true,
        _ => false,
    };

    /// <summary>A chest cannot shrink below its saved content.</summary>
    public static int PublishedRows(int nativeRows, int storedRows, int occupiedRows)
        => Math.Max(occupiedRows, Math.Max(nativeRows, Math.Min(MaxSavedRows, storedRows)));

    /// <summary>
    /// Data counts as current when the chest shows the ZDO's stored revision, or when its owner has
    /// it in use.
    /// </summary>
    public static bool Current(bool showsStoredRevision, bool inUse, bool owner) => showsStoredRevision || (inUse && owner);

    /// <summary>
    /// Needs a loaded chest owned here; beyond that, single player, the server, or a known server
    /// value is enough.
    /// </summary>
    public static bool CanPublish(bool loaded, bool owner, bool server, bool serverHasValue, bool singlePlayer = false)
        => loaded && owner && (singlePlayer || server || serverHasValue);

    /// <summary>
    /// Apart from the occupied rows, the chest also needs enough rows to hold every item at the
    /// given width: 10 items in 4 columns need (10 + 3) / 4 = 3 rows.
    /// </summary>
    public static int Rows(int columns, int requested, int previous, int count, int occupiedRows, bool shrink = false)
    {
        if (count == 0) return requested;
        return Math.Max(Math.Max(requested, shrink ? 0 : previous), Math.Max(occupiedRows, (count + columns - 1) / columns));
    }
}
