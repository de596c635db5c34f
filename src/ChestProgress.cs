/*
 * Measures work by reading a counter before and after an action, so units that moved are recorded
 * even when the action throws. Place spreads an amount over cells with one measured insert per
 * cell. Deliver runs a placement and then a drop against a delivered count, and turns what is left
 * into a DeliveryResult.
 */
namespace CyriBex.Inventory;

using System;
using System.Collections.Generic;

public static class ChestProgress
{
    /// <summary>
    /// The difference is taken in the finally block, so the partial count reaches record before any
    /// exception from move propagates. With falling set, the counter is expected to drop: before
    /// 10, after 7 and limit 5 give 3, while a raw 8 or -2 is clamped to 5 or 0.
    /// </summary>
    public static int Run(int limit, Func<int> read, Action move,
        Action<int> record, bool falling)
    {
        int before = read();
        int left = 0;
        try { move(); }
        finally
        {
            int raw = falling ? before - read() : read() - before;
            left = Math.Max(0, Math.Min(limit, raw));
            if (left > 0 && record != null) record(left);
        }
        return left;
    }

    public static int Place<TCell, TProbe>(IEnumerable<TCell> cells,
        int amount, Func<TCell, int, int> plan,
        Func<TCell, int, TProbe> begin, Action<TCell, TProbe, int> insert,
        Func<TProbe, int> left, Action<int> record)
    {
        int placed = 0;
        foreach (TCell cell in cells)
        {
            if (placed >= amount) break;
            // Each cell gets at most what is still unplaced and at most what plan allows for it,
            // and a cell planned at zero or less is skipped.
            int n = Math.Min(amount - placed, plan(cell, amount - placed));
            if (n <= 0) continue;
            TProbe probe = begin(cell, n);
            TCell at = cell;
            placed += Run(n, () => left(probe), () => insert(at, probe, n),
                record, true);
        }
        return placed;
    }

    public static DeliveryResult Deliver(int total, Func<int> delivered,
        Action<int> record, long room, Action<int, Action<int>> place,
        Action<int, Action<int>> drop)
    {
        int left = ChestOperationRules.Remaining(total, delivered());
        if (left < 0) return DeliveryResult.Invalid;
        if (left == 0) return DeliveryResult.Done;
        // A negative room skips the capacity check; otherwise too little room means waiting
        // without placing anything.
        if (room >= 0 && room < left) return DeliveryResult.Waiting;
        bool localPartial = false;
        try { place(left, record); }
        catch (Exception) { localPartial = true; }
        int still = ChestOperationRules.Remaining(total, delivered());
        if (still < 0) return DeliveryResult.Invalid;
        if (still == 0) return DeliveryResult.Done;
        // A placement that threw ends in Retry without trying the drop, so a drop only follows a
        // placement that finished normally.
        if (localPartial) return DeliveryResult.Retry;
        if (drop == null) return DeliveryResult.Waiting;
        try { drop(still, record); }
        catch (Exception) { return DeliveryResult.Retry; }
        if (ChestOperationRules.Remaining(total, delivered()) != 0)
            return DeliveryResult.Retry;
        return DeliveryResult.Done;
    }
}
