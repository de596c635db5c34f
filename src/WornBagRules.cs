/*
 * Decides whether moving a bag within one inventory takes off, swaps, keeps or refuses the item
 * worn in a slot.
 */
using System;

namespace CyriBex.Inventory;

public static class WornBagRules
{
    /// <summary>
    /// Whether a bag from the given source slot takes off what is worn in the worn slot.
    /// </summary>
    public static bool TakesOff(string sourceSlot, string wornSlot)
    {
        // A second-trinket source only clears the second-trinket slot, and unknown slot keys never
        // take anything off.
        if (sourceSlot == TrinketPairRules.Second) return wornSlot == TrinketPairRules.Second;
        var slot = SlotRules.Find(sourceSlot);
        if (slot < 0) return false;
        switch (SlotRules.All[slot].Kind)
        {
            case SlotKind.Chest: return wornSlot == sourceSlot;
            case SlotKind.Shoulder: case SlotKind.Cloak: case SlotKind.Cape: return true;
            default: return false;
        }
    }

    public enum Action { Pass, Preserve, TakeOff, Swap, Refuse }

    public static Action Decide(bool sameInventory, string sourceSlot, string wornSlot,
        bool plainBag, bool occupied, bool occupantFits)
    {
        if (!sameInventory) return Action.Pass;
        // Checks run in order: another inventory passes, a non-plain bag or unmatched slot
        // preserves, an empty slot takes off, and a full slot swaps only if the occupant fits.
        if (!plainBag || !TakesOff(sourceSlot, wornSlot)) return Action.Preserve;
        if (!occupied) return Action.TakeOff;
        return occupantFits ? Action.Swap : Action.Refuse;
    }
}
