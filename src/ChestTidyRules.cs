/*
 * Chooses a chest for a named stack by comparing per-name totals. Counts folds one chest's stacks
 * into ordinal totals, and the string overload of Target reads the name's count from each table
 * and passes the counts to the integer overload.
 */
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
namespace CyriBex.Inventory;
public static class ChestTidyRules
{
    // The index of the chest that holds the most of a name, counting
    // only chests that hold more than the own one; -1 when none does.
    // A tie keeps the earlier chest.
    public static int Target(string name,
        IDictionary<string, int> own, IList<IDictionary<string, int>> others)
    {
        // A null name or others list gives -1; a null own table, or a null table in others, counts
        // as zero of the name.
        if (name == null || others == null) return -1;
        return Target(own != null && own.TryGetValue(name, out int mostown)
                ? mostown : 0,
            others.Select(c => c != null
                && c.TryGetValue(name, out int n) ? n : 0));
    }

    public static int Target(int most, IEnumerable<int> others)
    {
        int best = -1;
        int i = 0;
        foreach (int n in others)
        {
            // The bar rises with each winner: own 3 with others [2, 5, 5, 7] gives 3, and own 3
            // with [2, 3] gives -1.
            if (n > most) { most = n; best = i; }
            i++;
        }
        return best;
    }

    // Stacks folded by name; a negative count adds nothing.  Keys
    // compare ordinally.
    public static Dictionary<string, int> Counts(
        IEnumerable<KeyValuePair<string, int>> stacks)
    {
        var counts = new Dictionary<string, int>(
            System.StringComparer.Ordinal);
        foreach (var kv in stacks)
        {
            counts.TryGetValue(kv.Key, out int n);
            // ("Wood", 5), ("Wood", -2) and ("Wood", 3) fold to Wood 8.
            counts[kv.Key] = n + System.Math.Max(0, kv.Value);
        }
        return counts;
    }
}
