using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyriBex.Core;
using UnityEngine;
using static CyriBex.Inventory.ChestShare;

namespace CyriBex.Inventory
{
    /// <summary>Pure policy for using another player's chest. Unity-free, so the
    /// rules are tested without the game.</summary>
    public static class ChestAccessRules
    {
        /// <summary>the default reach for taking from a chest.</summary>
        public const float Reach = 66f;

        /// <summary>the reach a request carries for the given purpose: a fixed reach for station
        /// input (or none when unconfigured), a bounded configured reach for crafting, and the
        /// default reach otherwise.</summary>
        public static float RequestReach(int purpose, bool known, float configured) =>
            purpose == 3
                ? (known && !float.IsNaN(configured) ? 106f : -1f)
                : purpose == ChestAccess.Crafting
                    ? (known && !float.IsNaN(configured) ? Math.Min(102f, Math.Max(5f, configured + 1f)) : 5f)
                    : Reach;

        /// <summary>the access a chest offers a player in the given relation to it.</summary>
        public static ChestAccessMode Mode(bool sequencedByServer, float distanceSquared, bool localOwner, bool inUse, bool openByLocalPlayer, float requestReach = Reach) =>
            ModeWithAwaiting(sequencedByServer, distanceSquared, localOwner, inUse, openByLocalPlayer, requestReach, false);

        /// <summary>
        /// The server-sequenced path is decided by reach alone. Ownership and in-use state only
        /// matter for chests the server does not sequence, where only the caller's permission and a
        /// free chest allow Awaiting.
        /// </summary>
        public static ChestAccessMode ModeWithAwaiting(bool sequencedByServer, float distanceSquared, bool localOwner, bool inUse, bool openByLocalPlayer, float requestReach, bool mayAwait)
        {
            if (sequencedByServer)
            {
                // The distance arrives already squared. It is checked against the reach from
                // RequestReach, which is -1 for a station-input purpose that has no registered
                // range.
                if (!ChestRangeRules.Within(distanceSquared, requestReach))
                    return ChestAccessMode.None;
                return ChestAccessMode.Requests;
            }
            // A local owner works directly unless someone else has the chest open. Its own open
            // view does not block it.
            if (localOwner && (!inUse || openByLocalPlayer))
                return ChestAccessMode.Direct;
            // Without the awaiting option, or while the chest is busy, a non-owner gets nothing
            // rather than a pending request.
            if (!mayAwait || inUse)
                return ChestAccessMode.None;
            return ChestAccessMode.Awaiting;
        }

        /// <summary>how much a loss report may credit back to the chest: at most what was
        /// offered, never negative.</summary>
        public static int Taken(int reported, int offered) =>
            Math.Max(0, Math.Min(reported, Math.Max(0, offered)));

        /// <summary>how many items of a stack a chest can take: what the free stack space and
        /// the empty cells cover, capped by the stack itself.</summary>
        public static int Fits(int stack, int freeStackSpace, int emptyCells, int maxStack)
        {
            // A zero or negative stack fits nothing, whatever the room.
            if (stack <= 0)
                return 0;
            // Capacity is summed in long so that many empty cells times a large max stack cannot
            // overflow int. Negative free space or cells count as zero, and a max stack below 1
            // counts as 1. Example: free 10, 2 empty cells, max 20 give 10 + 40 = 50.
            long capacity = Math.Max(0L, freeStackSpace) + (long)Math.Max(0, emptyCells) * Math.Max(1, maxStack);
            // The result never exceeds stack, so the cast back to int cannot overflow.
            return (int)Math.Min(stack, capacity);
        }
    }

    /// <summary>Walk-up access to someone else's chest: the request path between the
    /// server sequencing (ChestShare) and the container inventory panel.</summary>
    public static class ChestAccess
    {
        public const int Version = 2;
        internal const int Awaiting = 3; // the chest cannot be worked on directly and a request is on its way
        /// <summary>
        /// These values are compared against the int cast of ChestAccessMode, so they must stay
        /// equal to its members.
        /// </summary>
        public const int None = 0, Direct = 1, Requests = 2;
        /// <summary>
        /// Purpose 3 is station input and has no named constant; it is written as a literal
        /// everywhere.
        /// </summary>
        public const int Nearby = 0, Crafting = 1, Station = 2;

