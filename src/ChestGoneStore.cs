/*
 * Holds, per chest key (user, object), a bounded list of ChestReply results that players can still
 * query and acknowledge by id after the chest is gone. Add merges into an existing record or
 * creates one. It first expires aged records and, when capacity is short, purges records whose
 * chest exists again. When a record cannot be kept, or is dropped while its chest may exist, a
 * 12-byte tombstone key goes into the partial set; if no tombstone fits, the store-wide Uncertain
 * flag is set instead. IsPartial combines all three signals. EncodedSize predicts the Encode
 * layout so limits are checked before anything is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CyriBex.Inventory
{
    public sealed class ChestGoneStore
    {
        public const int MaxRecords = 256;
        public const int MaxEntriesPerRecord = 4096;
        public const int MaxEntries = 16384;
        /// <summary>
        /// 14 days, or 1,209,600 seconds; Expire drops records older than this whether or not their
        /// chest exists.
        /// </summary>
        public const long TtlSeconds = 14L * 24 * 3600;
        /// <summary>
        /// Minimum age in seconds before Purge may drop a record whose chest exists again.
        /// </summary>
        public const long LiveChestSeconds = 300;
        const int Version = 3;

        /// <summary>
        /// 64 &lt;&lt; 20 = 67,108,864 bytes, compared against EncodedSize rather than an actual
        /// encoding.
        /// </summary>
        public const long DefaultMaxFileBytes = 64L << 20;
        // Set when a record could not be kept and no tombstone could name it.
        public bool Uncertain;

        public long MaxFileBytes = DefaultMaxFileBytes;

        public const int MaxTombstones = 4096;

        /// <summary>
        /// Tombstones for keys whose results may have been lost. Each counts 12 bytes in
        /// EncodedSize: an 8-byte user and a 4-byte object.
        /// </summary>
        readonly HashSet<Tuple<long, uint>> _partial =
            new HashSet<Tuple<long, uint>>();

        readonly List<Record> _records = new List<Record>();

        /// <summary>
        /// A key that is already tombstoned is left alone. If the set holds MaxTombstones keys, or
        /// 12 more bytes would pass MaxFileBytes, the Uncertain flag is set instead, which makes
        /// IsPartial true for every key.
        /// </summary>
        void Poison(long user, uint obj)
        {
            var key = Tuple.Create(user, obj);
            if (_partial.Contains(key)) { return; }
            if (_partial.Count >= MaxTombstones ||
                EncodedSize() + 12 > MaxFileBytes) { Uncertain = true; return; }
            _partial.Add(key);
        }

        /// <summary>
        /// Marks every stored record partial; ScopeUncertainty calls this before it replaces the
        /// tombstones.
        /// </summary>
        public void DistrustRecords()
        {
            foreach (var r in _records) { r.Partial = true; }
        }

        public int Count { get { return _records.Count; } }
        public int Entries
        {
            // Recounts all records on each call, so the cost is linear in the stored entries.
            get { return _records.Sum(r => r.Ledger.Count); }
        }

        Record Find(long user, uint obj)
        {
            // A linear scan; at most one record exists per key because Add merges into a found
            // record instead of adding a second one.
            return _records.FirstOrDefault(
                r => r.ChestUser == user && r.ChestObject == obj);
        }

        // Merge the received results into a bounded stored ledger.
        public bool Add(
            long user,
            uint obj,
            IEnumerable<ChestReply> ledger,
            long now,
            Func<long, uint, bool> exists = null,
            bool complete = true)
        {
            // Expiring first frees capacity from aged records before any limit below is checked.
            Expire(now, exists);
            // A null ledger counts as empty; null replies and replies with Sender 0 are dropped,
            // matching what ReadEntries rejects.
            var replies = (ledger ?? Enumerable.Empty<ChestReply>())
                .Where(r => r != null && r.Sender != 0).ToList();

            var existing = Find(user, obj);
            if (existing != null)
            {
                if (!complete) { existing.Partial = true; }
                // Deduplicates by (Sender, Id): known.Add fails both for stored pairs and for
                // repeats within the incoming batch, so each pair is appended once.
                var known = new HashSet<Tuple<long, long>>(existing.Ledger.Select(
                    r => Tuple.Create(r.Sender, r.Id)));
                var unknown = replies.Where(r => known.Add(Tuple.Create(r.Sender, r.Id))).ToList();
                // All or nothing: if any limit would be exceeded, none of the new replies are
                // stored, the record is marked partial, and its key is tombstoned.
                if (existing.Ledger.Count + unknown.Count > MaxEntriesPerRecord ||
                    Entries + unknown.Count > MaxEntries ||
                    EncodedSize() + unknown.Sum(r => EntrySize(r)) > MaxFileBytes)
                {
                    existing.Partial = true;
                    Poison(user, obj);
                    return false;
                }
                existing.Ledger.AddRange(unknown);
                return true;
            }

            // Repeats of a (Sender, Id) pair within the batch are kept once, as in the merge path.
            var seen = new HashSet<Tuple<long, long>>();
            replies = replies.Where(r => seen.Add(Tuple.Create(r.Sender, r.Id))).ToList();
            // A batch larger than one record may hold can never fit, so it is refused without
            // purging other records.
            if (replies.Count > MaxEntriesPerRecord)
            {
                Poison(user, obj);
                return false;
            }
            // Purging runs only when some limit would otherwise be hit.
            if (_records.Count >= MaxRecords ||
                Entries + replies.Count > MaxEntries ||
                EncodedSize() + RecordSize(replies) > MaxFileBytes)
            {
                Purge(now, exists);
            }
            // The same three checks again, since Purge may have freed nothing.
            if (_records.Count >= MaxRecords ||
                Entries + replies.Count > MaxEntries ||
                EncodedSize() + RecordSize(replies) > MaxFileBytes)
            {
                Poison(user, obj);
                return false;
            }
            // Partial also takes in any earlier tombstone or the Uncertain flag through IsPartial,
            // so a recreated record keeps the mark of earlier loss.
            _records.Add(new Record
            {
                ChestUser = user, ChestObject = obj, Created = now,
                Ledger = replies, Partial = !complete || IsPartial(user, obj)
            });
            return true;
        }

        /// <summary>
        /// Without exists nothing can be shown to be live, so nothing is removed. Removed records
        /// are tombstoned because RemoveWhere gets no exists. Example: a record created at 1000,
        /// with now at 1400, is 400 seconds old, over 300, and is removed if its chest exists.
        /// </summary>
        public int Purge(long now, Func<long, uint, bool> exists)
        {
            if (exists == null) { return 0; }
            return RemoveWhere(r => now - r.Created > LiveChestSeconds &&
                exists(r.ChestUser, r.ChestObject));
        }

        /// <summary>
        /// Null means no record for the chest; an empty list means a record exists but holds
        /// nothing from this player.
        /// </summary>
        public List<ChestReply> Query(long user, uint obj, long player)
        {
            var r = Find(user, obj);
            return r == null
                ? null
                : r.Ledger.Where(x => x.Sender == player).ToList();
        }

        public bool IsPartial(long user, uint obj)
        {
            var r = Find(user, obj);
            return Uncertain ||
                   _partial.Contains(Tuple.Create(user, obj)) ||
                   (r != null && r.Partial);
        }

        /// <summary>
        /// Removes only this player's entries whose Id is listed and returns how many were removed;
        /// the record stays even when its ledger becomes empty.
        /// </summary>
        public int Ack(long user, uint obj, long player, IEnumerable<long> ids)
        {
            var r = Find(user, obj);
            if (r == null || ids == null) { return 0; }
            var delivered = new HashSet<long>(ids);
            return r.Ledger.RemoveAll(
                x => x.Sender == player && delivered.Contains(x.Id));
        }

        /// <summary>
        /// Given exists, tombstones whose chest no longer exists are discarded. An expired record
        /// is tombstoned unless exists reports its chest gone. Example: a record created at 0
        /// expires once now reaches 1,209,601.
        /// </summary>
        public int Expire(long now, Func<long, uint, bool> exists = null)
        {
            if (exists != null)
            {
                _partial.RemoveWhere(k => !exists(k.Item1, k.Item2));
            }
            return RemoveWhere(r => now - r.Created > TtlSeconds, exists);
        }

        /// <summary>
        /// Matches are copied to a list first, so _records is not modified while it is being
        /// enumerated.
        /// </summary>
        int RemoveWhere(Func<Record, bool> predicate,
            Func<long, uint, bool> exists = null)
        {
            var removed = _records.Where(predicate).ToList();
            foreach (var r in removed)
            {
                _records.Remove(r);
                if (exists == null || exists(r.ChestUser, r.ChestObject))
                {
                    Poison(r.ChestUser, r.ChestObject);
                }
            }
            return removed.Count;
        }

        /// <summary>
        /// Replaces the store-wide Uncertain flag with tombstones for exactly the given live keys,
        /// if ChestGoneRules allows that count and size. The estimate swaps the current tombstones
        /// for the new set: 10 existing and 50 live keys add 12 × 40 = 480 bytes. Every record is
        /// marked partial. On refusal, or when the store is not uncertain, it returns false and
        /// leaves the state unchanged.
        /// </summary>
        public bool ScopeUncertainty(IEnumerable<Tuple<long, uint>> live)
        {
            if (!Uncertain) { return false; }
            var set = new HashSet<Tuple<long, uint>>(live);
            long tombstoneBytes = EncodedSize() + 12L * (set.Count - _partial.Count);
            if (!ChestGoneRules.CanScopeUncertainty(
                    set.Count, tombstoneBytes, MaxFileBytes)) { return false; }
            DistrustRecords();
            _partial.Clear();
            foreach (var key in set) { _partial.Add(key); }
            Uncertain = false;
            return true;
        }

        /// <summary>
        /// Mirrors WriteEntry: sender, id, kind, amount, late flag, length prefix, then the data
        /// bytes. Data that is not byte[] counts as zero bytes because it is written as an empty
        /// array.
        /// </summary>
        static long EntrySize(ChestReply r)
        {
            return 8 + 8 + 4 + 4 + 1 + 4 + (r.Data is byte[] ? ((byte[])r.Data).Length : 0);
        }
        /// <summary>
        /// User 8, object 4, created 8, partial flag 1 and entry count 4 bytes, followed by the
        /// entries.
        /// </summary>
        static long RecordSize(IEnumerable<ChestReply> ledger)
        {
            return 8 + 4 + 8 + 1 + 4 + ledger.Sum(r => EntrySize(r));
        }
        /// <summary>
        /// The header is version 4, record count 4, Uncertain 1 and tombstone count 4, giving 13
        /// bytes, written here as 4 + 1 + 8.
        /// </summary>
        public long EncodedSize()
        {
            return 4 + 1 + 8 + 12L * _partial.Count +
                   _records.Sum(r => RecordSize(r.Ledger));
        }

        /// <summary>
        /// A standalone ledger is an entry count followed by the entries, with no version.
        /// </summary>
        public static byte[] EncodeLedger(IEnumerable<ChestReply> ledger)
        {
            var entries = ledger.ToList();
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(entries.Count);
                foreach (var r in entries) { WriteEntry(w, r); }
                w.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Input must be 4 bytes to 1 MiB long, and every byte must be consumed; trailing bytes
        /// cause a rejection.
        /// </summary>
        public static bool TryDecodeLedger(byte[] bytes,
            out List<ChestReply> ledger)
        {
            ledger = null;
            if (bytes == null || bytes.Length < 4 ||
                bytes.Length > 1048576) { return false; }
            try
            {
                using (var r = new BinaryReader(new MemoryStream(bytes)))
                {
                    var parsed = ReadEntries(r, bytes.Length);
                    if (parsed == null || r.BaseStream.Position != bytes.Length)
                    { return false; }
                    ledger = parsed;
                    return true;
                }
            }
            catch (Exception ex) when (
                ex is IOException || ex is EndOfStreamException)
            { return false; }
        }

        /// <summary>
        /// The field order must match how TryDecode reads version 3.
        /// </summary>
        public byte[] Encode()
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(Version);
                w.Write(_records.Count);
                foreach (var r in _records)
                {
                    w.Write(r.ChestUser);
                    w.Write(r.ChestObject);
                    w.Write(r.Created);
                    w.Write(r.Partial);
                    w.Write(r.Ledger.Count);
                    foreach (var x in r.Ledger) { WriteEntry(w, x); }
                }
                w.Write(Uncertain);
                w.Write(_partial.Count);
                foreach (var key in _partial) { w.Write(key.Item1); w.Write(key.Item2); }
                w.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Accepts versions 1, 2 and 3. Eight bytes is the minimum: a version and a record count.
        /// The restored store keeps the given maxFileBytes as its limit.
        /// </summary>
        public static bool TryDecode(byte[] bytes,
            out ChestGoneStore store,
            long maxFileBytes = DefaultMaxFileBytes)
        {
            store = null;
            if (bytes == null || bytes.Length < 8 ||
                bytes.Length > maxFileBytes) { return false; }
            try
            {
                using (var r = new BinaryReader(new MemoryStream(bytes)))
                {
                    int version = r.ReadInt32();
                    // v1 carried no completeness marker; records restored from
                    // v1 or v2 are conservatively incomplete.
                    if (version != 1 && version != 2 && version != Version) { return false; }
                    int count = r.ReadInt32();
                    if (count < 0 || count > MaxRecords) { return false; }
                    var loaded = new ChestGoneStore { MaxFileBytes = maxFileBytes };
                    int total = 0;
                    for (int i = 0; i < count; i++)
                    {
                        var record = new Record
                        {
                            ChestUser = r.ReadInt64(), ChestObject = r.ReadUInt32(),
                            Created = r.ReadInt64(), Partial = true
                        };
                        // Version 1 has no marker byte, so its records stay partial. Version 2
                        // still checks that the marker is 0 or 1 but leaves the record partial;
                        // only version 3 trusts the marker.
                        if (version != 1)
                        {
                            var marker = r.ReadByte();
                            if (marker > 1) { return false; }
                            record.Partial = version < 3 || marker == 1;
                        }
                        var entries = ReadEntries(r, bytes.Length);
                        if (entries == null) { return false; }
                        total += entries.Count;
                        // The running total across all records enforces MaxEntries while loading.
                        if (total > MaxEntries) { return false; }
                        record.Ledger = entries;
                        loaded._records.Add(record);
                    }
                    // Only version 3 stores the Uncertain flag and the tombstones; older versions
                    // load with neither.
                    if (version == Version)
                    {
                        var marker = r.ReadByte();
                        if (marker > 1) { return false; }
                        loaded.Uncertain = marker == 1;
                        int partialCount = r.ReadInt32();
                        if (partialCount < 0 || partialCount > MaxTombstones) { return false; }
                        for (int i = 0; i < partialCount; i++)
                        {
                            loaded._partial.Add(
                                Tuple.Create(r.ReadInt64(), r.ReadUInt32()));
                        }
                    }
                    if (r.BaseStream.Position != bytes.Length) { return false; }
                    store = loaded;
                    return true;
                }
            }
            catch (Exception ex) when (
                ex is IOException || ex is EndOfStreamException)
            { return false; }
        }

        static void WriteEntry(BinaryWriter w, ChestReply r)
        {
            w.Write(r.Sender);
            w.Write(r.Id);
            w.Write((int)r.Kind);
            w.Write(r.Amount);
            w.Write(r.Late);
            var data = r.Data as byte[] ?? new byte[0];
            w.Write(data.Length);
            w.Write(data);
        }
        /// <summary>
        /// Returns null on the first invalid entry. total is the whole buffer length, which keeps a
        /// blob from claiming more than the bytes that remain. An entry must have a nonzero Sender,
        /// a positive Id, a non-negative Amount and a Kind accepted by ChestOperationRules, and a
        /// late entry must carry Amount 0.
        /// </summary>
        static List<ChestReply> ReadEntries(BinaryReader r, int total)
        {
            int n = r.ReadInt32();
            if (n < 0 || n > MaxEntriesPerRecord) { return null; }
            var entries = new List<ChestReply>();
            for (int i = 0; i < n; i++)
            {
                var e = new ChestReply
                {
                    Sender = r.ReadInt64(), Id = r.ReadInt64(),
                    Kind = (ReqKind)r.ReadInt32(), Amount = r.ReadInt32()
                };
                var late = r.ReadByte();
                if (late > 1) { return null; }
                e.Late = late == 1;
                int size = r.ReadInt32();
                if (size < 0 || size > 1048576 || size > total - r.BaseStream.Position)
                { return null; }
                e.Data = r.ReadBytes(size);
                if (e.Sender == 0 || e.Id <= 0 || e.Amount < 0 ||
                    !ChestOperationRules.Kind(e.Kind) ||
                    (e.Late && e.Amount != 0))
                { return null; }
                entries.Add(e);
            }
            return entries;
        }

        /// <summary>
        /// True only when the chest exists, really is a chest, and has a nonzero owner equal to the
        /// sender.
        /// </summary>
        public static bool MayKeep(bool chestExists, bool isChest, long chestOwner, long sender)
        {
            return chestExists && isChest && chestOwner != 0 && chestOwner == sender;
        }

        public static bool MayAnswer(bool chestExists, bool recordExists)
        {
            return !chestExists;
        }

        // Creating a record costs scarce capacity.  Keep it when one numbered
        // response exists OR when the chest had viewers.
        public static bool WorthKeeping(int ledgerEntries, bool hadViewers)
        {
            return ledgerEntries > 0 || hadViewers;
        }

        /// <summary>
        /// Created is compared with the now passed to Add and Expire, against limits given in
        /// seconds.
        /// </summary>
        public sealed class Record
        {
            public long ChestUser;
            public uint ChestObject;
            public long Created;
            public bool Partial;
            public List<ChestReply> Ledger = new List<ChestReply>();
        }
    }
}
