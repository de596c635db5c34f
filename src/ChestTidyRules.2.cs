using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;

namespace CyriBex.Inventory;

/// <summary>Picks the chest that holds the most of an item.</summary>
public static class ChestTidyRules
{
    /// <summary>
    /// The chest a name belongs in: the one holding the most of that name, ours counting.
    /// Nothing holding more than ours means stay. Ties go to the lower index.
    /// </summary>
    public static int Target(string name, IDictionary<string, int> own, IList<IDictionary<string, int>> others)
    {
        // A null name or list means stay (-1).
        if (name == null || others == null) return -1;
        int most;
        // An item we do not hold counts as 0, so any chest holding at least one wins.
        if (own == null || !own.TryGetValue(name, out most)) most = 0;
        // A null chest counts as holding none.
        return Target(most, others.Select(chest => chest != null && chest.TryGetValue(name, out int n) ? n : 0));
    }

    /// <summary>The count form: the index of the chest holding the most, or -1 when none out-holds <paramref name="most"/>.</summary>
    public static int Target(int most, IEnumerable<int> others)
    {
        int target = -1, i = 0;
        foreach (int count in others)
        {
            // Only strictly more moves the target, so ties keep ours or the earlier index. Own 3
            // with others [5, 5, 2] gives 0.
            if (count > most) { most = count; target = i; }
            i++;
        }
        return target;
    }

    /// <summary>Names mapped to summed stacks; negative stacks count as none.</summary>
    public static Dictionary<string, int> Counts(IEnumerable<KeyValuePair<string, int>> stacks)
    {
        Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, int> stack in stacks)
            counts[stack.Key] = (counts.TryGetValue(stack.Key, out int n) ? n : 0) + Math.Max(0, stack.Value);
        return counts;
    }
}

/// <summary>Decides how an interrupted chest transfer is settled.</summary>
public static class ChestCompensationRules
{
    /// <summary>An assumed landing counts as landed once proof shows at least one delivered, otherwise as sent.</summary>
    public static ReceiptState Effective(ReceiptState state, int proof) =>
        state == ReceiptState.LandedAssumed ? (proof >= 1 ? ReceiptState.Landed : ReceiptState.Sent) : state;

    public enum RestoredStep
    {
        /// <summary>The state is unknown: wait.</summary>
        Hold,
        /// <summary>Nothing is left to undo: let go.</summary>
        Release,
        /// <summary>Undo the transfer.</summary>
        Undo
    }

    /// <summary>
    /// The step to take for a restored state. An unknown state is held.
    /// </summary>
    public static RestoredStep Restored(ReceiptState state)
    {
        // Unknown is handled before the switch, so the default case never sees it.
        if (state == ReceiptState.Unknown) return RestoredStep.Hold;
        switch (state)
        {
            case ReceiptState.NotStarted:
            case ReceiptState.NothingMoved:
            case ReceiptState.Sent: return RestoredStep.Release;
            // Every other state, including Landed and LandedAssumed, is undone.
            default: return RestoredStep.Undo;
        }
    }

    /// <param name="readable">Whether the chest's contents could be read.</param>
    /// <param name="finished">Whether the transfer is already settled.</param>
    public static Plan Decide(ReceiptState state, ReqKind kind, int sent, int delivered, int available, bool readable, bool finished, int collected = 0)
    {
        // Already settled, or nothing to undo: resolved as is.
        if (finished || state == ReceiptState.NothingMoved || state == ReceiptState.Sent)
            return new Plan(true);
        // Anything but a readable landing with sane counts stays open.
        if (state != ReceiptState.Landed || !readable || sent < 0 || delivered < 0 || delivered > sent || available < 0 || collected < 0) return new Plan(false);
        // A deposit returns what was sent but neither delivered nor collected.
        if (kind == ReqKind.Put) return new Plan(true, remove: 0, refund: Math.Max(0, sent - delivered - collected));
        // Kinds other than Put and Move stay open.
        if (kind != ReqKind.Move) return new Plan(false);
        // Removal is capped by what is in the chest. Delivered 7 with 4 available gives remove 4
        // and unrecoverable 3. For Put, sent 10, delivered 6 and collected 1 refund 3.
        int remove = Math.Min(delivered, available);
        return new Plan(true, remove: remove, refund: 0, unrecoverable: delivered - remove);
    }

    /// <summary>How many to take out of the chest, how many to return, and how many cannot be recovered.</summary>
    public readonly struct Plan
    {
        public readonly int Remove, Return, Unrecoverable;
        public readonly bool Resolve;

        public Plan(bool resolve, int remove = 0, int refund = 0, int unrecoverable = 0)
        {
            // The refund argument is stored as Return.
            Resolve = resolve; Remove = remove; Return = refund; Unrecoverable = unrecoverable;
        }
    }
}
