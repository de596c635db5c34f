/*
 * Drives the chest features through text commands sent to the host. Each test builds one script of
 * lines and checks the text the host prints back. Placing, filling, opening, clicking, typing and
 * a second player joining are all steps in that script, so the order of the lines is the order the
 * game sees them.
 */
using Xunit;

// The chest features through the host, as a player drives them.
public class ChestTests
{
    /// <summary>
    /// Passes every line on to PeerTests.Host and returns the whole printed output. Tests match
    /// fragments or its tail, so any line printed after the expected one breaks the EndsWith
    /// checks.
    /// </summary>
    static string Host(params string[] lines) => PeerTests.Host(lines);

    /// <summary>
    /// Three chests and 100 frames for them to settle. Tests spread this in front of their own
    /// steps.
    /// </summary>
    static readonly string[] ThreeChests = { "chest", "chest", "chest", "frames 100" };

    [Fact]
    public void ClosingAChestSortsItHereAndThroughTheHolderForAJoinedPlayer()
    {
        // Coins go in before bob sorts. In the final listing they come first and Wood wraps to (0,
        // 1), because the 3x2 box holds three stacks per row.
        var output = Host("chest place box 3 2", "frames 100", "put box Wood 7", "put box Stone 3", "put box Resin 5",
            "set sort_chests_on_close true", "open box", "close", "chestinv box",
            "join bob", "frames 100", "put box Coins 5", "as bob set sort_chests_on_close true", "as bob open box", "as bob close", "frames 20", "chestinv box");
        Assert.Contains("closed box\n(0, 0) Resin x5/200\n(1, 0) Stone x3/100\n(2, 0) Wood x7/100\n", output);
        Assert.EndsWith("(0, 0) Coins x5/999\n(1, 0) Resin x5/200\n(2, 0) Stone x3/100\n(0, 1) Wood x7/100\n4 stacks\n", output);
    }

    [Fact]
    public void LookingAtAChestShowsItsMergedContentsWhileThePreviewIsOn()
    {
        // Wood is put in twice, 7 and then 60, yet the preview lists it once as 67 Wood.
        var output = Host("chest", "frames 100", "put 0 Wood 7", "put 0 Stone 3", "put 0 Wood 60", "look 0", "look", "set chest_preview false", "look 0");
        Assert.Contains("Chest 0 2/6\n[ E ] Open\n3 Stone\n67 Wood\n", output);
        Assert.EndsWith("Settings.chest_preview = False\nChest 0\n", output);
    }

    [Fact]
    public void ChestsTakeTheSizeOfTheSettings()
    {
        var output = Host("set chest_columns 6", "set chest_rows 4", "chest");
        Assert.Contains("chest 0 (Chest 0) at 2 m, 6x4\n", output);
    }

    [Fact]
    public void TheChestIconsStepThroughTheChestsInRangeAndWrap()
    {
        // Next twice from chest 0 lands on Chest 2. Previous once from chest 0 wraps round to the
        // same Chest 2.
        var output = Host([.. ThreeChests, "open 0", "click Next chest", "click Next chest", "close", "open 0", "click Previous chest", "close"]);
        Assert.Contains("closed Chest 2\n", output);
        Assert.EndsWith("clicked Previous chest\nclosed Chest 2\n", output);
    }

    [Fact]
    public void ABrokenChestLeavesTheChestsTheCycleKnows()
    {
        // With chest 1 broken, a single Next from chest 0 reaches Chest 2.
        var output = Host([.. ThreeChests, "break 1", "frames 5", "open 0", "click Next chest", "close"]);
        Assert.EndsWith("closed Chest 2\n", output);
    }

    [Fact]
    public void AGatheringChestSweepsNearbyDropsIntoItself()
    {
        // The 300 frames give the sweep time to pull the dropped Resin in before the contents are
        // listed.
        var output = Host("chest", "frames 100", "open 0", "click Collects drops", "close", "walk -10 0", "drop 0 Resin 7", "frames 300", "chestinv 0");
        Assert.EndsWith("(0, 0) Resin x7/200\n1 stacks\n", output);
    }

    [Fact]
    public void AChestsLabelIsKeptOnTheChestAndShownToEveryPlayer()
    {
        var output = Host("chest place box 3 2", "frames 100", "open box", "type Label Tools", "close", "join bob", "frames 100", "as bob look box");
        Assert.EndsWith("Tools 0/6\n[ E ] Open\n", output);
    }

    [Fact]
    public void TheChestSearchCountsAndMarksTheMatchingStacksAndDimsTheRest()
    {
        // The search row counts one matching stack. The window line marks Wood and dims Stone.
        var output = Host("chest place box 3 2", "frames 100", "put box Wood 7", "put box Stone 3", "open box", "type Search Wood", "window");
        Assert.Contains("| Search | Wood | 1 |", output);
        Assert.EndsWith("cells: (0, 0) Wood 7 marked | (1, 0) Stone 3 dimmed\n", output);
    }
}
