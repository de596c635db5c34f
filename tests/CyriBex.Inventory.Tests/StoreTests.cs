/*
 * Exercises the inventory's persistence bookkeeping: the acknowledgement ledger, the load ledger,
 * recovery and retire files on disk, and the chest save header. Each test builds its own objects.
 * The file tests work under a fresh temp directory that is deleted in a finally block, so a failed
 * assertion still cleans up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyriBex.Inventory;
using Xunit;

public class StoreTests
{
    /// <summary>
    /// The GUID in "N" form gives 32 hex digits without dashes, so every call yields a distinct
    /// path; the path is not created here.
    /// </summary>
    static string TempDir() => Path.Combine(Path.GetTempPath(), "cyribex-tests-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void AckEntriesBecomeSendableOnlyAfterStageAndWritten()
    {
        var ledger = new AckLedger();
        ledger.Owe(1, 2, 10, 7, 5);
        // Owing the same entry twice leaves one entry, as the count of 1 shows.
        ledger.Owe(1, 2, 10, 7, 5);
        Assert.Equal(1, ledger.Count);
        ledger.Stage(5);
        // Entry 11 is owed after Stage(5), so Written(5) makes only entry 10 sendable.
        ledger.Owe(1, 2, 11, 7, 5);
        ledger.Written(5);
        Assert.Equal(new long[] { 10 }, ledger.SendableFor(1, 2).Select(i => i.Id));
        ledger.ChestGone(1, 2, 7);
        Assert.Equal(1, ledger.Count);
        // WaitForSave puts an entry back into the unwritten state.
        ledger.WaitForSave(7, 5, 1, 2, 11);
        Assert.True(ledger.AnyUnwritten);
    }

    [Fact]
    public void ZeroIdEntriesEvictAnotherWorldFirst()
    {
        var ledger = new AckLedger();
        ledger.Owe(1, 1, 0, 99);
        // One world-99 entry plus MaxPending-1 world-7 entries fill the ledger exactly, so the
        // next Owe must evict; the world-99 entry is the one that goes.
        for (int i = 0; i < AckLedger.MaxPending - 1; i++) ledger.Owe(2, (uint)i, 0, 7);
        ledger.Owe(3, 3, 0, 7);
        Assert.Equal(AckLedger.MaxPending, ledger.Count);
        Assert.DoesNotContain(ledger.Items, i => i.World == 99);
    }

    [Fact]
    public void LoadLedgerLoadsChangedRevisionsAndForgetsDeadInstances()
    {
        var ledger = new LoadLedger();
        ledger.Save(1, 3);
        ledger.Save(2, 3);
        Assert.False(ledger.NeedsLoad(1, 3));
        Assert.True(ledger.NeedsLoad(1, 4));
        // Dropping instance 1 makes it need a load again even at the revision it saved.
        ledger.KeepOnly(new[] { 2 });
        Assert.True(ledger.NeedsLoad(1, 3));
        Assert.Equal(1, ledger.Count);
    }

    [Fact]
    public void RecoveryFilesAreKeptOnceAndPrunedByAge()
    {
        var dir = TempDir();
        try
        {
            var now = new DateTime(2026, 1, 31, 0, 0, 0, DateTimeKind.Utc);
            var name = ChestRecoveryFiles.Name(255, 1);
            // 255 becomes 16 zero-padded hex digits and 1 becomes 8, joined by a dash.
            Assert.Equal("00000000000000ff-00000001.bin", name);
            // An empty payload is refused.
            Assert.False(ChestRecoveryFiles.Keep(dir, name, new byte[0], now));
            Assert.True(ChestRecoveryFiles.Keep(dir, name, new byte[] { 1, 2 }, now.AddDays(-40)));
            // The second Keep reports success, but the first file's bytes stay, as the next
            // assertion shows.
            Assert.True(ChestRecoveryFiles.Keep(dir, name, new byte[] { 9 }, now.AddDays(-40)));
            Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(Path.Combine(dir, name)));
            // After a write stamped now, only one file is counted, so the 40-day-old file has been
            // pruned.
            Assert.True(ChestRecoveryFiles.Keep(dir, ChestRecoveryFiles.Name(1, 2), new byte[] { 3 }, now));
            Assert.Equal(1, ChestRecoveryFiles.Count(dir));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void RetireFilesReplaceTheWholeFile()
    {
        var dir = TempDir();
        Directory.CreateDirectory(dir);
        try
        {
            var path = Path.Combine(dir, "retired.bin");
            Assert.Null(ChestRetireFiles.Read(path));
            ChestRetireFiles.Write(path, new byte[] { 1, 2, 3 });
            ChestRetireFiles.Write(path, new byte[] { 4 });
            Assert.Equal(new byte[] { 4 }, ChestRetireFiles.Read(path));
            // No ".tmp" sibling may be left behind after a write.
            Assert.False(File.Exists(path + ".tmp"));
        }
        finally { Directory.Delete(dir, true); }
    }
    [Fact]
    public void ChestSaveHeadRoundTripsForItsWorldAndAsksARestartOnANewGeneration()
    {
        var head = new ChestSaveHead { FileId = Guid.NewGuid(), Session = 5, Generation = 2, Loaded = 1, Committed = 3 };
        var read = ChestSaveHead.Read(new ZPackage(head.Write(7).GetArray()), 7);
        Assert.Equal((head.FileId, 5L, 2L, 1u, 3u), (read.FileId, read.Session, read.Generation, read.Loaded, read.Committed));
        // A header written for world 7 reads back as null under world 8.
        Assert.Null(ChestSaveHead.Read(new ZPackage(head.Write(7).GetArray()), 8));
        var character = new Dictionary<string, string>();
        var restarts = new List<bool>();
        head.Observe(character, 7, restarts.Add);
        head.Observe(character, 7, restarts.Add);
        head.Generation = 3;
        head.Observe(character, 7, restarts.Add);
        // The repeated Observe at generation 2 asks no restart; the change to generation 3 asks
        // one.
        Assert.Equal(new[] { false, false, true }, restarts);
    }
}
