// Stands in for the core plug-in's transfer receipts: the states a receipt can be found in, the
// deliveries a module hands to the world-save commit, and the record of what the chests read at
// world load held (which receipt tokens, under which chest claim and epoch).
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Core
{
    public enum ReceiptState
    {
        Unknown,
        None,
        Absent,
        AcceptedOnly,
        Picked,
        Pending,
        Retry,
        Applied,
        FinalizedApplied,
        Vacuous,
        Completed,
        Done,
        NotDone,
        NotStarted,
        NothingMoved,
        Sent,
        Landed,
        LandedAssumed,
        Confirmed,
        Provisional,
        Compensated,
        Missing,
        ServiceAbsent,
        Unrecoverable,
        Proof,
        ProofLocal,
        Host,
        Owner,
        Free,
    }

    public static class GraveCommitRules
    {
        // What a module saved for one owner under one source: the receipt tokens it holds.
        public sealed class Delivery
        {
            public long Owner;
            public string Source;
            public string[] Tokens;
        }

        // An answer counts only for the world it was asked in and, when owned, for its own player.
        public static bool Accept(long currentWorld, long world, long localPlayer, long owner, bool owned) =>
            currentWorld != 0 && currentWorld == world && (!owned || owner == localPlayer);
    }

    // What the chests read during one world load held: each chest claim (readable or not, with its
    // epochs) and the tokens saved under each delivery source.
    public sealed class LoadedReceiptRules
    {
        sealed class Claim
        {
            public bool Readable;
            public long Epoch, Lost;
        }

        readonly Dictionary<string, Claim> _claims = new Dictionary<string, Claim>(StringComparer.Ordinal);
        readonly Dictionary<string, HashSet<string>> _tokens = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        bool _loading;

        // Starts a new load and forgets the last one.
        public void Begin()
        {
            _claims.Clear();
            _tokens.Clear();
            _loading = true;
        }

        public void End() => _loading = false;

        public void Unreadable(string claim) => _claims[claim] = new Claim();

        public void Chest(string claim, long epoch = 0, long lost = 0) => _claims[claim] = new Claim { Readable = true, Epoch = epoch, Lost = lost };

        public void Source(string source, string[] tokens)
        {
            if (!_tokens.TryGetValue(source, out var known)) _tokens[source] = known = new HashSet<string>(StringComparer.Ordinal);
            if (tokens != null) known.UnionWith(tokens);
        }

        // Per token: Unknown while loading or when the chest read was unreadable, Picked when the
        // loaded chest held it, AcceptedOnly when it did not (or no such chest was loaded).
        public ReceiptState[] Query(string claim, string source, string[] tokens)
        {
            var states = new ReceiptState[tokens?.Length ?? 0];
            bool unreadable = _loading || _claims.TryGetValue(claim, out var c) && !c.Readable;
            _tokens.TryGetValue(source, out var held);
            for (int i = 0; i < states.Length; i++)
                states[i] = unreadable ? ReceiptState.Unknown : held != null && held.Contains(tokens[i]) ? ReceiptState.Picked : ReceiptState.AcceptedOnly;
            return states;
        }

        // Whether the chest loaded under the claim, still in the life begun at boot, had already
        // moved past the receipt's epoch (one that was not lost).
        public bool CoversEarlierEpoch(string claim, long epoch, long boot) =>
            _claims.TryGetValue(claim, out var c) && c.Readable && c.Epoch != 0 && c.Epoch == boot && epoch > c.Lost && epoch < c.Epoch;
    }
}
