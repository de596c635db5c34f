/*
 * Works out which recorded chest takes and puts offset each other during a rollback, and by how
 * many units. Link gives related single moves a shared item key through a union-find per world and
 * player. PlanOffsets then splits moves into channels by item and hold group, and either pairs
 * single moves through Pairs or spreads the smaller of the take and put totals over completed
 * moves. Answers keeps the per-receipt states from restores, which PickupWaitsFor and
 * NewHoldGroups read. SaveRecovery raises each planned receipt's Linked count, stores new hold
 * groups, saves, and puts the old values back if anything throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;

namespace CyriBex.Inventory {

internal static class ChestRollbackRules {

    /// <summary>
    /// Builds the same source-and-token key that Answers.Record forms, so a receipt can be found
    /// among the states a restore reported.
    /// </summary>
    internal static string Identity(SavedTransfer receipt) =>
        ChestReceiptRules.Source(receipt.WorldId, receipt.ChestUser, receipt.ChestObject, receipt.PlayerId) + ":" + ChestReceiptRules.Token(receipt.Id);

    // A put and the take it came from act as one. The pair is the target.
    internal static IEnumerable<Inverse> Link(IEnumerable<Inverse> inverses) {
        // Materialized so that indices stay stable across both passes; group[i] stays null for any
        // move that is not an edge.
        var all = inverses.ToArray();
        var group = new string[all.Length];
        // Each world and player pair gets its own union-find, so keys never join across players.
        foreach (var set in Enumerable.Range(0, all.Length).GroupBy(i => (all[i].Receipt.WorldId, all[i].Receipt.PlayerId))) {
            var parent = new Dictionary<string, string>(StringComparer.Ordinal);
            // Walks up to the root without path compression; a key that is absent from parent is
            // its own root.
            string Find(string key) { while (parent.TryGetValue(key, out var up) && up != key) key = up; return key; }
            // Keeps the ordinally smaller root, so each set is named by its smallest key; joining
            // "b" with "a" leaves "a" as the root.
            void Join(string n, string o) { n = Find(n); o = Find(o); if (n != o) { if (string.CompareOrdinal(n, o) < 0) parent[o] = n; else parent[n] = o; } }
            var edge = set.Where(i => Single(all[i]) && !all[i].Final && Units(all[i].Receipt) > 0).ToArray();
            foreach (var i in edge) {
                // An empty Own falls back to Content. For example, a take with Own "a" and Content
                // "b" and a put with Own "b" and Content "c" form one set rooted at "a", and both
                // get Item "a".
                var own = all[i].Own != "" ? all[i].Own : all[i].Content;
                if (!parent.ContainsKey(own)) parent[own] = own;
                if (all[i].Content is not null) { if (!parent.ContainsKey(all[i].Content)) parent[all[i].Content] = all[i].Content; Join(own, all[i].Content); }
            }
            foreach (var i in edge) group[i] = Find(all[i].Own != "" ? all[i].Own : all[i].Content);
        }
        // A single move that is not an edge gets Item "", which later code treats as having no
        // usable key; a non-single move keeps its Own as Item, even when that is null.
        return all.Select((inverse, i) => group[i] is null ? inverse.In(Single(inverse) ? "" : inverse.Own) : inverse.In(group[i]));
    }

    internal static bool IsTake(SavedTransfer receipt) => receipt.Kind == TransferKind.ChestTake;

    /// <summary>
    /// Example: a put with Amount 10, Delivered 3, Collected 2 and Linked 1 gives 10-3-2=5, minus
    /// 1, so 4 units.
    /// </summary>
    internal static int Units(SavedTransfer receipt) {
        // Compensation 2 or counts outside their valid ranges give zero units.
        if (receipt.Compensation == 2 || receipt.Delivered < 0 || receipt.Delivered > receipt.Amount || receipt.Collected < 0 || receipt.Linked < 0) return 0;
        var own = IsTake(receipt) ? receipt.Delivered : receipt.Kind == TransferKind.ChestPut ? receipt.Amount - receipt.Delivered - receipt.Collected : 0;
        // Linked holds units already offset by earlier plans, because SaveRecovery raises it, so
        // subtracting it keeps them from being counted again.
        return Math.Max(0, Math.Max(0, own) - receipt.Linked);
    }

    private static bool Single(Inverse inverse) => inverse.Own is not null && inverse.Content is not null;

    internal readonly struct Inverse {
        public readonly SavedTransfer Receipt;
        public readonly ReceiptState State;
        public readonly string Item, Own, Content;
        public readonly bool Held, Final;
        public readonly double When;
        /// <summary>
        /// Own is set equal to item here, so only In can later give Item a different value.
        /// </summary>
        public Inverse(SavedTransfer receipt, ReceiptState state, string item, string content = null, bool held = false, bool final = false, double when = 0) : this(receipt, state, item, item, content, held, final, when) {
        }
        private Inverse(SavedTransfer receipt, ReceiptState state, string item, string own, string content, bool held, bool final, double when) {
            // Final only holds for a receipt whose state is NotDone.
            Receipt = receipt; State = state; Item = item; Own = own; Content = content; Held = held; Final = final && state == ReceiptState.NotDone; When = when;
        }
        internal Inverse In(string group) => new(Receipt, State, group, Own, Content, Held, Final, When);
    }

    /// <summary>
    /// Returns the completed takes and puts that cancel one to one. A put lying in the chest is
    /// closed by a later take of the same content from the same chest, and a take matched to its
    /// put by Own cancels together with that put.
    /// </summary>
    private static HashSet<SavedTransfer> Pairs(Inverse[] takes, Inverse[] puts) {
        var cameFrom = new Dictionary<SavedTransfer, Inverse>();
        var putBack = new Dictionary<SavedTransfer, SavedTransfer>();
        // Each take with a non-empty Own claims the first put with the same Own that no other take
        // has claimed yet.
        foreach (var take in takes.Where(take => !string.IsNullOrEmpty(take.Own))) {
            var ran = Array.FindIndex(puts, p => p.Own == take.Own && !cameFrom.ContainsKey(p.Receipt));
            if (ran >= 0) { putBack[take.Receipt] = puts[ran].Receipt; cameFrom[puts[ran].Receipt] = take; }
        }
        var cancelled = new HashSet<SavedTransfer>();
        var lying = new List<Inverse>();
        var own = new HashSet<SavedTransfer>();
        var kept = new List<Inverse>();
        var loose = new List<Inverse>();
        var done = new HashSet<SavedTransfer>();
        // Moves run in When order. Early recurses into the take a put came from, so that take is
        // always settled before its put.
        foreach (var move in takes.Concat(puts).OrderBy(move => move.When)) Early(move);
        // OrderBy is stable, so unheld takes keep their order and are matched before held ones.
        loose = loose.OrderBy(take => take.Held ? 1 : 0).ToList();
        // Puts still lying after the timed pass cancel against any loose take with the same
        // content, regardless of timing or chest.
        foreach (var put in lying) {
            var taken = loose.FindIndex(take => take.Content == put.Content);
            if (taken >= 0) { cancelled.Add(put.Receipt); cancelled.Add(loose[taken].Receipt); loose.RemoveAt(taken); }
        }
        // An unheld loose take replaces a held kept take of the same content, so the cancellation
        // count stays the same but lands on the unheld take.
        foreach (var gone in loose.Where(take => !take.Held)) {
            var held = kept.FindIndex(take => take.Held && take.Content == gone.Content);
            if (held >= 0) { cancelled.Remove(kept[held].Receipt); cancelled.Add(gone.Receipt); kept.RemoveAt(held); }
        }
        return cancelled;

        void Early(Inverse move) {
            // The done set stops a receipt from being handled twice, including when the recursion
            // reaches it again.
            if (!done.Add(move.Receipt)) return;
            if (!IsTake(move.Receipt)) {
                if (!cameFrom.TryGetValue(move.Receipt, out var earlier)) { lying.Add(move); return; }
                Early(earlier);
                // A put counts as lying only if the take it came from closed an earlier lying put.
                if (own.Contains(earlier.Receipt)) lying.Add(move);
                return;
            }
            // Picks the most recent qualifying put, which must be earlier in time and in the same
            // chest.
            var closed = lying.FindLastIndex(put => put.Content == move.Content && put.When < move.When && put.Receipt.ChestUser == move.Receipt.ChestUser && put.Receipt.ChestObject == move.Receipt.ChestObject);
            if (closed >= 0) {
                cancelled.Add(lying[closed].Receipt); cancelled.Add(move.Receipt); lying.RemoveAt(closed);
                own.Add(move.Receipt);
                if (!putBack.ContainsKey(move.Receipt)) kept.Add(move);
            } else if (putBack.TryGetValue(move.Receipt, out var ran)) {
                cancelled.Add(move.Receipt); cancelled.Add(ran);
            } else {
                loose.Add(move);
            }
        }
    }

    // The state out of the last restore this run, per receipt.
    internal sealed class Answers {
        private readonly Dictionary<string, ReceiptState> _states = new(StringComparer.Ordinal);
        private readonly HashSet<string> _final = new(StringComparer.Ordinal);

        // The states out of one restore. restored says which chests it actually opened.
        internal void Record(string source, string[] tokens, ReceiptState[] states, Func<string, bool> restored) {
            // tokens and states are read in parallel, so states must be at least as long as
            // tokens.
            for (var i = 0; i < tokens.Length; i++) {
                var key = source + ":" + tokens[i];
                if (!restored(key)) continue;
                var compensated = states[i] == ReceiptState.Compensated;
                // A Compensated answer is stored as NotDone and marked final; any other answer
                // clears the final mark.
                _states[key] = compensated ? ReceiptState.NotDone : states[i];
                if (compensated) _final.Add(key);
                else _final.Remove(key);
            }
        }

        internal bool Final(SavedTransfer receipt) => _final.Contains(Identity(receipt));

        internal bool TryGet(SavedTransfer receipt, out ReceiptState state) {
            if (!_states.TryGetValue(Identity(receipt), out state)) return false;
            // The recorded state passes through ChestCompensationRules.Effective with the
            // receipt's Proof, so the returned state may differ from the one recorded.
            state = ChestCompensationRules.Effective(state, receipt.Proof);
            return true;
        }

        internal ReceiptState State(SavedTransfer receipt) => TryGet(receipt, out var state) ? state : ReceiptState.NotDone;

        // Whether a pickup has to wait behind taking a put out again.
        internal bool PickupWaitsFor(Inverse put, Func<IEnumerable<Inverse>> candidates) {
            // A put with no recorded answer, or one already Done, always waits.
            if (!TryGet(put.Receipt, out var pickup) || pickup == ReceiptState.Done) {
                return true;
            }
            if (pickup != ReceiptState.NotDone || Units(put.Receipt) == 0 || put.Item == "" && put.Content is null) {
                return false;
            }
            // Link keeps input order, so the last element is the put with its linked item key.
            var near = Link(candidates().Concat(new[] { put })).ToArray();
            put = near[near.Length - 1];
            if (put.Item == "") {
                return false;
            }
            var receipt = put.Receipt;
            // The put waits only behind a take by the same player that still has units and a
            // usable key. That take must share the put's key, and also its hold group unless the
            // put is single, or else either key is null and the take is from the same chest.
            return near.Take(near.Length - 1).Any(take => IsTake(take.Receipt) && Units(take.Receipt) > 0 && take.Item != "" && (take.State == ReceiptState.NotDone || take.State == ReceiptState.Done) && take.Receipt.WorldId == receipt.WorldId && take.Receipt.PlayerId == receipt.PlayerId && (take.Item is not null && take.Item == put.Item && (Single(put) || take.Receipt.HoldGroup == receipt.HoldGroup) || (take.Item is null || put.Item is null) && take.Receipt.ChestUser == receipt.ChestUser && take.Receipt.ChestObject == receipt.ChestObject));
        }

        internal void Remove(string key) { _states.Remove(key); _final.Remove(key); }
        internal void Clear() { _states.Clear(); _final.Clear(); }
    }

    internal static IEnumerable<(SavedTransfer Receipt, int Units)> Plan(IEnumerable<Inverse> inverses) {
        // Null BagCountBefore sorts as -1, so those rows come last; the sort is stable otherwise.
        return PlanOffsets(inverses).OrderByDescending(row => row.Receipt.BagCountBefore ?? -1);
    }

    internal static IEnumerable<(SavedTransfer Receipt, Guid Group)> NewHoldGroups(IEnumerable<Inverse> inverses, Answers answers) {
        // Only non-single moves with a usable item, no hold group yet and units left are grouped.
        var left = inverses.Where(i => i.Receipt.HoldGroup == Guid.Empty && !string.IsNullOrEmpty(i.Item) && !Single(i) && (i.State == ReceiptState.Done || i.State == ReceiptState.NotDone) && Units(i.Receipt) > 0);
        foreach (var group in left.GroupBy(i => (i.Receipt.WorldId, i.Receipt.PlayerId, i.Item))) {
            var open = group.Where(i => answers.TryGet(i.Receipt, out var got) && got == ReceiptState.NotDone).ToArray();
            if (open.Length == 0) continue;
            var mixed = group.Any(i => IsTake(i.Receipt)) && group.Any(i => !IsTake(i.Receipt));
            // Because this is an iterator, each enumeration draws fresh GUIDs, so callers must
            // materialize the result once.
            var holdGroup = Guid.NewGuid();
            // A group holding both takes and puts is tagged as a whole; otherwise only the
            // receipts still answered NotDone are tagged.
            foreach (var i in mixed ? group.AsEnumerable() : open) yield return (i.Receipt, holdGroup);
        }
    }

    internal static void SaveRecovery(IEnumerable<(SavedTransfer Receipt, int Units)> plan, Action<SavedTransfer> store, Action save, IEnumerable<(SavedTransfer Receipt, Guid Group)> holds = null) {
        // Old and new Linked values are both computed before anything changes, so the catch block
        // can restore the exact prior values.
        var linked = plan.Where(p => p.Units > 0).Select(p => (p.Receipt, Original: p.Receipt.Linked, New: p.Receipt.Linked + p.Units)).ToArray();
        var held = holds?.Select(h => (h.Receipt, Original: h.Receipt.HoldGroup, New: h.Group)).ToArray() ?? Array.Empty<(SavedTransfer Receipt, Guid Original, Guid New)>();
        // Nothing to change means save is not called.
        if (linked.Length == 0 && held.Length == 0) return;
        try {
            foreach (var (receipt, _, amount) in linked) { receipt.Linked = amount; store(receipt); }
            foreach (var (receipt, _, group) in held) { receipt.HoldGroup = group; store(receipt); }
            save();
        } catch {
            // Each receipt is restored and stored again before the exception is rethrown.
            foreach (var (receipt, before, _) in linked) { receipt.Linked = before; store(receipt); }
            foreach (var (receipt, before, _) in held) { receipt.HoldGroup = before; store(receipt); }
            throw;
        }
    }

    private static IEnumerable<(SavedTransfer Receipt, int Units)> PlanOffsets(IEnumerable<Inverse> inverses) {
        foreach (var group in Link(inverses.Where(i => i.State == ReceiptState.Done || i.State == ReceiptState.NotDone)).GroupBy(i => (i.Receipt.WorldId, i.Receipt.PlayerId))) {
            // pairs are the moves with units left; solo rows below are Done moves that get a zero
            // offset.
            var pairs = group.Where(inverse => Units(inverse.Receipt) > 0).ToArray();
            foreach (var solo in group.Where(inverse => inverse.State == ReceiptState.Done && (inverse.Item == "" || Units(inverse.Receipt) == 0))) {
                yield return (solo.Receipt, 0);
            }
            // Chests whose moves have no readable item key, by direction; they mark channels that
            // cannot be planned.
            var unreadable = new HashSet<(long User, uint Object, bool Taken)>(
                pairs.Where(i => i.Item is null).Select(i => (i.Receipt.ChestUser, i.Receipt.ChestObject, IsTake(i.Receipt))));
            // A channel is marked All when any move has an unreadable opposite in its chest, or
            // when it mixes takes and puts while one is still NotDone. Single moves ignore the
            // hold group.
            var channels = pairs.Where(i => !string.IsNullOrEmpty(i.Item)).GroupBy(i => (i.Item, Single(i) ? Guid.Empty : i.Receipt.HoldGroup)).Select(channel => (Item: channel.Key.Item1, Channel: channel, All: channel.Any(i => unreadable.Contains((i.Receipt.ChestUser, i.Receipt.ChestObject, !IsTake(i.Receipt)))) || channel.Any(i => i.State == ReceiptState.NotDone) && channel.Select(i => IsTake(i.Receipt)).Distinct().Count() > 1)).ToArray();
            // For each item, the highest BagCountBefore among pending, non-final moves, or among
            // every move of an All channel that still has a pending one.
            var found = channels.SelectMany(channel => channel.Channel.Where(i => i.Receipt.BagCountBefore >= 0 && !i.Final && (i.State == ReceiptState.NotDone || channel.All && channel.Channel.Any(r => r.State == ReceiptState.NotDone && !r.Final)))).GroupBy(i => i.Item).ToDictionary(byItem => byItem.Key, byItem => byItem.Max(i => i.Receipt.BagCountBefore.Value));
            foreach (var (item, channel, all) in channels) {
                // A channel is skipped when it is All, or when one of its Done moves came before a
                // pending move of the same item in bag count.
                if (all || found.TryGetValue(item, out var higher) && channel.Any(i => i.State == ReceiptState.Done && i.Receipt.BagCountBefore >= 0 && i.Receipt.BagCountBefore < higher)) {
                    continue;
                }
                var moves = channel.OrderBy(i => i.Receipt.Id).ThenBy(i => i.Receipt.ChestUser).ThenBy(i => i.Receipt.ChestObject).ToArray();
                var forward = moves.Where(i => IsTake(i.Receipt)).ToArray();
                var back = moves.Where(i => !IsTake(i.Receipt)).ToArray();
                // Channels made only of single moves are paired one to one, and each cancelled
                // receipt is offset by one unit.
                if (channel.All(Single)) {
                    var done = moves.Where(i => i.State == ReceiptState.Done).ToArray();
                    var cancelled = Pairs(done.Where(i => IsTake(i.Receipt)).ToArray(), done.Where(i => !IsTake(i.Receipt)).ToArray());
                    foreach (var move in done) {
                        yield return (move.Receipt, cancelled.Contains(move.Receipt) ? 1 : 0);
                    }
                    continue;
                }
                // Example: takes with 3 and 4 units and a put with 5 give would = min(7, 5) = 5.
                // The takes receive 3 then 2 and the put receives 5. A channel with only one
                // direction gives zero for every row.
                var would = Math.Min(forward.Sum(i => (long)Units(i.Receipt)), back.Sum(i => (long)Units(i.Receipt)));
                // Takes with no bag count sort first, then takes with higher counts.
                forward = forward.OrderByDescending(i => i.Receipt.BagCountBefore ?? int.MaxValue).ToArray();
                foreach (var order in new[] { forward, back }) {
                    var remaining = would;
                    foreach (var move in order.Where(i => i.State == ReceiptState.Done)) {
                        var units = (int)Math.Min(remaining, Units(move.Receipt));
                        remaining -= units;
                        yield return (move.Receipt, units);
                    }
                }
            }
        }
    }
}
}
