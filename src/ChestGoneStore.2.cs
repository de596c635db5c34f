/*
 * Keeps the outcome ledgers of vanished containers, keyed by chest user and object, within caps on
 * records, entries per record, total entries, markers and encoded bytes. When a cap would be
 * exceeded, the affected container gets a partial marker; if even the marker does not fit, the
 * whole store becomes uncertain. Add expires old records before merging or creating one, and may
 * purge records whose container exists again. EncodedSize mirrors Encode's byte layout, so limits
 * are checked without encoding. Encode and TryDecode write and read the records, then the
 * uncertain flag and the markers, in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// Outcomes kept for containers that no longer exist locally, keyed by
/// (chest, player).
namespace CyriBex.Inventory {
  public sealed class ChestGoneStore {
    public const int MaxRecords = 256;            // gone containers retained
    public const int MaxEntriesPerRecord = 4096;
    public const int MaxEntries = 16384;          // retained outcomes overall
    /// <summary>
    /// Fourteen days, 1,209,600 seconds, measured against Record.Created.
    /// </summary>
    public const long TtlSeconds = 14 * 24 * 3600L;   // not indefinitely
    public const long LiveChestSeconds = 300L;
    const int Version = 3;
    public const long DefaultMaxFileBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Per-instance limit, set by TryDecode from its argument and checked by Add, Poison and
    /// ScopeUncertainty.
    /// </summary>
    public long MaxFileBytes = DefaultMaxFileBytes;
    public const int MaxTombstones = 4096;
    /// <summary>
    /// Partial markers by (user, object), kept even after the container's record is gone.
    /// </summary>
    readonly HashSet<Tuple<long,uint>> _partial = new HashSet<Tuple<long,uint>>();
    /// Marks one container as partial. When the marker table or the size limit
    /// is full, the whole store becomes uncertain instead.
    void Poison(long user, uint obj) {
      Tuple<long,uint> key = Tuple.Create(user, obj);
      if (_partial.Contains(key)) return;
      // The 12 bytes are one encoded marker: a long user plus a uint object.
      if (_partial.Count >= MaxTombstones ||
          EncodedSize() + 12 > MaxFileBytes)
        Uncertain = true;
      else _partial.Add(key);
    }
    public bool Uncertain;
    /// <summary>
    /// Flags every record as partial; this is how store-wide or scoped uncertainty reaches records
    /// that already exist.
    /// </summary>
    public void DistrustRecords() {
      foreach (Record r in _records) r.Partial = true;
    }

    public sealed class Record {
      public long ChestUser;
      public uint ChestObject;
      public long Created;
      public bool Partial;
      public List<ChestReply> Ledger = new List<ChestReply>();
    }
    readonly List<Record> _records = new List<Record>();

    public int Count { get { return _records.Count; } }
    public int Entries { get { return _records.Sum(r => r.Ledger.Count); } }

    Record Find(long user, uint obj) {
      return _records.FirstOrDefault(r => r.ChestUser == user && r.ChestObject == obj);
    }

    /// Remember how a gone chest was resolved. Merges rather than overwrites:
    /// rows already known by (sender, id) are not added twice.
    public bool Add(long user, uint obj, IEnumerable<ChestReply> ledger, long now,
                    Func<long,uint,bool> exists = null) {
      // Expiring first frees room before the caps are checked.
      Expire(now, exists);
      List<ChestReply> incoming = (ledger ?? Enumerable.Empty<ChestReply>())
          .Where(r => r != null && r.Sender != 0).ToList();
      Record record = Find(user, obj);
      if (record != null) {
        HashSet<Tuple<long,long>> known = new HashSet<Tuple<long,long>>(
            record.Ledger.Select(r => Tuple.Create(r.Sender, r.Id)));
        // known.Add returns false for pairs already in the record and for repeats within the
        // batch, so each pair enters only once.
        List<ChestReply> add = incoming.Where(r => known.Add(Tuple.Create(r.Sender, r.Id))).ToList();
        // The batch is all or nothing: if any cap would be exceeded, nothing is added, and the
        // record is marked partial as well as poisoned.
        if (record.Ledger.Count + add.Count > MaxEntriesPerRecord ||
            Entries + add.Count > MaxEntries ||
            EncodedSize() + add.Sum(r => EntrySize(r)) > MaxFileBytes) {
          record.Partial = true;
          Poison(user, obj);
          return false;
        }
        record.Ledger.AddRange(add);
        return true;
      }
      // Repeats of a (Sender, Id) pair within the batch are kept once, as in the merge path.
      HashSet<Tuple<long,long>> seen = new HashSet<Tuple<long,long>>();
      incoming = incoming.Where(r => seen.Add(Tuple.Create(r.Sender, r.Id))).ToList();
      // A single ledger above the per-record cap can never fit, so no purge is tried.
      if (incoming.Count > MaxEntriesPerRecord) { Poison(user, obj); return false; }
      // A purge runs only when a cap is hit, and the same checks are repeated afterwards.
      if (_records.Count >= MaxRecords || Entries + incoming.Count > MaxEntries ||
          EncodedSize() + RecordSize(incoming) > MaxFileBytes)
        Purge(now, exists);
      if (_records.Count >= MaxRecords || Entries + incoming.Count > MaxEntries ||
          EncodedSize() + RecordSize(incoming) > MaxFileBytes) {
        Poison(user, obj);
        return false;
      }
      // IsPartial carries an existing marker or store-wide uncertainty into the new record.
      _records.Add(new Record { ChestUser = user, ChestObject = obj, Created = now,
                                Ledger = incoming, Partial = IsPartial(user, obj) });
      return true;
    }

    /// Frees room by removing records older than `LiveChestSeconds` whose
    /// container exists again.
    public int Purge(long now, Func<long,uint,bool> exists) {
      // Without an existence check, nothing is purged.
      if (exists == null) return 0;
      // RemoveWhere gets no existence callback here, so every purged record leaves a partial
      // marker behind.
      return RemoveWhere(r => now - r.Created > LiveChestSeconds && exists(r.ChestUser, r.ChestObject));
    }

    public List<ChestReply> Query(long user, uint obj, long player) {
      Record r = Find(user, obj);
      // A null result means no record exists; an empty list means a record exists but holds
      // nothing from this player.
      return r != null ? r.Ledger.Where(e => e.Sender == player).ToList() : null;
    }

    public bool IsPartial(long user, uint obj) {
      Record r = Find(user, obj);
      return Uncertain || _partial.Contains(Tuple.Create(user,obj)) || (r != null && r.Partial);
    }

    /// The receiver saved this one's outcome, so the daemon need not keep it.
    /// One sender's slice and nobody else's.
    public int Ack(long user, uint obj, long player) {
      Record r = Find(user, obj);
      // Returns the number of rows removed; the record itself stays, even when its ledger becomes
      // empty.
      return r != null ? r.Ledger.RemoveAll(e => e.Sender == player) : 0;
    }

    /// Drops partial markers of containers that no longer exist, when that can
    /// be checked, and removes records older than `TtlSeconds`.
    public int Expire(long now, Func<long,uint,bool> exists = null) {
      if (exists != null)
        _partial.RemoveWhere(k => !exists(k.Item1, k.Item2));
      // Records past the TTL are removed and poisoned when their container exists or cannot be
      // checked.
      return RemoveWhere(r => now - r.Created > TtlSeconds, exists);
    }

    int RemoveWhere(Func<Record,bool> predicate,
                    Func<long,uint,bool> exists = null) {
      List<Record> gone = _records.Where(predicate).ToList();
      foreach (Record r in gone) {
        _records.Remove(r);
        if (exists == null || exists(r.ChestUser, r.ChestObject))
          Poison(r.ChestUser, r.ChestObject);
      }
      return gone.Count;
    }

    /// Replaces store-wide uncertainty by markers on the given live containers,
    /// unless those markers would not fit; then it stays uncertain.
    public bool ScopeUncertainty(IEnumerable<Tuple<long,uint>> live) {
      if (!Uncertain) return false;
      HashSet<Tuple<long,uint>> keys =
          new HashSet<Tuple<long,uint>>(live);
      // The marker set is replaced, so only the difference in count is added. Example: 3 live keys
      // and 1 current marker add 24 bytes.
      long bytes = EncodedSize() + 12L * (keys.Count - _partial.Count);
      if (!ChestGoneRules.CanScopeUncertainty(keys.Count, bytes, MaxFileBytes))
        return false;
      // Records are distrusted because, once Uncertain is cleared, nothing else would flag them.
      DistrustRecords();
      _partial.Clear();
      foreach (Tuple<long,uint> key in keys) _partial.Add(key);
      Uncertain = false;
      return true;
    }

    // ---- encoding ------------------------------------------------------------

    static long EntrySize(ChestReply r) {
      // 29 bytes are fixed per entry: sender 8, id 8, kind 4, amount 4, late 1 and length 4, plus
      // the data.
      return 29 + (r.Data is byte[] ? ((byte[])r.Data).Length : 0);
    }
    static long RecordSize(IEnumerable<ChestReply> ledger) {
      // 25 bytes per record: user 8, object 4, created 8, partial 1 and ledger count 4.
      return 25 + ledger.Sum(r => EntrySize(r));
    }
    public long EncodedSize() {
      // 13 bytes of header and trailer: version 4, record count 4, uncertain 1 and marker count 4.
      return 13 + 12L * _partial.Count + _records.Sum(r => RecordSize(r.Ledger));
    }

    /// One gone container's ledger on its own.
    public static byte[] EncodeLedger(IEnumerable<ChestReply> ledger) {
      // Uses the same count prefix and entry layout as records inside the store.
      List<ChestReply> all = ledger.ToList();
      using (MemoryStream m = new MemoryStream())
      using (BinaryWriter w = new BinaryWriter(m)) {
        w.Write(all.Count);
        foreach (ChestReply r in all) WriteEntry(w, r);
        w.Flush();
        return m.ToArray();
      }
    }
    public static bool TryDecodeLedger(byte[] bytes, out List<ChestReply> ledger) {
      ledger = null;
      // A standalone ledger is capped at 1 MiB, well below the store's file limit.
      if (bytes == null || bytes.Length < 4 ||
          bytes.Length > 1048576) return false;
      try {
        using (BinaryReader r = new BinaryReader(new MemoryStream(bytes))) {
          List<ChestReply> all = ReadEntries(r, bytes.Length);
          if (all == null || r.BaseStream.Position != bytes.Length) return false;
          ledger = all;
          return true;
        }
      } catch (Exception e) when (e is IOException || e is EndOfStreamException) {
        return false;
      }
    }

    public byte[] Encode() {
      using (MemoryStream m = new MemoryStream())
      using (BinaryWriter w = new BinaryWriter(m)) {
        // The field order must match TryDecode exactly, and EncodedSize counts these same bytes.
        w.Write(Version);
        w.Write(_records.Count);
        foreach (Record rec in _records) {
          w.Write(rec.ChestUser);
          w.Write(rec.ChestObject);
          w.Write(rec.Created);
          w.Write(rec.Partial);
          w.Write(rec.Ledger.Count);
          foreach (ChestReply e in rec.Ledger) WriteEntry(w, e);
        }
        w.Write(Uncertain); w.Write(_partial.Count);
        foreach (Tuple<long,uint> key in _partial) { w.Write(key.Item1); w.Write(key.Item2); }
        w.Flush();
        return m.ToArray();
      }
    }
    public static bool TryDecode(byte[] bytes, out ChestGoneStore store,
                                 long maxFileBytes = DefaultMaxFileBytes) {
      store = null;
      if (bytes == null || bytes.Length < 8 || bytes.Length > maxFileBytes) return false;
      try {
        using (BinaryReader r = new BinaryReader(new MemoryStream(bytes))) {
          int version = r.ReadInt32();
          // Versions 1 to 3 are accepted; anything newer is refused, not guessed at.
          if (version < 1 || version > Version) return false;
          int count = r.ReadInt32();
          if (count < 0 || count > MaxRecords) return false;
          ChestGoneStore s = new ChestGoneStore { MaxFileBytes = maxFileBytes };
          int total = 0;
          for (int i = 0; i < count; i++) {
            // A record starts partial, so records from older versions stay distrusted.
            Record rec = new Record { ChestUser = r.ReadInt64(), ChestObject = r.ReadUInt32(),
                                      Created = r.ReadInt64(), Partial = true };
            if (version != 1) {
              byte partial = r.ReadByte();
              if (partial > 1) return false;
              // A version 2 record reads its flag byte but still stays partial; only version 3
              // honours the flag.
              rec.Partial = version < 3 || partial == 1;
            }
            List<ChestReply> ledger = ReadEntries(r, bytes.Length);
            if (ledger == null) return false;
            total += ledger.Count;
            if (total > MaxEntries) return false;
            rec.Ledger = ledger;
            s._records.Add(rec);
          }
          // Only the current version has the uncertainty trailer; older files decode with no
          // markers and Uncertain false.
          if (version == Version) {
            byte uncertain = r.ReadByte();
            if (uncertain > 1) return false;
            s.Uncertain = uncertain == 1;
            int keys = r.ReadInt32();
            if (keys < 0 || keys > MaxTombstones) return false;
            for (int i = 0; i < keys; i++)
              s._partial.Add(Tuple.Create(r.ReadInt64(), r.ReadUInt32()));
          }
          // Trailing bytes make the whole file invalid.
          if (r.BaseStream.Position != bytes.Length) return false;
          store = s;
          return true;
        }
      } catch (Exception e) when (e is IOException || e is EndOfStreamException) {
        return false;
      }
    }

    static void WriteEntry(BinaryWriter w, ChestReply r) {
      w.Write(r.Sender); w.Write(r.Id); w.Write((int)r.Kind); w.Write(r.Amount);
      w.Write(r.Late);
      byte[] d = r.Data as byte[] ?? new byte[0];
      w.Write(d.Length); w.Write(d);
    }
    static List<ChestReply> ReadEntries(BinaryReader r, int total) {
      int n = r.ReadInt32();
      if (n < 0 || n > MaxEntriesPerRecord) return null;
      List<ChestReply> ledger = new List<ChestReply>();
      for (int j = 0; j < n; j++) {
        ChestReply e = new ChestReply { Sender = r.ReadInt64(), Id = r.ReadInt64(),
                                        Kind = (ReqKind)r.ReadInt32(), Amount = r.ReadInt32() };
        byte late = r.ReadByte();
        if (late > 1) return null;
        e.Late = late == 1;
        int len = r.ReadInt32();
        // The length is bounded by the bytes still unread, so a forged length cannot ask for more
        // data than the input holds.
        if (len < 0 || len > 1048576 || len > total - r.BaseStream.Position) return null;
        e.Data = r.ReadBytes(len);
        // These checks match the rules in ChestGoneRules.TryDecode, with a non-zero sender
        // required in addition.
        if (e.Sender == 0 || e.Id <= 0 || e.Amount < 0 || !ChestOperationRules.Kind(e.Kind) ||
            (e.Late && e.Amount != 0)) return null;
        ledger.Add(e);
      }
      return ledger;
    }
    public static bool MayKeep(bool chestExists, bool isChest, long chestOwner,
                               long sender) {
      // The sender must be the chest's known, non-zero owner.
      return chestExists && isChest && chestOwner != 0 && chestOwner == sender;
    }
    /// Only a vanished container is answered from the store.
    public static bool MayAnswer(bool chestExists, bool recordExists) {
      return !chestExists;
    }
    public static bool WorthKeeping(int ledgerEntries, bool hadViewers) {
      // A chest with no outcomes is still kept when it had viewers.
      return ledgerEntries > 0 || hadViewers;
    }
  }
}
