/*
 * Settles chest moves between players from their receipt state. Effective resolves a Proof state
 * by its proof count, and Restored picks whether to hold, release or undo. Decide turns the counts
 * into a Plan of units to remove from the bag, return, or report as unrecoverable, and Removals
 * spreads a removal over stacks. Shortfalls queues pending refund units and hands them over in two
 * steps, Stage and then Written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
namespace CyriBex.Inventory;
public static class ChestCompensationRules
{
    public static ReceiptState Effective(ReceiptState state, int proof)
    {
        // Proof with a proof count of 0 becomes Host, and with 1 or more becomes ProofLocal; every
        // other state passes through unchanged.
        return state == ReceiptState.Proof
            ? (proof >= 1
                ? ReceiptState.ProofLocal : ReceiptState.Host)
            : state;
    }

    public enum RestoredStep { Hold, Release, Undo }

    public static RestoredStep Restored(ReceiptState state)
    {
        switch (state)
        {
            case ReceiptState.None:
            case ReceiptState.Owner:
                return RestoredStep.Hold;
            case ReceiptState.Free:
            case ReceiptState.Host:
            case ReceiptState.Unrecoverable:
                return RestoredStep.Release;
            // Any state not listed above, Proof and ProofLocal among them, leads to Undo.
            default:
                return RestoredStep.Undo;
        }
    }

    // Greedy drain across the removal stacks, in order, zero-skipping;
    // stops when the request is met or the stacks are exhausted.
    public static IEnumerable<(int Index, int Take)> Removals(
        int remove, IReadOnlyList<int> stacks)
    {
        // Example: removing 7 over stacks [3, 0, 5] yields (0, 3) and then (2, 4); zero or
        // negative stacks are skipped. As an iterator, it reads the stacks only while it is being
        // enumerated.
        for (int index = 0; index < stacks.Count && remove > 0; index++)
        {
            int take = Math.Min(remove, stacks[index]);
            if (take <= 0) continue;
            remove -= take;
            yield return (index, take);
        }
    }

    /// <summary>
    /// default(Plan) has Resolve false and means no plan could be made, while new Plan(true) with
    /// zeros resolves with nothing to move. The refund argument is stored in Return.
    /// </summary>
    public readonly struct Plan
    {
        public readonly int Remove;
        public readonly int Return;
        public readonly int Unrecoverable;
        public readonly bool Resolve;
        public Plan(bool resolve, int remove = 0, int refund = 0,
            int unrecoverable = 0)
        {
            Resolve = resolve;
            Remove = remove;
            Return = refund;
            Unrecoverable = unrecoverable;
        }
    }

    // A finished move, or one in the Free or Host state, resolves with
    // nothing to do.  Only a readable ProofLocal move with consistent
    // counts gets a plan: a put returns its shortfall net of linked
    // units; a take removes what was recovered, at most what the bag
    // gained, and reports the rest as unrecoverable.
    public static Plan Decide(ReceiptState state, ReqKind kind,
        int sent, int delivered, int available, bool readable,
        bool finished, int collected = 0, int linked = 0,
        int? bagCountBefore = null)
    {
        if (finished
            || state == ReceiptState.Free
            || state == ReceiptState.Host)
            return new Plan(true);
        if (state != ReceiptState.ProofLocal || !readable
            || sent < 0 || delivered < 0 || delivered > sent
            || available < 0 || collected < 0 || linked < 0) return default;
        // Put half: units a false return restores.
        int shortfall = Math.Max(0, sent - delivered - collected);
        if (kind == ReqKind.Put) return linked > shortfall
            ? default : new Plan(true, 0, shortfall - linked);
        if (kind != ReqKind.Take || linked > delivered) return default;
        // Example: delivered 8 with linked 2 gives 6 recovered. With available 10 and
        // bagCountBefore 7 only 3 are theirs, so 3 are removed and 3 reported unrecoverable. A
        // null bagCountBefore treats all available units as theirs, and a negative one treats none
        // as theirs.
        int recoveredGross = delivered - linked;
        int theirs;
        if (bagCountBefore is null) theirs = available;
        else theirs = bagCountBefore.Value < 0
            ? 0 : Math.Max(0, available - bagCountBefore.Value);
        int remove = Math.Min(recoveredGross, theirs);
        return new Plan(true, remove, 0, recoveredGross - remove);
    }

    // Pending shortfall units in order.  Stage marks those present so
    // far; Written hands the staged ones over once.
    internal sealed class Shortfalls
    {
        readonly List<(long Id, int Units)> _pending = new List<(long, int)>();
        /// <summary>
        /// Number of leading entries marked by the last Stage.
        /// </summary>
        int _staged;

        internal bool HasPending => _pending.Count > 0;

        internal void Add(long id, int units)
        {
            // Zero or negative units are not queued.
            if (units > 0) _pending.Add((id, units));
        }

        internal void Stage() => _staged = _pending.Count;

        internal IEnumerable<(long Id, int Units)> Written()
        {
            // With no Stage since the last handover, or after Clear, nothing is handed over.
            if (_staged == 0) return Array.Empty<(long, int)>();
            // Units added after staging stay pending.
            var written = _pending.GetRange(0, _staged);
            _pending.RemoveRange(0, _staged);
            _staged = 0;
            return written;
        }

        internal void Clear()
        {
            _pending.Clear();
            _staged = 0;
        }
    }
}
