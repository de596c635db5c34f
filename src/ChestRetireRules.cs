/*
 * Tracks, per (user, object) pair, chests that are being watched or have been destroyed, and turns
 * that into answers about whether an item receipt is applied, pending, vacuous or must be retried.
 * Track, Lost and Destroyed feed a volatile _live table. Destroyed and Prepare move entries into
 * _records, and Prepare stamps those records with the save attempt and serializes them. Commit
 * then advances Committed, and only records stamped at or below Committed give final answers in
 * Query and Gone. Load rebuilds state from saved bytes, falling back to an empty store (marked
 * uncertain when bytes existed but failed to decode), and ChestRetireFiles reads and writes those
 * bytes through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyriBex.Core;

namespace CyriBex.Inventory
{
    // Server memory of which reacquirable chest deletion receipts are certain enough to be
    // absence proof. State is external wire input. Storage and ZDO failures are handled by the caller.
    public sealed class ChestRetireRules
    {
        /// <summary>
        /// Persisted retirement row: Stamp stays 0 until Prepare assigns the save attempt, and only
        /// stamped rows are encoded. Tokens hold (owner, id) pairs capped at MaxTokens, and Partial
        /// marks a token set that is incomplete or was unreadable.
        /// </summary>
        public sealed class Record
        {
            public long User;
            public uint Object;
            public uint Stamp;
            public bool Partial;
            public long LostThrough;
            public HashSet<KeyValuePair<long, long>> Tokens = new HashSet<KeyValuePair<long, long>>();
        }
        /// <summary>
        /// Volatile counterpart of Record for objects seen but not yet retired into _records; it is
        /// not encoded, so it does not survive a reload.
        /// </summary>
        private sealed class Live
        {
            public bool Partial;
            public long LostThrough;
            public HashSet<KeyValuePair<long, long>> Tokens = new HashSet<KeyValuePair<long, long>>();
        }
        /// <summary>
        /// Caps on record count and tokens per record; TryDecode enforces the same limits when
        /// reading a file.
        /// </summary>
        public const int MaxRecords = 4096, MaxTokens = 4096;
        private const int Version = 4;
        /// <summary>
        /// Keyed by (user, object); an unstamped row is withdrawn by Track when its object is seen
        /// again.
        /// </summary>
        private readonly Dictionary<Tuple<long, uint>, Record> _records = new Dictionary<Tuple<long, uint>, Record>();
        /// <summary>
        /// An entry here makes Query and Gone answer Pending, whatever record exists for the same
        /// key.
        /// </summary>
        private readonly Dictionary<Tuple<long, uint>, Live> _live = new Dictionary<Tuple<long, uint>, Live>();

        public bool Uncertain { get; private set; } // retained after rebuild or overflow
        /// <summary>
        /// Attempt is the sequence last passed to Prepare, or the loaded sequence; Committed rises
        /// only through Commit, and Query treats records stamped above it as Pending.
        /// </summary>
        public uint Attempt { get; private set; }
        public uint Committed { get; private set; }
        internal uint LoadedSave { get; private set; } // sequence in the file we opened
        /// <summary>
        /// Replaced by NewGeneration when the file is replaced or when its committed proof lies
        /// beyond the loaded sequence.
        /// </summary>
        public long Generation { get; private set; }
        internal System.Guid FileId { get; private set; } // worlds must not share a replacement-recovery keyspace
        internal bool FileIdSaved;
        /// <summary>
        /// Yields Guid.Empty while FileIdSaved is false, for example after a replaced file or a
        /// file without a stored id, whose FileId is freshly generated.
        /// </summary>
        internal System.Guid SavedFileId { get { return FileIdSaved ? FileId : System.Guid.Empty; } }
        public uint? RestoredFrom { get; private set; } // committed proof lost before the last save
        internal bool ReplacedFile { get; private set; } // missing, damaged, hostile, or repowered

        public int Count { get { return _records.Count; } }

        // A chunk spelling does not prove that its owner changed. Volatile location coverage may
        // rebuild one generously, so retain old proof while proving survivors under that incarnation.
        public void Track(long user, uint obj,
                          IEnumerable<KeyValuePair<long, long>> tokens, bool readable,
                          long lostThrough = 0)
        {
            // Zero ids are ignored, matching TryDecode, which rejects rows with either id zero.
            if (user == 0 || obj == 0) return;
            var key = Tuple.Create(user, obj);
            Record old;
            // An unstamped record means no save has covered the destroy yet, so seeing the object
            // again withdraws it; a stamped record stays and Query keeps using it.
            if (_records.TryGetValue(key, out old) && old.Stamp == 0) _records.Remove(key);
            Live l;
            // Live entries accumulate: LostThrough only rises, and Partial, once set, is not
            // cleared here.
            if (!_live.TryGetValue(key, out l)) _live[key] = l = new Live();
            // NULL advice is not the enumerator's lost span. Keep an out-of-order receipt so a
            // later provider advance cannot absence-prove survivors under that watermark range.
            if (lostThrough > l.LostThrough) l.LostThrough = lostThrough;
            // An unreadable object keeps its previous tokens but is flagged Partial, which later
            // makes Query return Retry instead of Applied.
            if (!readable) { l.Partial = true; return; }
            l.Tokens.Clear(); // another client priming a different chunk is not absence proof
            foreach (var t in tokens ?? Enumerable.Empty<KeyValuePair<long, long>>())
            {
                // Example: with 4097 tokens, the first 4096 are added and the 4097th sets Partial
                // and stops.
                if (l.Tokens.Count >= MaxTokens) { l.Partial = true; return; } // never record a prefix as the object
                l.Tokens.Add(t);
            }
        }
        // Joined players remain capable of a later located delete after an observer vanishes.
        public void Lost(long user, uint obj, long lostThrough)
        {
            // A non-positive watermark carries no loss, so it creates no live entry.
            if (user == 0 || obj == 0 || lostThrough <= 0) return;
            var key = Tuple.Create(user, obj);
            Live l;
            if (!_live.TryGetValue(key, out l)) _live[key] = l = new Live();
            if (lostThrough > l.LostThrough) l.LostThrough = lostThrough;
        }
        public void Destroyed(long user, uint obj,
                              IEnumerable<KeyValuePair<long, long>> tokens, bool readable,
                              long lostThrough = 0)
        {
            if (user == 0 || obj == 0) return;
            var key = Tuple.Create(user, obj);
            // Keep a prepared incarnation finite without pretending it is newer than proof that an
            // earlier advance or observer loss happened.
            var final = (tokens ?? Enumerable.Empty<KeyValuePair<long, long>>())
                .ToList();
            Live live;
            // The larger watermark wins: live 40 with argument 25 gives 40.
            if (_live.TryGetValue(key, out live) && live.LostThrough > lostThrough)
                lostThrough = live.LostThrough;
            // Any existing record, stamped or not, keeps its tokens; the new ones are ignored.
            if (_records.ContainsKey(key)) { _live.Remove(key); return; } // apply exactly one destroy
            // A missing key reads as Applied only while the store is certain, so only then can a
            // readable, empty, unwatermarked object skip recording.
            if (!Uncertain && readable && final.Count == 0 && lostThrough == 0)
            {
                _live.Remove(key);
                return; // new empty object; its already certain absence is not stuck uncertain
            }
            // Add fails only when the store is full and no record can be evicted; the destroy then
            // waits in _live, where Prepare retries it.
            if (Add(key, final, !readable, lostThrough)) { _live.Remove(key); return; }
            if (!_live.TryGetValue(key, out live)) _live[key] = live = new Live();
            if (lostThrough > live.LostThrough) live.LostThrough = lostThrough;
            if (!readable) { live.Partial = true; return; }
            live.Tokens.Clear();
            foreach (var t in final.Take(MaxTokens)) live.Tokens.Add(t);
        }
        private bool Add(Tuple<long, uint> key, List<KeyValuePair<long, long>> tokens,
                         bool partial, long lostThrough)
        {
            // Only records of this empty kind are eligible for eviction below.
            bool empty = !partial && tokens.Count == 0 && lostThrough == 0;
            if (_records.Count >= MaxRecords) // never silently narrow a full retirement domain
            {
                // Uncertain stays set from here on; missing keys then read as Retry in Query and
                // Pending in Gone, which covers an empty object that is accepted without being
                // stored.
                Uncertain = true;
                // An empty full object is maximal. Once full, NULL retirements retain exact objects
                // for the caller to migrate or delete instead of merely discovering/snapshotting them.
                if (empty) return true;
                // Among empty records the lowest stamp goes first, and unstamped ones sort as
                // uint.MaxValue so they go last; stamps 9, 0 and 4 evict the one stamped 4.
                var overflow = _records.Where(p => !p.Value.Partial &&
                    p.Value.Tokens.Count == 0 && p.Value.LostThrough == 0)
                    .OrderBy(p => p.Value.Stamp == 0 ? uint.MaxValue : p.Value.Stamp)
                    .Select(p => p.Key).FirstOrDefault();
                // Tuple keys are references, so FirstOrDefault yields null when no record is
                // empty.
                if (overflow == null) return false;
                _records.Remove(overflow);
            }
            var row = new Record {
                User = key.Item1, Object = key.Item2,
                Partial = partial || tokens.Count > MaxTokens, LostThrough = lostThrough };
            foreach (var t in tokens.Take(MaxTokens)) row.Tokens.Add(t);
            _records[key] = row;
            return true;
        }
        // Called before a covering save. Reacquired objects update the file's proof but must not
        // migrate their already-recorded token to a newer stamp.
        public byte[] Prepare(uint attempt, Func<long, uint, bool> present)
        {
            // ToArray snapshots the matching entries so _live can change inside the loop; only
            // objects that present reports absent are retired.
            foreach (var p in _live.Where(p => !present(p.Key.Item1, p.Key.Item2)).ToArray())
            {
                // An existing record wins, as in Destroyed.
                if (_records.ContainsKey(p.Key)) { _live.Remove(p.Key); continue; }
                // Marking empty is strong proof. Marking a partial or changed location must fit under
                // the cap and may not evict existing proof just to make room for only a stuck reason.
                if ((Uncertain || p.Value.Partial || p.Value.Tokens.Count > 0 ||
                     p.Value.LostThrough > 0) &&
                    !Add(p.Key, p.Value.Tokens.ToList(), p.Value.Partial, p.Value.LostThrough))
                    continue;
                // Reached after a successful Add, or for a complete empty object with no watermark
                // while the store is certain, which needs no record because a missing key reads as
                // Applied.
                _live.Remove(p.Key);
            }
            // Records already stamped keep their earlier stamp; unstamped ones whose object is
            // present stay at 0 and are not encoded.
            foreach (var r in _records.Values)
                if (r.Stamp == 0 && !present(r.User, r.Object)) r.Stamp = attempt;
            // Encode writes Attempt, so it must be set first.
            Attempt = attempt;
            return Encode();
        }
        public bool Commit(uint attempt)
        {
            // Commit only moves forward: with Committed 7, attempts 7 and 5 are refused and 8 is
            // accepted.
            if (attempt <= Committed) return false;
            Committed = attempt; return true;
        }
        public ReceiptState Query(long user, uint obj, long owner, long id, long epoch = 0)
        {
            var key = Tuple.Create(user, obj);
            // Order matters: live tracking outranks any record, then the commit check, then token
            // membership.
            if (_live.ContainsKey(key)) return ReceiptState.Pending;
            Record r;
            // A key with no record counts as absence proof only while the store is certain.
            if (!_records.TryGetValue(key, out r)) return Uncertain ? ReceiptState.Retry : ReceiptState.Applied;
            if (r.Stamp == 0 || r.Stamp > Committed) return ReceiptState.Pending;
            // The (owner, id) pair was recorded in the chest when it was retired.
            if (r.Tokens.Contains(new KeyValuePair<long, long>(owner, id))) return ReceiptState.Vacuous;
            // Partial records never yield Applied; the record's LostThrough must also pass
            // ChestAuthorityRules.LedgerCovers for the given epoch.
            if (!r.Partial && ChestAuthorityRules.LedgerCovers(epoch, r.LostThrough))
                return ReceiptState.Applied;
            return ReceiptState.Retry;
        }
        public ReceiptState Gone(long user, uint obj)
        {
            var key = Tuple.Create(user, obj);
            if (_live.ContainsKey(key)) return ReceiptState.Pending;
            Record r;
            if (!_records.TryGetValue(key, out r)) return Uncertain ? ReceiptState.Pending : ReceiptState.Applied;
            // Gone ignores tokens and partiality: any committed record is Vacuous.
            return r.Stamp != 0 && r.Stamp <= Committed ? ReceiptState.Vacuous : ReceiptState.Pending;
        }

        public static ChestRetireRules Load(byte[] bytes, uint loaded, out bool changed)
        {
            // The caller's loaded sequence overrides the file's own Attempt and Committed.
            var s = new ChestRetireRules { Attempt = loaded, Committed = loaded,
                LoadedSave = loaded };
            ChestRetireRules file; int version;
            if (!TryDecode(bytes, out file, out version))
            {
                // A null array (no file) gives a certain empty store, while undecodable bytes give
                // an uncertain one; both get a new FileId and generation and report changed.
                changed = s.ReplacedFile = true; s.FileId = Guid.NewGuid();
                s.Uncertain = bytes != null; // a replaced file is uncertain evidence, not absence
                s.Generation = NewGeneration(); // ordinary sequence reuse is not new evidence
                return s;
            }
            // A wall clock is not identity. Separate databases should not share committed domains.
            s.Uncertain = file.Uncertain || file.Attempt < loaded;
            s.Generation = file.Generation;
            s.FileIdSaved = file.FileId != Guid.Empty;
            s.FileId = s.FileIdSaved ? file.FileId : Guid.NewGuid();
            // Example: file Committed 7 with loaded 5 sets RestoredFrom to 7, draws a new
            // generation and, below, drops records stamped 6 or 7.
            if (loaded < file.Committed)
            {
                s.RestoredFrom = file.Committed; // terminal proof disappeared with this save
                s.Generation = NewGeneration();
            }
            // changed tells the caller to rewrite: an older format, a missing id, a different
            // commit sequence or a changed Uncertain flag.
            changed = version < Version || file.FileId == Guid.Empty || loaded != file.Committed ||
                s.Uncertain != file.Uncertain;
            foreach (var kv in file._records)
            {
                // Records stamped after the loaded sequence belong to saves that did not persist,
                // so they are dropped.
                bool unsafeTerm = kv.Value.Stamp == 0 || kv.Value.Stamp > loaded;
                if (unsafeTerm) changed = true; else s._records[kv.Key] = kv.Value;
            }
            return s;
        }
        /// <summary>
        /// Sets bit 60 and keeps the low 60 bits of a random Guid, so values lie from 2^60 (about
        /// 1.15e18) to just under 2^61 (about 2.31e18): positive and below DateTime.MaxValue.Ticks
        /// (about 3.16e18), as TryDecode requires.
        /// </summary>
        private static long NewGeneration()
        {
            // Save with both the sequence and this value.
            return unchecked(0x1000000000000000L |
                (BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & 0x0FFFFFFFFFFFFFFFL));
        }

        /// <summary>
        /// Layout is a 41-byte header (version, Attempt, Committed, Generation, 16-byte FileId,
        /// Uncertain, record count), then 29 bytes per record plus 16 per token; one record with
        /// two tokens gives 41 + 29 + 32 = 102 bytes.
        /// </summary>
        public byte[] Encode()
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(Version); w.Write(Attempt); w.Write(Committed); w.Write(Generation);
                w.Write(FileId.ToByteArray()); w.Write(Uncertain);
                // Unstamped records are left out, so a reload never sees a destroy that no save
                // covered.
                var terminal = _records.Values.Where(r => r.Stamp != 0).ToList();
                w.Write(terminal.Count);
                foreach (var r in terminal)
                {
                    w.Write(r.User); w.Write(r.Object); w.Write(r.Stamp); w.Write(r.Partial); w.Write(r.LostThrough);
                    w.Write(r.Tokens.Count);
                    foreach (var t in r.Tokens) { w.Write(t.Key); w.Write(t.Value); }
                }
                w.Flush(); return ms.ToArray();
            }
        }
        public static bool TryDecode(byte[] bytes, out ChestRetireRules store)
        { int v; return TryDecode(bytes, out store, out v); }
        /// <summary>
        /// The version goes back to Load so older formats are rewritten.
        /// </summary>
        private static bool TryDecode(byte[] bytes, out ChestRetireRules store, out int version)
        {
            store = new ChestRetireRules(); version = 0;
            if (bytes == null) return false;
            try
            {
                using (var r = new BinaryReader(new MemoryStream(bytes)))
                {
                    version = r.ReadInt32();
                    if (version < 1 || version > Version) return false;
                    store.Attempt = r.ReadUInt32();
                    // Versions 1 and 2 lack Committed and Generation, so Committed becomes Attempt
                    // - 1, or stays 0 when Attempt is 0; versions before 4 leave FileId empty, and
                    // before 2 LostThrough stays 0.
                    if (version >= 3)
                    {
                        store.Committed = r.ReadUInt32();
                        store.Generation = r.ReadInt64();
                        // Rejects a commit ahead of its attempt and generations that are negative
                        // or not below DateTime.MaxValue.Ticks.
                        if (store.Committed > store.Attempt || store.Generation < 0 ||
                            store.Generation >= DateTime.MaxValue.Ticks) return false;
                    }
                    else if (store.Attempt > 0) store.Committed = store.Attempt - 1;
                    if (version >= 4)
                    {
                        var id = r.ReadBytes(16);
                        if (id.Length != 16) return false; store.FileId = new Guid(id);
                    }
                    store.Uncertain = r.ReadBoolean();
                    int n = r.ReadInt32();
                    // The count is checked before the loop, so a corrupt length cannot request
                    // more than MaxRecords rows.
                    if (n < 0 || n > MaxRecords) return false;
                    for (int i = 0; i < n; i++)
                    {
                        var row = new Record { User = r.ReadInt64(), Object = r.ReadUInt32(),
                            Stamp = r.ReadUInt32(), Partial = r.ReadBoolean() };
                        if (version >= 2) row.LostThrough = r.ReadInt64();
                        int c = r.ReadInt32();
                        // Unstamped rows are rejected because Encode never writes them.
                        if (row.User == 0 || row.Object == 0 || row.Stamp == 0 ||
                            row.LostThrough < 0 || c < 0 || c > MaxTokens) return false;
                        for (int j = 0; j < c; j++)
                        {
                            long tok = r.ReadInt64();
                            row.Tokens.Add(new KeyValuePair<long, long>(tok, r.ReadInt64()));
                        }
                        var key = Tuple.Create(row.User, row.Object);
                        // A duplicate key invalidates the whole file rather than letting one row
                        // silently replace another.
                        if (store._records.ContainsKey(key)) return false;
                        store._records[key] = row;
                    }
                    // Trailing bytes also fail decoding; short input fails through
                    // EndOfStreamException.
                    return r.BaseStream.Position == r.BaseStream.Length;
                }
            }
            catch (EndOfStreamException) { return false; }
        }
    }

    public static class ChestRetireFiles
    {
        /// <summary>
        /// Waits 100 ms between retries.
        /// </summary>
        public static byte[] Read(string path)
        {
            return Read(path, () => System.Threading.Thread.Sleep(100));
        }
        // Bounded foreign-handle retry; I/O errors retried outside the catch.
        internal static byte[] Read(string path, Action retryDelay)
        {
            // Attempts 0 to 2 swallow IOException or UnauthorizedAccessException and retry, and
            // the fourth lets them propagate, so there are at most three delays. A missing file or
            // directory returns null, which Load treats as a certain empty store.
            for (int i = 0; ; i++)
            {
                try { return File.ReadAllBytes(path); }
                catch (FileNotFoundException) { return null; }
                catch (DirectoryNotFoundException) { return null; }
                catch (Exception e) when (i < 3 && (e is IOException || e is UnauthorizedAccessException)) { }
                retryDelay();
            }
        }

        /// <summary>
        /// The file at path stays untouched until the temporary copy is fully written and flushed.
        /// </summary>
        public static void Write(string path, byte[] bytes)
        {
            // On Windows, File.Move cannot replace an existing file. Replace is atomic in NTFS.
            string temp = path + ".tmp";
            // FileMode.Create overwrites a leftover .tmp, and Flush(true) also flushes operating
            // system buffers to disk before the swap.
            using (var fs = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            { fs.Write(bytes, 0, bytes.Length); fs.Flush(true); }
            // File.Replace gets no backup path, so no backup copy is kept.
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
    }
}
