/*
 * Recognises trash take and return requests by kind, lock stamp and a nonzero operation version,
 * and checks that the counts match exactly.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Inventory;

internal static class ChestTrashRules
{
    internal const string TakeStamp = "trash";
    internal const string ReturnStamp = "trash-return";

    internal static bool Take(ChestRequest request)
        => request.OperationVersion != 0
            && request.Kind == ReqKind.Take
            && request.LockStamp == TakeStamp;

    internal static bool Return(ChestRequest request)
        => request.OperationVersion != 0
            && request.Kind == ReqKind.Put
            && request.LockStamp == ReturnStamp;

    internal static bool Exact(int requested, int available)
        => requested > 0 && available >= requested;

    /// <summary>
    /// Trashing needs the same view and an identical, positive count at every step: asked, granted
    /// and landed.
    /// </summary>
    internal static bool MayTrash(int requested, int granted, int landed, bool sameView)
        => sameView && requested > 0 && requested == granted && granted == landed;

    // Complete which-cell plan, or nothing.
    internal static List<(T Cell, int Amount)> Fit<T>(
        IEnumerable<T> cells,
        int amount,
        Func<T, int, int> room)
    {
        // Plans cells greedily in the order given, passing room the amount still unplaced. The
        // plan is returned only when the whole amount fits, otherwise null. For example, amount 5
        // with rooms 3, 0 and 2 gives [(c1,3),(c3,2)]; rooms 3 and 1 give null.
        if (amount <= 0) return null;
        var plan = new List<(T, int)>();
        foreach (var cell in cells)
        {
            var take = room(cell, amount);
            if (take <= 0) continue;
            plan.Add((cell, take));
            if ((amount -= take) == 0)
            {
                return plan;
            }
        }
        return null;
    }
}
