using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyriBex.Core;

namespace CyriBex.Inventory
{
    /// the native-handback judgment, testable without a running game.
    public static class ChestNativeRules
    {
        public const int MaxPending = 64;
        public const int MaxBytes = 1048576;
        public const int RecentMessages = 256;
        public const double Settle = 0.5;
        public const double RepeatSettle = 3d;
        public const double MaxSettle = 60d;
        public const double Calm = 60d;
        public const double Recheck = 1d;

        private static readonly string[] HandbackNames =
        {
            "RPC_Damage",
            "RPC_Remove",
            "RPC_Repair",
            "RPC_Discovered"
        };

        /// <summary>
        /// The names are hashed once, so incoming method ids compare as ints.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> HandbackMethods =
            new System.Collections.Generic.HashSet<int>(HandbackNames.Select(n => n.GetStableHashCode()));

        /// <summary>
        /// Support and snow are owner methods but not hand-backs, and Step gives each its own step.
        /// </summary>
        private static readonly int SupportMethod = "RPC_ClearCachedSupport".GetStableHashCode();
        private static readonly int SnowMethod = "RPC_SetSnow".GetStableHashCode();

        private static readonly System.Collections.Generic.HashSet<int> OwnerMethods =
            new System.Collections.Generic.HashSet<int>(HandbackMethods.Concat(new[] { SupportMethod, SnowMethod }));

        public enum NativeStep { Ignore, Handback, Drop, Snow }

        /// what a native RPC from a ready peer in the area asks of the chest.
        public static NativeStep Step(int method, bool readyPeer, bool inArea)
        {
            // An unready peer or one outside the area is ignored whatever the method.
            if (!readyPeer || !inArea) return NativeStep.Ignore;
            if (HandbackMethods.Contains(method)) return NativeStep.Handback;
            if (method == SupportMethod) return NativeStep.Drop;
            if (method == SnowMethod) return NativeStep.Snow;
            return NativeStep.Ignore;
        }

        public static bool TrySnow(byte[] parameters, out float snow)
        {
            snow = 0f;
            // Exactly one four-byte float, decoded in the machine's byte order.
            if (parameters == null || parameters.Length != 4) return false;
            var value = BitConverter.ToSingle(parameters, 0);
            if (float.IsNaN(value) || float.IsInfinity(value)) return false;
            // Clamped into 0..1, so 1.7 gives 1 and -0.2 gives 0.
            snow = value < 0f ? 0f : value > 1f ? 1f : value;
            return true;
        }

        /// <summary>
        /// Only hand-back names resolve; the support and snow methods also report "unknown".
        /// </summary>
        public static string Name(int method)
            => HandbackNames.FirstOrDefault(n => n.GetStableHashCode() == method) ?? "unknown";

        public static bool MayBegin(int method, bool readyPeer, bool inArea)
            => Step(method, readyPeer, inArea) == NativeStep.Handback;

        // === the native ownership hand-back ============================================

        public static bool MayForward(int method, bool readyPeer, bool inArea)
            => readyPeer && inArea && (OwnerMethods.Contains(method)
                || method == "RPC_RequestOpen".GetStableHashCode()
                || method == "RPC_RequestTakeAll".GetStableHashCode()
                || method == "RPC_RequestStack".GetStableHashCode());

        /// doubles from two seconds, capped at a minute.
        public static int CloseRetry(int attempt) => Math.Min(60, 2 << Math.Max(0, Math.Min(5, attempt - 1)));

        /// <summary>
        /// Uncertain plays no part here, and only a non-empty recovery counts as held.
        /// </summary>
        public static bool Held(bool uncertain, byte[] recovery)
            => recovery != null && recovery.Length > 0;

        /// <summary>
        /// Uncertain, yet holding nothing to recover from.
        /// </summary>
        public static bool Orphaned(bool uncertain, byte[] recovery) => uncertain && !Held(uncertain, recovery);

        /// the cross-checks that gate the hand-back.
        public static bool Ready(bool sameLifetime, bool sameIdentity, bool native, bool owner, bool loaded)
            => sameLifetime && sameIdentity && native && owner && loaded;

        /// whether the owner's revision is the handback's and has not been shown yet.
        public static bool MustLoadOwner(bool native, uint handbackRevision, uint ownerRevision, uint? shown)
            => native && handbackRevision == ownerRevision && shown != ownerRevision;

        /// when a held handback is due: its quiet period after the last change, but not before the recheck.
        public static double Due(double quietSince, double settle, double recheck) => Math.Max(quietSince + settle, recheck);

        /// the quiet period to wait out, backed off while releases keep coming: half a second the first time,
        /// then 6, 12, 24 and 48 seconds, capped at a minute.
        public static double SettleFor(int repeats)
            => repeats <= 0 ? Settle : Math.Min(MaxSettle, RepeatSettle * (1 << Math.Min(5, repeats)));

        /// releases less than a minute apart count as repeats; a minute's quiet starts over.
        public static int Repeats(int previous, double sinceRelease)
            => sinceRelease >= MaxSettle ? 0 : previous + 1;

