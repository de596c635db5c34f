/*
 * Checks for equipping an item straight from a chest move. Aim names a target slot only for one
 * unstackable item going to an empty spot. Whole requires exactly one item asked for, granted and
 * newly landed in a settled, timely move. Wears adds that this single item is found in a bag row,
 * is unworn, and fits an empty slot.
 */
namespace CyriBex.Inventory;

public static class ChestWearRules
{
    public static string Aim(string slot, bool empty, int amount, int maxStack)
    {
        return !string.IsNullOrEmpty(slot) && empty && amount == 1 && maxStack == 1
            ? slot
            : null;
    }

    public static bool Whole(
        bool settled,
        bool late,
        bool closed,
        bool fromGone,
        int asked,
        int granted,
        int landedBefore,
        int landedNow)
        => settled && !late && !closed && !fromGone && asked == 1 && granted == 1
            && landedBefore == 0 && landedNow == 1;

    public static bool Wears(
        string slot,
        bool whole,
        bool ready,
        int found,
        bool inBagRow,
        bool worn,
        bool slotEmpty,
        bool fits)
        => !string.IsNullOrEmpty(slot) && whole && ready && found == 1 && inBagRow
            && !worn && slotEmpty && fits;
}
