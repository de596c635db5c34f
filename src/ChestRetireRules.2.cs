/*
 * Tracks, per user and object pair, what was seen while the object existed and turns it into a
 * retirement record once the object is destroyed or found absent. Track and Lost fill live
 * entries, while Destroyed and Prepare move them into records. Prepare stamps the records of
 * absent objects with an attempt number and encodes them, and Commit raises the committed attempt.
 * Query and Gone count a record as settled only once its stamp is at or below Committed. Load
 * rebuilds the state from encoded bytes and drops records stamped after the loaded attempt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyriBex.Core;

namespace CyriBex.Inventory
{
    public sealed class ChestRetireRules
    {
        /// <summary>
        /// A Stamp of 0 means Prepare has not yet stamped the record, so it is neither encoded nor
        /// treated as settled; Partial means the token set may be incomplete.
        /// </summary>
        public sealed class Record
        {
            public long User; public uint Object; public uint Stamp; public bool Partial;
            public long LostThrough;
            public HashSet<KeyValuePair<long, long>> Tokens = new HashSet<KeyValuePair<long, long>>();
        }
        /// <summary>
        /// Holds observations for a pair that is still tracked, before it becomes a Record.
        /// </summary>
        private sealed class Live { public bool Partial; public long LostThrough; public HashSet<KeyValuePair<long, long>> Tokens = new HashSet<KeyValuePair<long, long>>(); }
        /// <summary>
        /// Going past MaxRecords sets Uncertain, and going past MaxTokens marks the entry Partial.
        /// </summary>
        public const int MaxRecords = 4096, MaxTokens = 4096;
        private const int Version = 2;
        private readonly Dictionary<Tuple<long, uint>, Record> _records = new Dictionary<Tuple<long, uint>, Record>();
        private readonly Dictionary<Tuple<long, uint>, Live> _live = new Dictionary<Tuple<long, uint>, Live>();
        /// <summary>
        /// Once this is set, Query and Gone answer Pending for every pair.
        /// </summary>
        public bool Uncertain { get; private set; }
        public uint Attempt { get; private set; }
        public uint Committed { get; private set; }
        public int Count { get { return _records.Count; } }

        public void Track(long user, uint obj, IEnumerable<KeyValuePair<long, long>> tokens, bool readable, long lostThrough = 0)
        {
            if (user == 0 || obj == 0) return;
            var key = Tuple.Create(user, obj);
            Record completed;
            // An unstamped record is dropped so that the pair is tracked live again; a stamped
            // record is kept.
            if (_records.TryGetValue(key, out completed) && completed.Stamp == 0) _records.Remove(key);
            Live live;
            if (!_live.TryGetValue(key, out live)) _live[key] = live = new Live();
            // LostThrough only rises: after 5 and then 3, it stays at 5.
            if (lostThrough > live.LostThrough) live.LostThrough = lostThrough;
            // An unreadable snapshot keeps the earlier tokens but marks them Partial.
            if (!readable) { live.Partial = true; return; }
            // Each readable call replaces the token set rather than adding to it.
            live.Tokens.Clear();
            foreach (var token in tokens ?? Enumerable.Empty<KeyValuePair<long, long>>())
                if (live.Tokens.Count >= MaxTokens) { live.Partial = true; return; }
                else live.Tokens.Add(token);
        }

        /// <summary>
        /// Raises the loss mark without touching the tokens; values of zero or less are ignored.
        /// </summary>
        public void Lost(long user, uint obj, long lostThrough)
        {
            if (user == 0 || obj == 0 || lostThrough <= 0) return;
            var key = Tuple.Create(user, obj);
            Live live;
            if (!_live.TryGetValue(key, out live)) _live[key] = live = new Live();
            if (lostThrough > live.LostThrough) live.LostThrough = lostThrough;
        }

        public void Destroyed(long user, uint obj, IEnumerable<KeyValuePair<long, long>> tokens, bool readable, long lostThrough = 0)
        {
            if (user == 0 || obj == 0) return;
            var key = Tuple.Create(user, obj);
            var observed = (tokens ?? Enumerable.Empty<KeyValuePair<long, long>>()).ToList();
            Live live;
            // The higher mark wins: with a live value of 7 and an argument of 4, the record gets
            // 7.
            if (_live.TryGetValue(key, out live) && live.LostThrough > lostThrough) lostThrough = live.LostThrough;
            _live.Remove(key);
            // An existing record, stamped or not, is left as it is.
            if (_records.ContainsKey(key)) return;
            // A readable destruction with no tokens and no loss leaves no record.
            if (readable && observed.Count == 0 && lostThrough == 0) return;
            Add(key, observed, !readable, lostThrough);
        }

        private void Add(Tuple<long, uint> key, List<KeyValuePair<long, long>> tokens, bool partial, long lostThrough)
        {
            // When the table is full the record is dropped, and Uncertain makes every later answer
            // Pending.
            if (_records.Count >= MaxRecords) { Uncertain = true; return; }
            // Only the first MaxTokens tokens are kept, and the record is flagged Partial if any
            // were cut.
            var r = new Record { User = key.Item1, Object = key.Item2, Partial = partial || tokens.Count > MaxTokens, LostThrough = lostThrough };
            foreach (var t in tokens.Take(MaxTokens)) r.Tokens.Add(t);
            _records[key] = r;
        }

        public byte[] Prepare(uint attempt, Func<long, uint, bool> present)
        {
            // Live pairs whose object is no longer present become records, but only if they hold
            // tokens, a Partial flag or a loss mark.
            foreach (var pair in _live.Where(p => !present(p.Key.Item1, p.Key.Item2)).ToArray())
            {
                _live.Remove(pair.Key);
                if (!_records.ContainsKey(pair.Key) && (pair.Value.Partial || pair.Value.Tokens.Count > 0 || pair.Value.LostThrough != 0))
                    Add(pair.Key, pair.Value.Tokens.ToList(), pair.Value.Partial, pair.Value.LostThrough);
            }
            foreach (var r in _records.Values)
                if (r.Stamp == 0 && !present(r.User, r.Object)) r.Stamp = attempt;
            Attempt = attempt;
            return Encode();
        }

        public void Commit(uint attempt)
        {
            // Committed never goes down, so committing an older attempt changes nothing.
            if (attempt > Committed) Committed = attempt;
        }

        public ReceiptState Query(long user, uint obj, long owner, long id, long epoch = 0)
        {
            if (Uncertain) return ReceiptState.Pending;
            var key = Tuple.Create(user, obj);
            if (_live.ContainsKey(key)) return ReceiptState.Pending;
            Record r;
            if (!_records.TryGetValue(key, out r)) return ReceiptState.Absent;
            // A record that is unstamped or stamped after the committed attempt is not settled
            // yet.
            if (r.Stamp == 0 || r.Stamp > Committed) return ReceiptState.Pending;
            if (r.Tokens.Contains(new KeyValuePair<long, long>(owner, id))) return ReceiptState.Completed;
            // A full token set can prove absence only when ChestAuthorityRules.LedgerCovers
            // accepts the epoch against the record's loss mark.
            if (!r.Partial && ChestAuthorityRules.LedgerCovers(epoch, r.LostThrough)) return ReceiptState.Absent;
            return ReceiptState.Pending;
        }

        public ReceiptState Gone(long user, uint obj)
        {
            if (Uncertain) return ReceiptState.Pending;
            var key = Tuple.Create(user, obj);
            if (_live.ContainsKey(key)) return ReceiptState.Pending;
            Record r;
            if (!_records.TryGetValue(key, out r)) return ReceiptState.Absent;
            return r.Stamp != 0 && r.Stamp <= Committed ? ReceiptState.Completed : ReceiptState.Pending;
        }

        /// <summary>
        /// Missing bytes give an empty store with changed set; bytes that cannot be decoded give an
        /// Uncertain store.
        /// </summary>
        public static ChestRetireRules Load(byte[] bytes, uint loaded, out bool changed)
        {
            changed = bytes == null;
            var store = new ChestRetireRules { Attempt = loaded, Committed = loaded };
            if (bytes == null) return store;
            ChestRetireRules parsed;
            if (!TryDecode(bytes, out parsed))
            {
                store.Uncertain = true;
                return store;
            }
            // A saved Attempt older than the loaded one marks the store Uncertain.
            store.Uncertain = parsed.Uncertain || parsed.Attempt < loaded;
            changed |= store.Uncertain != parsed.Uncertain;
            foreach (var pair in parsed._records)
            {
                // With loaded 5, a record stamped 6 is dropped and changed is set, while one
                // stamped 5 is kept.
                if (pair.Value.Stamp == 0 || pair.Value.Stamp > loaded) { changed = true; continue; }
                store._records[pair.Key] = pair.Value;
            }
            return store;
        }

        public byte[] Encode()
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                // Layout: version, attempt, Uncertain flag, record count, then per record the
                // user, object, stamp, Partial, LostThrough, token count and owner/id pairs.
                w.Write(Version); w.Write(Attempt); w.Write(Uncertain);
                var complete = _records.Values.Where(r => r.Stamp != 0).ToList();
                w.Write(complete.Count);
                foreach (var r in complete)
                {
                    w.Write(r.User); w.Write(r.Object); w.Write(r.Stamp); w.Write(r.Partial); w.Write(r.LostThrough); w.Write(r.Tokens.Count);
                    foreach (var t in r.Tokens) { w.Write(t.Key); w.Write(t.Value); }
                }
                w.Flush();
                return ms.ToArray();
            }
        }

        public static bool TryDecode(byte[] bytes, out ChestRetireRules store)
        {
            store = new ChestRetireRules();
            if (bytes == null) return false;
            try
            {
                using (var r = new BinaryReader(new MemoryStream(bytes)))
                {
                    int version = r.ReadInt32();
                    // Version 1 has no LostThrough field, so those records keep 0.
                    if (version != 1 && version != 2) return false;
                    store.Attempt = r.ReadUInt32(); store.Uncertain = r.ReadBoolean();
                    int count = r.ReadInt32();
                    if (count < 0 || count > MaxRecords) return false;
                    for (int i = 0; i < count; i++)
                    {
                        var rec = new Record { User = r.ReadInt64(), Object = r.ReadUInt32(), Stamp = r.ReadUInt32(), Partial = r.ReadBoolean() };
                        if (version >= 2) rec.LostThrough = r.ReadInt64();
                        int n = r.ReadInt32();
                        // Zero ids or stamps, negative loss marks and out-of-range token counts
                        // reject the whole buffer.
                        if (rec.User == 0 || rec.Object == 0 || rec.Stamp == 0 || rec.LostThrough < 0 || n < 0 || n > MaxTokens) return false;
                        for (int k = 0; k < n; k++)
                        {
                            // The owner is read before the id, in the order Encode writes each
                            // pair.
                            long owner = r.ReadInt64();
                            rec.Tokens.Add(new KeyValuePair<long, long>(owner, r.ReadInt64()));
                        }
                        var key = Tuple.Create(rec.User, rec.Object);
                        // A pair that appears twice is rejected rather than overwritten.
                        if (store._records.ContainsKey(key)) return false;
                        store._records[key] = rec;
                    }
                    // Trailing bytes after the last record mean failure, just as truncation does
                    // through EndOfStreamException.
                    return r.BaseStream.Position == r.BaseStream.Length;
                }
            }
            catch (EndOfStreamException) { return false; }
        }
    }
}
