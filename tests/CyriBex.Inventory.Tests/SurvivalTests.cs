/*
 * Runs scripted command lines through a shared text host and checks substrings of its output. The
 * last few rule tests call the pure helpers directly with numbers instead.
 */
using System;
using CyriBex.Inventory;
using Xunit;

// Pickup, the drop guard, door keys, portal items, keep on death, graves and vanilla saves, each run
// through the host from player commands; then the rules they rest on.
public class SurvivalTests
{
    /// <summary>
    /// Delegates to PeerTests.Host, so both test classes drive the same host and read the same
    /// output format.
    /// </summary>
    static string Host(params string[] lines) => PeerTests.Host(lines);

    [Fact]
    public void APickedUpKeyStaysOnTheRingAndIsShownInTheKeyRingPanel()
    {
        var output = Host("pickup CryptKey", "frames 5", "inv", "tab", "slot KEY RING");
        Assert.Contains("(3, 6) CryptKey x1/10", output);
        // EndsWith pins the panel line and the click as the last two lines of output.
        Assert.EndsWith("KEY RING panel: item:CryptKey#0\nclicked slot KEY RING\n", output);
    }

    [Fact]
    public void NearbyDropsGlideInWhileTheSettingIsOnAndTheGameLoopTakesOverWhileOff()
    {
        var on = Host("chest", "drop 0 Resin 7", "frames 20", "inv");
        Assert.Contains("Resin x7/", on);
        // Off: the game's own loop reaches 2 m, and the drop lies farther until the player walks up.
        var off = Host("set pickup false", "chest", "drop 0 Resin 7", "frames 20", "inv", "walk 2 0", "frames 2", "inv");
        // The echo of the walk command splits the output, so the inventory before and after the
        // walk can be checked apart.
        var walked = off.IndexOf("at 2 0 0", StringComparison.Ordinal);
        Assert.DoesNotContain("Resin x7/", off.Substring(0, walked));
        Assert.Contains("Resin x7/", off.Substring(walked));
    }

    [Fact]
    public void ThePickupKeyStopsBothLoops()
    {
        // With the pickup key pressed, nothing is taken even after walking up to the drop, and the
        // HUD reports the off state.
        var output = Host("key Shift+V", "chest", "drop 0 Resin 7", "walk 2 0", "frames 20", "inv");
        Assert.Contains("$hud_off", output);
        Assert.DoesNotContain("Resin x7/", output);
    }

    [Fact]
    public void AGuardedDropPassesOnlyWhileTheDropKeyIsHeld()
    {
        // The first throw is kept back; the throw made while Ctrl+Mouse0 is held goes through, so
        // exactly one drop exists.
        var output = Host("give Wood 5", "tab", "set drop_needs_ctrl true", "throw 0,0", "hold Ctrl+Mouse0", "throw 0,0", "drops");
        Assert.Contains("kept Wood x5", output);
        Assert.Contains("dropped Wood x5", output);
        Assert.Contains("1 drops", output);
    }

    [Fact]
    public void AKeyedDoorOpensForItsKeySpentOnceAndShutsWithoutIt()
    {
        // The single key is spent on the first use; the second use finds no key and the door
        // shuts.
        var output = Host("give CryptKey 1", "door place", "door use", "inv", "door use", "inv");
        Assert.Contains("used the door: open", output);
        Assert.Contains("$msg_door_usingkey", output);
        Assert.DoesNotContain("CryptKey x", output);
        Assert.Contains("used the door: shut", output);
    }

    [Fact]
    public void AKeyedDoorStaysShutWithoutAKeyOrForTheDead()
    {
        var keyless = Host("door place", "door use");
        Assert.Contains("$msg_door_needkey", keyless);
        Assert.Contains("the door does not open: shut", keyless);
        // After death, a fresh key still fails to open the door and stays in the inventory.
        var dead = Host("give Wood 1", "die", "give CryptKey 1", "door place", "door use", "inv");
        Assert.DoesNotContain("door: open", dead);
        Assert.Contains("CryptKey x1", dead);
    }

