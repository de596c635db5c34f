/*
 * Pure checks for wearing an item in place of another: the game's own limits on equipping, the
 * trinket pairing rule, and when a drag from the bag replaces an occupied worn cell.
 */
namespace CyriBex.Inventory;

public static class WornReplaceRules
{
    /// <summary>
    /// The game allows equipping unless the player attacks or dodges, the swim rule refuses, the
    /// item is broken, its DLC is missing, or it is below the current world level.
    /// </summary>
    public static bool GameAllows(bool attacking, bool dodging, bool swimRefuses, bool broken,
        bool missingDlc, bool belowWorldLevel)
        => !attacking && !dodging && !swimRefuses && !broken && !missingDlc && !belowWorldLevel;

    /// <summary>
    /// Swimming off the ground refuses an equip for a living player, unless swimming is allowed.
    /// </summary>
    public static bool SwimRefuses(bool swimming, bool onGround, bool dead, bool swimmingAllowed)
        => swimming && !onGround && !dead && !swimmingAllowed;

    /// <summary>
    /// In a trinket slot, the incoming item may not be the same item (prefab or name) as the
    /// trinket worn in the other slot. Other slots pass.
    /// </summary>
    public static bool TrinketAllows(string? slot, string? partner, string? self)
        => !TrinketPairRules.IsTrinket(slot) || !TrinketPairRules.Same(partner, self);

    /// <summary>
    /// A whole stack of unworn gear dragged from outside the slot cells onto a slot cell whose
    /// occupant is worn in that very slot: the occupant is to be replaced.
    /// </summary>
    public static bool BagOntoOccupiedWorn(string? sourceSlot, string? targetSlot, string? wornSlot,
        string? otherWornSlot, bool occupied, int amount, int stack)
        => sourceSlot == null && wornSlot == null && targetSlot != null && occupied
            && otherWornSlot == targetSlot && amount > 0 && amount == stack;
}
