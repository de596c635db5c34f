/*
 * Each test calls a rule type from CyriBex.Inventory directly with literal arguments and checks
 * what comes back, without starting the host. Most of these are single calls, but ChestNativeLoads
 * and ChestOwner keep state between calls, so their steps must run in the order written.
 * CountingStore is a fake chest store: it raises a counter on every add, lowers it on rollback,
 * and lets the test choose whether commit succeeds, so ChestOwner's replay and deadline handling
 * can be read from that counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Inventory;
using Xunit;

public class RulesTests
{
    [Fact]
    public void DoorOpensOnlyForAKeyDoorInStateZero()
    {
        // The counter ends at 1, so the open callback runs only for the call with both arguments
        // zero; a non-zero first or second argument returns false without calling it.
        int opened = 0;
        Assert.True(DoorKeyRules.TryOpen(0, 0, () => { opened++; return true; }));
        Assert.False(DoorKeyRules.TryOpen(5, 0, () => { opened++; return true; }));
        Assert.False(DoorKeyRules.TryOpen(0, 1, () => { opened++; return true; }));
        Assert.Equal(1, opened);
        Assert.Equal(0, DoorKeyRules.Charge(0));
    }

    [Fact]
    public void DropSplitKeepsOneFullStackAndBoundsTheRest()
    {
        // Allowed turns false once the third flag is false, even with the first two true.
        Assert.True(DropRules.Allowed(true, true, true));
        Assert.False(DropRules.Allowed(true, true, false));
        // For 250 units with a stack of 100, 100 split off and 50 are left. With exactly one full
        // stack, nothing splits. A zero stack size gives 0. int.MaxValue with stack 1 splits
        // int.MaxValue - 1, keeping one unit without overflowing.
        Assert.Equal(100, DropRules.SplitUnits(250, 100, 1));
        Assert.Equal(50, DropRules.SplitLeft(250, 100, 1));
        Assert.Equal(0, DropRules.SplitUnits(100, 100, 3));
        Assert.Equal(0, DropRules.SplitUnits(250, 0, 3));
        Assert.Equal(int.MaxValue - 1, DropRules.SplitUnits(int.MaxValue, 1, int.MaxValue));
    }

    [Fact]
    public void FoodNeedsAFreeStomachSlotUnlessEatenAgain()
    {
        // Three eaten foods fill the stomach: the new food d is refused, b may be eaten again
        // because it is marked Again, and a is refused. With a null list, d passes unless the last
        // flag is false.
        var eaten = new List<ConsumeRules.Eaten> { new() { Name = "a" }, new() { Name = "b", Again = true }, new() { Name = "c" } };
        Assert.False(ConsumeRules.EatNow(eaten, "d", true, 1, true));
        Assert.True(ConsumeRules.EatNow(eaten, "b", true, 1, true));
        Assert.False(ConsumeRules.EatNow(eaten, "a", true, 1, true));
        Assert.True(ConsumeRules.EatNow(null, "d", true, 1, true));
        Assert.False(ConsumeRules.EatNow(null, "d", true, 1, false));
        // NextMead skips the running mead at index 0 and returns 1; in the second list it also
        // skips the empty stack at index 1 and returns 2.
        Assert.Equal(1, ConsumeRules.NextMead(new[] { new ConsumeRules.Mead { Stack = 1, LevelAllowed = true, Running = true }, new ConsumeRules.Mead { Stack = 1, LevelAllowed = true } }));
        Assert.Equal(2, ConsumeRules.NextMead(new[] { new ConsumeRules.Mead { Stack = 1, LevelAllowed = true, Running = true }, new ConsumeRules.Mead { Stack = 0, LevelAllowed = true }, new ConsumeRules.Mead { Stack = 1, LevelAllowed = true } }));
    }

    [Fact]
    public void PackKeepsItsSlotOrFallsBackToTheFirstWornPack()
    {
        // A saved pack that is still listed is kept. A saved name that is gone falls back to the
        // first pack in list order, pack2, when the second predicate answers true. A null saved
        // name gives null.
        var items = new List<string> { "rope", "pack2", "pack1" };
        Assert.Equal("pack1", PackSlotRules.Restore("pack1", items, i => i.StartsWith("pack"), i => false));
        Assert.Equal("pack2", PackSlotRules.Restore("gone", items, i => i.StartsWith("pack"), i => true));
        Assert.Null(PackSlotRules.Restore(null, items, i => i.StartsWith("pack"), i => false));
        string adopted = null;
        // Rewear returns false here and true only in the second call, where it hands "old" to the
        // callback.
        Assert.False(PackSlotRules.Rewear("pack1", "old", "pack2", i => adopted = i));
        Assert.True(PackSlotRules.Rewear(null, "old", "old", i => adopted = i));
        Assert.Equal("old", adopted);
    }
    [Fact]
    public void BaseCarryRoundsToTheStepAndKeepsTheOwnValueAtNative()
    {
        // The limit is rounded to a step (437 to 450), capped at 1000 (1180) and floored at 100
        // (20). A value near the native 280 (310) comes back as 280, and NaN falls back to it too.
        Assert.Equal(450f, BaseCarryRules.Limit(437f, 280f));
        Assert.Equal(1000f, BaseCarryRules.Limit(1180f, 280f));
        Assert.Equal(100f, BaseCarryRules.Limit(20f, 280f));
        Assert.Equal(280f, BaseCarryRules.Limit(310f, 280f));
        Assert.Equal(280f, BaseCarryRules.Limit(float.NaN, 280f));
    }

    [Fact]
    public void AutoFoodTakesTheFirstAllowedFoodNotYetEaten()
    {
        var slots = new List<AutoFoodRules.Candidate> {
            new() { Name = "Honey", Stack = 0, Food = true, NativeAllowed = true },
            new() { Name = "Berries", Stack = 3, Food = true, NativeAllowed = true },
            new() { Name = "Meat", Stack = 2, Food = true, NativeAllowed = false },
            new() { Name = "Bread", Stack = 1, Food = true, NativeAllowed = true } };
        // Honey has an empty stack, Berries is already eaten and Meat is not native-allowed, so
        // Bread at index 3 is chosen; with three foods already eaten, nothing is chosen and -1
        // comes back.
        Assert.Equal(3, AutoFoodRules.Choose(new List<string> { "Berries" }, slots));
        Assert.Equal(-1, AutoFoodRules.Choose(new List<string> { "a", "b", "c" }, slots));
        Assert.False(AutoFoodRules.CanRun(true, false, true, false));
    }

    [Fact]
    public void TidyPicksTheChestHoldingMostAboveTheOwn()
    {
        // Counts keeps 5 for Wood, so the -2 entry is not subtracted.
        var own = ChestTidyRules.Counts(new[] { new KeyValuePair<string, int>("Wood", 5), new KeyValuePair<string, int>("Wood", -2) });
        Assert.Equal(5, own["Wood"]);
        // Index 0 holds 2, below the own 5, and index 1 is null. Indices 2 and 3 tie at 7, and the
        // earlier one, 2, wins. Stone is in no chest, so -1 comes back.
        var others = new List<IDictionary<string, int>> { new Dictionary<string, int> { ["Wood"] = 2 }, null,
            new Dictionary<string, int> { ["Wood"] = 7 }, new Dictionary<string, int> { ["Wood"] = 7 } };
        Assert.Equal(2, ChestTidyRules.Target("Wood", own, others));
        Assert.Equal(-1, ChestTidyRules.Target("Stone", own, others));
    }
    [Fact]
    public void ChestSizesNeverDropBelowTheItemsAndOnlyPlayerBuiltChestsGrow()
    {
        // With 6 columns and 17 items, 3 rows is the ceiling of 17 / 6, above the 2 given; the
        // next two calls differ only in the fourth argument, where 0 gives 2 rows and 1 gives the
        // 5 from the third argument.
        Assert.Equal(3, ChestSizeRules.Rows(6, 2, 0, 17, 0));
        Assert.Equal(2, ChestSizeRules.Rows(6, 2, 5, 0, 0));
        Assert.Equal(5, ChestSizeRules.Rows(6, 2, 5, 1, 0));
        Assert.Equal(4, ChestSizeRules.Columns(4, 7, 3, 0, true));
        // MigratedColumns maps 2 to 3 and 4 to 6, but 9 to 7.
        Assert.Equal((3, 6, 7), (ChestSizeRules.MigratedColumns(2), ChestSizeRules.MigratedColumns(4), ChestSizeRules.MigratedColumns(9)));
        // Only the wood chest with a non-zero second argument and a false third is eligible; the
        // Cart is refused.
        Assert.True(ChestSizeRules.Eligible("piece_chest_wood", 7, false));
        Assert.False(ChestSizeRules.Eligible("piece_chest_wood", 0, false));
        Assert.False(ChestSizeRules.Eligible("piece_chest_wood", 7, true));
        Assert.False(ChestSizeRules.Eligible("Cart", 7, false));
    }

    [Fact]
    public void ClosingSortsHereOnlyForTheHolderAsksForARemoteViewAndNeverForGraves()
    {
        // A true third flag gives a direct sort and a true second flag a request. A true fourth
        // flag blocks the request, and a false first flag gives None whatever else is set.
        Assert.Equal(CloseSortRoute.Direct, ChestSortRules.OnClose(true, false, true, false));
        Assert.Equal(CloseSortRoute.None, ChestSortRules.OnClose(true, false, false, false));
        Assert.Equal(CloseSortRoute.Request, ChestSortRules.OnClose(true, true, false, false));
        Assert.Equal(CloseSortRoute.None, ChestSortRules.OnClose(true, true, false, true));
        Assert.Equal(CloseSortRoute.None, ChestSortRules.OnClose(false, true, true, false));
        Assert.False(ChestSortRules.TidyOnClose(ContainerKind.Chest, true, true));
        Assert.False(ChestSortRules.TidyOnClose(ContainerKind.Grave, false, true));
    }

    [Fact]
    public void ACycleStepWrapsSkipsTheIneligibleAndAcceptsOnlyTheCurrentTimelyReply()
    {
        var chests = new[] { "a", "b", "c", "d" };
        // Stepping back from index 0 wraps to d, and stepping forward from b skips the ineligible
        // c to reach d; a negative index or a single chest gives null.
        Assert.Equal("d", ChestCycleRules.Neighbor(chests, 0, -1, c => true));
        Assert.Equal("d", ChestCycleRules.Neighbor(chests, 1, 1, c => c != "c"));
        Assert.Null(ChestCycleRules.Neighbor(chests, -1, 1, c => true));
        Assert.Null(ChestCycleRules.Neighbor(new[] { "a" }, 0, 1, c => true));
        // A reply is accepted at 5 against a limit of 5 but not at 5.1, and never when the first
        // flag is false.
        Assert.True(ChestCycleRules.AcceptReply(true, true, true, true, 5f, 5f));
        Assert.False(ChestCycleRules.AcceptReply(true, true, true, true, 5.1f, 5f));
        Assert.False(ChestCycleRules.AcceptReply(false, true, true, true, 1f, 5f));
    }

    [Fact]
    public void AChestLabelDropsMarkupAndControlsAndKeepsFortyCharacters()
    {
        // Surrounding spaces, the newline and the angle brackets are removed, but the text between
        // the brackets stays, giving "bOre".
        Assert.Equal("bOre", ChestPanelRules.Label("  <b>Ore\n"));
        Assert.Equal(40, ChestPanelRules.Label(new string('x', 50)).Length);
        // Labels are compared after cleaning, so "<Ore>" and "Ore" count as unchanged.
        Assert.False(ChestPanelRules.LabelChanged("<Ore>", "Ore"));
    }

    [Fact]
    public void ChestOperationsTakeOnlyWireKindsAndBoundThePut()
    {
        Assert.True(ChestOperationRules.Kind(ReqKind.Put));
        Assert.True(ChestOperationRules.Kind(ReqKind.Take));
        Assert.False(ChestOperationRules.Kind(ReqKind.Open));
        Assert.False(ChestOperationRules.Readable(4));
        Assert.False(ChestOperationRules.Trusted(false, 5));
        // Putting 30 into a stack of 45 with limit 50 moves only the 5 that fit; a stack already
        // at 60, over the limit, takes 0.
        Assert.Equal(5, ChestOperationRules.PutAmount(30, 45, 50, true, true, false, false));
        Assert.Equal(0, ChestOperationRules.PutAmount(30, 0, 50, false, true, false, true));
        Assert.Equal(0, ChestOperationRules.PutAmount(30, 60, 50, true, true, false, false));
        var a = new Dictionary<string, string> { ["b"] = "2", ["a"] = "1" };
        var b = new SortedDictionary<string, string>(a);
        // The key treats a null and an empty fifth argument alike and ignores dictionary order,
        // but a different float value (1 against 0.5) makes a different key.
        Assert.Equal(ChestOperationRules.ItemKey("Wood", 1, 0, 7, null, 3, 1f, a), ChestOperationRules.ItemKey("Wood", 1, 0, 7, "", 3, 1f, b));
        Assert.NotEqual(ChestOperationRules.ItemKey("Wood", 1, 0, 7, null, 3, 1f, a), ChestOperationRules.ItemKey("Wood", 1, 0, 7, null, 3, 0.5f, a));
    }
    [Fact]
    public void StackAnswerIsOursOnlyForTheChestWeAskedAndHold()
    {
        // Answer returns Game, Defer, Nothing or Stack depending on the flags; passing false as
        // the optional sixth argument turns the Stack case into Defer.
        Assert.Equal(StackAnswer.Game, ChestStackRules.Answer(true, true, 1, true, true));
        Assert.Equal(StackAnswer.Defer, ChestStackRules.Answer(true, false, 0, true, true, false));
        Assert.Equal(StackAnswer.Nothing, ChestStackRules.Answer(false, false, 1, true, true));
        Assert.Equal(StackAnswer.Nothing, ChestStackRules.Answer(true, false, 1, false, true));
        Assert.Equal(StackAnswer.Stack, ChestStackRules.Answer(true, false, 1, true, true));
        Assert.Equal(StackAnswer.Defer, ChestStackRules.Answer(true, false, 1, true, true, false));
        // Outstanding returns 0 for 3 with 5 against 4.
        Assert.Equal(0, ChestStackRules.Outstanding(3, 5f, 4f));
    }

    [Fact]
    public void SlotModifierSplitBeatsMoveAndDropBeatsSplit()
    {
        // With both flags set, Split beats Move on the mouse and Drop beats Split on the gamepad;
        // with neither set, the gamepad gives Select.
        Assert.Equal(SlotModifier.Split, SlotInputRules.Mouse(true, true));
        Assert.Equal(SlotModifier.Move, SlotInputRules.Mouse(false, true));
        Assert.Equal(SlotModifier.Drop, SlotInputRules.Gamepad(true, true));
        Assert.Equal(SlotModifier.Select, SlotInputRules.Gamepad(false, false));
    }
    [Fact]
    public void NativeChestStaysWhileAViewOrAGrantHoldsIt()
    {
        var loads = new ChestNativeLoads<object, int>();
        object a = new object(), b = new object(), c = new object();
        // Chest 1 stays loaded until both views, a and b, have unloaded. Chest 2 was recorded by a
        // grant and stays loaded after its only view unloads. A second grant for it returns false.
        loads.Add(1); loads.Track(a, 1); loads.Track(b, 1);
        loads.Unload(a);
        Assert.True(loads.Contains(1));
        loads.Unload(b);
        Assert.False(loads.Contains(1));
        Assert.True(loads.RecordGrant(2));
        Assert.False(loads.RecordGrant(2));
        loads.Track(c, 2); loads.Unload(c);
        Assert.True(loads.Contains(2));
        // Doubling from 30 gives 30, 60 and 240 for attempts 1, 2 and 4, but attempt 5 gets 300
        // rather than 480.
        Assert.Equal(new[] { 30.0, 60.0, 240.0, 300.0 }, new[] { 1, 2, 4, 5 }.Select(ChestAskRules.Rest));
    }
    [Fact]
    public void PickupTakesByWeightStopsAtTheCarrierAndLeavesSwimmingFish()
    {
        // A weight of 280 plus 15 is 295, within 300, so the item is taken; 290 plus 15 is 305, so
        // it is refused.
        Assert.True(PickupRules.CanTake(true, false, 280f, 15f, 300f));
        Assert.False(PickupRules.CanTake(true, false, 290f, 15f, 300f));
        Assert.Equal(1f, PickupRules.Step(1f, 0.1f));
        // Glide gives 40 for 60, and falls back to PickupRules.Speed for NaN.
        Assert.Equal(40f, PickupRules.Glide(60f));
        Assert.Equal(PickupRules.Speed, PickupRules.Glide(float.NaN));
        // A fresh drop without a Fish component is not a swimming fish; adding one makes it count,
        // and setting m_outOfWater stops it counting.
        var drop = new UnityEngine.GameObject("fish").AddComponent<ItemDrop>();
        Assert.False(PickupRules.SwimmingFish(drop));
        var fish = drop.gameObject.AddComponent<Fish>();
        Assert.True(PickupRules.SwimmingFish(drop));
        fish.m_outOfWater = true;
        Assert.False(PickupRules.SwimmingFish(drop));
    }

    [Fact]
    public void StackTableRefusesCoinsAndKeysAndOverridesOnlyStackingItems()
    {
        // Item names are trimmed, so " Coins " is still refused with its reason, and " Wood "
        // reads back as Wood. CryptKey and a stack of 10000 are refused too.
        Assert.False(StackTableRules.Read(new Dictionary<string, object> { ["item"] = " Coins ", ["stack"] = 50L }, out _, out var coin));
        Assert.Equal("coins keep their own limit", coin);
        Assert.False(StackTableRules.Read(new Dictionary<string, object> { ["item"] = "CryptKey", ["stack"] = 50L }, out _, out _));
        Assert.False(StackTableRules.Read(new Dictionary<string, object> { ["item"] = "Wood", ["stack"] = 10000L }, out _, out _));
        Assert.True(StackTableRules.Read(new Dictionary<string, object> { ["item"] = " Wood ", ["stack"] = 300L }, out var row, out _));
        Assert.Equal("Wood", row.Item);
        // A base of 1 stays 1, while 50 times 3 is capped at 20.
        Assert.Equal(1, StackTableRules.Maximum(1, 3, 20));
        Assert.Equal(20, StackTableRules.Maximum(50, 3, 20));
        // 40000 times 2 is 80000, which is clipped to 65535; a NaN factor falls back to 2.
        Assert.Equal(65535, StackRules.Maximum(40000, 2));
        Assert.Equal(2, StackRules.Factor(float.NaN));
    }

    /// <summary>
    /// Add raises Adds and returns the requested amount, Rollback lowers it, and Commit returns
    /// Publishes; Size is always 16 and Remove always returns 0.
    /// </summary>
    sealed class CountingStore : IChestStore, IChestCommit
    {
        public int Adds;
        public bool Publishes = true;
        public void Begin(ChestRequest request) { }
        public bool Commit(ChestOwner ledger) => Publishes;
        public void Rollback() => Adds--;
        public int Size(ChestRequest r) => 16;
        public int Remove(ChestRequest r, out object data) { data = null; return 0; }
        public int Add(ChestRequest r) { Adds++; return r.Amount; }
    }

    [Fact]
    public void ChestOwnerAppliesARequestOnceKeepsItsPurposeAndRefusesItLate()
    {
        var owner = new ChestOwner();
        var store = new CountingStore();
        var put = new ChestRequest { Id = 5, Sender = 9, Kind = ReqKind.Put, Amount = 3, Purpose = 2, Deadline = 100 };
        // Replaying request 5 from sender 9 adds nothing more but still answers with its amount,
        // 3, and the first result keeps purpose 2.
        var first = owner.Apply(store, put, 1);
        var again = owner.Apply(store, put, 2);
        Assert.Equal(1, store.Adds);
        Assert.Equal(3, again.Amount);
        Assert.Equal(2, first.Purpose);
        // A deadline of 1 is already past at time 5, so the request comes back Late and Adds stays
        // 1.
        var late = owner.Apply(store, new ChestRequest { Id = 6, Sender = 9, Kind = ReqKind.Put, Amount = 3, Deadline = 1 }, 5);
        Assert.True(late.Late);
        Assert.Equal(1, store.Adds);
        // A put whose publication failed is applied afresh when it is sent again.
        store.Publishes = false;
        var retried = new ChestRequest { Id = 7, Sender = 9, Kind = ReqKind.Put, Amount = 2, Deadline = 100 };
        // The failed publication reports Late. Adds ends at 2 after the successful retry, so the
        // failed attempt neither stays counted nor is treated as a replay.
        Assert.True(owner.Apply(store, retried, 6).Late);
        store.Publishes = true;
        Assert.Equal(2, owner.Apply(store, retried, 7).Amount);
        Assert.Equal(2, store.Adds);
    }
}