        /// the re-share predicate: transferred, nothing queued, the caches still standing, no grant noted,
        /// an owner that can take it, the ledger read, nothing uncertain, and quiet for long enough.
        public static bool MayReshare(bool transferred, int queued, bool stands, bool grantNoted,
            bool ownerCapable, bool ledgerRead, bool uncertain, double quietFor, double settle = Settle)
            => transferred && queued == 0 && stands && !grantNoted
                && ownerCapable && ledgerRead && !uncertain && quietFor >= settle;

        /// <summary>
        /// The same set MayForward accepts, with peer and area taken as met.
        /// </summary>
        public static bool Unsettles(int method) => MayForward(method, true, true);

        /// whether the handback's own queue is done: not tracked, or empty.
        public static bool HandbackDone(bool known, int queued) => !known || queued == 0;

        /// only once the handback is done, nothing is busy or loading, and the chest shows.
        public static bool MayReturn(bool handbackDone, bool busy, bool loading, bool shows)
            => handbackDone && !busy && !loading && shows;

        /// what proves a returned chest: the answer came from the owner we asked, ownership has since passed
        /// to the server, the revision moved on by exactly one and the data advanced.
        public static bool Returned(long askedOwner, long sender, long ownerBefore, long ownerNow, long server,
            uint askedRevision, uint revisionBefore, uint revisionNow, uint dataBefore, uint dataNow)
            => askedOwner != 0 && sender == askedOwner && ownerBefore == askedOwner && ownerNow == server
                && revisionBefore == askedRevision && revisionNow == (ushort)(askedRevision + 1)
                && dataNow > dataBefore;

        public enum ReturnCheck { Accept, Uncertain, NoBook, Epoch, Items, Ledger }

        /// one return, checked end to end: nothing uncertain, a closing book of this epoch, no ledger in the
        /// items, and the carried ledger readable, equal to what was handed back and holding every reply
        /// the book closed with.
        public static ReturnCheck Check(bool uncertain, bool hasBook, long bookEpoch, long bookLost,
            IList<ChestReply> closed, long epoch, long lostThrough, byte[] ledger, byte[] handedBack,
            bool itemsCarryLedger)
        {
            // The checks run in this order, so the first one that fails names the reason.
            if (uncertain) return ReturnCheck.Uncertain;
            if (!hasBook || closed == null) return ReturnCheck.NoBook;
            // A zero or negative epoch never passes, and neither does a book whose lost mark is
            // behind lostThrough.
            if (epoch <= 0 || bookEpoch != epoch || lostThrough > bookLost) return ReturnCheck.Epoch;
            if (itemsCarryLedger) return ReturnCheck.Items;
            if (ledger == null || ledger.Length == 0 || !ChestLedgerRules.TryRead(ledger, out var carried))
                return ReturnCheck.Ledger;
            // the whole ledger, byte for byte, against what was handed back
            if (handedBack != null && !ledger.SequenceEqual(handedBack)) return ReturnCheck.Ledger;
            // A null handedBack skips the byte comparison above, and an empty closed list passes
            // this loop.
            foreach (var kept in closed)
                if (kept == null || !carried.Applied.Any(r => SameOutcome(kept, r)))
                    return ReturnCheck.Ledger;
            return ReturnCheck.Accept;
        }

        /// <summary>
        /// Deadlines are not compared, so a reply matches on its outcome whatever its deadline.
        /// </summary>
        private static bool SameOutcome(ChestReply a, ChestReply b)
            => b != null && a.Sender == b.Sender && a.Id == b.Id && a.Kind == b.Kind && a.Amount == b.Amount && a.Late == b.Late
                && ((a.Data as byte[] ?? new byte[0]).SequenceEqual(b.Data as byte[] ?? new byte[0]));

        /// <summary>
        /// Ledger and any value not listed read as a ledger difference.
        /// </summary>
        public static string Reason(ReturnCheck check) => check switch
        {
            ReturnCheck.Accept => "matches",
            ReturnCheck.Uncertain => "its state is not confirmed",
            ReturnCheck.NoBook => "no closing book",
            ReturnCheck.Epoch => "closing book of another epoch",
            ReturnCheck.Items => "items carry a ledger",
            _ => "ledger differs from the closing book"
        };

        /// the order to offer a transferred chest in: the viewer first, the preferred one next, anyone else last.
        public static int OfferOrder(bool viewing, bool preferred) => viewing ? 0 : preferred ? 1 : 2;

        /// reads the target of a journaled hand-back at its fixed offset. `reader` is left where it started.
        public static bool TryTarget(BinaryReader reader, out long user, out uint id, out int method)
        {
            user = 0; id = 0; method = 0;
            if (reader == null) return false;
            var stream = reader.BaseStream;
            var start = stream.Position;
            // Offset 24 plus a long, a uint and an int needs 40 bytes from the current position.
            if (stream.Length - start < 40) return false;
            try
            {
                stream.Position = start + 24;
                user = reader.ReadInt64();
                id = reader.ReadUInt32();
                method = reader.ReadInt32();
                // A zero user together with a zero id means no target.
                return user != 0 || id != 0;
            }
            finally { stream.Position = start; }
        }
    }
}
