/*
 * Stores, for each chest owner and object id, a closed record of the replies applied in one epoch,
 * together with the epoch up to which history counts as lost. Close replaces a record unless it
 * would go back to an older epoch, Settle strikes single replies from it, and Trim drops records
 * by age and then by oldest close time until the count and encoded-size caps hold. Encode writes a
 * fixed binary layout that TryDecode reads back with full validation. ChestClosedFiles checks that
 * each save can be read back before it writes through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CyriBex.Inventory;

/// <summary>
/// Closed records of already-applied chest requests, bounded in count, size and age.
/// </summary>
public sealed class ChestClosedStore
{
    public const int MaxBooks = 4096;
    public const int MaxEntriesPerBook = 192;
    /// <summary>
    /// Budget for one record, summed with EntrySize over its replies.
    /// </summary>
    public const int MaxBookBytes = 327680;
    public const long DefaultMaxFileBytes = 33554432;
    /// <summary>
    /// Ninety days (7776000 / 86400); Trim compares it with now minus Closed, so both of those must
    /// be in seconds.
    /// </summary>
    public const long TtlSeconds = 7776000;
    private const int Version = 1;

    public int Count => _books.Count;
    /// <summary>
    /// Used by Trim to bound EncodedSize; TryDecode copies its own limit into the stores it builds.
    /// </summary>
    public long MaxFileBytes = DefaultMaxFileBytes;
    /// <summary>
    /// Tuple keys compare by value, so the same user and object always find the same record.
    /// </summary>
    private readonly Dictionary<Tuple<long, uint>, Book> _books = new Dictionary<Tuple<long, uint>, Book>();

    public sealed class Book
    {
        public long ChestUser;
        public uint ChestObject;
        public long Epoch;
        /// <summary>
        /// Close never lowers it: the value it keeps is the larger of the old one and the new one.
        /// </summary>
        public long LostThrough;
        public long Closed;
        public List<ChestReply> Applied = new List<ChestReply>();
    }

    public Book Find(long user, uint obj)
    {
        return _books.TryGetValue(Tuple.Create(user, obj), out Book b) ? b : null;
    }

    /// <summary>
    /// Store or intentionally replace the whole closed record. The caller may pass null, empty, or a
    /// selected list. A selection over the entry or byte budget is dropped and recorded as lost.
    /// </summary>
    public void Close(long user, uint obj, long epoch, long lostThrough, IEnumerable<ChestReply> applied, long now)
    {
        // Invalid keys or epochs are ignored without a sign to the caller.
        if (user == 0L || obj == 0U || epoch <= 0L) return;
        Tuple<long, uint> key = Tuple.Create(user, obj);
        Book old;
        _books.TryGetValue(key, out old);
        // Only an older epoch is refused; an equal epoch replaces the record.
        if (old != null && old.Epoch > epoch) return;
        // Null entries and entries TryDecode would reject are dropped before the budget is checked.
        List<ChestReply> selected = applied == null ? null : applied.Where(r => r != null && r.Id > 0 && r.Amount >= 0 && ChestOperationRules.Kind(r.Kind) && !(r.Late && r.Amount != 0)).ToList();
        // For example, 193 entries, or entries whose sizes add up to more than 327680 bytes, throw
        // the whole selection away.
        if (selected != null && (selected.Count > MaxEntriesPerBook || selected.Sum(r => EntrySize(r)) > MaxBookBytes)) selected = null;
        Book b = new Book
        {
            ChestUser = user,
            ChestObject = obj,
            Epoch = epoch,
            Closed = now
        };
        b.LostThrough = Math.Max(lostThrough, old != null ? old.LostThrough : 0L);
        // A null list also ends up in the branch below, so closing with null marks everything
        // before the epoch as lost.
        if (selected != null) b.Applied = selected;
        else
        {
            // Too many entries or too many bytes: everything before this epoch counts as lost.
            b.LostThrough = Math.Max(b.LostThrough, epoch - 1);
            if (old != null) b.Applied = old.Applied;
        }
        _books[key] = b;
        Trim(now);
    }

    /// <summary>Removes the given ids sent by one player from an existing record.</summary>
    public int Settle(long user, uint obj, long player, IEnumerable<long> ids)
    {
        Book b = Find(user, obj);
        if (b == null || ids == null) return 0;
        HashSet<long> dead = new HashSet<long>(ids);
        // Only replies from that sender are removed, and the count removed is returned; duplicate
        // ids are harmless.
        return b.Applied.RemoveAll(r => r.Sender == player && dead.Contains(r.Id));
    }

    public int Trim(long now)
    {
        int removed = 0;
        // The keys are copied to a list first, because removing entries while enumerating the
        // dictionary would throw.
        foreach (Tuple<long, uint> key in _books.Where(b => now - b.Value.Closed > TtlSeconds).Select(b => b.Key).ToList())
        {
            _books.Remove(key); removed++;
        }
        // EncodedSize is worked out again on every pass, one record at a time, oldest Closed
        // first, with ties broken by user and then by object.
        while (_books.Count > MaxBooks || (_books.Count > 0 && EncodedSize() > MaxFileBytes))
        {
            _books.Remove(_books.OrderBy(b => b.Value.Closed).ThenBy(b => b.Key.Item1).ThenBy(b => b.Key.Item2).First().Key);
            removed++;
        }
        return removed;
    }

    /// <summary>Fixed fields plus the data bytes; data that is not a byte array counts as empty, as it is encoded.</summary>
    private static long EntrySize(ChestReply r) => 29L + (r.Data as byte[] ?? new byte[0]).Length;

    public long EncodedSize()
    {
        // Matches Encode byte for byte: 8 for version and count, 40 per record (8+4+8+8+8+4), and
        // 29 per reply (8+8+4+4+1+4) plus its data.
        return 8L + _books.Values.Sum(b => 40L + b.Applied.Sum(r => EntrySize(r)));
    }

    public byte[] Encode()
    {
        using (MemoryStream ms = new MemoryStream())
        using (BinaryWriter bw = new BinaryWriter(ms))
        {
            bw.Write(Version);
            bw.Write(_books.Count);
            foreach (Book b in _books.Values)
            {
                bw.Write(b.ChestUser); bw.Write(b.ChestObject); bw.Write(b.Epoch); bw.Write(b.LostThrough); bw.Write(b.Closed);
                bw.Write(b.Applied.Count);
                foreach (ChestReply r in b.Applied)
                {
                    byte[] data = r.Data as byte[] ?? new byte[0];
                    // Kind goes out as an int and Late as a single byte.
                    bw.Write(r.Sender); bw.Write(r.Id); bw.Write((int)r.Kind); bw.Write(r.Amount); bw.Write(r.Late);
                    bw.Write(data.Length); bw.Write(data);
                }
            }
            bw.Flush();
            return ms.ToArray();
        }
    }

    public static bool TryDecode(byte[] bytes, out ChestClosedStore store, long maxFileBytes = DefaultMaxFileBytes)
    {
        store = null;
        // Eight bytes is the smallest valid file, a version and a zero count.
        if (bytes == null || bytes.Length < 8 || bytes.Length > maxFileBytes) return false;
        // A truncated stream ends in EndOfStreamException, which is an IOException, so cut-off
        // input returns false rather than throwing.
        try
        {
            using (BinaryReader br = new BinaryReader(new MemoryStream(bytes)))
            {
                if (br.ReadInt32() != Version) return false;
                int n = br.ReadInt32();
                if (n < 0 || n > MaxBooks) return false;
                ChestClosedStore v = new ChestClosedStore { MaxFileBytes = maxFileBytes };
                for (int i = 0; i < n; i++)
                {
                    Book b = new Book
                    {
                        ChestUser = br.ReadInt64(), ChestObject = br.ReadUInt32(), Epoch = br.ReadInt64(),
                        LostThrough = br.ReadInt64(), Closed = br.ReadInt64()
                    };
                    int m = br.ReadInt32();
                    if (b.ChestUser == 0L || b.ChestObject == 0U || b.Epoch <= 0L || b.LostThrough < 0 || m < 0 || m > MaxEntriesPerBook) return false;
                    for (int j = 0; j < m; j++)
                    {
                        ChestReply r = new ChestReply { Sender = br.ReadInt64(), Id = br.ReadInt64(), Kind = (ReqKind)br.ReadInt32(), Amount = br.ReadInt32() };
                        byte late = br.ReadByte(); int len = br.ReadInt32();
                        // The length is checked against the bytes left, so a lying length fails
                        // before ReadBytes is called.
                        if (late > 1 || len < 0 || len > 1048576 || len > bytes.Length - br.BaseStream.Position) return false;
                        r.Late = late == 1; r.Data = br.ReadBytes(len);
                        // The same rules Close uses to filter, so a decoded store never holds a
                        // reply Close would drop.
                        if (r.Id <= 0L || r.Amount < 0 || !ChestOperationRules.Kind(r.Kind) || (r.Late && r.Amount != 0)) return false;
                        b.Applied.Add(r);
                    }
                    // A repeated key rejects the whole file rather than letting one record
                    // overwrite another.
                    if (v._books.ContainsKey(Tuple.Create(b.ChestUser, b.ChestObject))) return false;
                    v._books[Tuple.Create(b.ChestUser, b.ChestObject)] = b;
                }
                // Trailing bytes make the file invalid too.
                if (br.BaseStream.Position != bytes.Length) return false;
                store = v;
                return true;
            }
        }
        catch (IOException) { return false; }
    }
}

/// <summary>Saves through a temp file and loads the temp file first when it is valid.</summary>
public static class ChestClosedFiles
{
    public static ChestClosedStore Load(string path)
    {
        foreach (string candidate in new[] { path + ".tmp", path })
            if (File.Exists(candidate) && new FileInfo(candidate).Length <= ChestClosedStore.DefaultMaxFileBytes &&
                ChestClosedStore.TryDecode(File.ReadAllBytes(candidate), out ChestClosedStore s)) return s;
        // When neither file exists or decodes, the caller gets an empty store.
        return new ChestClosedStore();
    }

    public static void Save(string path, ChestClosedStore store)
    {
        byte[] bytes = store.Encode();
        // The check runs before anything touches the disk, so a store too large for its own limit
        // throws here and leaves both files as they were.
        if (!ChestClosedStore.TryDecode(bytes, out _, store.MaxFileBytes)) throw new InvalidDataException("Chest closing books failed readback");
        string tmp = path + ".tmp";
        try
        {
            using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            { fs.Write(bytes, 0, bytes.Length); fs.Flush(true); }
            // File.Replace needs an existing destination, so the first save moves the file into
            // place instead.
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
        }
        catch
        {
            // Errors while cleaning up are ignored, so the caller sees the original exception.
            try { File.Delete(tmp); } catch { }
            throw;
        }
    }
}