        /// <summary>registers (or, with a null range, removes) the reach and vouching check of a
        /// crafting, station or station-input purpose.</summary>
        public static void Purpose(int purpose, Func<float> range, Func<ZDO, bool> vouches)
        {
            // Only crafting, station and station input accept a registration. Nearby and unknown
            // purposes return without any effect.
            if (purpose != Crafting && purpose != Station && purpose != 3)
                return;
            // Removing a registration sends later checks to the unconfigured reach: 5 for
            // crafting, -1 for station input.
            if (range == null)
                Purposes.Remove(purpose);
            else Purposes[purpose] = new PurposeRange { Range = range, Vouches = vouches };
        }

        /// <summary>
        /// Only crafting and restock pass allowLocalOpen. So only they treat the local player's own
        /// open view as not blocking.
        /// </summary>
        public static int Mode(Container chest) => Mode(chest, false);
        public static int ModeForCrafting(Container chest) => Mode(chest, true, Crafting);
        public static int ModeForStation(Container chest) => Mode(chest, false, Station);
        public static int ModeForStationInput(Container chest) => Mode(chest, false, 3);
        public static int ModeForRestock(Container chest) => Mode(chest, true, Nearby);

        static int Mode(Container chest, bool allowLocalOpen, int purpose = 0)
        {
            // Any missing or invalid network view yields None before anything else is read.
            if (chest == null || chest.m_nview == null || !chest.m_nview.IsValid() || chest.m_nview.GetZDO() == null)
                return None;
            bool sequenced = ChestShare.ByRequest(chest);
            bool purposed = purpose == Station || purpose == 3;
            // Sequenced chests skip the readiness inspection. Station and station-input purposes
            // ask Inspect for its purposed variant.
            if (!sequenced && !ChestReadiness.Inspect(chest, purposed))
                return None;

            Player player = Player.m_localPlayer;
            // Unsequenced chests also get infinity, but ModeWithAwaiting never looks at distance
            // for them.
            float distanceSquared = sequenced && player != null && !player.IsDead()
                ? (player.transform.position - chest.transform.position).sqrMagnitude
                : float.PositiveInfinity; // nothing to measure reach from: fail closed
            // With a registered crafting range of 50 the request reach is 51. A range below 4
            // floors at 5, and one above 101 caps at 102.
            PurposeRange custom = Of(purpose);
            float requestReach = float.NaN;
            // A range callback that throws leaves requestReach at NaN, which RequestReach treats
            // like an unconfigured purpose.
            try
            {
                if (sequenced && custom != null)
                    requestReach = custom.Range();
            }
            catch (Exception e)
            {
                MwLog.Debug("chest purpose range failed: " + e.GetType().Name);
            }
            // Crafting and both station purposes count as local owners. On unsequenced chests they
            // therefore get Direct unless someone else has the chest open, and only Nearby may get
            // Awaiting.
            return (int)ChestAccessRules.ModeWithAwaiting(sequenced,
                distanceSquared,
                chest.m_nview.IsOwner() || purpose == Crafting || purposed,
                ContainerAccess.InUse(chest),
                allowLocalOpen && ChestShare.IsViewed(chest) && !ChestShare.IsRemoteView(chest),
                ChestAccessRules.RequestReach(purpose, custom != null, requestReach),
                purpose == Nearby);
        }

        /// <summary>
        /// Asking is only for unsequenced chests with a known owner; sequenced chests go through
        /// requests instead.
        /// </summary>
        internal static bool CanAsk(Container chest) => ContainerAccess.CanAskKnownOwner(chest) && !ByRequest(chest);

        /// <summary>
        /// A sequenced chest is ready only when requests are allowed and it is within request
        /// reach. An unsequenced one needs ownership or an askable owner, a successful Prepare, and
        /// then Direct mode.
        /// </summary>
        internal static bool Ready(Container chest, bool restock, bool allowRequests = true)
        {
            if (ByRequest(chest))
            {
                if (allowRequests)
                {
                    int mode = restock ? ModeForRestock(chest) : Mode(chest);
                    return mode == Requests;
                }
                return false;
            }
            var nview = chest?.m_nview;
            if (nview == null || !nview.IsValid() || (!nview.IsOwner() && !CanAsk(chest)))
                return false;
            if (!ContainerAccess.Prepare(chest, true))
                return false;
            return (restock ? ModeForRestock(chest) : Mode(chest)) == Direct;
        }

        /// <summary>takes items from a chest through the shared access path.</summary>
        public static long Take(Container chest, ItemDrop.ItemData item, int amount) =>
            AccessTake(chest, item, amount, new Vector2i(-1, -1));

