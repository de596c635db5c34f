/*
 * Takes up to amount units out through ChestProgress.Run, then offers the removed count to escrow.
 * If escrow does not keep it, restore gets that same count back and the result is 0.
 */
namespace CyriBex.Inventory;

using System;

public static class ChestCustody
{
    public static int Remove(int amount, Func<int> units, Action remove,
        Func<int, bool> escrow, Action<int> restore, out Exception failure)
    {
        failure = null;
        int removed = 0;
        try
        {
            ChestProgress.Run(amount, units, remove,
                n => removed += n, true);
        }
        catch (Exception inside) { failure = inside; }
        if (removed <= 0) return 0;
        bool retained = false;
        try { retained = escrow(removed); }
        catch (Exception inside) { if (failure == null) failure = inside; }
        if (retained) return removed;
        restore(removed);
        return 0;
    }
}
