/*
 * The host tests script bag moves, drags and chest actions through PeerTests.Host and match its
 * printed output. The rule tests call SlotRules, SlotDragRules, InventoryActionRules,
 * InventoryActions and BulkActionRules directly. Throughout, row 5 of the 8-wide bag is the slot
 * band: food takes columns 0 to 2, and the mead goes in column 3. The helpers Food and Pile build
 * minimal items for the rule tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using CyriBex.Inventory;
using Xunit;

// Dedicated slots, slot shortcuts, bulk actions and slot movement: the host (examples/Host) plays the
// game with the plug-in started by InventoryPlugin.Init, driven as a player would, and its output is read back.
public class SlotTests
{
    static string Host(params string[] lines) => PeerTests.Host(lines);

    [Fact]
    public void TheBandBelowTheBagTakesFoodInAFoodCellAndRefusesWood()
    {
        // Wood cannot go to band cell (0, 5), but the meat at (1, 0) can, so the wood stays at (0,
        // 0).
        var output = Host("give Wood 5", "give CookedMeat 5", "move 0 0 0 5", "move 1 0 0 5", "inv");
        Assert.Contains("cannot move there\nmoved CookedMeat to (0, 5)\n", output);
        Assert.Contains("(0, 0) Wood x5/100", output);
    }

    [Fact]
    public void UnderAnotherScreenTheBagGrowsBackToHoldAFoodSavedInItsSlot()
    {
        // Bob saves food in slot (0, 5), leaves and rejoins under another screen; his bag is
        // expected at 8x6, just tall enough to keep row 5 and the food in it.
        var output = Host("join bob", "frames 50", "as bob give CookedMeat 5", "as bob tab", "as bob drag bag 0,0 bag 0,5", "as bob leave",
            "join bob --other-screen", "frames 50", "as bob inv", "as bob worn");
        Assert.Contains("(0, 5) CookedMeat x5/40 weight 1.25\ntotal weight 1.25\n", output);
        Assert.EndsWith(", bag 8x6\n", output);
    }

    [Fact]
    public void TheMeadShortcutUsesTheMeadInItsSlot()
    {
        // After the mead is dragged into (3, 5), Alt+Z drinks one from that slot, bringing 3 down
        // to 2.
        var output = Host("give Wood 5", "give MeadHealthMinor 3", "tab", "drag bag 1,0 bag 3,5", "frames 1", "key Alt+Z", "inv");
        Assert.Contains("pressed Alt+Z", output);
        Assert.Contains("MeadHealthMinor x2/20", output);
    }

    [Fact]
    public void StoringToNearbyChestsTellsWhatMoved()
    {
        // All 20 carried stone go to chest 0, which already held 10, so it ends at 30 and the
        // message counts one chest.
        var output = Host("give Stone 20", "move 0 0 0 1", "chest", "put 0 Stone 10", "frames 100", "key Ctrl+Q", "frames 100", "chestinv 0");
        Assert.Contains("[top left] Stored 20 items in 1 chest", output);
        Assert.Contains("(0, 0) Stone x30/100\n1 stacks\n", output);
    }

    [Fact]
    public void RestockTopsUpCarriedStacksFromTheChestsInReach()
    {
        // The restock key is set to Ctrl+R first. Wood 90 is topped up to its limit of 100 with 10
        // of the chest's 40, while stone 5 takes all 40 to reach 45.
        var output = Host("give Wood 90", "give Stone 5", "chest", "put 0 Wood 40", "put 0 Stone 40", "frames 100", "set restock_key Ctrl+R", "tab", "key Ctrl+R", "inv");
        Assert.Contains("(0, 0) Wood x100/100 weight 100\n(1, 0) Stone x45/100", output);
    }

    [Fact]
    public void ABagDragMovesTheStackAndAChestCellNeedsAnOpenChest()
    {
        // The bag-to-bag drag works; the chest cell fails because no chest is open, and the usage
        // error is printed.
        var output = Host("give Wood 5", "give Stone 5", "tab", "drag bag 1,0 bag 1,1", "inv", "drag bag 0,0 chest 0,0");
        Assert.Contains("(1, 1) Stone x5/100", output);
        Assert.Contains("error: drag bag|chest X,Y bag|chest X2,Y2 (a chest cell needs an open chest)", output);
    }

    [Fact]
    public void AFoodDraggedIntoItsSlotIsMarkedThereAndStaysThroughTheReconcile()
    {
        // The 120 frames give the reconcile time to run, and the food must still be at (0, 5), not
        // back at (0, 0).
        var output = Host("tab", "give CookedMeat 5", "drag bag 0,0 bag 0,5", "frames 120", "inv");
        Assert.Contains("(0, 5) CookedMeat", output);
        Assert.DoesNotContain("(0, 0) CookedMeat", output);
    }

    [Fact]
    public void TheSortDropdownMergesAndSortsTheBagBelowTheActionBar()
    {
        // Sorting by name merges the 5 and the 7 wood into 12 and puts resin before wood on row 1,
        // with row 0 left empty. An unknown option prints the dropdown error.
        var output = Host("give Wood 5", "move 0 0 3 2", "give Resin 4", "move 0 0 6 3", "chest", "put 0 Wood 7", "open 0",
            "take 0,0", "move 0 0 5 1", "choose Sort Name", "inv", "choose Sort Nope");
        Assert.Contains("chose Name\n(0, 1) Resin x4/200 weight 0.6\n(1, 1) Wood x12/100 weight 12\ntotal weight 12.6\n", output);
        Assert.Contains("error: choose LABEL OPTION needs a shown dropdown with that caption and option", output);
    }

    [Fact]
    public void ALockedBagCellKeepsItsStackFromStackAllAndNewItemsGoElsewhere()
    {
        // Cells (0, 1) and (0, 0) are locked, and the resin is moved away to (2, 2). Stack all
        // then takes 10 stone, 10 wood and the 4 carried wood, 24 in all, but leaves the locked
        // stone. The new ore avoids the locked empty (0, 0) and lands at (1, 0).
        var output = Host("give Stone 5", "move 0 0 0 1", "give Wood 4", "move 0 0 1 1", "give Resin 2", "chest", "put 0 Stone 10",
            "put 0 Wood 10", "open 0", "click Lock slots", "lift 0,1", "lift 0,0", "click Lock slots", "move 0 0 2 2", "stackall",
            "give CopperOre 3", "inv");
        Assert.Contains("stacked: Chest 0 holds 24 items", output);
        Assert.Contains("(1, 0) CopperOre x3/100 weight 15\n(0, 1) Stone x5/100 weight 5\n", output);
    }

    /// <summary>
    /// The item carries only the food kind bit, at the given cell, with the given slot mark.
    /// </summary>
    static SlotRules.Item Food(int x, int y, string mark) => new SlotRules.Item { X = x, Y = y, Mark = mark, Kinds = SlotRules.Bit(SlotKind.Food) };

    [Fact]
    public void TheReconcileKeepsMarkedFoodInItsSlotFetchesItHomeAndSendsUnmarkedBandItemsToTheBag()
    {
        // FOOD 1 stays at (0, 5). The unmarked food in the band goes to the first bag cell, (0,
        // 1). FOOD 3 is fetched from (3, 2) to its slot at (2, 5). Changed is true because items
        // moved.
        var plan = SlotRules.Reconcile(new[] { Food(0, 5, "FOOD 1"), Food(1, 5, null), Food(3, 2, "FOOD 3") }, 8, 4);
        Assert.Equal(new[] { 0, 0, 2 }, plan.X);
        Assert.Equal(new[] { 5, 1, 5 }, plan.Y);
        Assert.Equal(new[] { "FOOD 1", null, "FOOD 3" }, plan.Mark);
        Assert.True(plan.Changed);
    }

    [Fact]
    public void ASlotCellTakesOnlyItsEnabledAvailableKindAndADropOnItDecidesByFitStackAndWholeness()
    {
        int food = SlotRules.Bit(SlotKind.Food);
        // An item of kind 0 fits ordinary cell (3, 2) but not (0, 5), and food fits (0, 5) but not
        // (3, 5). A false last flag refuses the food, and SlotCounts(1, 3, 3) leaves column 1
        // outside the food slots.
        Assert.True(SlotRules.CanPlace(0, 3, 2, 8, 4, true));
        Assert.True(SlotRules.CanPlace(food, 0, 5, 8, 4, true));
        Assert.False(SlotRules.CanPlace(0, 0, 5, 8, 4, true));
        Assert.False(SlotRules.CanPlace(food, 3, 5, 8, 4, true));
        Assert.False(SlotRules.CanPlace(food, 0, 5, 8, 4, false));
        Assert.False(SlotRules.CanPlace(food, 1, 5, 8, 4, true, new SlotCounts(1, 3, 3)));
        // Drop returns Refuse, Mark, Split, Merge or Swap depending on the flags; the two final
        // cases differ only in the last flag, which turns Swap into Refuse.
        Assert.Equal(SlotDrop.Refuse, SlotRules.Drop(false, false, false, false, true, true));
        Assert.Equal(SlotDrop.Mark, SlotRules.Drop(true, true, true, false, true, false));
        Assert.Equal(SlotDrop.Split, SlotRules.Drop(true, false, false, false, true, false));
        Assert.Equal(SlotDrop.Merge, SlotRules.Drop(true, true, false, true, true, false));
        Assert.Equal(SlotDrop.Swap, SlotRules.Drop(true, true, false, false, true, true));
        Assert.Equal(SlotDrop.Refuse, SlotRules.Drop(true, true, false, false, true, false));
    }

    [Fact]
    public void ADragSwapsOnlyWholeStacksNeedsTheDisplacedItemToFitBackAndKeepsTotals()
    {
        // Swaps needs both the second and fifth flags. SourceAllowed refuses until its optional
        // fifth argument is true.
        Assert.True(SlotDragRules.Swaps(true, true, false, false, true));
        Assert.False(SlotDragRules.Swaps(true, true, false, false, false));
        Assert.False(SlotDragRules.Swaps(true, false, false, false, true));
        Assert.False(SlotDragRules.Allowed(false, false, true, false, false, true, true, true));
        Assert.True(SlotDragRules.Allowed(false, false, true, false, true, true, true, true));
        Assert.False(SlotDragRules.Allowed(true, true, false, true, false, false, false, false));
        Assert.False(SlotDragRules.Allowed(true, false, true, true, false, true, true, false));
        Assert.False(SlotDragRules.SourceAllowed(true, 3, 0, true));
        Assert.True(SlotDragRules.SourceAllowed(true, 3, 0, true, true));
        // A marked item with index -1 and a true flag gets the bag mark, an unmarked one stays
        // null, and a valid slot index with a false flag gets that slot's mark.
        Assert.Equal(SlotDragRules.Bag, SlotDragRules.MarkAfter("FOOD 1", -1, true));
        Assert.Null(SlotDragRules.MarkAfter(null, -1, true));
        Assert.Equal("FOOD 1", SlotDragRules.MarkAfter(null, SlotRules.Find("FOOD 1"), false));
        var before = new[] { new KeyValuePair<string, int>("A", 5), new KeyValuePair<string, int>("B", 2) };
        // Conserved sums by name, so A 3 plus A 2 matches the original A 5; swapping B 2 for C 2
        // breaks the totals.
        Assert.True(SlotDragRules.Conserved(before, new[] { new KeyValuePair<string, int>("A", 3), new KeyValuePair<string, int>("B", 2), new KeyValuePair<string, int>("A", 2) }));
        Assert.False(SlotDragRules.Conserved(before, new[] { new KeyValuePair<string, int>("A", 5), new KeyValuePair<string, int>("C", 2) }));
    }

    /// <summary>
    /// Every pile has a stack limit of 50, which the merge case relies on.
    /// </summary>
    static ItemDrop.ItemData Pile(string name, int stack, int x, int y) => new ItemDrop.ItemData
    {
        m_stack = stack, m_gridPos = new Vector2i(x, y), m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_maxStackSize = 50 },
    };

    [Fact]
    public void PlacementLeavesLockedCellsLastAndMergeSkipsLockedAndActionBarStacks()
    {
        // With (0, 0) locked in an empty 3x2 grid, the true flag skips it for (1, 0). With the
        // flag false and every other cell taken, the locked cell is used last. A full grid returns
        // false with (-1, -1).
        Assert.True(InventoryActionRules.FirstEmptyLocksLast(3, 2, true, (x, y) => false, (x, y) => x == 0 && y == 0, out var cx, out var cy));
        Assert.Equal((1, 0), (cx, cy));
        Assert.True(InventoryActionRules.FirstEmptyLocksLast(3, 2, false, (x, y) => x > 0 || y > 0, (x, y) => x == 0 && y == 0, out cx, out cy));
        Assert.Equal((0, 0), (cx, cy));
        Assert.False(InventoryActionRules.FirstEmpty(3, 2, (x, y) => true, out cx, out cy));
        Assert.Equal((-1, -1), (cx, cy));
        // A stack of 45 with limit 50 takes 5 of 15, a stack of 55 takes 0, and a false flag takes
        // 0.
        Assert.Equal(5, InventoryActionRules.MergeAmount(15, 45, 50, true));
        Assert.Equal(0, InventoryActionRules.MergeAmount(15, 55, 50, true));
        Assert.Equal(0, InventoryActionRules.MergeAmount(15, 5, 50, false));
        var items = new List<ItemDrop.ItemData> { Pile("Wood", 40, 0, 1), Pile("Wood", 30, 1, 1), Pile("Wood", 20, 2, 1), Pile("Wood", 5, 0, 0) };
        // The 40 at (0, 1) is filled to 50 from the 20 at (2, 1), leaving 10. The 30 at (1, 1) is
        // excluded by the predicate, and the 5 at (0, 0) is left alone. The 10 moved units are
        // returned.
        Assert.Equal(10, InventoryActions.MergeItemsWithin(items, true, null, cell => cell.x == 1 && cell.y == 1));
        Assert.Equal(new[] { 50, 30, 10, 5 }, items.Select(i => i.m_stack));
    }

    [Fact]
    public void SortOrdersByCategoryNameOrWeight()
    {
        var items = new[] { ("b", 2, 5f), ("A", 1, 3f), ("c", 1, 2f) };
        // Category sorts by the int, then by name, so A comes before c; Name ignores case; Weight
        // puts the heaviest first, 5 then 3 then 2.
        Assert.Equal("A c b", string.Join(" ", InventoryActionRules.Order(items, InventorySortMode.Category, i => i.Item2, i => i.Item1, i => i.Item3).Select(i => i.Item1)));
        Assert.Equal("A b c", string.Join(" ", InventoryActionRules.Order(items, InventorySortMode.Name, i => i.Item2, i => i.Item1, i => i.Item3).Select(i => i.Item1)));
        Assert.Equal("b A c", string.Join(" ", InventoryActionRules.Order(items, InventorySortMode.Weight, i => i.Item2, i => i.Item1, i => i.Item3).Select(i => i.Item1)));
    }

    [Fact]
    public void BulkFeedbackCountsEachReplyOnceAndOnlyChestsThatGaveSomething()
    {
        var store = new BulkActionRules();
        // A gives 3 and then 2, and C gives 0; while request 1 to chest B is pending, the message
        // says items are still being stored.
        store.Add("A", 3); store.Add("A", 2); store.Add("C", 0);
        store.Ask(1, "B");
        Assert.Equal("Storing items...", store.Message(false));
        // Settling request 1 twice counts its 4 once: 3 + 2 + 4 is 9, in chests A and B, because C
        // gave nothing.
        store.Settle(1, 4); store.Settle(1, 4);
        Assert.Equal("Stored 9 items in 2 chests", store.Message(false));
        var restock = new BulkActionRules();
        // A negative settle counts as nothing; after one item is added, the restock message uses
        // the singular for both item and chest.
        restock.Ask(2, "A"); restock.Settle(2, -3);
        Assert.Equal("Nothing to restock", restock.Message(true));
        restock.Add("A", 1);
        Assert.Equal("Restocked 1 item from 1 chest", restock.Message(true));
    }
}