    [Fact]
    public void PortalsTakeEveryItemWhileTheSettingIsOn()
    {
        // Ore is refused by the portal until portal_all_items is set, and then the last line
        // reports passage.
        var output = Host("give CopperOre 2", "portal", "set portal_all_items true", "portal");
        Assert.Contains("the portal refuses: CopperOre", output);
        Assert.EndsWith("the portal takes you", output.TrimEnd());
    }

    [Fact]
    public void DeathKeepsWhatTheModeSays()
    {
        // The same three commands set up each case, so only the keep_on_death mode differs between
        // the three runs.
        string[] carry = { "give Wood 5", "give Stone 4", "move 1 0 2 3" };
        // The default mode puts everything in the grave and keeps nothing.
        Assert.Contains("grave: Wood x5, Stone x4; kept: \n", Host(carry[0], carry[1], carry[2], "die"));
        Assert.Contains("grave: Stone x4; kept: Wood x5", Host(carry[0], carry[1], carry[2], "set keep_on_death Worn and action bar", "die"));
        Assert.Contains("grave: none; kept: Wood x5, Stone x4", Host(carry[0], carry[1], carry[2], "set keep_on_death Everything", "die"));
    }

    [Fact]
    public void AnOldTrueKeepSettingReadsAsEverything()
    {
        Assert.Equal(KeepOnDeathRules.Everything, KeepOnDeathRules.Migrate("True"));
        Assert.Equal(KeepOnDeathRules.Worn, KeepOnDeathRules.Migrate(KeepOnDeathRules.Worn));
        // The bare string "Worn" is not the Worn constant, so it maps to Nothing.
        Assert.Equal(KeepOnDeathRules.Nothing, KeepOnDeathRules.Migrate("Worn"));
    }

    [Fact]
    public void AStackAboveTheNativeLimitIsSplitWhenDropped()
    {
        // 90 Wood lands as a stack of 50 and a stack of 40.
        var output = Host("give Wood 90", "tab", "throw 0,0", "drops");
        Assert.Contains("Wood x50 at", output);
        Assert.Contains("Wood x40 at", output);
        Assert.Contains("2 drops", output);
    }

    [Fact]
    public void AnItemWithoutRoomIsTakenOnlyWithinTheWeightLimit()
    {
        // 280 + 15 = 295 fits under 300; 290 + 15 = 305 does not.
        Assert.True(PickupRules.CanTake(true, false, 280f, 15f, 300f));
        Assert.False(PickupRules.CanTake(true, false, 290f, 15f, 300f));
        Assert.False(PickupRules.CanTake(false, true, 0f, 1f, 300f));
        Assert.False(PickupRules.AllowPickup(0, 0));
        // Step(1, 0.1, 15) returns 1.
        Assert.Equal(1f, PickupRules.Step(1f, 0.1f, 15f));
    }

    [Fact]
    public void GearTakenBackFromTheGraveIsWornAgainInAJoinedGameToo()
    {
        // Bob wears leather armor, dies, respawns and takes his grave, and the armor is worn
        // again.
        var output = Host("join bob", "frames 50", "as bob give ArmorLeatherChest 1", "as bob tab", "as bob use 0,0", "as bob die", "frames 30",
            "as bob respawn", "as bob grave take", "as bob worn");
        Assert.Contains("died; grave: ArmorLeatherChest x1", output);
        Assert.Contains("worn ArmorLeatherChest at", output);
    }

    [Fact]
    public void AnotherPlayersGraveIsReleasedToTheTakerAndRefusedToItsOwnerWhileOpen()
    {
        // The host empties Bob's grave while it is open, so Bob's own attempt is refused and the
        // Wood ends up with the host.
        var output = Host("join bob", "frames 50", "as bob give Wood 5", "as bob die", "frames 30", "as bob respawn",
            "grave take bob", "as bob grave take", "inv");
        Assert.Contains("took from bob's grave; it holds 0 items", output);
        Assert.Contains("bob: [center] is in use by another player", output);
        Assert.Contains("Wood x5/", output);
    }
}
