namespace CyriBex.Inventory;

using System;
using System.Collections.Generic;

// Row rules for a worn backpack: a worn bag may not leave while its rows' items have no free cell
// in the grid that remains.
public static class BackpackRules {
    public const string RowsKey = "mw.inventory.packrows";
    /// <summary>
    /// Pack rows clamp to 0..3. Setting 4 with packRows 5 gives 7.
    /// </summary>
    public static int WantedRows(int setting, int packRows) => setting + ClampRows(packRows);

    // An unset value and garbage alike read as zero, then clamp with the worn bag's own rows.
    public static int LoadRows(string saved, int wornRows) =>
        Math.Max(ClampRows(int.TryParse(saved, out var n) ? n : 0), ClampRows(wornRows));

    // The extra pack rows to store; zero is stored as nothing.
    public static string SavedRows(int bagRows, int setting) {
        // bagRows 6 with setting 4 gives "2". bagRows 3 with setting 4 gives null, and the key is
        // removed.
        var rows = ClampRows(bagRows - setting);
        return rows <= 0 ? null : rows.ToString();
    }

    public struct Cell { public int X, Y; public Cell(int x, int y) { X = x; Y = y; } }

    // Items beyond keepRows must find room among the free cells of width × keepRows.
    public static bool Fits(IList<Cell> bagItems, int width, int keepRows, int skip = -1, int reserve = 0) {
        // Reserved cells count as already needed.
        var used = reserve;
        var streded = 0;
        for (var i = 0; i < bagItems.Count; i++) {
            // Every item in a dropped row needs a free cell, except the skipped one.
            if (bagItems[i].Y >= keepRows) { if (i != skip) used++; continue; }
            // Items left in kept rows occupy cells, but those with X at or beyond width do not.
            if (i != skip && bagItems[i].X < width) streded++;
        }
        // With width 8, keepRows 2, 10 items kept and 3 dropped: 3 <= 16 - 10, so it fits.
        return used <= Math.Max(0, width * keepRows - streded);
    }

    // Dying never refuses, so the bag can drop with the rest.
    public static bool Refuses(bool worn, bool dying, bool fits) => worn && !dying && !fits;

    // Items beyond keepRows move, ordered by row then column, to the first empty cell; where none
    // is left the plan keeps enough rows to hold them.
    static long At(int x, int y) => ((long)y << 16) | (uint)(x & 0xFFFF);
    public static Plan Drain(IList<Cell> bagItems, int width, int haveRows, int keepRows) {
        var plan = new Plan { X = new int[bagItems.Count], Y = new int[bagItems.Count], Rows = Math.Min(haveRows, keepRows) };
        var taken = new HashSet<long>();
        var pending = new List<int>();
        for (var i = 0; i < bagItems.Count; i++) {
            plan.X[i] = bagItems[i].X; plan.Y[i] = bagItems[i].Y; taken.Add(At(bagItems[i].X, bagItems[i].Y));
            if (bagItems[i].Y >= keepRows) pending.Add(i);
        }
        // Fills top rows first, left to right, so the order of moves is stable.
        pending.Sort((a, b) => bagItems[a].Y != bagItems[b].Y ? bagItems[a].Y.CompareTo(bagItems[b].Y) : bagItems[a].X.CompareTo(bagItems[b].X));
        foreach (var i in pending)
            if (InventoryActionRules.FirstEmpty(width, keepRows, (cx, cy) => taken.Contains(At(cx, cy)), out var x, out var y)) {
                plan.X[i] = x; plan.Y[i] = y; plan.Changed = true; taken.Add(At(x, y));
            } else plan.Rows = Math.Max(plan.Rows, bagItems[i].Y + 1);
        return plan;
    }

    // After a refused reduction the setting falls back no lower than what the resolved rows allow.
    public static int SettingAfterRefusal(int applied, int asked, int resolvedRows, int packRows) {
        // Raises and equal values pass through. Applied 5, asked 2, resolved 6, pack 3 gives
        // min(5, max(2, 3)) = 3.
        if (asked >= applied) return asked;
        return Math.Min(applied, Math.Max(asked, resolvedRows - ClampRows(packRows)));
    }

    public static int PlaceRows(int bagRows, int wantedRows) => Math.Max(1, Math.Min(bagRows, wantedRows));
    public static int ClampRows(int rows) => Math.Max(0, Math.Min(3, rows));

    public sealed class Plan { public int[] X, Y; public int Rows; public bool Changed; }
}
