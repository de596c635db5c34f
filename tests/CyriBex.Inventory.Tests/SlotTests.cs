using System;
using Xunit;

// Dedicated slots, slot shortcuts, bulk actions and slot movement: the host (examples/Host) plays the
// game with the plug-in started by InventoryPlugin.Init, driven as a player would, and its output is read back.
public class SlotTests
{
    static string Host(params string[] lines) => PeerTests.Host(lines);

    [Fact]
    public void TheBandBelowTheBagTakesFoodInAFoodCellAndRefusesWood()
    {
        var output = Host("give Wood 5", "give CookedMeat 5", "move 0 0 0 5", "move 1 0 0 5", "inv");
        Assert.Contains("cannot move there\nmoved CookedMeat to (0, 5)\n", output);
        Assert.Contains("(0, 0) Wood x5/100", output);
    }

    [Fact]
    public void TheMeadShortcutUsesTheMeadInItsSlot()
    {
        var output = Host("give Wood 5", "give MeadHealthMinor 3", "move 1 0 3 5", "key Alt+Z", "inv");
        Assert.Contains("pressed Alt+Z", output);
        Assert.Contains("MeadHealthMinor x2/20", output);
    }

    [Fact]
    public void StoringToNearbyChestsTellsWhatMoved()
    {
        var output = Host("give Stone 20", "move 0 0 0 1", "chest", "put 0 Stone 10", "key Ctrl+Q", "frames 100", "chestinv 0");
        Assert.Contains("[top left] Stored 20 items in 1 chest", output);
        Assert.Contains("(0, 0) Stone x30/100\n1 stacks\n", output);
    }

    [Fact]
    public void ABagDragMovesTheStackAndAChestCellNeedsAnOpenChest()
    {
        var output = Host("give Wood 5", "give Stone 5", "tab", "drag bag 1,0 bag 1,1", "inv", "drag bag 0,0 chest 0,0");
        Assert.Contains("(1, 1) Stone x5/100", output);
        Assert.Contains("error: drag bag|chest X,Y bag|chest X2,Y2 (a chest cell needs an open chest)", output);
    }
}