        public static long TakeTo(Container chest, ItemDrop.ItemData item, int amount, int x, int y)
        {
            // A blocked bar slot is off limits.
            var own = Player.m_localPlayer?.GetInventory();
            if (BarHold.Blocked(own, x, y))
                return 0;
            return AccessTake(chest, item, amount, new Vector2i(x, y));
        }

        public static long TakeFor(Container chest, ItemDrop.ItemData item, int amount, Func<ItemDrop.ItemData, int, int> receiver, int purpose, ZDOID station)
        {
            // Only purposed takes come through here. Nearby is refused even when ValidPurpose
            // accepts it.
            if (!ChestShareRules.ValidPurpose(purpose, !station.IsNone()) || purpose == Nearby)
                return 0;
            return AccessTake(chest, item, amount, new Vector2i(-1, -1), receiver, purpose, station);
        }

        /// <summary>park local items into a remote chest through the sequenced request path.</summary>
        public static int Put(Container chest, ItemDrop.ItemData item, int amount)
        {
            Player local = Player.m_localPlayer;
            // Returns 0 when there is no local player or no item.
            return local == null || item == null ? 0 : ChestShare.RequestPut(chest, local.GetInventory(), item, amount);
        }

        /// <summary>
        /// A deposit needs a station. Without one, nothing is deposited and 0 is returned.
        /// </summary>
        public static long Deposit(Container chest, ItemDrop.ItemData item, int amount, Vector3 dropAt, ZDOID station) =>
            station.IsNone() ? 0 : AccessDeposit(chest, item, amount, dropAt, station);

        public static bool Open(long ticket) => AccessOpen(ticket);

        internal sealed class PurposeRange { public Func<float> Range; public Func<ZDO, bool> Vouches; }
        /// <summary>
        /// One static registration per purpose, shared by every chest. The last registration wins.
        /// </summary>
        static readonly Dictionary<int, PurposeRange> Purposes = new Dictionary<int, PurposeRange>();
        internal static PurposeRange Of(int purpose) { return Purposes.TryGetValue(purpose, out var value) ? value : null; }
    }

    /// <summary>The take-ack packet and its timing rules. A pack is pure so the boundary and the
    /// round trip are testable without Unity.</summary>
    public static class ChestAckRules
    {
        /// <summary>a batch carries this many record ids at most.</summary>
        public const int MaxIds = 256;

        /// <summary>flush early once this many undelivered acks have waited, at most once per
        /// EarlySaveEvery seconds.</summary>
        public const int EarlySaveAt = 64;
        public const double EarlySaveEvery = 300d;

        /// <summary>how long a sent ack must have been out before it counts as settled.</summary>
        public const double Lag = 10d;

        /// <summary>seconds between repeats of a stamped ack.</summary>
        public const double Resend = 2d;

        /// <summary>pack up to MaxIds ids: a count followed by the ids.</summary>
        public static byte[] Encode(IEnumerable<long> ids)
        {
            // Ids beyond MaxIds are dropped, so a caller holding more must send the rest in later
            // batches.
            var packed = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(ids, MaxIds));
            using var buffer = new MemoryStream();
            using (var bytes = new BinaryWriter(buffer))
            {
                // BinaryWriter writes a little-endian int32 count and then int64 ids, for 4 + 8 *
                // count bytes. For example, 3 ids make 28 bytes.
                bytes.Write(packed.Count);
                foreach (long id in packed)
                    bytes.Write(id);
                bytes.Flush();
                // The bytes are taken after Flush and before the writer is disposed, so the array
                // holds every written byte.
                return buffer.ToArray();
            }
        }

        /// <summary>parse a batch; false when the bytes are not a well-formed batch.</summary>
        public static bool TryDecode(byte[] bytes, out List<long> ids)
        {
            ids = null;
            // Bounds are checked before reading: fewer than 4 bytes cannot hold the count, and
            // more than 4 + 8 * 256 = 2052 bytes exceeds any batch.
            if (bytes == null || bytes.Length < 4 || bytes.Length > 4 + 8 * MaxIds)
                return false;
            try
            {
                using var reader = new BinaryReader(new MemoryStream(bytes));
                int count = reader.ReadInt32();
                // The length must match the count exactly, so trailing or missing bytes fail the
                // decode.
                if (count < 0 || count > MaxIds || bytes.Length != 4 + 8 * count)
                    return false;
                var acked = new List<long>();
                for (int i = 0; i < count; i++)
                {
                    long id = reader.ReadInt64();
                    if (id <= 0L)
                        return false; // 0 is never a valid ack target
                    acked.Add(id);
                }
                ids = acked;
                return true;
            }
            catch (Exception error) when (error is IOException || error is EndOfStreamException)
            {
                return false; // short or garbled datum
            }
        }

