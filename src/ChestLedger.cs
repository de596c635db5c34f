/*
 * Serializes a chest's applied replies, spent entries and stamp into a binary layout tagged by a
 * negative format number. When the plain form is between 8192 bytes and 512 KiB, it is replaced by
 * a gzip form, but only if that is smaller. TryRead accepts this layout and three others, told
 * apart by the leading int, and unwraps the gzip form before parsing it. ChestNativeClose splits a
 * stored blob into items and a ledger, then publishes a close in order: save the book, publish the
 * items, finish, and confirm by reading back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace CyriBex.Inventory
{
    /// <summary>
    /// The decoded form of a ledger; TryRead returns an empty one for absent input.
    /// </summary>
    public sealed class ChestLedger
    {
        public int Stamp;
        public List<ChestReply> Applied = new List<ChestReply>();
        public List<ChestSpent> Spent = new List<ChestSpent>();
    }

    public static class ChestLedgerRules
    {
        /// <summary>
        /// The tags are negative so they cannot be mistaken for the non-negative entry count that
        /// begins an untagged layout.
        /// </summary>
        public const int Format = -5;
        const int WithDeadline = -3;
        const int WithSender = -2;
        const int Compressed = -4;
        /// <summary>
        /// Threshold in bytes of the uncompressed output.
        /// </summary>
        const int CompressAt = 8192;

        public static byte[] Write(
            IList<ChestReply> applied,
            IList<ChestSpent> spent,
            int stamp)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(Format);
                w.Write(applied.Count);
                foreach (var r in applied)
                {
                    var data = r.Data as byte[] ?? new byte[0];
                    w.Write(r.Sender);
                    w.Write(r.Id);
                    w.Write((int)r.Kind);
                    w.Write(r.Amount);
                    w.Write(r.Late);
                    w.Write(r.Deadline);
                    w.Write((byte)r.Purpose);
                    w.Write(data.Length);
                    w.Write(data);
                }
                w.Write(spent.Count);
                foreach (var s in spent)
                {
                    w.Write(s.Sender);
                    w.Write(s.Id);
                    w.Write(s.Deadline);
                }
                w.Write(stamp);
                w.Flush();
                // 512 << 10 = 524,288 bytes, the same upper bound TryReadCompressed enforces on
                // the declared raw length.
                if (ms.Length >= CompressAt && ms.Length <= 512 << 10)
                {
                    using (var compressed = new MemoryStream())
                    using (var header = new BinaryWriter(compressed))
                    {
                        header.Write(Compressed);
                        header.Write((int)ms.Length);
                        // leaveOpen keeps the compressed stream usable. Disposing the gzip stream
                        // flushes it before the length is compared. GetBuffer avoids a copy, and
                        // ms.Length limits the read to bytes actually written.
                        using (var gzip = new GZipStream(
                            compressed, CompressionLevel.Fastest, true))
                        { gzip.Write(ms.GetBuffer(), 0, (int)ms.Length); }
                        if (compressed.Length < ms.Length)
                        { return compressed.ToArray(); }
                    }
                }
                return ms.ToArray();
            }
        }

        public static bool TryRead(byte[] bytes, out ChestLedger ledger)
        {
            ledger = new ChestLedger();
            if (bytes == null) { return true; } // absent ledger is benign
            try
            {
                using (var r = new BinaryReader(new MemoryStream(bytes)))
                {
                    var result = new ChestLedger();
                    // A leading -4 selects the gzip form, other negative values are layout tags,
                    // and a non-negative value is the entry count of the untagged layout.
                    int count = r.ReadInt32();
                    if (count == Compressed)
                    { return TryReadCompressed(r, out ledger); }
                    int format = count < 0 ? count : 0;
                    if (format != 0 && format != WithSender &&
                        format != WithDeadline && format != Format) { return false; }
                    bool hasDeadline = format == WithDeadline || format == Format;
                    if (format != 0) { count = r.ReadInt32(); }
                    // Fixed bytes per entry, data excluded; the current layout gives
                    // 8+8+4+4+1+8+1+4 = 38. The count is capped by the bytes left divided by this
                    // size.
                    int entrySize = format == Format ? 8 + 8 + 4 + 4 + 1 + 8 + 1 + 4
                                  : hasDeadline ? 8 + 8 + 4 + 4 + 1 + 8 + 4
                                  : format == WithSender ? 8 + 8 + 4 + 4 + 1 + 4
                                  : 8 + 4 + 4 + 1 + 4;
                    // reject implausible counts from a corrupt file
                    if (count < 0 || count > Left(r) / entrySize) { return false; }
                    for (int i = 0; i < count; i++)
                    {
                        var e = new ChestReply();
                        if (format != 0) { e.Sender = r.ReadInt64(); }
                        e.Id = r.ReadInt64();
                        e.Kind = (ReqKind)r.ReadInt32();
                        e.Amount = r.ReadInt32();
                        e.Late = r.ReadBoolean();
                        if (hasDeadline) { e.Deadline = r.ReadDouble(); }
                        // Layouts without a purpose byte default to 2; values above 7 are
                        // rejected.
                        e.Purpose = format == Format ? r.ReadByte() : (byte)2;
                        if (e.Purpose > 7) { return false; }
                        int n = r.ReadInt32();
                        // bound an individual blob by BOTH its own cap and how
                        // much of the stream actually remains, so a corrupt
                        // length cannot demand an unchecked allocation
                        if (n < 0 || n > 1 << 20 || n > Left(r)) { return false; }
                        e.Data = r.ReadBytes(n);
                        result.Applied.Add(e);
                    }
                    // Only layouts with deadlines carry the spent list and stamp; the others leave
                    // them empty and zero. A spent entry is 24 bytes (8+8+8), and at most 512 are
                    // allowed.
                    if (hasDeadline)
                    {
                        int spent = r.ReadInt32();
                        if (spent < 0 || spent > ChestShareRules.SpentEntries ||
                            spent > Left(r) / 24) { return false; }
                        for (int i = 0; i < spent; i++)
                        {
                            result.Spent.Add(new ChestSpent
                            { Sender = r.ReadInt64(), Id = r.ReadInt64(), Deadline = r.ReadDouble() });
                        }
                        result.Stamp = r.ReadInt32();
                    }
                    ledger = result;
                    return true;
                }
            }
            catch (Exception ex) when (ex is IOException ||
                ex is InvalidDataException || ex is ArgumentException) { return false; }
        }
        /// <summary>
        /// The declared raw length must fall in the range Write compresses. Exactly that many bytes
        /// must decompress, with no early end and no extra data. Only the current or deadline inner
        /// layouts are accepted, and they are parsed again by TryRead; gzip errors surface as
        /// exceptions that TryRead catches.
        /// </summary>
        static bool TryReadCompressed(BinaryReader reader, out ChestLedger ledger)
        {
            ledger = new ChestLedger();
            int raw = reader.ReadInt32();
            if (raw < CompressAt || raw > 512 << 10) { return false; }
            var plain = new byte[raw]; int got = 0;
            using (var gzip = new GZipStream(
                reader.BaseStream, CompressionMode.Decompress, true))
            {
                while (got < raw)
                {
                    int n = gzip.Read(plain, got, raw - got);
                    if (n == 0) { return false; }
                    got += n;
                }
                if (gzip.ReadByte() != -1) { return false; }
            }
            // plain holds at least 8192 bytes, so reading its first four is in range.
            int format = BitConverter.ToInt32(plain, 0);
            if (format == Format || format == WithDeadline)
            { return TryRead(plain, out ledger); }
            return false;
        }
        static long Left(BinaryReader reader)
        { return reader.BaseStream.Length - reader.BaseStream.Position; }
    }

    public sealed class ChestNativeClose
    {
        public byte[] Before { get; private set; }
        public byte[] Items { get; private set; }
        public byte[] Ledger { get; private set; }
        public ChestLedger Book { get; private set; }
        public bool Confirmed { get; private set; }

        /// <summary>
        /// Writes the whole stored blob as the recovery copy and calls markUncertain only if
        /// reading it back gives identical bytes. Any exception, or a mismatch, returns false
        /// without marking.
        /// </summary>
        public bool Hold(Action<byte[]> writeRecovery,
            Func<byte[]> readRecovery, Action markUncertain)
        {
            try
            {
                writeRecovery(Before);
                if (!ChestPublicationRules.Same(Before, readRecovery()))
                { return false; }
                markUncertain();
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Returns null when uncertain, when splitting fails, when the items part is empty, or when
        /// the ledger part is missing or unreadable. Before keeps the whole stored blob, and Items
        /// only the split-out items part.
        /// </summary>
        public static ChestNativeClose Read(byte[] stored, bool uncertain)
        {
            byte[] before, ledger;
            ChestLedger book;
            if (uncertain || !ChestPublicationRules.Split(
                    stored, out before, out ledger) || before == null ||
                before.Length == 0 || ledger == null ||
                !ChestLedgerRules.TryRead(ledger, out book)) { return null; }
            return new ChestNativeClose
            { Before = stored, Items = before, Ledger = ledger, Book = book };
        }

        // The book is saved before publication; only a later read that
        // matches the published items confirms the close.
        public bool Publish(Func<bool> saveBook, Action<byte[]> write,
            Func<byte[]> read, Action finish, Func<bool> verify)
        {
            // Once confirmed, later calls return true without repeating any step.
            if (Confirmed) { return true; }
            try
            {
                if (!saveBook()) { return false; }
                if (ChestPublicationRules.Publish(Before, Items, write, read) !=
                    ChestPublication.Committed) { return false; }
                finish();
                // Stays false unless verify passes and the read-back equals Items, so a later call
                // runs every step again.
                Confirmed = verify() && ChestPublicationRules.Same(
                    Items, read());
            }
            catch (Exception) { return false; }
            return Confirmed;
        }
    }

}
