/*
 * Drives the static and small stateful rule helpers of the chest inventory system through boundary
 * inputs and checks the plans, flags and counts they return. Each fact builds its own inputs and
 * shares no state with the others, so they can run in any order. Lambdas stand in for the live
 * world: they supply counts, record arguments or throw, and let the tests check which callbacks a
 * rule invokes and in what order, as well as its result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using CyriBex.Inventory;
using Xunit;

public class ChestRulesTests
{
    /// <summary>
    /// Builds a grid cell so the item positions in the fit test stay short.
    /// </summary>
    static ChestFitRules.Cell C(int x, int y) => new ChestFitRules.Cell(x, y);

    [Fact]
    public void FitKeepsInsideItemsPlacesTheRestRowWiseWidensForImmovablesAndDropsOverflow()
    {
        // Item indexes 0 to 4 sit at these positions; index 2 is the only one off row 0.
        var items = new List<ChestFitRules.Cell> { C(0, 0), C(5, 0), C(3, 1), C(4, 0), C(6, 0) };
        // The predicate marks every item except index 2 as movable, and the target grid is 2
        // columns by 1 row, so only (0,0) and (1,0) lie inside it.
        var plan = ChestFitRules.Fit(items, i => i != 2, 2, 1);
        // Item 0 already sits inside, so only one move is expected.
        var move = Assert.Single(plan.Moves);
        // Item 3 at x 4 takes the free cell ahead of item 1 at x 5, which matches placement in row
        // then column order.
        Assert.Equal(3, move.Key);
        Assert.Equal((1, 0), (move.Value.X, move.Value.Y));
        // Items 1 and 4 find no free cell and are dropped, listed by index.
        Assert.Equal(new[] { 1, 4 }, plan.Drops);
        // The reported size grows to keep the immovable item 2 at (3,1) inside: columns 3 + 1 = 4
        // and rows 1 + 1 = 2.
        Assert.Equal((4, 2), (plan.Columns, plan.Rows));
        // A zero column count is refused with an exception rather than an empty plan.
        Assert.Throws<ArgumentOutOfRangeException>(() => ChestFitRules.Fit(items, i => true, 0, 1));
    }

    [Fact]
    public void FitStampParsesOnlyCanonicalSizesAsksInOrderAndDropClampsTheLoss()
    {
        // A stamp written for 3 by 4 reads back as the same two sizes.
        Assert.True(ChestFitRules.TryStamp(ChestFitRules.Stamp(3, 4), out var c, out var r)); Assert.Equal((3, 4), (c, r));
        // Only the exact lowercase form parses: zero sizes, a plus sign, a third size, a missing
        // row count, a capital prefix and null all fail.
        foreach (var bad in new[] { "fit:0x4", "fit:+3x4", "fit:3x4x5", "fit:3x", "Fit:3x4", null })
            Assert.False(ChestFitRules.TryStamp(bad, out _, out _));
        // A 3x4 stamp does not stand when the sizes passed are 3 and 5.
        Assert.False(ChestFitRules.Stands("fit:3x4", true, true, 3, 5));
        Assert.True(ChestFitRules.Settled(11.0, 10.0));
        Assert.False(ChestFitRules.Askable(11.4, 10.0));
        // When the current size already equals the target, nothing is asked, whatever the other
        // arguments.
        Assert.Equal(ChestFitRules.Ask.Nothing, ChestFitRules.Next(3, 4, 3, 4, 5, 0, false));
        // With the size off target and the last flag set, Take is asked while the fifth argument
        // is 1 and the sixth is 0.
        Assert.Equal(ChestFitRules.Ask.Take, ChestFitRules.Next(4, 4, 3, 4, 1, 0, true));
        Assert.Equal(ChestFitRules.Ask.Fit, ChestFitRules.Next(4, 4, 3, 4, 1, 2, false));
        // The same off-target case that asks Fit with the flag clear asks nothing once the flag is
        // set.
        Assert.Equal(ChestFitRules.Ask.Nothing, ChestFitRules.Next(4, 4, 3, 4, 1, 2, true));
        // Starts at -1 so the asserts can tell whether the hold callback ran at all.
        int held = -1;
        // When the first callback throws, the whole 5 is counted as lost, the failure flag is set
        // and the hold callback gets 0, not the 7 the count callback offers.
        Assert.Equal(5, ChestFitRules.Drop(5, () => throw new Exception(), () => 7, h => held = h, out var failed)); Assert.True(failed);
        Assert.Equal(0, held);
        // When the first callback succeeds and the count callback reports -1, nothing is lost and
        // the full 5 is handed to the hold callback.
        Assert.Equal(0, ChestFitRules.Drop(5, () => { }, () => -1, h => held = h, out failed)); Assert.False(failed);
        Assert.Equal(5, held);
    }

    [Fact]
    public void CapacityRefusesBadSizesAndAFullSharedRemainderButReservedQuotasStillAdmit()
    {
        // No replies are held yet, so these calls test only the size bounds.
        var none = new ChestReply[0];
        // A negative size and 262145 are both refused on an empty set.
        Assert.False(ChestCapacityRules.Admits(none, 1, 0, -1));
        Assert.False(ChestCapacityRules.Admits(none, 1, 0, 262145));
        Assert.True(ChestCapacityRules.Admits(none, 1, 0, 8192));
        Assert.True(ChestCapacityRules.Admits(none, 1, 0, 8193));
        // Past the manual byte budget only 180224 bytes may grow.
        Assert.False(ChestCapacityRules.Admits(none, 1, 0, 8192 + 180225));
        // With purpose 2 the same 180225 bytes are refused even though no fixed budget was used
        // first.
        Assert.False(ChestCapacityRules.Admits(none, 1, 2, 180225));
        // 2944 replies from sender 1 with purpose 2, ids 1 to 2944, fill the shared remainder.
        var full = Enumerable.Range(0, 2944).Select(i => new ChestReply { Sender = 1, Id = i + 1, Purpose = 2 }).ToList();
        // Sender 1, which owns the whole remainder, is refused.
        Assert.False(ChestCapacityRules.Admits(full, 1, 0));
        // Sender 2 holds nothing yet but is refused for purpose 2 because the shared remainder is
        // full.
        Assert.False(ChestCapacityRules.Admits(full, 2, 2));
        // Sender 2 is still admitted for purposes 0 and 6 against the same full set, as the fact's
        // name says reserved quotas do.
        Assert.True(ChestCapacityRules.Admits(full, 2, 0));
        Assert.True(ChestCapacityRules.Admits(full, 2, 6));
        // 96 replies from sender 3 with the default purpose.
        var manual = Enumerable.Range(0, 96).Select(i => new ChestReply { Sender = 3, Id = i + 1 }).ToList();
        // Those 96 alone still admit sender 3.
        Assert.True(ChestCapacityRules.Admits(manual, 3, 0));
        // Added to the full shared set, the same 96 push sender 3 past its limit.
        Assert.False(ChestCapacityRules.Admits(manual.Concat(full), 3, 0));
    }

    [Fact]
    public void TrashNeedsItsStampKindAndVersionIdenticalCountsAndAWholePlan()
    {
        // A trash take needs version 1, kind Take and the stamp "trash"; changing any one of these
        // refuses it.
        Assert.True(ChestTrashRules.Take(new ChestRequest { OperationVersion = 1, Kind = ReqKind.Take, LockStamp = "trash" }));
        Assert.False(ChestTrashRules.Take(new ChestRequest { OperationVersion = 0, Kind = ReqKind.Take, LockStamp = "trash" }));
        Assert.False(ChestTrashRules.Take(new ChestRequest { OperationVersion = 1, Kind = ReqKind.Put, LockStamp = "trash" }));
        // A trash return needs a Put with the stamp "trash-return"; a Put stamped "trash" is
        // refused.
        Assert.True(ChestTrashRules.Return(new ChestRequest { OperationVersion = 1, Kind = ReqKind.Put, LockStamp = "trash-return" }));
        Assert.False(ChestTrashRules.Return(new ChestRequest { OperationVersion = 1, Kind = ReqKind.Put, LockStamp = "trash" }));
        // Trash is allowed only when all three counts are equal, nonzero and the flag is set.
        Assert.True(ChestTrashRules.MayTrash(3, 3, 3, true));
        Assert.False(ChestTrashRules.MayTrash(3, 3, 2, true));
        Assert.False(ChestTrashRules.MayTrash(0, 0, 0, true));
        Assert.False(ChestTrashRules.MayTrash(3, 3, 3, false));
        // Room per cell, as reported by the callback below.
        var rooms = new Dictionary<string, int> { ["a"] = 3, ["b"] = 0, ["c"] = 2 };
        var asked = new List<int>();
        // Each cell is asked with the amount still left: a gets 5 and gives 3, b gets 2 and gives
        // 0, c gets 2 and gives 2.
        var plan = ChestTrashRules.Fit(new[] { "a", "b", "c" }, 5, (cell, left) => { asked.Add(left); return Math.Min(left, rooms[cell]); });
        // Cells that give nothing are left out of the plan.
        Assert.Equal(new[] { ("a", 3), ("c", 2) }, plan.Select(p => (p.Cell, p.Amount)));
        Assert.Equal(new[] { 5, 2, 2 }, asked);
        // a and b cover only 3 of the 5 units, so no partial plan is returned.
        Assert.Null(ChestTrashRules.Fit(new[] { "a", "b" }, 5, (cell, left) => Math.Min(left, rooms[cell])));
        // A zero amount gives null rather than an empty plan.
        Assert.Null(ChestTrashRules.Fit(new[] { "a" }, 0, (cell, left) => 1));
    }

    [Fact]
    public void WearAimsOnlyOneUnstackableItemAtAnEmptySlotAndNeedsAWholeFreshMove()
    {
        // Aim returns the slot name only with the flag set and both counts at 1; a count of 20 or
        // an empty slot name gives null.
        Assert.Equal("helmet", ChestWearRules.Aim("helmet", true, 1, 1));
        Assert.Null(ChestWearRules.Aim("helmet", false, 1, 1));
        Assert.Null(ChestWearRules.Aim("helmet", true, 1, 20));
        Assert.Null(ChestWearRules.Aim("", true, 1, 1));
        // Whole holds for these counts with the second flag clear and a 0 in the seventh place; a
        // 1 there or the second flag set refuses it.
        Assert.True(ChestWearRules.Whole(true, false, false, false, 1, 1, 0, 1));
        Assert.False(ChestWearRules.Whole(true, false, false, false, 1, 1, 1, 1));
        Assert.False(ChestWearRules.Whole(true, true, false, false, 1, 1, 0, 1));
        // Wears holds for one item; a count of 2 or the sixth flag set refuses it.
        Assert.True(ChestWearRules.Wears("helmet", true, true, 1, true, false, true, true));
        Assert.False(ChestWearRules.Wears("helmet", true, true, 2, true, false, true, true));
        Assert.False(ChestWearRules.Wears("helmet", true, true, 1, true, true, true, true));
    }

    [Fact]
    public void DropSourcesAndTokensParseOnlyTheirCanonicalText()
    {
        // A source is four colon-separated parts: user, chest, sender and put id; the sender may
        // be negative.
        Assert.True(ChestDropRules.TrySource("42:7:-3:9", out var user, out var chest, out var sender, out var put));
        Assert.Equal((42L, 7u, -3L, 9L), (user, chest, sender, put));
        // Leading zeros, a plus sign, a zero or negative chest, a zero user, sender or put, three
        // parts, empty text and null are all refused.
        foreach (var bad in new[] { "042:7", "+42:7", "0:7", "42:0", "42:-7", "42:7:0:9", "42:7:3:0", "42:7:3", "", null })
            Assert.False(ChestDropRules.TrySource(bad, out _, out _, out _, out _));
        Assert.True(ChestDropRules.IsChestToken(ChestDropRules.ChestToken));
        // The chest token is recognised as such but does not parse as an ordinary token.
        Assert.False(ChestDropRules.TryToken(ChestDropRules.ChestToken, out _, out _));
        // A question built from a source gives back the same source text.
        Assert.True(ChestDropRules.TryQuestion(ChestDropRules.Question("42:7"), out var source)); Assert.Equal("42:7", source);
        // An empty source or a capitalised suffix is refused.
        Assert.False(ChestDropRules.TryQuestion(":drop", out _));
        Assert.False(ChestDropRules.TryQuestion("42:7:Drop", out _));
    }

    [Fact]
    public void DropCountsAndCollectsPickedUnitsInIdOrderWithinEachPutsRoom()
    {
        // Not picked: 10 - 4 = 6 units taken; a remainder of 10 or of -1 gives 0, never more than
        // 10.
        Assert.Equal(6, ChestDropRules.Taken(false, 10, 4));
        Assert.Equal(0, ChestDropRules.Taken(false, 10, 10));
        Assert.Equal(0, ChestDropRules.Taken(false, 10, -1));
        // When picked, all 10 units count as taken regardless of the remainder.
        Assert.Equal(10, ChestDropRules.Taken(true, 10, 10));
        // A negative amount splits into nothing recorded and nothing counted.
        ChestDropRules.Split(-3, true, out var recorded, out var counted); Assert.Equal((0, 0), (recorded, counted));
        // With the flag clear, all 4 units are counted and none are recorded.
        ChestDropRules.Split(4, false, out recorded, out counted); Assert.Equal((0, 4), (recorded, counted));
        // A put with nothing collected yet and the highest id.
        var late = new SavedTransfer { Id = 9, Kind = TransferKind.ChestPut, Amount = 10 };
        // The lowest-id put already has 1 collected and 2 linked units.
        var first = new SavedTransfer { Id = 2, Kind = TransferKind.ChestPut, Amount = 10, Delivered = 2, Collected = 1, Linked = 2 };
        // A negative link count makes this put invalid for collection.
        var bad = new SavedTransfer { Id = 5, Kind = TransferKind.ChestPut, Amount = 10, Linked = -1 };
        // Each put reports room 6 and 5 units must be collected, visited by id: 2, then 5, then 9.
        var changed = ChestDropRules.Collect(new[] { late, bad, first }, p => 6, 5, out var left);
        // Only changed puts come back, in id order; the invalid put is skipped.
        Assert.Equal(new[] { first, late }, changed);
        // The first put takes 3, its room of 6 less 1 collected and 2 linked, and the late put
        // takes the other 2, leaving 0.
        Assert.Equal((4, 2, 0), (first.Collected, late.Collected, left));
        ChestDropRules.Collect(new[] { new SavedTransfer { Id = 1, Amount = 1 } }, p => 5, 3, out left);
        // An amount of 1 caps the take below the room of 5, so 2 of the 3 units remain.
        Assert.Equal(2, left);
    }

    [Fact]
    public void DropPickUpsRefuseBadNamesAndOffsetUsesOnlyUncompensatedPickUpsOfAPut()
    {
        var item = new byte[] { 1, 2 };
        // A zero in either of the two arguments before the item name refuses the pick-up.
        Assert.Null(ChestDropRules.PickUp(1, 5, 9, 42, 7, 3, 0, "wood", item, 3));
        Assert.Null(ChestDropRules.PickUp(1, 5, 9, 42, 7, 0, 5, "wood", item, 3));
        var a = new SavedTransfer { Id = 1, Kind = 0, Delivered = 3 };
        // A one-byte wire cannot be read, so this pick-up cannot be used for offsetting.
        var unreadable = new SavedTransfer { Id = 3, Kind = 0, Delivered = 4, Wire = new byte[] { 1 } };
        // Already compensated, so it may not offset again.
        var compensated = new SavedTransfer { Id = 2, Kind = 0, Delivered = 2, Compensation = 1 };
        var put = new SavedTransfer { Id = 10, Kind = TransferKind.ChestPut, Amount = 5 };
        // Offsetting a put of 5 uses only the readable, uncompensated pick-up a.
        ChestDropRules.Offset(put, 5, new[] { a, compensated, unreadable }, out var replaced, out var emptied);
        // a's 3 delivered units are used up completely, so it is emptied rather than replaced.
        Assert.Equal(new[] { a }, emptied);
        Assert.Empty(replaced);
        // The put records the 3 units taken back from a.
        Assert.Equal(3, put.Collected);
        // A record that is not a chest put offsets nothing.
        ChestDropRules.Offset(new SavedTransfer { Id = 11, Kind = 0, Amount = 5 }, 5, new[] { a }, out replaced, out emptied);
        Assert.Empty(emptied);
        // Taking away all 3 delivered units leaves no record.
        Assert.Null(ChestDropRules.Less(a, 3));
        // The record belongs to player 6, not 5, and the reader refuses it, so nothing is kept and
        // the unread flag is set.
        var kept = ChestDropRules.Restorable(new[] { new SavedTransfer { PlayerId = 6 } }, 5, r => false, out var unread);
        Assert.Empty(kept);
        Assert.True(unread);
    }

    [Fact]
    public void AccessReachModesClampsAndHandBackOrder()
    {
        // In mode 3 the flag chooses between a reach of 106 and -1 for the same base 10.
        Assert.Equal(106f, ChestAccessRules.RequestReach(3, true, 10f));
        Assert.Equal(-1f, ChestAccessRules.RequestReach(3, false, 10f));
        // Crafting reach is the base plus 1, clamped between 5 and 102: 20 gives 21, 2 gives 5,
        // 200 gives 102.
        Assert.Equal(21f, ChestAccessRules.RequestReach(ChestAccess.Crafting, true, 20f));
        Assert.Equal(5f, ChestAccessRules.RequestReach(ChestAccess.Crafting, true, 2f));
        Assert.Equal(102f, ChestAccessRules.RequestReach(ChestAccess.Crafting, true, 200f));
        // NaN falls to the lower bound 5.
        Assert.Equal(5f, ChestAccessRules.RequestReach(ChestAccess.Crafting, true, float.NaN));
        // A squared distance of exactly 66 squared is still inside the range.
        Assert.Equal(ChestAccessMode.Requests, ChestAccessRules.ModeWithAwaiting(true, 66f * 66f, false, true, false, 66f, true));
        // One unit beyond 66 squared gives None.
        Assert.Equal(ChestAccessMode.None, ChestAccessRules.ModeWithAwaiting(true, 66f * 66f + 1f, true, false, false, 66f, true));
        // Direct access ignores distance, even 1e9.
        Assert.Equal(ChestAccessMode.Direct, ChestAccessRules.ModeWithAwaiting(false, 1e9f, true, true, true, 66f, false));
        Assert.Equal(ChestAccessMode.None, ChestAccessRules.ModeWithAwaiting(false, 0f, true, true, false, 66f, true));
        // With every access flag clear and the last flag set, the mode is Awaiting rather than
        // None.
        Assert.Equal(ChestAccessMode.Awaiting, ChestAccessRules.ModeWithAwaiting(false, 0f, false, false, false, 66f, true));
        // The plain mode with every flag clear is None.
        Assert.Equal(ChestAccessMode.None, ChestAccessRules.Mode(false, 0f, false, false, false));
        // A negative count gives 0 taken rather than a negative amount.
        Assert.Equal(5, ChestAccessRules.Taken(7, 5));
        Assert.Equal(0, ChestAccessRules.Taken(7, -1));
        // Maximum values give int.MaxValue rather than overflowing.
        Assert.Equal(int.MaxValue, ChestAccessRules.Fits(int.MaxValue, int.MaxValue, int.MaxValue, int.MaxValue));
        Assert.Equal(7, ChestAccessRules.Fits(9, 3, 2, 2));
        // Records the callback order.
        var steps = new List<string>();
        // The call asserts 0 returned and no callbacks for both a count of 2 with the check false
        // and a count of 1 with the check true.
        Assert.Equal(0, ChestAccessRules.HandBack(ReqKind.Take, 2, 4, n => "p", p => false, n => steps.Add("count"), p => steps.Add("send")));
        Assert.Equal(0, ChestAccessRules.HandBack(ReqKind.Take, 1, 4, n => "p", p => true, n => steps.Add("count"), p => steps.Add("send")));
        Assert.Empty(steps);
        // The trailing flag makes the hand-back go through: 4 is returned after the count
        // callback, then the send callback.
        Assert.Equal(4, ChestAccessRules.HandBack(ReqKind.Take, 1, 4, n => "p", p => true, n => steps.Add("count"), p => steps.Add("send"), true));
        Assert.Equal(new[] { "count", "send" }, steps);
        // A Put of 7 is not handed back.
        Assert.False(ChestAccessRules.HandsBack(ReqKind.Put, 7));
    }

    [Fact]
    public void AckReceiptsRoundTripStrictlyAndRequestAndSettleLimitsHold()
    {
        // Ids round-trip in order.
        Assert.True(ChestAckRules.TryDecode(ChestAckRules.Encode(new long[] { 3, 9 }), out var ids)); Assert.Equal(new long[] { 3, 9 }, ids);
        // 300 ids go in but only 256 come back.
        Assert.True(ChestAckRules.TryDecode(ChestAckRules.Encode(Enumerable.Range(1, 300).Select(i => (long)i)), out ids));
        Assert.Equal(256, ids.Count);
        // A trailing byte refuses the whole receipt.
        Assert.False(ChestAckRules.TryDecode(ChestAckRules.Encode(new long[] { 3 }).Concat(new byte[] { 0 }).ToArray(), out _));
        // An id of 0 refuses it and leaves the output null.
        Assert.False(ChestAckRules.TryDecode(ChestAckRules.Encode(new long[] { 3, 0 }), out ids)); Assert.Null(ids);
        // A budget of 8000 allows 191 but not 200; a zero budget allows nothing.
        Assert.False(ChestAckRules.MayRequest(8000, 200));
        Assert.True(ChestAckRules.MayRequest(8000, 191));
        Assert.False(ChestAckRules.MayRequest(0, 512));
        // With count 5 the receipt settles at exactly 15 but not at 14.9; a zero count or both
        // flags set never settles in these cases.
        Assert.False(ChestAckRules.Settled(false, false, 5, 14.9));
        Assert.True(ChestAckRules.Settled(false, false, 5, 15));
        Assert.False(ChestAckRules.Settled(false, false, 0, 100));
        Assert.False(ChestAckRules.Settled(true, true, 5, 100));
        // A send is due at 0.5 after a zero start but not 1.9 after 10.
        Assert.True(ChestAckRules.SendDue(0, 0.5));
        Assert.False(ChestAckRules.SendDue(10, 11.9));
        Assert.False(ChestAckRules.OwnerRoom(2000, 944));
        Assert.False(ChestAckRules.OwnerRoom(-1, 0));
        // Four pairs with repeats count as 3 waiting.
        Assert.Equal(3, ChestAckRules.MostWaiting(new[] { new KeyValuePair<long, uint>(1, 2), new KeyValuePair<long, uint>(1, 2) }, new[] { new KeyValuePair<long, uint>(1, 2), new KeyValuePair<long, uint>(1, 3) }));
        // Ids held by sender 1 come back with repeats kept; 5 is dropped because its reply is from
        // sender 2.
        Assert.Equal(new long[] { 4, 4 }, ChestAckRules.StillHeld(new long[] { 4, 5, 4 }, new[] { new ChestReply { Id = 4, Sender = 1 }, new ChestReply { Id = 5, Sender = 2 } }, 1));
    }

    [Fact]
    public void ReconcileChecksLiveReadableAppliedAndEpochInOrderAndCapsFences()
    {
        // One instance keeps fence state across calls, so the order of the calls below matters.
        var r = new ChestReconciliationRules();
        // A receipt already Done stays Done.
        Assert.Equal(ReceiptState.Done, r.Reconcile("s", "t", ReceiptState.Done, true, false, true));
        // With the first flag set, Picked reconciles to Unknown; with it clear, to Applied.
        Assert.Equal(ReceiptState.Unknown, r.Reconcile("s", "t", ReceiptState.Picked, true, false, true));
        Assert.Equal(ReceiptState.Applied, r.Reconcile("s", "t", ReceiptState.Picked, false, false, true));
        // The trailing state is returned for an AcceptedOnly receipt here.
        Assert.Equal(ReceiptState.NotDone, r.Reconcile("s", "t", ReceiptState.AcceptedOnly, false, true, false, ReceiptState.NotDone));
        // A request epoch of 4 that equals lostThrough gives Unknown and places no cancel.
        Assert.Equal(ReceiptState.Unknown, r.Reconcile("s", "t", ReceiptState.Picked, true, true, false, lostThrough: 4, requestEpoch: 4));
        Assert.False(r.Cancelled("s", "t"));
        // The same call with coversEarlier keeps Picked and cancels the request.
        Assert.Equal(ReceiptState.Picked, r.Reconcile("s", "t", ReceiptState.Picked, true, true, false, lostThrough: 4, requestEpoch: 4, coversEarlier: true));
        Assert.True(r.Cancelled("s", "t"));
        // Together with "t" this fills the fence table to MaxFences.
        for (int i = 1; i < ChestReconciliationRules.MaxFences; i++) r.Reconcile("s", "t" + i, ReceiptState.Picked, true, true, false);
        // A new token past the cap is Unknown.
        Assert.Equal(ReceiptState.Unknown, r.Reconcile("s", "new", ReceiptState.Picked, true, true, false));
        // An already fenced token keeps its answer.
        Assert.Equal(ReceiptState.Picked, r.Reconcile("s", "t", ReceiptState.Picked, true, true, false));
    }

    [Fact]
    public void CompensationResolvesProofPlansOnlyConsistentMovesAndHandsOverStagedShortfalls()
    {
        // A Proof receipt counts as Host with 0 and as ProofLocal with 1.
        Assert.Equal(ReceiptState.Host, ChestCompensationRules.Effective(ReceiptState.Proof, 0));
        Assert.Equal(ReceiptState.ProofLocal, ChestCompensationRules.Effective(ReceiptState.Proof, 1));
        // Owner holds, Unrecoverable releases and ProofLocal undoes.
        Assert.Equal(ChestCompensationRules.RestoredStep.Hold, ChestCompensationRules.Restored(ReceiptState.Owner));
        Assert.Equal(ChestCompensationRules.RestoredStep.Release, ChestCompensationRules.Restored(ReceiptState.Unrecoverable));
        Assert.Equal(ChestCompensationRules.RestoredStep.Undo, ChestCompensationRules.Restored(ReceiptState.ProofLocal));
        // Host resolves even with the -1 and 0 counts shown.
        Assert.True(ChestCompensationRules.Decide(ReceiptState.Host, ReqKind.Take, -1, 0, 0, false, false).Resolve);
        // These local-proof cases do not resolve: a take of 5 against 6, or with the flag clear.
        Assert.False(ChestCompensationRules.Decide(ReceiptState.ProofLocal, ReqKind.Take, 5, 6, 0, true, false).Resolve);
        Assert.False(ChestCompensationRules.Decide(ReceiptState.ProofLocal, ReqKind.Take, 5, 5, 5, false, false).Resolve);
        // This put resolves with 4 to return and nothing removed; a 6 in the last place refuses
        // it.
        var put = ChestCompensationRules.Decide(ReceiptState.ProofLocal, ReqKind.Put, 10, 3, 0, true, false, 2, 1);
        Assert.Equal((true, 0, 4, 0), (put.Resolve, put.Remove, put.Return, put.Unrecoverable));
        Assert.False(ChestCompensationRules.Decide(ReceiptState.ProofLocal, ReqKind.Put, 10, 3, 0, true, false, 2, 6).Resolve);
        // This take resolves by removing 3 with 3 unrecoverable.
        var take = ChestCompensationRules.Decide(ReceiptState.ProofLocal, ReqKind.Take, 8, 8, 10, true, false, 0, 2, 7);
        Assert.Equal((true, 3, 0, 3), (take.Resolve, take.Remove, take.Return, take.Unrecoverable));
        // A -1 in the last place removes nothing; leaving the argument off removes 6.
        Assert.Equal(0, ChestCompensationRules.Decide(ReceiptState.ProofLocal, ReqKind.Take, 8, 8, 10, true, false, 0, 2, -1).Remove);
        Assert.Equal(6, ChestCompensationRules.Decide(ReceiptState.ProofLocal, ReqKind.Take, 8, 8, 10, true, false, 0, 2).Remove);
        // 7 is drawn from slots in order: 3 from slot 0, slot 1 is empty and skipped, 4 from slot
        // 2, and slot 3 is untouched.
        Assert.Equal(new[] { (0, 3), (2, 4) }, ChestCompensationRules.Removals(7, new[] { 3, 0, 5, 9 }).ToArray());
        var s = new ChestCompensationRules.Shortfalls();
        // Nothing added before staging is written yet, and the zero shortfall is never listed.
        s.Add(1, 2); s.Add(2, 0); Assert.Empty(s.Written());
        s.Stage(); s.Add(3, 4);
        // Staged shortfalls are written once; a second call returns nothing.
        Assert.Equal(new[] { (1L, 2) }, s.Written().ToArray());
        Assert.Empty(s.Written());
        // The shortfall added after staging is still pending.
        Assert.True(s.HasPending);
    }

    [Fact]
    public void EscrowClosesOwnRecordsResumesOnlyAgreeingUnknownWiresAndMergesOpenFirst()
    {
        // A record of the same world and player with an older generation is closed before restore;
        // an equal generation or another player is not, even with the flag set.
        Assert.True(ChestEscrowRules.BeforeRestore(new SavedTransfer { WorldId = 1, PlayerId = 5, Generation = 2 }, 1, 5, 3, false));
        Assert.False(ChestEscrowRules.BeforeRestore(new SavedTransfer { WorldId = 1, PlayerId = 5, Generation = 3 }, 1, 5, 3, false));
        Assert.False(ChestEscrowRules.BeforeRestore(new SavedTransfer { WorldId = 1, PlayerId = 6, Generation = 3 }, 1, 5, 3, true));
        var bad = new byte[] { 1, 2 };
        var wrong = new SavedTransfer { Id = 3, PlayerId = 5, Wire = bad };
        var known = new SavedTransfer { Id = 2, PlayerId = 5, Wire = bad };
        var other = new SavedTransfer { Id = 4, PlayerId = 6, Wire = bad };
        var resume = new List<KeyValuePair<SavedTransfer, ChestRequest>>(); var keep = new List<SavedTransfer>();
        // Id 2 is already known and dropped, the wire-less record and player 6 are not kept, and
        // null is skipped.
        ChestEscrowRules.Split(new[] { known, wrong, new SavedTransfer { Id = 3, PlayerId = 5 }, other, null }, 5, id => id == 2, resume, keep);
        Assert.Empty(resume);
        // Only the record with an unreadable wire stays kept, and nothing resumes.
        Assert.Equal(new[] { wrong }, keep);
        // An unreadable wire gives epoch 0.
        Assert.Equal(0, ChestEscrowRules.Epoch(new SavedTransfer { Wire = new byte[] { 1, 2 } }));
        var open = new SavedTransfer { Id = 1, PlayerId = 5 };
        // Stored records of player 5 are added after the open ones; id 1 repeats an open record
        // and player 6 is not this player.
        var merged = ChestEscrowRules.Merge(new[] { open }, new[] { new SavedTransfer { Id = 1, PlayerId = 5 }, new SavedTransfer { Id = 2, PlayerId = 6 }, new SavedTransfer { Id = 3, PlayerId = 5 } }, 5);
        Assert.Equal(new long[] { 1, 3 }, merged.Select(m => m.Id));
        // The open instance itself is kept, not the stored copy.
        Assert.Same(open, merged[0]);
    }

    [Fact]
    public void RollbackUnitsNetLinkedAndSaveRecoveryPutsValuesBackWhenSaveThrows()
    {
        // A put of 10 with 3 delivered, 2 collected and 1 linked rolls back 4 units.
        Assert.Equal(4, ChestRollbackRules.Units(new SavedTransfer { Kind = TransferKind.ChestPut, Amount = 10, Delivered = 3, Collected = 2, Linked = 1 }));
        // A take with 3 delivered and 1 linked rolls back 3 - 1 = 2.
        Assert.Equal(2, ChestRollbackRules.Units(new SavedTransfer { Kind = TransferKind.ChestTake, Amount = 10, Delivered = 3, Linked = 1 }));
        // Delivered beyond the amount, or any compensation, rolls back nothing.
        Assert.Equal(0, ChestRollbackRules.Units(new SavedTransfer { Kind = TransferKind.ChestPut, Amount = 10, Delivered = 11 }));
        Assert.Equal(0, ChestRollbackRules.Units(new SavedTransfer { Kind = TransferKind.ChestPut, Amount = 10, Compensation = 2 }));
        var a = new SavedTransfer { Id = 1, Linked = 1 };
        var b = new SavedTransfer { Id = 2 };
        var g = Guid.NewGuid();
        var stored = new List<(long, int, Guid)>();
        // a's link grows by 2 and b joins hold group g; both are stored, then the save throws.
        Assert.Throws<InvalidOperationException>(() => ChestRollbackRules.SaveRecovery(new[] { (a, 2), (b, 0) },
            r => stored.Add((r.Id, r.Linked, r.HoldGroup)), () => throw new InvalidOperationException(), new[] { (b, g) }));
        // After the failure the old values are back in memory.
        Assert.Equal((1, Guid.Empty), (a.Linked, b.HoldGroup));
        // The store sees the changed values first and the restored ones second, before the
        // exception propagates.
        Assert.Equal(new[] { (1L, 3, Guid.Empty), (2L, 0, g), (1L, 1, Guid.Empty), (2L, 0, Guid.Empty) }, stored);
        int saves = 0;
        // A change of 0 leaves nothing to save, so the save callback never runs.
        ChestRollbackRules.SaveRecovery(new[] { (a, 0) }, r => { }, () => saves++);
        Assert.Equal(0, saves);
    }
}