        /// <summary>flush early: enough acks are waiting, the time has come, and the player is
        /// not in the inventory, saving or fighting.</summary>
        public static bool EarlySaveDue(bool unwritten, int waiting, double now, double next, bool inventoryOpen, bool worldSaving, bool inCombat) =>
            unwritten && waiting >= EarlySaveAt && now >= next
            && !inventoryOpen && !worldSaving && !inCombat;

        /// <summary>the most waiting ids of any one chest, across both collections.</summary>
        public static int MostWaiting(IEnumerable<KeyValuePair<long, uint>> open, IEnumerable<KeyValuePair<long, uint>> owed)
        {
            // Counts are kept per (user, object) pair across both sequences, so a chest listed in
            // both is counted twice.
            var count = new Dictionary<KeyValuePair<long, uint>, int>();
            int worst = 0;
            // A null collection counts as empty.
            foreach (var chest in System.Linq.Enumerable.Concat(open ?? System.Linq.Enumerable.Empty<KeyValuePair<long, uint>>(), owed ?? System.Linq.Enumerable.Empty<KeyValuePair<long, uint>>()))
            {
                count.TryGetValue(chest, out var n);
                count[chest] = ++n;
                if (n > worst) worst = n;
            }
            return worst;
        }

        /// <summary>does a saved file end with exactly the player data, preceded by its length.</summary>
        public static bool SavedHolds(byte[] saved, byte[] playerData) =>
            saved != null && playerData != null && saved.Length >= playerData.Length + 4
            && BitConverter.ToInt32(saved, saved.Length - playerData.Length - 4) == playerData.Length
            && System.Linq.Enumerable.SequenceEqual(
                saved.Skip(saved.Length - playerData.Length),
                playerData);

        /// <summary>a reply that is not closed is still owed.</summary>
        public static bool Owed(ChestReply outcome) => outcome != null && !outcome.Closed;

        /// <summary>may another request go out: outstanding and pending together stay below 512.</summary>
        public static bool MayRequest(int outstanding, int pending) => outstanding < 512 && pending < 512 - outstanding;

        /// <summary>does the walk-up prompt show: only while the player never saved chest data.</summary>
        public static bool Prompt(bool everSaved) => !everSaved;

        /// <summary>is an ack safe to forget: it is no longer held and was either seen or sent
        /// at least Lag seconds ago.</summary>
        public static bool Settled(bool held, bool seen, double sentAt, double now) =>
            !held && (seen || (sentAt > 0 && now - sentAt >= Lag));

        /// <summary>is a stamped ack due for a repeat.</summary>
        public static bool SendDue(double lastSent, double now) => lastSent <= 0 || now - lastSent >= Resend;

        /// <summary>may one more ack be owed for a chest: pending and owed together stay below 96.</summary>
        public static bool OwnerRoom(int pendingForChest, int owedForChest) =>
            pendingForChest >= 0 && owedForChest >= 0 && pendingForChest + owedForChest < 96;

