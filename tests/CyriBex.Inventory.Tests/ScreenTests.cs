/*
 * Each test opens the inventory with tab, some of them more than once, and matches the layout the
 * host prints. That covers panel and button positions and sizes, the bag grid's dimensions, cell
 * positions and marks, and which stock screen elements are hidden. Every number checked here comes
 * straight from that printed output.
 */
using Xunit;

// The inventory screen as the host lays it out when it is opened (tab).
public class ScreenTests
{
    static string Host(params string[] lines) => PeerTests.Host(lines);

    [Fact]
    public void TheBagPanelReplacesTheStockWindowWhoseArtAndTilesAreHidden()
    {
        var output = Host("tab");
        // The bag panel's action labels are expected in this exact order, and the hidden list must
        // include the stock art paths named.
        Assert.Contains("panel Inventory at (-642, 500) size (528, 418): [Lock slots] | [Destroy item] | To chests | Restock | Sort |", output);
        Assert.Contains("hidden: Player/Darken, Player/sunken, Player/selected_frame, Player/Armor, Player/Weight,", output);
        Assert.Contains("Info/Bkg\n", output);
    }

    [Fact]
    public void TheHeaderIconsLeaveTheHiddenInfoCardForARowOverTheBagAndStillOpenTheirPages()
    {
        var output = Host("tab", "click Skills");
        // The three header buttons are 40x40 at the same y, 48 apart on x, and clicking Skills
        // must still report its page opening.
        Assert.Contains("button Texts at (-634, 492) size (40, 40)\nbutton Skills at (-586, 492) size (40, 40)\nbutton Trophies at (-538, 492)", output);
        Assert.Contains("clicked Skills: the skills page opens", output);
    }

    [Fact]
    public void TheCraftingColumnSitsBesideTheBagAndBesideTheOpenChest()
    {
        // Before the chest opens, crafting sits at x -106; with chest C open, the chest panel
        // takes x -106 and crafting moves to x 220.
        var output = Host("tab", "chest place C 4 3", "open C", "tab");
        Assert.Contains("crafting at (-106, 300)", output);
        Assert.Contains("panel C at (-106, 500) size (318, 472)", output);
        Assert.Contains("crafting at (220, 300)", output);
    }

    [Fact]
    public void TheBagGridIsEightWideWithTheRowsOfTheSliderAndTheSlotBand()
    {
        // The grid is printed at 8x8 first, and at 8x9 after the bag is closed, the row setting is
        // changed to 5 and the bag is reopened.
        var output = Host("tab", "close", "set bag_rows 5", "tab");
        Assert.Contains("bag grid 8x8\n", output);
        Assert.Contains("bag grid 8x9\n", output);
    }

    [Fact]
    public void BagCellsShowRestyledCountsAndALockMarkOnALockedCell()
    {
        // Stone at (1, 0) is drawn 70 units right of the wood and carries the lock mark, having
        // been lifted while Lock slots was toggled on.
        var output = Host("give Wood 5", "give Stone 30", "tab", "click Lock slots", "lift 1,0", "click Lock slots", "frames 5", "grid");
        Assert.Contains("(0, 0) Wood 5 shown at (0, 0)\n(1, 0) Stone 30 shown at (70, 0) marks CyriBex.SlotLock,Glyph\n", output);
    }

    [Fact]
    public void AStackArrivingBelowTheBagViewScrollsItIntoView()
    {
        // With the pack worn, the view first spans rows 0 to 4; stone landing at (0, 5), drawn at
        // y -370, shifts the view to rows 1 to 5.
        var output = Host("pickup Backpack", "tab", "give Wood 4000", "frames 2", "grid", "give Stone 30", "frames 2", "grid");
        Assert.Contains("rows 0 to 4 in view", output);
        Assert.Contains("(0, 5) Stone 30 shown at (0, -370)\n0 cells hidden\nrows 1 to 5 in view", output);
    }

    [Fact]
    public void TheTrashKeyDestroysTheHeldStackAfterTheConfirmationOrAtOnceWithoutIt()
    {
        // Cancel keeps the wood and Destroy removes all 30, leaving the 5 stone; with the
        // confirmation turned off, Delete removes the stone at once, bringing the weight to 0.
        var output = Host("give Wood 30", "give Stone 5", "tab", "lift 0,0", "key Delete", "click Cancel", "key Delete", "click Destroy", "inv",
            "set trash_confirm false", "lift 1,0", "key Delete", "inv");
        Assert.Contains("clicked Destroy\n(1, 0) Stone x5/100 weight 5\ntotal weight 5\n", output);
        Assert.Contains("pressed Delete\ntotal weight 0\n", output);
    }

    [Fact]
    public void WornGearIsShownInItsSlotAroundTheCharacterAndOnTheModel()
    {
        // The first tab shows an empty model; after the chest piece is used and the bag reopened,
        // it appears in its slot between HEAD and LEGS and on the model.
        var output = Host("tab", "give ArmorLeatherChest 1", "use 0,0", "frames 30", "tab");
        Assert.Contains("| (view 116x136) |", output);
        Assert.Contains("model wears: \n", output);
        Assert.Contains("| HEAD | <ArmorLeatherChest> | LEGS |", output);
        Assert.Contains("model wears: ArmorLeatherChest\n", output);
    }
}
