/*
 * Tests the persisted stores and wire formats of the chest system: the ledger format, the gone,
 * closed and retire stores, custody questions and answers, recovery files and publication. Facts
 * that touch the disk work in a fresh temporary directory and delete it in a finally block.
 * Helpers build put replies and damage encodings by adding a byte or cutting some off, so most
 * formats are checked to round-trip byte for byte and to refuse trailing or truncated input.
 * Stateful stores are driven through ordered calls, and each assert depends on the calls before
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyriBex.Core;
using CyriBex.Inventory;
using Xunit;
using RS = CyriBex.Core.ReceiptState;

public class ChestStoresTests
{
    /// <summary>
    /// A new directory per call keeps tests that run in parallel from sharing files.
    /// </summary>
    static string TempDir() { var d = Path.Combine(Path.GetTempPath(), "cyribex-stores-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
    /// <summary>
    /// Builds a Put reply; only sender, id, amount and data vary.
    /// </summary>
    static ChestReply R(long sender, long id, int amount = 1, byte[] data = null) => new ChestReply { Sender = sender, Id = id, Kind = ReqKind.Put, Amount = amount, Data = data };
    /// <summary>
    /// A commit token; retire queries ask about 70 to match it and 71 to miss it.
    /// </summary>
    static readonly KeyValuePair<long, long> Tok = new KeyValuePair<long, long>(7, 70);
    /// <summary>
    /// Appends one zero byte to test that trailing data is refused.
    /// </summary>
    static byte[] Plus0(byte[] b) => b.Concat(new byte[] { 0 }).ToArray();
    /// <summary>
    /// Drops the last n bytes to test truncation.
    /// </summary>
    static byte[] Cut(byte[] b, int n = 1) => b.Take(b.Length - n).ToArray();
    /// <summary>
    /// n Put replies from sender 5 with consecutive ids starting at from.
    /// </summary>
    static IEnumerable<ChestReply> Many(int from, int n) => Enumerable.Range(from, n).Select(i => R(5, i));

    [Fact]
    public void LedgerRoundTripsEveryFieldCompressesOnlyWhenItHelpsAndRefusesCorruptInput()
    {
        // One reply with every field set and one spent entry, written with stamp 77.
        var applied = new List<ChestReply> { new ChestReply { Sender = 5, Id = 9, Kind = ReqKind.Put, Amount = 3, Deadline = 12.5, Purpose = 4, Data = new byte[] { 1, 2 } } };
        var spent = new List<ChestSpent> { new ChestSpent { Sender = 5, Id = 8, Deadline = 3.5 } }; var small = ChestLedgerRules.Write(applied, spent, 77);
        Assert.True(ChestLedgerRules.TryRead(small, out var l)); var a = l.Applied.Single();
        // Each field reads back, and Late stays false.
        Assert.Equal((5L, 9L, ReqKind.Put, 3, false, 12.5, 4), (a.Sender, a.Id, a.Kind, a.Amount, a.Late, a.Deadline, a.Purpose));
        Assert.Equal(new byte[] { 1, 2 }, (byte[])a.Data); Assert.Equal((5L, 8L, 3.5, 77), (l.Spent[0].Sender, l.Spent[0].Id, l.Spent[0].Deadline, l.Stamp));
        // Null reads as an empty ledger rather than failing.
        Assert.True(ChestLedgerRules.TryRead(null, out l) && l.Applied.Count == 0);
        // 300 replies with 64 zero bytes each compress well.
        var zeros = Enumerable.Range(1, 300).Select(i => R(5, i, 1, new byte[64])).ToList(); var big = ChestLedgerRules.Write(zeros, spent, 4);
        // A compressed write starts with the int -4 and still reads back in full.
        Assert.Equal(-4, BitConverter.ToInt32(big, 0)); Assert.True(ChestLedgerRules.TryRead(big, out l));
        Assert.Equal(300, l.Applied.Count); Assert.Equal(64, ((byte[])l.Applied[299].Data).Length); Assert.Equal(4, l.Stamp); var rnd = new Random(1);
        var noise = new byte[9000]; rnd.NextBytes(noise);
        // Random bytes do not shrink, so the plain layout is kept and starts with Format.
        var plain = ChestLedgerRules.Write(new[] { R(5, 1, 1, noise) }, spent, 4); // gzip would not be smaller
        Assert.Equal(ChestLedgerRules.Format, BitConverter.ToInt32(plain, 0)); Assert.True(ChestLedgerRules.TryRead(plain, out l));
        Assert.Equal(noise, (byte[])l.Applied.Single().Data);
        // The untagged layout has no sender, deadline or purpose: purpose defaults to 2.
        var legacy = new MemoryStream(); var w = new BinaryWriter(legacy);
        // Writes a count of 1, id 9, kind Put, amount 2, a false flag and a final 0.
        w.Write(1); w.Write(9L); w.Write((int)ReqKind.Put); w.Write(2); w.Write(false); w.Write(0); w.Flush();
        Assert.True(ChestLedgerRules.TryRead(legacy.ToArray(), out l));
        // Sender and stamp read as 0 in the untagged layout.
        Assert.Equal((0L, 9L, 2, 2, 0), (l.Applied[0].Sender, l.Applied[0].Id, l.Applied[0].Amount, l.Applied[0].Purpose, l.Stamp));
        // Copies the source and overwrites bytes at one offset so each case damages a single spot.
        byte[] Patch(byte[] src, int at, params byte[] b) { var c = (byte[])src.Clone(); b.CopyTo(c, at); return c; }
        // An unknown header, an overlong count at offset 4, a purpose byte of 8 and truncated
        // input all refuse the ledger.
        Assert.False(ChestLedgerRules.TryRead(Patch(small, 0, BitConverter.GetBytes(-9)), out _));
        Assert.False(ChestLedgerRules.TryRead(Patch(small, 4, BitConverter.GetBytes(1000)), out _));
        Assert.False(ChestLedgerRules.TryRead(Patch(small, 41, 8), out _)); // purpose above 7
        Assert.False(ChestLedgerRules.TryRead(Cut(small), out _)); Assert.False(ChestLedgerRules.TryRead(Cut(big, 10), out _));
        Assert.False(ChestLedgerRules.TryRead(Patch(big, 4, BitConverter.GetBytes(100)), out _)); // raw length below the compress range
    }

    [Fact]
    public void GoneStoreMergesOncePerSenderAndIdAcksOnlyThePlayersIdsAndExpiresAndPurgesAtTheBounds()
    {
        // A null reply and one with sender 0 are skipped when merging.
        var s = new ChestGoneStore(); Assert.True(s.Add(1, 2, new[] { R(5, 1), R(6, 1), R(0, 3), null }, 1000));
        // Repeats of the same sender and id merge into one entry, so sender 5 has ids 1 and 2.
        Assert.True(s.Add(1, 2, new[] { R(5, 1), R(5, 2), R(5, 2) }, 1000)); Assert.Equal(new long[] { 1, 2 }, s.Query(1, 2, 5).Select(r => r.Id));
        // Three entries remain: (5,1), (6,1) and (5,2). Acks count only ids the player holds, so
        // id 9 adds nothing.
        Assert.Equal(3, s.Entries); Assert.Equal(1, s.Ack(1, 2, 5, new long[] { 1, 9 })); Assert.Equal(1, s.Ack(1, 2, 6, new long[] { 1 }));
        // A known record that is now empty gives an empty list; an unknown record gives null.
        Assert.Empty(s.Query(1, 2, 6)); Assert.Null(s.Query(1, 3, 6)); Assert.False(s.IsPartial(1, 2));
        // At exactly the TTL nothing expires.
        Assert.True(s.Add(1, 4, new[] { R(5, 1) }, 1000)); Assert.Equal(0, s.Expire(1000 + ChestGoneStore.TtlSeconds));
        // One second later both records go and the predicate marks chest 4 as still alive.
        Assert.Equal(2, s.Expire(1000 + ChestGoneStore.TtlSeconds + 1, (u, o) => o == 4)); Assert.Equal(0, s.Count);
        Assert.False(s.IsPartial(1, 2)); // its chest is gone: nothing more can arrive
        Assert.True(s.IsPartial(1, 4));  // its chest may live: tombstoned
        // Expiring with a predicate that keeps nothing alive clears the tombstone as well.
        s.Expire(0, (u, o) => false); Assert.False(s.IsPartial(1, 4)); var p = new ChestGoneStore(); p.Add(1, 2, new[] { R(5, 1) }, 1000);
        // At 1300 nothing is purged, and a null predicate purges nothing; at 1301 the record goes
        // but stays partial.
        Assert.Equal(0, p.Purge(1300, (u, o) => true)); Assert.Equal(0, p.Purge(1301, null)); Assert.Equal(1, p.Purge(1301, (u, o) => true));
        Assert.True(p.IsPartial(1, 2));
    }

    [Fact]
    public void GoneStoreRefusesPastItsLimitsWithATombstoneThenUncertaintyAndScopesItBack()
    {
        // One entry over the per-record cap refuses the whole add and stores nothing.
        var s = new ChestGoneStore(); Assert.False(s.Add(1, 2, Many(1, ChestGoneStore.MaxEntriesPerRecord + 1), 0));
        // The refused record is tombstoned but the store is not uncertain.
        Assert.Equal(0, s.Count); Assert.True(s.IsPartial(1, 2)); Assert.False(s.Uncertain); Assert.True(s.Add(1, 3, Many(1, 4000), 0));
        // 4000 plus 96 entries fill the record to MaxEntriesPerRecord exactly and still count as
        // complete.
        Assert.True(s.Add(1, 3, Many(4001, 96), 0)); Assert.False(s.IsPartial(1, 3));
        // Two more are refused, the record keeps its full entries and becomes partial.
        Assert.False(s.Add(1, 3, new[] { R(5, 5000), R(5, 5001) }, 0)); Assert.Equal(ChestGoneStore.MaxEntriesPerRecord, s.Query(1, 3, 5).Count); Assert.True(s.IsPartial(1, 3));
        // Fills every record slot; record 7 is the only one stamped at time 0.
        var full = new ChestGoneStore(); for (uint o = 1; o <= ChestGoneStore.MaxRecords; o++) full.Add(1, o, new[] { R(5, 1) }, o == 7 ? 0 : 1000);
        // A new record at 301 evicts record 7, which the predicate reports as alive, so the count
        // stays at MaxRecords.
        Assert.True(full.Add(2, 1, new[] { R(5, 1) }, 301, (u, o) => o == 7)); Assert.Equal(ChestGoneStore.MaxRecords, full.Count);
        // The evicted record is gone but partial, and the file budget here is 13 + 12 bytes.
        Assert.Null(full.Query(1, 7, 5)); Assert.True(full.IsPartial(1, 7)); var tiny = new ChestGoneStore { MaxFileBytes = 13 + 12 };
        // The first add over the byte budget only tombstones that record.
        Assert.False(tiny.Add(1, 2, new[] { R(5, 1) }, 0)); Assert.True(tiny.IsPartial(1, 2)); Assert.False(tiny.Uncertain);
        // A second refusal makes the store uncertain, so even the unknown (9,9) reads as partial.
        Assert.False(tiny.Add(1, 3, new[] { R(5, 1) }, 0)); Assert.True(tiny.Uncertain); Assert.True(tiny.IsPartial(9, 9));
        // Scoping to (1,3) clears the store-wide uncertainty and leaves only that record partial,
        // dropping the tombstone for (1,2).
        Assert.True(tiny.ScopeUncertainty(new[] { Tuple.Create(1L, 3u) })); Assert.False(tiny.Uncertain);
        Assert.True(tiny.IsPartial(1, 3)); Assert.False(tiny.IsPartial(1, 2)); Assert.False(tiny.IsPartial(9, 9));
        // Scoping to a record it does not hold fails.
        Assert.False(tiny.ScopeUncertainty(new[] { Tuple.Create(1L, 4u) }));
    }

    [Fact]
    public void GoneStoreEncodingRoundTripsKeepsLossMarksAndRefusesCorruptOrOlderTrust()
    {
        var s = new ChestGoneStore(); s.Add(1, 2, new[] { R(5, 1, 2, new byte[] { 3, 4 }), R(6, 2) }, 100);
        // One complete record, one added with complete false and one over the cap.
        s.Add(1, 3, new[] { R(5, 1) }, 100, null, complete: false); s.Add(1, 4, Many(1, ChestGoneStore.MaxEntriesPerRecord + 1), 100); var bytes = s.Encode();
        // Decoding and encoding again gives the same bytes.
        Assert.True(ChestGoneStore.TryDecode(bytes, out var d)); Assert.Equal(bytes, d.Encode());
        Assert.Equal(new byte[] { 3, 4 }, (byte[])d.Query(1, 2, 5).Single().Data);
        // Only the record added complete with room to spare reads as not partial.
        Assert.Equal((false, true, true), (d.IsPartial(1, 2), d.IsPartial(1, 3), d.IsPartial(1, 4)));
        // Cutting 17 bytes and writing version 2 in the header still decodes.
        var v2 = Cut(bytes, 17); BitConverter.GetBytes(2).CopyTo(v2, 0); Assert.True(ChestGoneStore.TryDecode(v2, out d));
        Assert.True(d.IsPartial(1, 2)); // a version 2 marker is not trusted
        // A trailing byte, truncation, a size limit one byte too small and version 4 are refused.
        Assert.False(ChestGoneStore.TryDecode(Plus0(bytes), out _)); Assert.False(ChestGoneStore.TryDecode(Cut(bytes), out _));
        Assert.False(ChestGoneStore.TryDecode(bytes, out _, bytes.Length - 1)); var v4 = (byte[])bytes.Clone(); BitConverter.GetBytes(4).CopyTo(v4, 0);
        // A ledger keeps reply order and data; a trailing byte or an id of 0 refuses it.
        Assert.False(ChestGoneStore.TryDecode(v4, out _)); var ledger = ChestGoneStore.EncodeLedger(new[] { R(5, 1), R(6, 2, 0, new byte[] { 9 }) });
        Assert.True(ChestGoneStore.TryDecodeLedger(ledger, out var entries)); Assert.Equal(new long[] { 5, 6 }, entries.Select(e => e.Sender));
        Assert.False(ChestGoneStore.TryDecodeLedger(Plus0(ledger), out _));
        Assert.False(ChestGoneStore.TryDecodeLedger(ChestGoneStore.EncodeLedger(new[] { R(5, 0) }), out _));
    }

    [Fact]
    public void GoneFilesDistrustAnUnfinishedSaveAndQuarantineACorruptCopyUntilTheNextSave()
    {
        var dir = TempDir();
        try
        {
            // A path with no file loads empty and not uncertain.
            var path = Path.Combine(dir, "gone.bin"); var empty = ChestGoneFiles.Load(path); Assert.Equal((0, false), (empty.Count, empty.Uncertain));
            // A finished save leaves no dirty marker.
            var s = new ChestGoneStore(); s.Add(1, 2, new[] { R(5, 1) }, 0); ChestGoneFiles.Save(path, s); Assert.False(File.Exists(path + ".dirty"));
            var loaded = ChestGoneFiles.Load(path); Assert.Equal((1, false, true), (loaded.Count, loaded.Uncertain, loaded.IsPartial(1, 2)));
            // Begin marks a save as started, so loading is uncertain until Save finishes.
            ChestGoneFiles.Begin(path); Assert.True(ChestGoneFiles.Load(path).Uncertain); ChestGoneFiles.Save(path, s);
            // Writes an unreadable temp file newer than the main file.
            Assert.False(ChestGoneFiles.Load(path).Uncertain); File.WriteAllBytes(path + ".tmp", new byte[] { 1, 2, 3 });
            File.SetLastWriteTimeUtc(path + ".tmp", DateTime.UtcNow.AddMinutes(1)); loaded = ChestGoneFiles.Load(path);
            // The main copy still loads, but the store is uncertain and the bad temp is removed.
            Assert.Equal((1, true), (loaded.Count, loaded.Uncertain)); Assert.False(File.Exists(path + ".tmp"));
            Assert.True(ChestGoneFiles.Load(path).Uncertain); // the quarantined copy is still unconfirmed
            // The next finished save clears the uncertainty.
            ChestGoneFiles.Save(path, s); Assert.False(ChestGoneFiles.Load(path).Uncertain); var two = new ChestGoneStore();
            // A readable newer temp holding two records.
            two.Add(1, 2, new[] { R(5, 1) }, 0); two.Add(1, 3, new[] { R(5, 1) }, 0); File.WriteAllBytes(path + ".tmp", two.Encode());
            File.SetLastWriteTimeUtc(path + ".tmp", DateTime.UtcNow.AddMinutes(1));
            Assert.Equal(2, ChestGoneFiles.Load(path).Count); // the fresher complete temp wins
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void ClosedBooksKeepTheNewestEpochCarryOverOnOversizeTrimByAgeAndSizeAndRoundTrip()
    {
        // The close keeps ids 1 and 2, skipping the null, an id of 0, a negative amount and a late
        // reply.
        var c = new ChestClosedStore(); c.Close(1, 2, 5, 0, new[] { R(5, 1), R(6, 2), null, R(5, 0), R(5, 3, -1), new ChestReply { Sender = 5, Id = 4, Kind = ReqKind.Put, Amount = 1, Late = true } }, 100);
        // A close with the older epoch 4 changes nothing.
        Assert.Equal(new long[] { 1, 2 }, c.Find(1, 2).Applied.Select(r => r.Id)); c.Close(1, 2, 4, 0, new[] { R(5, 9) }, 100);
        Assert.Equal(new long[] { 1, 2 }, c.Find(1, 2).Applied.Select(r => r.Id)); c.Close(1, 2, 5, 3, new[] { R(5, 7) }, 200);
        // Epoch 6 brings 4097 replies, too many to keep, so the epoch 5 book is carried over.
        c.Close(1, 2, 6, 0, Many(1, 4097), 300); var b = c.Find(1, 2);
        // The result is epoch 6, lost through 5, holding only id 7; settling under epoch 6 removes
        // nothing, under 5 removes id 7.
        Assert.Equal((6L, 5L, 7L), (b.Epoch, b.LostThrough, b.Applied.Single().Id)); Assert.Equal(0, c.Settle(1, 2, 6, new long[] { 7 }));
        // A zero user and a zero epoch are ignored, so one book remains.
        Assert.Equal(1, c.Settle(1, 2, 5, new long[] { 7 })); c.Close(0, 2, 1, 0, null, 300); c.Close(1, 3, 0, 0, null, 300); Assert.Equal(1, c.Count);
        // A book closed exactly TTL seconds after 300 does not trim the old one, giving two.
        c.Close(1, 9, 1, 0, new[] { R(5, 1, 1, new byte[] { 8 }) }, 300 + ChestClosedStore.TtlSeconds); Assert.Equal(2, c.Count); var bytes = c.Encode();
        Assert.True(ChestClosedStore.TryDecode(bytes, out var d)); Assert.Equal(bytes, d.Encode());
        Assert.False(ChestClosedStore.TryDecode(Plus0(bytes), out _)); Assert.False(ChestClosedStore.TryDecode(Cut(bytes), out _));
        // One second past the TTL the book from 300 is trimmed.
        Assert.Equal(1, c.Trim(301 + ChestClosedStore.TtlSeconds)); Assert.Null(c.Find(1, 2));
        // The byte budget fits two books; closing a third drops the oldest, stamped 5.
        var small = new ChestClosedStore { MaxFileBytes = 8 + 2 * (40 + 29) }; small.Close(1, 1, 1, 0, new[] { R(5, 1) }, 10);
        small.Close(1, 2, 1, 0, new[] { R(5, 1) }, 5); small.Close(1, 3, 1, 0, new[] { R(5, 1) }, 20);
        Assert.Equal((2, true, false), (small.Count, small.Find(1, 1) != null, small.Find(1, 2) != null));
    }

    [Fact]
    public void CustodyAskAndAnswerRoundTripAndOneBadItemRefusesTheBatch()
    {
        var q = new ChestCustodyQuestion { ChestUser = 1, ChestObject = 2, Id = 3, Kind = ReqKind.Put, Epoch = 4, Deadline = 5.5 };
        // A null question is skipped.
        Assert.True(ChestCustodyRules.TryAsk(ChestCustodyRules.Ask(new[] { q, null }), out var qs)); var r = qs.Single();
        Assert.Equal((1L, 2u, 3L, ReqKind.Put, 4L, 5.5), (r.ChestUser, r.ChestObject, r.Id, r.Kind, r.Epoch, r.Deadline));
        // 600 questions are cut to MaxQuestions.
        Assert.True(ChestCustodyRules.TryAsk(ChestCustodyRules.Ask(Enumerable.Repeat(q, 600)), out qs));
        // A batch of only nulls gives null rather than an empty encoding.
        Assert.Equal(ChestCustodyRules.MaxQuestions, qs.Count); Assert.Null(ChestCustodyRules.Ask(new ChestCustodyQuestion[] { null }));
        ChestCustodyQuestion With(Action<ChestCustodyQuestion> f) { var c = new ChestCustodyQuestion { ChestUser = 1, ChestObject = 2, Id = 3, Kind = ReqKind.Put, Epoch = 4 }; f(c); return c; }
        // A zero id, negative epoch, Open kind, NaN deadline or zero chest object refuses the
        // whole batch with its good question.
        foreach (var bad in new[] { With(x => x.Id = 0), With(x => x.Epoch = -1), With(x => x.Kind = ReqKind.Open), With(x => x.Deadline = double.NaN), With(x => x.ChestObject = 0) })
            Assert.False(ChestCustodyRules.TryAsk(ChestCustodyRules.Ask(new[] { q, bad }), out _));
        // A trailing byte refuses the batch.
        Assert.False(ChestCustodyRules.TryAsk(Plus0(ChestCustodyRules.Ask(new[] { q })), out _));
        // Nulls are skipped; the second reply is a late, closed Fit.
        var answer = ChestCustodyRules.Answer(new[] { R(0, 3, 2, new byte[] { 1 }), null, new ChestReply { Id = 4, Kind = ReqKind.Fit, Late = true, Closed = true } });
        Assert.True(ChestCustodyRules.TryAnswer(answer, 9, out var outs));
        // Each outcome takes sender 9 from the call, and the closed reply reads as amount 0.
        Assert.Equal(new[] { (3L, 9L, 2, false), (4L, 9L, 0, true) }, outs.Select(o => (o.Id, o.Sender, o.Amount, o.Closed)));
        Assert.Equal(new byte[] { 1 }, (byte[])outs[0].Data); Assert.Null(ChestCustodyRules.Answer(new ChestReply[0]));
        // A reply that would cross the size bound is skipped, a later small one still goes.
        Assert.True(ChestCustodyRules.TryAnswer(ChestCustodyRules.Answer(new[] { R(0, 1, 1, new byte[1048500]), R(0, 2) }), 9, out outs));
        // A duplicate id refuses the answer.
        Assert.Equal(2L, outs.Single().Id); Assert.False(ChestCustodyRules.TryAnswer(ChestCustodyRules.Answer(new[] { R(0, 3), R(0, 3) }), 9, out _));
        // A closed Put without Late is refused, and so is a late Put with an amount.
        Assert.False(ChestCustodyRules.TryAnswer(ChestCustodyRules.Answer(new[] { new ChestReply { Id = 3, Kind = ReqKind.Put, Closed = true } }), 9, out _));
        Assert.False(ChestCustodyRules.TryAnswer(ChestCustodyRules.Answer(new[] { new ChestReply { Id = 3, Kind = ReqKind.Put, Late = true, Amount = 1 } }), 9, out _));
        Assert.False(ChestCustodyRules.TryAnswer(Plus0(answer), 9, out _));
    }

    [Fact]
    public void CustodyOutcomeCopiesTheHeldReplyProvesAbsenceOnlyWhenSafeAndAcceptSettlesOnce()
    {
        var q = new ChestCustodyQuestion { ChestUser = 1, ChestObject = 2, Id = 3, Kind = ReqKind.Put, Epoch = 4, Deadline = 10 };
        // Replies from sender 9 for id 3 are picked, and the later one with amount 2 is held.
        var applied = new[] { R(8, 3, 1), R(9, 3, 1), R(9, 3, 2), R(9, 4, 1) }; var held = ChestCustodyRules.Outcome(q, 9, applied, 4, 0, true, 0);
        // The held reply is a copy, not the stored instance.
        Assert.Equal((3L, 9L, 2, false), (held.Id, held.Sender, held.Amount, held.Late)); Assert.NotSame(applied[2], held);
        // Sender 0 gets no outcome.
        Assert.Null(ChestCustodyRules.Outcome(q, 0, applied, 4, 0, true, 0));
        Assert.Null(ChestCustodyRules.Outcome(q, 7, applied, 4, 0, true, 9));   // before the deadline, epoch still open
        var absent = ChestCustodyRules.Outcome(q, 7, applied, 4, 0, true, 11);
        // A proven absence is a late, closed reply of amount 0 for the asking sender.
        Assert.Equal((3L, 7L, 0, true, true), (absent.Id, absent.Sender, absent.Amount, absent.Late, absent.Closed));
        Assert.NotNull(ChestCustodyRules.Outcome(q, 7, applied, 5, 0, false, 0)); // epoch closed
        Assert.Null(ChestCustodyRules.Outcome(q, 7, applied, 4, 0, false, 11));   // deadline ignored when not standing
        // A reply from sender 0 proves nothing, and a lostThrough of 4 blocks the absence proof.
        Assert.Null(ChestCustodyRules.Outcome(q, 7, new[] { R(0, 3) }, 5, 0, true, 11)); Assert.Null(ChestCustodyRules.Outcome(q, 7, applied, 5, 4, true, 11));
        // A pending put of 2 for id 3.
        var pending = new ChestPending<int>(); pending.Add(3, ReqKind.Put, 2, 0, 0, 0); Assert.False(ChestCustodyRules.Accept(pending, R(9, 3, 1), e => false));
        Assert.False(ChestCustodyRules.Accept(pending, R(9, 4, 1), e => true));
        // A wrong id, more than the pending 2 or null is refused.
        Assert.False(ChestCustodyRules.Accept(pending, R(9, 3, 3), e => true)); Assert.False(ChestCustodyRules.Accept(pending, null, e => true));
        // A matching reply settles once; a second one is refused.
        Assert.True(ChestCustodyRules.Accept(pending, R(9, 3, 1), e => true)); Assert.False(ChestCustodyRules.Accept(pending, R(9, 3, 2), e => true));
        // The first accepted outcome is kept.
        Assert.Equal(1, pending.Find(3).Outcome.Amount);
        // A question is due at 12 but not at 11.9; a zero due time or the first flag set blocks
        // it.
        Assert.True(ChestCustodyRules.AskDue(false, true, true, 12, 12)); Assert.False(ChestCustodyRules.AskDue(false, true, true, 11.9, 12));
        Assert.False(ChestCustodyRules.AskDue(false, true, true, 50, 0)); Assert.False(ChestCustodyRules.AskDue(true, true, true, 50, 12));
    }

    [Fact]
    public void RetireAnswersFollowCommitTokensPartialityAndLiveTracking()
    {
        // A destroyed chest with one commit token.
        var r = new ChestRetireRules(); r.Destroyed(1, 2, new[] { Tok }, true);
        r.Destroyed(1, 3, null, true);               // certain empty: needs no record
        r.Destroyed(1, 4, null, false);              // unreadable: partial record
        // Three records: the tokened chest, the partial one and the lost-through one.
        r.Destroyed(1, 8, null, true, lostThrough: 40); Assert.Equal(3, r.Count); r.Destroyed(1, 6, new[] { Tok }, true);
        // Tracking chest 6 before any save withdraws its record, so the count stays 3.
        r.Track(1, 6, new[] { Tok }, true);          // seen again before any save: withdrawn
        // Before any commit the tokened chest answers Pending; Prepare stamps for save 10, and the
        // predicate reports chests 5 and 6 alive.
        Assert.Equal(3, r.Count); r.Track(1, 5, new[] { Tok }, true); Assert.Equal(RS.Pending, r.Query(1, 2, 7, 70)); r.Prepare(10, (u, o) => o == 5 || o == 6);
        Assert.Equal(RS.Pending, r.Query(1, 2, 7, 70)); // stamped but not committed
        // Commit accepts only the prepared save, and only once.
        Assert.Equal(RS.Pending, r.Gone(1, 2)); Assert.False(r.Commit(0)); Assert.True(r.Commit(10)); Assert.False(r.Commit(10));
        // After commit the matching token is Vacuous and another token is Applied.
        Assert.Equal(RS.Vacuous, r.Query(1, 2, 7, 70)); Assert.Equal(RS.Applied, r.Query(1, 2, 7, 71));
        // A certain empty chest answers Applied; a partial one answers Retry for tokens and
        // Vacuous for Gone.
        Assert.Equal(RS.Applied, r.Query(1, 3, 7, 70)); Assert.Equal(RS.Retry, r.Query(1, 4, 7, 71));
        // Live chests stay Pending.
        Assert.Equal(RS.Vacuous, r.Gone(1, 4)); Assert.Equal(RS.Pending, r.Query(1, 5, 7, 71));
        // Up to lostThrough 40 the answer is Retry; from 41 it is Applied.
        Assert.Equal(RS.Pending, r.Query(1, 6, 7, 71)); Assert.Equal(RS.Retry, r.Query(1, 8, 7, 71, 40)); Assert.Equal(RS.Applied, r.Query(1, 8, 7, 71, 41));
        // The live (1, 5) is retired by the next covering save; a stamped record keeps its stamp.
        r.Destroyed(1, 2, new KeyValuePair<long, long>[0], true); r.Prepare(11, (u, o) => o == 6);
        // Chest 5 stays Pending until save 11 commits.
        Assert.Equal(RS.Vacuous, r.Query(1, 2, 7, 70)); Assert.Equal(RS.Pending, r.Query(1, 5, 7, 70)); r.Commit(11);
        Assert.Equal(RS.Vacuous, r.Query(1, 5, 7, 70));
    }

    [Fact]
    public void RetireLoadDropsUnsavedStampsFlagsLostProofAndDistrustsDamagedFiles()
    {
        // Chest 2 is committed in save 5; chest 3 is only prepared for save 6.
        var r = new ChestRetireRules(); r.Destroyed(1, 2, new[] { Tok }, true); r.Prepare(5, (u, o) => false); r.Commit(5);
        r.Destroyed(1, 3, new[] { Tok }, true); var bytes6 = r.Prepare(6, (u, o) => false);
        Assert.True(ChestRetireRules.TryDecode(bytes6, out var same)); Assert.Equal(bytes6, same.Encode());
        Assert.False(ChestRetireRules.TryDecode(Plus0(bytes6), out _)); Assert.False(ChestRetireRules.TryDecode(Cut(bytes6), out _));
        // Loading with save 6 as the last one keeps both records and reports a change.
        var l = ChestRetireRules.Load(bytes6, 6, out var changed);
        Assert.Equal((2, true, false, 6u), (l.Count, changed, l.Uncertain, l.Committed)); Assert.Equal(RS.Vacuous, l.Query(1, 3, 7, 70));
        // Loading its own output again changes nothing.
        var again = ChestRetireRules.Load(l.Encode(), 6, out changed); Assert.False(changed); Assert.Equal(2, again.Count);
        // With save 5 as the last one, the uncommitted stamp for save 6 is dropped and nothing is
        // restored.
        l = ChestRetireRules.Load(bytes6, 5, out changed); Assert.Equal((1, true, (uint?)null), (l.Count, changed, l.RestoredFrom)); r.Commit(6);
        var committed6 = r.Encode(); l = ChestRetireRules.Load(committed6, 5, out changed);
        // A file committed at 6, loaded at 5, restores from 6 and gets a new generation.
        Assert.Equal((1, (uint?)6u), (l.Count, l.RestoredFrom)); Assert.NotEqual(0L, l.Generation);
        l = ChestRetireRules.Load(committed6, 7, out changed); // the file missed a later save
        // Loading at 7 makes the store uncertain, so unknown chests answer Retry and Pending.
        Assert.True(l.Uncertain); Assert.Equal(RS.Retry, l.Query(1, 9, 7, 70)); Assert.Equal(RS.Pending, l.Gone(1, 9));
        l = ChestRetireRules.Load(null, 3, out changed);
        // No file at all is a clean start: changed, not uncertain, empty, so unknown chests answer
        // Applied.
        Assert.Equal((true, false, 0), (changed, l.Uncertain, l.Count)); Assert.Equal(RS.Applied, l.Query(1, 9, 7, 70));
        // Damaged bytes are changed and uncertain.
        l = ChestRetireRules.Load(new byte[] { 1, 2, 3 }, 3, out changed); Assert.True(changed && l.Uncertain);
    }

    [Fact]
    public void RecoveryFilesAreCappedOldestFirstAndRetireReadsRetryABoundedNumberOfTimes()
    {
        var dir = TempDir();
        try
        {
            // A fixed clock makes the file ages predictable.
            var now = new DateTime(2026, 1, 31, 0, 0, 0, DateTimeKind.Utc);
            for (int i = 0; i < ChestRecoveryFiles.MaxFiles; i++) // oldest first: Name(1, 1) is the oldest
            { var f = Path.Combine(dir, ChestRecoveryFiles.Name(i + 1, 1)); File.WriteAllBytes(f, new byte[] { 1 }); File.SetLastWriteTimeUtc(f, now.AddMinutes(-100 + i)); }
            // A stray temp file.
            File.WriteAllBytes(Path.Combine(dir, "leftover.bin.tmp"), new byte[] { 1 });
            // Data over MaxBytes is refused.
            Assert.False(ChestRecoveryFiles.Keep(dir, ChestRecoveryFiles.Name(500, 1), new byte[ChestRecoveryFiles.MaxBytes + 1], now));
            // Keeping a new file at the cap evicts the oldest and removes the stray temp.
            Assert.True(ChestRecoveryFiles.Keep(dir, ChestRecoveryFiles.Name(500, 1), new byte[] { 2 }, now));
            Assert.Equal(ChestRecoveryFiles.MaxFiles, ChestRecoveryFiles.Count(dir));
            Assert.False(File.Exists(Path.Combine(dir, ChestRecoveryFiles.Name(1, 1))));
            Assert.True(File.Exists(Path.Combine(dir, ChestRecoveryFiles.Name(2, 1)))); Assert.False(File.Exists(Path.Combine(dir, "leftover.bin.tmp")));
            // Reading a directory as a file throws after three delays.
            int delays = 0; Assert.ThrowsAny<Exception>(() => ChestRetireFiles.Read(dir, () => delays++)); Assert.Equal(3, delays);
            // A path that does not exist gives null with no retry.
            Assert.Null(ChestRetireFiles.Read(Path.Combine(dir, "none", "x.bin"), () => delays++));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void PublicationConfirmsOnlyOnReadBackAndFailedCustodyRestoresWhatWasRemoved()
    {
        // Reading back the unchanged bytes reports Unchanged.
        var attempt = new ChestSaveAttempt(new byte[] { 1 }); Assert.Equal(ChestPublication.Unchanged, attempt.Finish(() => new byte[] { 1 }));
        var proposed = attempt.Writing(new byte[] { 2 }, new byte[] { 3 });
        // A read-back equal to the proposal commits; different bytes or a failed read are
        // uncertain.
        Assert.Equal(ChestPublication.Committed, attempt.Finish(() => (byte[])proposed.Clone()));
        Assert.Equal(ChestPublication.Uncertain, attempt.Finish(() => new byte[] { 9 }));
        Assert.Equal(ChestPublication.Uncertain, attempt.Finish(() => throw new IOException())); var items = new byte[] { 1, 2 };
        // Joins the items with a ledger stamped 3.
        var ledger = ChestLedgerRules.Write(new[] { R(5, 1) }, new ChestSpent[0], 3); var stored = ChestPublicationRules.Join(items, ledger);
        // The flag set, items without a ledger, empty items or a bad ledger header all give no
        // close.
        Assert.Null(ChestNativeClose.Read(stored, true)); Assert.Null(ChestNativeClose.Read(items, false));
        Assert.Null(ChestNativeClose.Read(ChestPublicationRules.Join(new byte[0], ledger), false));
        Assert.Null(ChestNativeClose.Read(ChestPublicationRules.Join(items, BitConverter.GetBytes(-9)), false));
        var close = ChestNativeClose.Read(stored, false); Assert.Equal(3, close.Book.Stamp); byte[] world = stored; int writes = 0, finished = 0;
        // With the first check false nothing is written.
        Assert.False(close.Publish(() => false, b => writes++, () => world, () => finished++, () => true)); Assert.Equal(0, writes);
        // The write happens, but the last check fails, so the close finishes once and is not
        // confirmed.
        Assert.False(close.Publish(() => true, b => world = b, () => world, () => finished++, () => false));
        Assert.Equal(1, finished); Assert.False(close.Confirmed);
        // A confirmed publish succeeds again without finishing twice and leaves only the items in
        // the world.
        Assert.True(close.Publish(() => true, b => world = b, () => world, () => finished++, () => true));
        Assert.True(close.Publish(() => true, b => world = b, () => world, () => finished++, () => true));
        Assert.Equal(2, finished); Assert.Equal(items, world); byte[] copy = null; bool marked = false;
        // A copy that reads back different is not held or marked.
        Assert.False(close.Hold(b => copy = b, () => new byte[] { 0 }, () => marked = true)); Assert.False(marked);
        // The held copy matches the stored bytes.
        Assert.True(close.Hold(b => copy = b, () => copy, () => marked = true)); Assert.True(marked); Assert.Equal(stored, copy); int units = 10, restored = 0;
        // Count 10 goes down by 3 and the check passes, so 3 are removed with no failure.
        Assert.Equal(3, ChestCustody.Remove(5, () => units, () => units -= 3, n => true, n => restored += n, out var failure)); Assert.Null(failure);
        // A failed check removes nothing and restores the 3.
        Assert.Equal(0, ChestCustody.Remove(5, () => units, () => units -= 3, n => false, n => restored += n, out failure)); Assert.Equal(3, restored);
        // Removal takes 2 then throws, and the check throws too.
        Assert.Equal(0, ChestCustody.Remove(5, () => units, () => { units -= 2; throw new InvalidOperationException(); },
            n => throw new IOException(), n => restored += n, out failure));
        // The 2 are restored, and the removal's exception, not the IOException, is reported.
        Assert.Equal(5, restored); Assert.IsType<InvalidOperationException>(failure);
    }
}
