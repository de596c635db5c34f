using System;
using System.Collections.Generic;
using System.IO;
using CyriBex.Core;

namespace CyriBex.Inventory
{
    /// <summary>Pure half of the ownership fence.</summary>
    public static class ChestAuthorityRules
    {
        /// <summary>where a ledger record is stored.</summary>
        public const int LedgerInItems = 1;
        public const int LedgerApart = 2;

        public static bool Active(bool flag, long savedSession, long session, bool enabled) =>
            enabled && flag && session != 0L && savedSession == session;
        /// <summary>
        /// Both conditions must hold. For example, epoch 3 with lostThrough 3 never closes, even
        /// after the current epoch advances.
        /// </summary>
        public static bool CanClose(long requestEpoch, long currentEpoch, long lostThrough) => Closed(requestEpoch, currentEpoch) && requestEpoch > lostThrough;

        /// <summary>both halves of a chest identity are set and match the expected ones.</summary>
        public static bool SameChest(long user, uint id, long expectedUser, uint expectedId) => user != 0L && id != 0u && user == expectedUser && id == expectedId;

        /// <summary>absence is proven when the request is past the lost epoch and either its epoch
        /// has closed or the deadline passed; a senderless marker proves nothing.</summary>
        public static bool CanProveAbsent(long requestEpoch, long currentEpoch, long lostThrough, double deadline, double now, bool senderlessMarker) => !senderlessMarker && requestEpoch > lostThrough && (Closed(requestEpoch, currentEpoch) || now > deadline);

        /// <summary>the server refuses client writes to a sequenced chest.</summary>
        public static bool RejectClientWrite(bool enabled, bool server, bool sequenced) => enabled && server && sequenced;

        /// <summary>
        /// Server and client share this test. When the next owner of a sequenced chest is not the
        /// server, the server retires and a client owner is blocked.
        /// </summary>
        public static bool MustRetireForOwner(bool isServer, bool sequenced, long next, long server) => isServer && sequenced && next != server;

        public static bool BlocksClientOwner(bool isServer, bool sequenced, long next, long server) => !isServer && sequenced && next != server;

        /// <summary>this process may serve the station exchange: server, sequenced, native owner,
        /// and the ownership is not uncertain.</summary>
        public static bool MayServe(bool server, bool sequenced, bool nativeOwner, bool uncertain) => server && sequenced && nativeOwner && !uncertain;

        /// <summary>this process may write against the authority: server and owner.</summary>
        public static bool MayWrite(bool isServer, long owner, long self) => isServer && self != 0L && owner == self;

        /// <summary>
        /// Any fence value other than LedgerInItems, including an unknown one, reads the ledger
        /// apart.
        /// </summary>
        public static bool ReadsLedgerApart(int fence) => fence != ChestAuthorityRules.LedgerInItems;

        /// <summary>a write whose user and owner both name the sender, with a known player, is
        /// the sender's own.</summary>
        public static bool Identified(bool ready, long characterUser, long sender, long characterOwner, long playerId) =>
            ready && sender != 0L && characterUser == sender && characterOwner == sender && playerId != 0L;

        /// <summary>
        /// Applies only to unsequenced chests still owned by the server, and the until instant
        /// itself still counts.
        /// </summary>
        public static bool StillHanding(bool sequenced, long owner, long server, double now, double until) => !sequenced && owner == server && now <= until;

        /// <summary>the ledger covers a request when nothing was lost or the request is past the lost epoch.</summary>
        public static bool LedgerCovers(long requestEpoch, long lostThrough) => lostThrough == 0L || requestEpoch > lostThrough;

        /// <summary>an epoch is closed once the current epoch has advanced past it.</summary>
        public static bool Closed(long requestEpoch, long currentEpoch) => requestEpoch >= 0L && requestEpoch < currentEpoch;

        /// <summary>only the active process applies a request of the current epoch.</summary>
        public static bool MayApplyEpoch(bool active, long requestEpoch, long currentEpoch) => active && requestEpoch > 0L && requestEpoch == currentEpoch;
    }

    /// <summary>Pure ask-throttle arithmetic: three asks inside one round, then a rest that
    /// doubles per round up to the cap.</summary>
    public static class ChestAskRules
    {
        /// <summary>asks per round</summary>
        public const int PerRound = 3;

