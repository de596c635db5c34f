/*
 * Each host test sends console commands to a fresh host process through PeerTests.Host and matches
 * pieces of its text output. The other tests call the static rule classes directly with literal
 * flags and values. The host runs share no state, because every call starts its own process with
 * its own temporary directory. So a scenario needs all its setup in one command list, which is why
 * FoodInSlots is spread in front of the later commands.
 */
using System;
using System.Collections.Generic;
using CyriBex.Inventory;
using Xunit;

// Gear the player wears, carries and eats, run through the host: auto equip, shield equip, worn
// extras and the trinket pair, base carry and the hand sheath; then the rules they rest on.
public class GearTests
{
    /// <summary>
    /// Forwards to the shared launcher, so each call here costs one new host process.
    /// </summary>
    static string Host(params string[] lines) => PeerTests.Host(lines);

    /// <summary>
    /// Opens the bag, then gives each consumable and drags it from (0, 0) to row 5, columns 0 to 3.
    /// The drags expect each new stack to appear at (0, 0) once the previous one has moved off it.
    /// </summary>
    static readonly string[] FoodInSlots = { "tab", "give CookedMeat 5", "drag bag 0,0 bag 0,5", "give Raspberry 5", "drag bag 0,0 bag 1,5",
        "give Mushroom 5", "drag bag 0,0 bag 2,5", "give MeadHealthMinor 3", "drag bag 0,0 bag 3,5" };

    [Fact]
    public void WornGearKeepsItsActionBarKey()
    {
        // Hotbar 1 is pressed twice, with a worn listing after each press, so the output shows the
        // axe coming off and then going back on.
        var output = Host("tab", "give AxeStone 1", "use 0,0", "frames 60", "inv", "bar", "hotbar 1", "worn", "hotbar 1", "worn");
        // After the axe is used from (0, 0), the expected inventory lists it at (6, 4), and the
        // bar shows key 1 faded as worn.
        Assert.Contains("(6, 4) AxeStone x1/1 weight 2\ntotal weight 2\n1 AxeStone faded worn\n", output);
        // The first press leaves equipment weight at 0, and the second wears the axe again at the
        // same cell, (6, 4).
        Assert.Contains("pressed hotbar 1\nfoods: \neffects: \nequipment weight 0,", output);
        Assert.Contains("pressed hotbar 1\nworn AxeStone at (6, 4) (right hand)\n", output);
    }

    [Fact]
    public void ThePlayerEatsFromTheFoodSlotsUntilThreeFoodsRunWhileAutoEatIsOn()
    {
        // Only the second run turns auto eat off, so this run relies on it being on by default;
        // 600 frames are enough for the three foods to be eaten.
        Assert.Contains("foods: CookedMeat, Raspberry, Mushroom\n", Host([.. FoodInSlots, "frames 600", "worn"]));
        // The same setup with the toggle turned off first leaves the food list empty.
        Assert.Contains("foods: \n", Host(["set auto_eat false", .. FoodInSlots, "frames 600", "worn"]));
    }

    [Fact]
    public void EatAllAndDrinkConsumeFromTheSlots()
    {
        // Eat all takes the three foods and Drink takes one mead, so the mead stack at (3, 5)
        // drops from 3 to 2 with its limit of 20.
        var output = Host(["set auto_eat false", .. FoodInSlots, "click Eat all", "click Drink", "worn", "inv"]);
        Assert.Contains("foods: CookedMeat, Raspberry, Mushroom\neffects: Potion_health_minor\n", output);
        Assert.Contains("(3, 5) MeadHealthMinor x2/20", output);
    }

    [Fact]
    public void AWornPackAddsRowsAndStaysOnWhileWhatTheyHoldHasNoRoomElsewhere()
    {
        // The pack grows the bag from 8x8 to 8x10 before the wood arrives. The first throw of the
        // pack is refused as inventory full; after one wood stack at (0, 4) is thrown, the second
        // throw succeeds and the bag shrinks back.
        var output = Host("pickup Backpack", "frames 5", "worn", "give Wood 3300", "tab", "hold Ctrl+Mouse0", "throw 7,7", "throw 0,4", "throw 7,7", "frames 60", "worn");
        Assert.Contains("bag 8x10\n", output);
        Assert.Contains("kept Backpack x1\n[center] $inventory_full\ndropped Wood x100\ndropped Backpack x1\n", output);
        Assert.EndsWith("bag 8x8\n", output);
    }

    [Fact]
    public void PickedUpGearGoesOnOnlyWhileTheToggleIsOn()
    {
        // Auto equip is on by default here; the second run makes the same pickup with it off and
        // expects the chest piece not to be worn.
        Assert.Contains("worn ArmorLeatherChest", Host("pickup ArmorLeatherChest", "worn"));
        Assert.DoesNotContain("worn ArmorLeatherChest", Host("set auto_equip false", "pickup ArmorLeatherChest", "worn"));
    }

    [Fact]
    public void AShieldGoesOnAfterAOneHandedWeapon()
    {
        // Only the axe is used, yet the shield given second at (1, 0) is expected in the left hand
        // as well.
        var output = Host("tab", "give AxeStone 1", "give ShieldWood 1", "use 0,0", "worn");
        Assert.Contains("worn AxeStone at (0, 0) (right hand)", output);
        Assert.Contains("worn ShieldWood at (1, 0) (left hand)", output);
    }