        /// <summary>the owed ids that the ledger still holds for one player.</summary>
        public static List<long> StillHeld(IEnumerable<long> owed, IEnumerable<ChestReply> ledger, long player)
        {
            var held = new HashSet<long>(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(ledger, r => r.Sender == player), r => r.Id));
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(owed, held.Contains));
        }
    }

    /// <summary>The take-acks one client owes, with their staging and sending state. Items with
    /// id 0 are bounded at MaxOwed: the oldest from another world yields first, then the oldest
    /// of any kind.</summary>
    public sealed class AckLedger
    {
        /// <summary>
        /// The cap applies only to entries with id 0; entries with real ids are not bounded here.
        /// </summary>
        public const int MaxOwed = 512;

        readonly List<Item> _items = new List<Item>();
        public int Count => _items.Count;
        public IEnumerable<Item> For(long player, long world) => _items.Where(i => i.PlayerId == player && i.World == world);
        public IEnumerable<Item> Items => _items;

        public sealed class Item
        {
            public long ChestUser;
            public uint ChestObject;
            public long Id;
            public long World;
            public long PlayerId;
            public bool Staged;
            public bool Sendable;
            public bool Gone; // the chest was declared gone
            public bool Seen;
            public double SentAt; // when this ack left
            public double LastSent; // of the last stamped repeat
        }

        /// <summary>record a take-ack, sendable at once when prompt is set and the id is real.
        /// A duplicate is ignored.</summary>
        public void Owe(long chestUser, uint chestObject, long id, long world, long playerId = 0, bool prompt = false, bool seen = false)
        {
            // Duplicates are matched on all five identity fields. The existing entry keeps its
            // flags, so a later prompt or seen is ignored.
            if (_items.Any(i => i.ChestUser == chestUser && i.ChestObject == chestObject && i.Id == id && i.World == world && i.PlayerId == playerId))
                return;
            if (id == 0)
            {
                // Evicts until there is room for one more: first an id 0 entry from another world,
                // otherwise the oldest id 0 entry. At 512 exactly one entry goes.
                while (_items.Count(i => i.Id == 0) >= MaxOwed)
                {
                    var from = _items;
                    var stale = from.FirstOrDefault(i => i.Id == 0 && !(i.World == world));
                    if (stale == null) stale = from.First(i => i.Id == 0);
                    from.Remove(stale);
                }
            }
            // Id 0 is never sendable or seen, even with prompt or seen set.
            _items.Add(new Item
            {
                ChestUser = chestUser, ChestObject = chestObject, Id = id, World = world, PlayerId = playerId,
                Sendable = prompt && id > 0, Seen = seen && id > 0
            });
        }

        /// <summary>the inventory save staged this player's acks.</summary>
        public void Stage(long playerId = 0)
        {
            foreach (AckLedger.Item item in _items)
            {
                if (item.PlayerId == playerId)
                    item.Staged = true;
            }
        }

        /// <summary>the deferred write committed: this player's staged acks become sendable, and
        /// sendable acks of gone chests are dropped.</summary>
        public void Written(long playerId = 0)
        {
            foreach (AckLedger.Item item in _items)
            {
                // Only acks staged before the write become sendable. Acks owed after Stage wait
                // for the next save.
                if (item.PlayerId == playerId && item.Staged)
                    item.Sendable = true;
            }
            // Acks of a gone chest are kept until they become sendable, and are dropped at that
            // point.
            _items.RemoveAll(i => i.Gone && i.Sendable);
        }
        public bool AnyUnwritten => _items.Any(i => !i.Sendable);

        /// <summary>puts the matching ack back to waiting for a save.</summary>
        public void WaitForSave(long world, long player, long user, uint chest, long id)
        {
            // Clearing Staged too means the next Written cannot promote the ack without a fresh
            // Stage.
            foreach (AckLedger.Item item in _items.Where(i => i.World == world && i.PlayerId == player && i.ChestUser == user && i.ChestObject == chest && i.Id == id))
            {
                item.Sendable = false;
                item.Staged = false;
            }
        }
        public int Unconfirmed => _items.Count(i => !i.Sendable);

        /// <summary>one chest's sendable pick-ups</summary>
        public List<AckLedger.Item> SendableFor(long chestUser, uint chestObject) =>
            _items.Where(i => i.Sendable && i.Id > 0 && i.ChestUser == chestUser && i.ChestObject == chestObject).ToList();

        /// <summary>every sendable pick-up</summary>
        public List<AckLedger.Item> Sendable() => _items.Where(i => i.Sendable).ToList();

        /// <summary>the chest was declared gone: its acks are marked gone and the sendable ones dropped.</summary>
        public void ChestGone(long user, uint obj, long world)
        {
            // Only real ids are marked gone, so id 0 entries of that chest remain.
            foreach (AckLedger.Item item in _items.Where(i => i.Id > 0 && i.ChestUser == user && i.ChestObject == obj && i.World == world))
                item.Gone = true;
            _items.RemoveAll(i => i.Gone && i.Sendable);
        }

        public void Drop(Item item) { _items.Remove(item); }

        /// <summary>
        /// Removes unsent and id 0 entries as well.
        /// </summary>
        public void DropPlayersOtherThan(long player) => _items.RemoveAll(i => i.PlayerId != player);

        public void DropWorldsOtherThan(long world) => _items.RemoveAll(i => i.World != world);
    }
}