        /// <summary>pause between rounds</summary>
        public const double Between = 2;

        /// <summary>the first rest after a wasted round</summary>
        public const double FirstRest = 30;

        /// <summary>the longest rest, whatever the round count</summary>
        public const double LongestRest = 300;

        /// <summary>rest after a wasted round number n (1, 2, ...): half a minute, doubling, capped.</summary>
        public static double Rest(int rounds)
        {
            // Doubles from 30 while below the cap: rounds 1 to 4 give 30, 60, 120 and 240. Round 5
            // reaches 480 and is capped at 300. Rounds of 0 or less give 30.
            double rest = FirstRest;
            for (int i = 1; i < rounds && rest < LongestRest; i++, rest *= 2) { }
            return rest < LongestRest ? rest : LongestRest;
        }

        /// <summary>has this round used its asks</summary>
        public static bool RoundOver(int asked) => asked >= PerRound;

        /// <summary>a new round starts on a new owner or when the owner said hello.</summary>
        public static bool StartsOver(long askedOwner, long owner, bool ownerSaidHello) =>
            askedOwner != owner || ownerSaidHello;

        /// <summary>did the asked owner actually answer.</summary>
        public static bool Answered(int asked, int rounds, long askedOwner, long sender, bool senderCapable, bool serverOwns) => (asked > 0 || rounds > 0) && senderCapable && sender == askedOwner && serverOwns;
    }

    /// <summary>Which chests are currently loaded as native, counted per view, plus the grants
    /// that keep a chest native after its views are gone.</summary>
    public sealed class ChestNativeLoads<TView, TId> where TView : class
    {
        /// <summary>
        /// _views counts views per chest. A grant keeps its id in _native after the last view is
        /// released.
        /// </summary>
        readonly Dictionary<TView, TId> _loaded = new Dictionary<TView, TId>();
        readonly HashSet<TId> _native = new HashSet<TId>();
        readonly HashSet<TId> _grants = new HashSet<TId>();
        readonly Dictionary<TId, int> _views = new Dictionary<TId, int>();

        public int Count => _native.Count;

        public bool Contains(TId id) => _native.Contains(id);
        /// <summary>
        /// An id added here leaves _native on Release only if a view was also tracked for it and it
        /// has no grant. Otherwise only Clear removes it.
        /// </summary>
        public void Add(TId id) => _native.Add(id);
        /// <summary>Record a native grant and return whether it is new.</summary>
        public bool RecordGrant(TId id)
        {
            _native.Add(id);
            // The id is made native even when the grant already existed. The return value reports
            // only whether the grant is new.
            return _grants.Add(id);
        }

        /// <summary>binds this view to the chest it is loaded as, releasing a previous one.</summary>
        public void Track(TView view, TId id)
        {
            if (_loaded.TryGetValue(view, out var bound))
            {
                // Re-tracking the same chest leaves its view count unchanged.
                if (EqualityComparer<TId>.Default.Equals(bound, id)) return;
                // The previous chest loses one count before the new one gains one, so moving a
                // view shifts exactly one count.
                Release(bound);
            }
            _loaded[view] = id;
            _views.TryGetValue(id, out int views);
            _views[id] = views + 1;
        }

        public void Unload(TView view)
        {
            if (!_loaded.TryGetValue(view, out var id)) return;
            _loaded.Remove(view);
            Release(id);
        }

        private void Release(TId id)
        {
            if (!_views.TryGetValue(id, out int views))
            {
                // Grant-only presence is not a view.
                return;
            }
            // The chest stays native while any other view still holds it.
            if (views > 1)
            {
                _views[id] = views - 1;
                return;
            }
            _views.Remove(id);
            // A granted chest stays native after its last view.
            if (!_grants.Contains(id))
            {
                _native.Remove(id);
            }
        }

        public void Clear()
        {
            _loaded.Clear();
            _native.Clear();
            _grants.Clear();
            _views.Clear();
        }
    }

