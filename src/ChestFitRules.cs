using System;
using System.Collections.Generic;
using System.Globalization;

/// Oversized-chest fitting decisions. Pure data and rules.

namespace CyriBex.Inventory {
  public static class ChestFitRules {
    /// Geometry must stay still this long before a measurement is trusted.
    public const double Quiet = 1.0;
    public const double Lead = 0.5;
    public struct Cell { public readonly int X, Y; public Cell(int x,int y){X=x;Y=y;} }
    public sealed class Plan {
      public int Columns, Rows;
      public readonly List<KeyValuePair<int,Cell>> Moves = new List<KeyValuePair<int,Cell>>();
      public readonly List<int> Drops = new List<int>();
    }
    public enum Ask { Nothing, Fit, Take }

    /// <summary>
    /// The boundary counts: a change exactly Quiet ago is already settled.
    /// </summary>
    public static bool Settled(double now, double changedAt) { return now - changedAt >= Quiet; }
    /// <summary>
    /// Prompts wait 0.5 longer than Settled, so a question only follows a measurement that is
    /// already trusted.
    /// </summary>
    public static bool Askable(double now, double changedAt) { return now - changedAt >= 1.5; }

    public static bool Oversized(int columns, int rows, int requestedColumns, int requestedRows) {
      return columns > requestedColumns || rows > requestedRows;
    }

    /// Items already inside the size stay put; the rest are placed row-wise into
    /// the free cells, in row-wise order. Items that cannot move widen the plan,
    /// and what finds no free cell is dropped.
    public static Plan Fit(IList<Cell> items, Func<int,bool> movable,
                           int columns, int rows) {
      if (columns < 1 || rows < 1)
        throw new ArgumentOutOfRangeException("columns");
      Plan plan = new Plan { Columns = columns, Rows = rows };
      HashSet<long> taken = new HashSet<long>();
      List<int> homeless = new List<int>();
      for (int i = 0; i < items.Count; i++) {
        // Items already inside reserve their cell; a second item on the same cell also stays.
        if (items[i].X < columns && items[i].Y < rows && items[i].X >= 0 &&
            items[i].Y >= 0) {
          taken.Add(Key(items[i].X, items[i].Y));
        } else {
          homeless.Add(i);
        }
      }
      // Row-wise means by Y, then X, then original index, because List.Sort is not stable.
      homeless.Sort((a, b) => items[a].Y == items[b].Y ?
                    (items[a].X == items[b].X ? a.CompareTo(b) :
                     items[a].X.CompareTo(items[b].X)) :
                    items[a].Y.CompareTo(items[b].Y));
      int free = 0;
      foreach (int index in homeless) {
        // Immovable items keep their cell outside and widen the plan. The free scan still covers
        // only the requested size.
        if (!movable(index)) { Keep(plan, items[index]); continue; }
        // The cursor only moves forward, and cell n is (n % columns, n / columns). With 3 columns,
        // cell 4 is (1,1).
        while (free < columns * rows &&
               taken.Contains(Key(free % columns, free / columns))) free++;
        // Once the requested size is full, every later movable item is dropped.
        if (free >= columns * rows) { plan.Drops.Add(index); continue; }
        Cell cell = new Cell(free % columns, free / columns);
        taken.Add(Key(cell.X, cell.Y));
        plan.Moves.Add(new KeyValuePair<int,Cell>(index, cell));
      }
      return plan;
    }
    static void Keep(Plan plan, Cell cell) {
      plan.Columns = Math.Max(plan.Columns, cell.X + 1);
      plan.Rows = Math.Max(plan.Rows, cell.Y + 1);
    }
    /// <summary>
    /// The uint cast keeps a negative x from sign-extending over the y half.
    /// </summary>
    static long Key(int x,int y) { return ((long)y << 32) | (uint)x; }
    /// The smallest size that still holds every item, never below the given one.
    public static void Occupied(IEnumerable<Cell> items, int columns, int rows,
                                out int keptColumns, out int keptRows) {
      // Starting from the given size means the result never shrinks below it.
      keptColumns = columns; keptRows = rows;
      foreach (Cell c in items) {
        keptColumns = Math.Max(keptColumns, c.X + 1);
        keptRows = Math.Max(keptRows, c.Y + 1);
      }
    }

    /// Parse a chest name for a shelf size. Only what `Stamp` wrote counts: the
    /// prefix, then columns and rows as plain positive digits joined by "x".
    public const string StampPrefix = "fit:";
    public static bool Automatic(string stamp) {
      return stamp != null && stamp.StartsWith(StampPrefix, StringComparison.Ordinal);
    }
    public static bool TryStamp(string stamp, out int columns, out int rows) {
      columns = rows = 0;
      if (!Automatic(stamp)) return false;
      // "fit:3x4" gives 3 and 4. NumberStyles.None rejects signs and spaces, and digits that
      // overflow fail to parse.
      string[] parts = stamp.Substring(StampPrefix.Length).Split('x');
      if (parts.Length != 2 ||
          !int.TryParse(parts[0], NumberStyles.None,
                        CultureInfo.InvariantCulture, out columns) ||
          !int.TryParse(parts[1], NumberStyles.None,
                        CultureInfo.InvariantCulture, out rows))
        return false;
      // Zero in either part is refused.
      return columns > 0 && rows > 0;
    }
    public static string Stamp(int columns, int rows) {
      return StampPrefix + columns.ToString(CultureInfo.InvariantCulture) + "x" +
             rows.ToString(CultureInfo.InvariantCulture);
    }
    public static bool Stands(string stamp, bool settled, bool sized,
                              int requestedColumns, int requestedRows) {
      int columns, rows;
      return TryStamp(stamp, out columns, out rows) && settled && sized &&
             columns == requestedColumns && rows == requestedRows;
    }

    public static bool StillOverflow(int x, int y, int requestedColumns,
                                     int requestedRows, int free) {
      return (x >= requestedColumns || y >= requestedRows) && free <= 0;
    }

    /// Drop a stack and return the true loss, as reported back by `made`; the
    /// rest of the stack is handed to `hold`.
    public static int Drop(int stack, Action drop, Func<int> made, Action<int> hold,
                           out bool failed) {
      failed = false;
      // A throwing drop is only flagged; the loss is still taken from made.
      try { drop(); } catch (Exception) { failed = true; }
      // The loss is clamped to the stack. If made gives 7 for a stack of 5, 5 are lost and 0 held;
      // if it gives -1, 0 are lost and 5 held.
      int lost = Math.Max(0, Math.Min(stack, made()));
      hold(stack - lost);
      return lost;
    }
    /// What the chest should do after an edit pass: nothing, ask to fit at most
    /// once, or ask to take what no longer fits.
    public static Ask Next(int columns, int rows, int requestedColumns,
                           int requestedRows, int outside, int free,
                           bool fitAsked) {
      if (!Oversized(columns, rows, requestedColumns, requestedRows)) return Ask.Nothing;
      // Take outranks Fit and is returned on every pass while items sit outside with no free cell.
      // Fit is returned only until it has been asked.
      if (outside > 0 && free == 0) return Ask.Take;
      if (!fitAsked) return Ask.Fit;
      return Ask.Nothing;
    }
  }
}