    [Fact]
    public void ExtraUtilityAndSecondTrinketCountAsWornThroughSaveAndLoad()
    {
        // The four items at (0, 0) to (3, 0) are used in turn, and a relog comes before the
        // listing, so their worn state must survive save and load.
        var output = Host("tab", "give TrinketBronze 1", "give TrinketIron 1", "give BeltStrength 1", "give Wishbone 1",
            "use 0,0", "use 1,0", "use 2,0", "use 3,0", "relog", "worn");
        // Only output after the relog marker is searched, so lines printed before the relog cannot
        // satisfy the checks.
        var after = output.Substring(output.IndexOf("logged in again", StringComparison.Ordinal));
        foreach (var name in new[] { "TrinketBronze", "TrinketIron", "BeltStrength", "Wishbone" })
            Assert.Contains("worn " + name, after);
        // The expected effect order puts the second trinket last, after the belt and the wishbone.
        Assert.Contains("effects: TrinketBronze, BeltStrength, Wishbone, TrinketIron", after);
        // The belt's effect adds 150 to the carry limit; the four weigh 2.1.
        Assert.Contains("equipment weight 2.1, carry limit 450", after);
        // A belt dropped on the empty utility slot is worn there.
        var dropped = Host("tab", "give BeltStrength 1", "drag bag 0,0 bag 0,2", "lift 0,2", "slot UTILITY", "worn");
        // The belt is first dragged to bag cell (0, 2), then lifted from there and dropped on the
        // UTILITY slot.
        Assert.Contains("worn BeltStrength", dropped);
    }

    [Fact]
    public void HandItemsArePutAwayAtAStationAndDrawnOnLeaving()
    {
        // Only the listing printed after leaving the workbench is searched for the right hand, so
        // the listing before the station cannot pass the check.
        var output = Host("tab", "give AxeStone 1", "use 0,0", "station on", "worn", "station off", "worn");
        Assert.Contains("put away: AxeStone", output);
        Assert.Contains("(right hand)", output.Substring(output.IndexOf("left the workbench", StringComparison.Ordinal)));
    }

    [Fact]
    public void AutoEquipMapsTypesAndPacksToSlots()
    {
        // Chest maps to the pack slot when the flag is true; Shoulder maps to the cape with the
        // flag left out; a one-handed weapon has no auto-equip slot.
        Assert.Equal(GearSlot.Pack, AutoEquipRules.SlotFor("Chest", true));
        Assert.Equal(GearSlot.Cape, AutoEquipRules.SlotFor("Shoulder"));
        Assert.Equal(GearSlot.None, AutoEquipRules.SlotFor("OneHandedWeapon"));
        // ShouldEquip refuses the None slot, and it also refuses Head when the third flag is
        // false, even with the first flag true.
        Assert.False(AutoEquipRules.ShouldEquip(true, GearSlot.None, true));
        Assert.False(AutoEquipRules.ShouldEquip(true, GearSlot.Head, false));
    }

    [Fact]
    public void ShieldChoicePrefersLastThenHotbarThenBlockAndSkipsBroken()
    {
        // An option whose fourth flag is set beats one with a higher second value. With both
        // fourth flags false, the lower first value beats a higher second value. A full tie keeps
        // index 0. A lone option with the third flag set yields -1.
        Assert.Equal(1, ShieldEquipRules.Choose(new[] { new ShieldEquipRules.Option(1, 50, false, false), new ShieldEquipRules.Option(0, 5, false, true) }));
        Assert.Equal(1, ShieldEquipRules.Choose(new[] { new ShieldEquipRules.Option(5, 50, false, false), new ShieldEquipRules.Option(2, 5, false, false) }));
        Assert.Equal(0, ShieldEquipRules.Choose(new[] { new ShieldEquipRules.Option(0, 20, false, false), new ShieldEquipRules.Option(0, 20, false, false) }));
        Assert.Equal(-1, ShieldEquipRules.Choose(new[] { new ShieldEquipRules.Option(1, 50, true, true) }));
        // Offer stays false for this set of flags, even with the first three true.
        Assert.False(ShieldEquipRules.Offer(true, true, true, false, false, ShieldEquipRules.Refuse(true, true), false));
    }

    [Fact]
    public void TrinketPairDecidesKeepSwapRefuseAndFill()
    {
        // Decide names its action as a string; the sixth argument is TrinketPairRules.Second or
        // null, and each case changes only a few of the seven flags.
        Assert.Equal("swap", TrinketPairRules.Decide(true, true, false, true, false, TrinketPairRules.Second, false));
        Assert.Equal("keep", TrinketPairRules.Decide(true, false, false, true, false, null, false));
        Assert.Equal("refuse", TrinketPairRules.Decide(true, false, true, false, false, null, false));
        Assert.Equal("second", TrinketPairRules.Decide(false, false, false, false, false, null, true));
        Assert.Equal("replace-first", TrinketPairRules.Decide(true, true, false, false, false, null, false));
        // LoadSlot returns Second when given Second together with false.
        Assert.Equal(TrinketPairRules.Second, TrinketPairRules.LoadSlot(TrinketPairRules.Second, false));
    }
}
