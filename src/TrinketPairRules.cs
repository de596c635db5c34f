/*
 * Holds pure decision rules for the two trinket slots, keyed by the labels First and Second, with
 * no game state. Decide maps facts about the wearer and the target slot to an action name that
 * TrinketPair acts on.
 */
namespace CyriBex.Inventory;

public static class TrinketPairRules
{
    public const string First = "TRINKET";
    public const string Second = "TRINKET 2";

    public static bool IsTrinket(string key) => key == First || key == Second;

    public static bool Same(string worn, string incoming) =>
        !string.IsNullOrEmpty(worn) && worn == incoming;

    public static string Decide(bool firstOccupied, bool secondOccupied, bool sameItem,
        bool alreadyFirst, bool alreadySecond, string dropSlot, bool markedSecond)
    {
        // Right-click already wears it: second to the second, first to the first.
        if (alreadyFirst && dropSlot == Second) return secondOccupied ? "swap" : "second";
        // Worked case: the item sits in the second slot and is dragged to the first; with the
        // first slot empty the result is "first", otherwise the two swap.
        if (alreadySecond && dropSlot == First) return firstOccupied ? "swap" : "first";
        if (alreadyFirst || alreadySecond) return "keep";
        if (sameItem) return "refuse";
        // The second trinket is remembered across a restart; refilling the first slot must not eject it.
        if (markedSecond && dropSlot != First) return "second";
        if (dropSlot == Second) return secondOccupied ? "replace-first" : "second";
        if (!firstOccupied) return "first";
        if (!secondOccupied) return "second";
        // With both slots full and no slot named, the first is replaced.
        return "replace-first";
    }

    // The vanilla side slot, as the native trinket sweep sees it.
    public static bool PlainEquipped(bool second) => !second;

    // How a loaded trinket takes its place; null lets vanilla put it in the first.
    public static string LoadSlot(string mark, bool equipped) =>
        mark == Second ? Second : equipped ? First : null;

    public static string GraveRole(bool second) => second ? Second : First;
}
