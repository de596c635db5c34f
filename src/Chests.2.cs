/*
 * Tracks live chest containers for range queries and reduces chest requests to exactly-once
 * replies. A generic RangeRegistry holds objects and prunes dead ones lazily during each add or
 * query. ChestRegistry fills it from a patched Container.Awake plus a scan at Init, and filters by
 * squared distance against a clamped range. ChestOwner applies each (sender, id) request to a
 * store once, keeping applied replies, refusals and spent markers in separate bounded tables that
 * Apply, Prune and Reset maintain together. On the requesting side, ChestPending holds open
 * requests until a valid reply or ledger marker settles them, while ChestSettle and
 * ChestRetryRules turn replies and attempt counts into item counts and delays.
 */
using System.Collections.Generic;
using CyriBex.Core;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Inventory
{
    // Generic live-range approval without item knowledge. Callers provide distance; this class owns the set.
    public sealed class RangeRegistry<T> where T : class
    {
        /// <summary>
        /// The alive predicate decides which stored items are dropped; it is rechecked on every
        /// Add, Near and All rather than on a timer.
        /// </summary>
        public RangeRegistry(System.Func<T, bool> alive) { _alive = alive; }
        public int Count { get { return _items.Count; } }

        /// <summary>
        /// Walks backwards so a dead item can be replaced by the last element and the tail removed
        /// without skipping any unvisited slot. The same pass detects an existing entry by
        /// reference, so adding one object twice keeps a single copy, and null is ignored.
        /// </summary>
        public void Add(T item) { if (item == null) return; bool found = false; for (int i = _items.Count - 1; i >= 0; i--) { T old = _items[i]; if (!_alive(old)) { _items[i] = _items[_items.Count - 1]; _items.RemoveAt(_items.Count - 1); } else if (ReferenceEquals(old, item)) found = true; } if (!found) _items.Add(item); }
        public void Clear() { _items.Clear(); }
        /// <summary>
        /// Clears the output first, then prunes dead items and keeps those whose squared distance
        /// passes ChestRangeRules.Within. Output order follows the reversed, swap-shuffled list,
        /// not insertion order.
        /// </summary>
        public void Near(System.Func<T, float> distanceSquared, float range, List<T> into) { into.Clear(); for (int i = _items.Count - 1; i >= 0; i--) { T item = _items[i]; if (!_alive(item)) { _items[i] = _items[_items.Count - 1]; _items.RemoveAt(_items.Count - 1); } else if (ChestRangeRules.Within(distanceSquared(item), range)) into.Add(item); } }
        /// <summary>
        /// Same pruning pass as Near without the distance test, so the output holds every item the
        /// predicate still accepts.
        /// </summary>
        public void All(List<T> into) { into.Clear(); for (int i = _items.Count - 1; i >= 0; i--) { T item = _items[i]; if (!_alive(item)) { _items[i] = _items[_items.Count - 1]; _items.RemoveAt(_items.Count - 1); } else into.Add(item); } }

        private readonly System.Func<T, bool> _alive;
        private readonly List<T> _items = new List<T>();
    }

    // Pure policy: every machine boundary applies the clamped range.
    public static class ChestRangeRules
    {
        public const float Default = 30f, Min = 5f, Max = 64f;
        public static float Clamp(float value) { return SharedChestRange.Clamp(value); }
        /// <summary>
        /// Compares squared values to avoid a square root, and a range of zero or less never
        /// matches. For range 30, a squared distance of 900 is within and 900.01 is not.
        /// </summary>
        public static bool Within(float distanceSquared, float range) { return range > 0f && distanceSquared <= range * range; }
        public static float Authoritative(float serverValue) { return Clamp(serverValue); }

    }

    // Tracks only native Container mechanics. It has no transport, item payload, or table notion.
    public static class ChestRegistry
    {
        private static readonly RangeRegistry<Container> Chests = new RangeRegistry<Container>(c => c != null);
        private static Setting<float> _range;
        /// <summary>
        /// Falls back to Default while no setting is bound, including after the teardown registered
        /// in Init clears _range.
        /// </summary>
        public static float Range { get { return ChestRangeRules.Clamp(_range == null ? ChestRangeRules.Default : _range.Value); } }
        public static float ServerRange { get { return ChestRangeRules.Authoritative(Range); } }
        private static class Patches
        {
            /// <summary>
            /// Postfix on Container.Awake, so each container that wakes after patching is
            /// registered; duplicates are absorbed by RangeRegistry.Add.
            /// </summary>
            [HarmonyPatch(typeof(Container), "Awake"), HarmonyPostfix] private static void Woke(Container __instance) { Chests.Add(__instance); }
        }
        public static void Init(SettingsPage page)
        {
            // The slider bounds 30, 5 and 64 repeat Default, Min and Max from ChestRangeRules.
            _range = page.Slider("chest_range", "Chest range", 30f, 5f, 64f, 1f, SettingPolicy.AdminFallback, false);
            SharedChestRange.Bind(_range);
            var harmony = new Harmony("miteren.cyribex.inventory.chests");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "inventory chest registry");
            // The registered action undoes this method's state: it unbinds the shared range, drops
            // the setting so Range reverts to Default, and empties the registry.
            Ledger.Add("inventory chest registry state", () => { SharedChestRange.Unbind(); _range = null; Chests.Clear(); });
            // Containers that woke before the patch were missed by the postfix, so existing
            // instances are added here; any already caught by the patch are not duplicated.
            foreach (var existing in Object.FindObjectsOfType<Container>()) Chests.Add(existing);
        }

        // Lazy revalidation handles chest/world destruction without a cleanup hook.
        public static void Near(Vector3 origin, float range, List<Container> into) { Chests.Near(c => (c.transform.position - origin).sqrMagnitude, range, into); }
        /// <summary>
        /// Fills the list with every registered container that passes the alive check, pruning the
        /// rest.
        /// </summary>
        public static void Loaded(List<Container> into) { Chests.All(into); }
    }

    /// <summary>
    /// One chest request. ChestOwner keys it by (Sender, Id), refuses it once now passes Deadline,
    /// mutates the store only when Amount is above zero, and requires IChestOperations.CanApply
    /// when OperationVersion is non-zero.
    /// </summary>
    public sealed class ChestRequest
    {
        public long Id;
        public ReqKind Kind;
        public string Key;
        public int X, Y, Amount;
        public double Deadline;
        public object Item;
        public long Sender;
        public int OperationVersion;
        public long Owner;
        public long Epoch;
        public long ChestUser;
        public uint ChestObject;
        public string LockStamp = "";
        public bool FillOnly, SimilarOnly;
        public int Purpose;
        public long StationUser;
        public uint StationObject;
    }

    /// <summary>
    /// Outcome of a request. Refusals built by ChestOwner set Late, and Late entries kept as
    /// applied drop out once their positive Deadline passes; Data carries removed items for a Take.
    /// </summary>
    public sealed class ChestReply
    {
        public long Id;
        public ReqKind Kind;
        public int Amount;
        public int Purpose;
        public bool Late, Closed;
        public object Data;
        public long Sender;
        public double Deadline;
    }

    /// <summary>
    /// Snapshot of one spent marker from ChestOwner.SpentLedger, with the time until which replays
    /// of that (Sender, Id) are refused.
    /// </summary>
    public sealed class ChestSpent
    {
        public long Sender;
        public long Id;
        public double Deadline;
    }

    // Publication outcome is unknown: the owner keeps its ledger entry and returns no result.
    public sealed class ChestPublicationUncertain : System.Exception { }

    // Exactly-once reducer, independent of RPC and deposit payloads.
    public sealed class ChestOwner
    {
        /// <summary>
        /// memory bounds how many applied replies are kept; once it is exceeded, the oldest are
        /// evicted.
        /// </summary>
        public ChestOwner(int memory = 128) { _memory = memory; }
        /// A shared chest's owner: unbounded memory, at most 96 outcomes per sender, 192 in all
        /// and 256 KiB of payload.
        public static ChestOwner Shared() => new ChestOwner(int.MaxValue) { MaxPerSender = 96, MaxEntries = 192, MaxBytes = 256 * 1024 };

        public int MaxPerSender = int.MaxValue;
        public int MaxEntries = int.MaxValue, MaxBytes = int.MaxValue;
        /// <summary>
        /// Spent markers are capped both per sender and in total; the per-sender default reuses the
        /// refusal cap of 256.
        /// </summary>
        public int MaxSpentPerSender = MaxRefused, MaxSpent = ChestShareRules.SpentEntries;
        /// <summary>
        /// Applied replies keyed by (sender, id), with _order holding insertion order for
        /// oldest-first eviction and for AppliedLedger.
        /// </summary>
        private readonly Dictionary<System.Tuple<long, long>, ChestReply> _done = new Dictionary<System.Tuple<long, long>, ChestReply>();
        private readonly Queue<System.Tuple<long, long>> _order = new Queue<System.Tuple<long, long>>();
        public int Count { get { return _done.Count; } }
        /// <summary>
        /// Linear scan over all applied keys, run on every admission check.
        /// </summary>
        public int CountFor(long sender) { int count = 0; foreach (var key in _done.Keys) if (key.Item1 == sender) count++; return count; }
        /// <summary>
        /// Counts only byte-array payloads; other Data contributes nothing toward the byte cap.
        /// </summary>
        public long Bytes { get { long total = 0; foreach (ChestReply result in _done.Values) total += result.Data is byte[] payload ? payload.Length : 0; return total; } }
        public int SpentCount { get { return _spent.Count; } }
        /// <summary>
        /// Refusals live apart from applied replies, FIFO-capped at MaxRefused and never expired by
        /// time, so a refused request keeps getting the same answer without using the applied
        /// budget.
        /// </summary>
        private readonly Dictionary<System.Tuple<long, long>, ChestReply> _refused = new Dictionary<System.Tuple<long, long>, ChestReply>();
        private readonly Queue<System.Tuple<long, long>> _refusedOrder = new Queue<System.Tuple<long, long>>();
        public const int MaxRefused = 256;
        private readonly int _memory;
        /// <summary>
        /// Earliest time at which Republish will next return true.
        /// </summary>
        private double _nextRepublish;
        public int Faults;
        public int Stamp;
        public bool IsSpent(long id, long sender) { return _spent.ContainsKey(System.Tuple.Create(sender, id)); }
        /// <summary>
        /// Maps (sender, id) to an expiry time; while a marker is present, a replayed request gets
        /// a fresh refusal instead of being applied again.
        /// </summary>
        private readonly Dictionary<System.Tuple<long, long>, double> _spent = new Dictionary<System.Tuple<long, long>, double>();

        public bool Knows(long id, long sender = 0L) { return _done.ContainsKey(System.Tuple.Create(sender, id)); }
        public ChestReply Find(long id, long sender) { ChestReply result; return _done.TryGetValue(System.Tuple.Create(sender, id), out result) ? result : null; }
        /// <summary>
        /// Admits only if all three caps still hold after adding size, and a negative size is
        /// always refused. With 262000 stored bytes, a 200-byte request and the shared cap of
        /// 262144, the total 262200 exceeds the cap and is refused.
        /// </summary>
        public bool Admits(long sender, long size = 0)
        {
            return _done.Count < MaxEntries
                && CountFor(sender) < MaxPerSender
                && size >= 0 && !(Bytes + size > MaxBytes);
        }
        public ChestReply Apply(IChestStore store, ChestRequest r, double now)
        {
            ChestReply result;
            var key = System.Tuple.Create(r.Sender, r.Id);
            // Expiring first lets late refusals and stale spent markers stop shadowing a request
            // once their time has passed.
            Expire(now);
            // A repeat of an applied request returns the stored reply unchanged, which is what
            // makes Apply exactly-once.
            if (_done.TryGetValue(key, out result)) return result;
            // Spent requests get a refusal that is not recorded anywhere.
            if (_spent.ContainsKey(key)) return Refusal(r);
            if (_refused.TryGetValue(key, out result)) return result;
            // The store is asked for a byte size only when the request moves items; a late or
            // over-budget request is refused and that refusal remembered.
            if (now > r.Deadline || !Admits(r.Sender, r.Amount > 0 ? store.Size(r) : 0)) return Refuse(r);
            // An operation-capable store must prove the request before any commitment, governed transfer, or
            // resource deduction; otherwise a peer using the remove path would bypass operation authority.
            var operations = store as IChestOperations;
            if (r.OperationVersion != 0 && (operations == null || !operations.CanApply(r))) return Refuse(r);
            // Built before any mutation. When the request moves nothing, Amount stays zero and the
            // reply is still remembered as applied.
            result = new ChestReply{ Id = r.Id, Kind = r.Kind, Purpose = r.Purpose, Sender = r.Sender, Deadline = r.Deadline };
            // Only requests that move items get a commit window.
            var commit = r.Amount > 0 ? store as IChestCommit : null;
            if (commit != null)
            {
                // Close every later local window before the first governed-transfer or table-resource mutation.
                try { commit.Begin(r); } catch (System.Exception) { Faults++; return Refuse(r); }
            }
            // Take returns the removed items in Data and Put reports the accepted count; any other
            // kind runs through the operation interface, and without one it leaves Amount at zero.
            if (r.Amount > 0) try
            {
                if (r.Kind == ReqKind.Take) { object taken; result.Amount = store.Remove(r, out taken); result.Data = taken; }
                else if (r.Kind == ReqKind.Put) result.Amount = store.Add(r);
                else if (operations != null) result.Amount = operations.Execute(r);
            } catch (System.Exception)
            {
                // Without progress reporting the partial effect is unknown, so the commit is
                // rolled back and the exception propagates with nothing remembered.
                var progress = store as IChestProgress;
                if (progress == null) { if (commit != null) Undo(commit); throw; }
                // A typed failure can still have removed/added earlier items. Publish exactly that count;
                // holding for retry would let the requester replay the same prefix (an amplification).
                result.Amount = System.Math.Max(0, System.Math.Min(r.Amount, progress.Moved));
                result.Data = r.Kind == ReqKind.Take && result.Amount > 0 ? progress.MovedData : null;
                Faults++;
            }
            // A whole-only request that came up short is undone and refused when a commit can roll
            // it back, or when nothing moved. Without a commit, a partial positive move cannot be
            // undone, so it falls through and is published as is.
            if (ChestShareRules.WholeOnly(r.Kind, r.Purpose) && result.Amount < r.Amount && (commit != null || result.Amount <= 0))
            {
                if (commit != null) Undo(commit);
                return Refuse(r);
            }
            if (commit != null && !ChestShareRules.ValidOutcome(r.Kind, r.Amount, result))
            {
                // A correct inherited store should never reach this. Failing closed keeps a nonconforming
                // transport from reconstructing the unsafe outcome shape in either side's native inventory.
                Undo(commit);
                Faults++;
                return Refuse(r);
            }
            // Remembered before Commit, so the owner passed to Commit already holds this reply.
            Remember(result);
            if (commit != null)
            {
                bool published = false;
                // An uncertain publication returns null but keeps the remembered reply, so a retry
                // gets that stored result; any other exception counts as not published.
                try { published = commit.Commit(this); }
                catch (ChestPublicationUncertain) { Faults++; return null; }
                catch (System.Exception) { }
                // The refusal returned below is not recorded in _refused, so it does not block the
                // retry from applying.
                if (!published)
                {
                    // Drop the hold so a failed publication re-applies on retry.
                    Forget(key); Undo(commit); Faults++; return Refusal(r);
                }
            }
            return result;
        }
        /// <summary>
        /// Rollback failures are swallowed so the refusal or rethrow that follows still happens.
        /// </summary>
        private static void Undo(IChestCommit commit) { try { commit.Rollback(); } catch (System.Exception) { } }
        /// <summary>
        /// Builds a Late reply with zero Amount and no deadline, without storing it.
        /// </summary>
        private static ChestReply Refusal(ChestRequest r) { return new ChestReply{ Id = r.Id, Kind = r.Kind, Sender = r.Sender, Late = true }; }
        /// <summary>
        /// Returns any existing applied, spent or refused answer first, so refusing an already
        /// applied request never overrides its reply.
        /// </summary>
        public ChestReply Refuse(ChestRequest r)
        {
            ChestReply result; var key = System.Tuple.Create(r.Sender, r.Id);
            if (_done.TryGetValue(key, out result)) return result;
            if (_spent.ContainsKey(key)) return Refusal(r);
            if (_refused.TryGetValue(key, out result)) return result;
            result = Refusal(r);
            // Each new key is enqueued once. Beyond 256, the oldest refusal is forgotten and that
            // request can then be evaluated afresh.
            _refused[key] = result; _refusedOrder.Enqueue(key);
            while (_refusedOrder.Count > MaxRefused) _refused.Remove(_refusedOrder.Dequeue());
            return result;
        }
        /// <summary>
        /// Stores a caller-built reply as applied, stamping the request deadline so a Late reply
        /// expires after it. Returns true when the request is already applied, and false when it is
        /// spent or the owner has no room.
        /// </summary>
        public bool RecordRefusal(ChestRequest request, ChestReply reply)
        {
            if (Knows(request.Id, request.Sender)) return true;
            if (IsSpent(request.Id, request.Sender) || !Admits(request.Sender, 0)) return false;
            reply.Deadline = request.Deadline;
            Remember(reply);
            return true;
        }

        // Oldest-first capacity eviction.
        private void Remember(ChestReply reply)
        {
            var key = System.Tuple.Create(reply.Sender, reply.Id);
            // Callers check that the key is absent first, so each key is enqueued once. With the
            // default memory of 128, the 129th entry evicts the oldest; Shared uses int.MaxValue,
            // so only the admission caps limit it.
            _done[key] = reply; _order.Enqueue(key);
            while (_order.Count > _memory) _done.Remove(_order.Dequeue());
        }
        private void Forget(System.Tuple<long,long> key) { if (_done.Remove(key)) Reorder(); }
        /// <summary>
        /// Rebuilds the queue without removed keys, so eviction counts and AppliedLedger stay in
        /// step with _done.
        /// </summary>
        private void Reorder()
        {
            var rebuilt = new Queue<System.Tuple<long, long>>();
            foreach (var key in _order) if (_done.ContainsKey(key)) rebuilt.Enqueue(key);
            _order.Clear(); foreach (var key in rebuilt) _order.Enqueue(key);
        }
        /// <summary>
        /// Caps a spent marker at 2.5 seconds past now. With now 100, a deadline of 101 stays 101,
        /// 500 becomes 102.5, and zero or NaN becomes 102.5.
        /// </summary>
        private static double Until(double deadline, double now)
        {
            var protocol = now + 2.5;
            return double.IsNaN(deadline) || deadline <= 0 || deadline > protocol ? protocol : deadline;
        }
        private void Expire(double now)
        {
            var expired = new List<System.Tuple<long,long>>();
            // Only Late replies with a positive deadline expire by time; other applied replies
            // stay until evicted, pruned or reset.
            foreach (var item in _done) if (item.Value.Late && item.Value.Deadline > 0 && now > item.Value.Deadline) expired.Add(item.Key);
            foreach (var key in expired) _done.Remove(key);
            if (expired.Count > 0) Reorder();
            List<System.Tuple<long, long>> stale = null;
            foreach (var spent in _spent) if (now > spent.Value) (stale ?? (stale = new List<System.Tuple<long, long>>())).Add(spent.Key);
            if (stale != null) foreach (var key in stale) _spent.Remove(key);
        }
        /// <summary>
        /// Room requires both the total cap and the per-sender cap; the per-sender count is a
        /// linear scan.
        /// </summary>
        private bool SpentRoom(long sender)
        {
            if (_spent.Count >= MaxSpent) return false;
            int count = 0; foreach (var key in _spent.Keys) if (key.Item1 == sender) count++;
            return count < MaxSpentPerSender;
        }
        public List<ChestSpent> SpentLedger(double now) { Expire(now); var r = new List<ChestSpent>(); foreach (var item in _spent) r.Add(new ChestSpent{ Sender = item.Key.Item1, Id = item.Key.Item2, Deadline = item.Value }); return r; }
        /// <summary>
        /// Reloads all applied and spent state from the stored ledger before looking up the
        /// request, replacing what was in memory.
        /// </summary>
        public ChestReply Recall(ChestLedger stored, ChestRequest r, double now, out bool republish)
        {
            Reset(stored, now);
            var result = Find(r.Id, r.Sender); republish = result != null && Republish(now);
            return result;
        }
        /// <summary>
        /// Throttles to once per 2 seconds and bumps Stamp: a true at 10 means the next true comes
        /// at 12 or later.
        /// </summary>
        public bool Republish(double now) { if (now < _nextRepublish) return false; _nextRepublish = now + 2; Stamp++; return true; }
        /// <summary>
        /// Keeps insertion order and trims from the front, so the newest max replies remain.
        /// </summary>
        public List<ChestReply> AppliedLedger(int max) { var r = new List<ChestReply>(); foreach (var key in _order) { ChestReply item; if (_done.TryGetValue(key, out item)) r.Add(item); } if (r.Count > max) r.RemoveRange(0, r.Count-max); return r; }
        /// <summary>
        /// Skips keys already known, so importing the same ledger twice adds nothing.
        /// </summary>
        public void ImportApplied(IEnumerable<ChestReply> ledger) { foreach (var item in ledger) if (!Knows(item.Id, item.Sender)) Remember(item); }
        /// <summary>
        /// Clears only applied replies; refusals and spent markers are untouched.
        /// </summary>
        public void Reset(IEnumerable<ChestReply> ledger) { _done.Clear(); _order.Clear(); ImportApplied(ledger); }
        public void Reset(ChestLedger stored, double now)
        {
            Reset(stored.Applied);
            Expire(now);
            _spent.Clear();
            // Each stored marker is capped by Until and skipped if already past, up to MaxSpent in
            // total.
            foreach (var item in stored.Spent) if (item != null && _spent.Count < MaxSpent) { var until = Until(item.Deadline, now); if (now <= until) _spent[System.Tuple.Create(item.Sender, item.Id)] = until; }
            Stamp = stored.Stamp;
        }
        /// <summary>
        /// Turns the listed replies into spent markers, so the applied table shrinks while replays
        /// are still refused. A reply whose capped deadline has passed is simply dropped. One still
        /// live moves to spent only when SpentRoom allows; otherwise it stays applied and is not
        /// counted. Returns how many were removed.
        /// </summary>
        public int Prune(long sender, IEnumerable<long> ids, double now = 0)
        {
            int removed = 0;
            Expire(now);
            foreach (var id in ids)
            {
                var key = System.Tuple.Create(sender, id); ChestReply result;
                if (!_done.TryGetValue(key, out result)) continue;
                var until = Until(result.Deadline, now);
                if (now <= until)
                {
                    if (!SpentRoom(sender)) continue;
                    _spent[key] = until;
                }
                _done.Remove(key); removed++;
            }
            if (removed > 0) Reorder();
            return removed;
        }
    }

    public static class ChestTake
    {
        public static int Remove<T>(IEnumerable<T> stacks, int need, System.Func<T, int> count, System.Func<T, int, bool> remove, System.Action<int> record = null)
        {
            int removed = 0;
            // Takes from each stack at most what remains and adds whatever ChestProgress.Run
            // reports. With need 10 and stacks of 4 and 8, the first is asked for 4 and the second
            // for 6. The loop stops once removed reaches need, so a need of zero or less removes
            // nothing.
            foreach (var stack in stacks) { if (need - removed <= 0) break; int n = System.Math.Min(count(stack), need - removed); if (n > 0) { var s = stack; removed += ChestProgress.Run(n, () => count(s), () => remove(s, n), record, true); } }
            return removed;
        }
    }

    // Settlement is kind-aware.
    public static class ChestSettle
    {
        /// <summary>
        /// Late or non-Take replies grant nothing.
        /// </summary>
        public static int TakeGrant(ChestReply reply) { return reply != null && reply.Kind == ReqKind.Take && !reply.Late ? reply.Amount : 0; }
        /// <summary>
        /// Returns how many sent items were not accepted: sent 10 with 7 accepted gives 3, a Late
        /// reply gives 10, and a null reply gives 0.
        /// </summary>
        public static int PutBack(int sent, ChestReply reply)
        {
            if (reply == null) return 0;
            int accepted = reply.Kind == ReqKind.Put && !reply.Late ? reply.Amount : 0;
            int physical = sent - accepted;
            return physical < 0 ? 0 : physical;
        }
    }

    public static class ChestRetryRules
    {
        /// <summary>
        /// An owner reading of zero never counts as a change.
        /// </summary>
        public static bool OwnerChanged(long previous, long current) { return current != 0 && current != previous; }
        /// <summary>
        /// The first attempt waits 0.5. Later ones double from 5 with attempts clamped to 0..6 and
        /// the result capped at 300, so attempts 0, 3 and 6 give 5, 40 and 300 (320 capped).
        /// </summary>
        public static double Delay(int attempts, bool initial) { return initial ? 0.5 : System.Math.Min(300d, 5d * System.Math.Pow(2d, System.Math.Min(6, System.Math.Max(0, attempts)))); }
    }

    /// <summary>
    /// Requester-side table of open requests keyed by id. Up to 256 settled ids are remembered so a
    /// repeated Add cannot reopen them.
    /// </summary>
    public sealed class ChestPending<T>
    {
        public ChestPending() { }
    public sealed class Entry
        {
            public long Id;
            public ReqKind Kind;
            public int Amount;
            public double RetryAt;
            public double BackoffAt;
            public T State;
            public ChestReply Outcome;
            public double AskAt;
        }
        public int Count { get { return _open.Count; } }
        public IEnumerable<Entry> Entries { get { return _open.Values; } }
        public Entry Find(long id) { Entry result; return _open.TryGetValue(id, out result) ? result : null; }
        public bool Receive(ChestReply reply)
        {
            var entry = Find(reply.Id);
            // Only the first reply that passes ValidOutcome for the entry's kind and amount is
            // kept.
            if (entry == null || entry.Outcome != null || !ChestShareRules.ValidOutcome(entry.Kind, entry.Amount, reply)) return false;
            entry.Outcome = reply;
            return true;
        }
        /// <summary>
        /// Returns false and keeps the entry open when there is no outcome yet or the callback
        /// declines.
        /// </summary>
        public bool Deliver(long id, System.Func<Entry, ChestReply, bool> deliver)
        {
            var entry = Find(id);
            if (entry == null || entry.Outcome == null || !deliver(entry, entry.Outcome)) return false;
            // Settle only after a successful receiver callback, so a throw retains the entry for retry.
            Complete(id); return true;
        }
        private const int SettledMemory = 256;
        private readonly Dictionary<long, Entry> _open = new Dictionary<long, Entry>();
        private readonly HashSet<long> _settled = new HashSet<long>();
        private readonly Queue<long> _settledOrder = new Queue<long>();
        public void Add(long id, ReqKind kind, int amount, double retryAt, double backoffAt, T state)
        {
            // Ignored for ids already open or recently settled.
            if (_settled.Contains(id) || _open.ContainsKey(id)) return;
            _open[id] = new Entry{ Id = id, Kind = kind, Amount = amount,
                RetryAt = retryAt, BackoffAt = backoffAt, State = state };
        }
        public Entry Complete(long id)
        {
            Entry entry; if (!_open.TryGetValue(id, out entry)) return null;
            _open.Remove(id); Settle(id); return entry;
        }
        private void Settle(long id)
        {
            // A repeated id is not enqueued twice; past 256, the oldest settled id is forgotten.
            if (!_settled.Add(id)) return;
            _settledOrder.Enqueue(id);
            while (_settledOrder.Count > SettledMemory) _settled.Remove(_settledOrder.Dequeue());
        }
        /// <summary>
        /// Uses the first ledger receipt matching both id and sender; if Receive rejects it, the
        /// result is false.
        /// </summary>
        public bool ReceiveFromMarker(long id, long sender, IEnumerable<ChestReply> marker)
        {
            foreach (var receipt in marker) if (receipt.Id == id && receipt.Sender == sender) return Receive(receipt);
            return false;
        }

        /// <summary>
        /// Only a matching ledger receipt or a valid reply that is both Closed and Late settles the
        /// entry. Any other valid reply is Held, leaving the entry open for asking.
        /// </summary>
        public ChestHeard Hear(ChestReply reply, long sender, IEnumerable<ChestReply> ledger, double now)
        {
            var entry = reply == null ? null : Find(reply.Id); if (entry == null || entry.Outcome != null) return ChestHeard.Ignored;
            if (ledger != null && ReceiveFromMarker(reply.Id, sender, ledger)) return ChestHeard.Final;
            if (!ChestShareRules.ValidOutcome(entry.Kind, entry.Amount, reply)) return ChestHeard.Ignored;
            if (reply.Closed && reply.Late && Receive(reply)) return ChestHeard.Final;
            return ChestHeard.Held;
        }
        /// <summary>
        /// Resolved if an outcome exists or the ledger supplies one; otherwise Ask once AskAt is
        /// reached.
        /// </summary>
        public ChestStep Check(Entry e, long sender, IEnumerable<ChestReply> ledger, double now)
        {
            if (e.Outcome != null) return ChestStep.Resolved;
            if (ledger != null && ReceiveFromMarker(e.Id, sender, ledger)) return ChestStep.Resolved;
            return now < e.AskAt ? ChestStep.Wait : ChestStep.Ask;
        }
        /// <summary>
        /// Sets both ask and retry times, so Due and Check agree on the next attempt.
        /// </summary>
        public void Asked(Entry e, double next) { e.AskAt = next; e.RetryAt = next; }
        /// <summary>
        /// Makes the entry due for both asking and retry at once.
        /// </summary>
        public void OwnerChanged(Entry e, double now) { e.AskAt = now; e.RetryAt = now; }
        /// <summary>
        /// Entries whose RetryAt is at or before now.
        /// </summary>
        public List<Entry> Due(double now) { var due = new List<Entry>(); foreach (var e in _open.Values) if (now >= e.RetryAt) due.Add(e); return due; }
        public void ExtendRetry(Entry e, double retryAt) { e.RetryAt = retryAt; }
        /// <summary>
        /// Also forgets settled ids, so ids completed earlier can be added again.
        /// </summary>
        public void Clear()
        {
            _open.Clear();
            _settled.Clear();
            _settledOrder.Clear();
        }
    }
}