    /// <summary>Pure gates for take-all grants.</summary>
    public static class ChestGrantRules
    {
        /// <summary>Recognize a take-all grant in a packet and read the chest identity it names.
        /// The stream position is restored.</summary>
        public static bool TryGrant(BinaryReader reader, int method, out long user, out uint id)
        {
            user = 0;
            id = 0;
            if (reader == null)
            {
                return false;
            }
            Stream stream = reader.BaseStream;
            long origin = stream.Position;
            // The 45 bytes are counted from the current position, not from the start of the
            // stream.
            if (stream.Length - origin < 45L)
            {
                return false; // 36-byte header + int + int + byte
            }
            try
            {
                // The method, a positive int and a flag byte of 1 are checked at offset 36. The
                // identity at offset 24 is read only once those match.
                stream.Position = origin + 36L;
                if (reader.ReadInt32() != method || reader.ReadInt32() < 1 || reader.ReadByte() != 1)
                {
                    return false;
                }
                stream.Position = origin + 24L;
                user = reader.ReadInt64();
                id = reader.ReadUInt32();
                // A zero user together with a zero id counts as no grant.
                return user != 0 || id != 0;
            }
            finally
            {
                // The position is restored even when a read throws, so the caller parses the
                // packet from where it started.
                stream.Position = origin;
            }
        }

        public static bool GrantedHere(float lastTakeAll) => lastTakeAll > 0f; // never stamped when not positive

        public static bool MayHandOver(bool owner, bool revisionMatches, bool loading, bool granted) => owner && revisionMatches && !loading && !granted;

        public static bool MayEnrol(bool grantedHere, bool grantPassedOn) => !grantedHere && !grantPassedOn;

        /// <summary>
        /// Zero never counts, even when the owner is also zero.
        /// </summary>
        public static bool Counts(long arrival, long owner) => arrival != 0 && arrival == owner;
    }

    /// <summary>Authenticated chest inventory authority: versioned routed-sender names and
    /// sender checks.</summary>
    public static class ChestAuthRules
    {
        /// <summary>
        /// Protocol feeds both the routed names and Trusted, so a peer using another value matches
        /// neither.
        /// </summary>
        public const int Protocol = 12;
        public const int Revoked = 0;

        public static string Name(string baseName) => RoutedSenderRules.Name(baseName, Protocol);
        public static bool Authentic(bool guarded, long claimed, long actual) => RoutedSenderRules.Authentic(guarded, claimed, actual);
        public static bool Trusted(bool isServer, int vouched) => RoutedSenderRules.Trusted(isServer, vouched, Protocol);
    }

    /// <summary>Busy-wait and press-repeat timing for chest asks.</summary>
    public static class ChestBusyRules
    {
        /// <summary>how long one in-flight ask keeps a point presumed busy.</summary>
        public const float Wait = 10f;

        /// <summary>how often a retrying ask re-checks whether its point just came free</summary>
        public const float Interval = 1f;

        /// <summary>how long the wait stays willing to hear an answer after the last attempt.</summary>
        public const float AnswerWait = 5f;

        /// <summary>how long a refused press with the use key still down sits before its repeat.</summary>
        public const float HoldSeconds = 0.5f;

        /// <summary>is the refused press still waiting: everything still holds and the deadline
        /// has not passed (the deadline itself still counts).</summary>
        public static bool Waiting(bool chestValid, bool alive, bool looking, bool access, bool otherUi, float now, float until) =>
            chestValid && alive && looking && access && !otherUi && now <= until;

        /// <summary>is the next ask for this chest's source due.</summary>
        public static bool Ask(float now, float next) => now >= next;

        /// <summary>is a reply swallowed: repeats are unanswered and it is not a granted answer
        /// to this wait.</summary>
        public static bool Swallow(bool granted, bool waitingOnThis, int repeatsUnanswered) => repeatsUnanswered > 0 && (!granted || !waitingOnThis);

        /// <summary>
        /// Past the until time nothing is outstanding, though the until instant itself still
        /// counts. A negative count reads as zero.
        /// </summary>
        public static int Outstanding(int count, float now, float until) => now <= until ? Math.Max(0, count) : 0;

        public static bool StillDown(bool down, bool useHeld) => down && useHeld;

        /// <summary>a held control repeats the press once HoldSeconds have passed since the refusal.</summary>
        public static bool Hold(bool down, float now, float refusedAt) => down && now - refusedAt >= HoldSeconds;
    }
}
