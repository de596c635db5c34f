/*
 * Holds pure rules for one native utility slot plus extra utility slots, with the total clamped by
 * Count to between Min and Max. Equip, Route and Drop pick a Wear action and the item it pushes
 * out, and SlotShown and SlotKey decide which slots appear.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Inventory;

public static class UtilityRules
{
    public const int Min = 1;
    public const int Max = 2;

    /// <summary>
    /// Rounds, then clamps: 1.6 gives 2, 0.2 gives 1, and 5 gives 2.
    /// </summary>
    public static int Count(float setting) => Math.Max(Min, Math.Min(Max, (int)Math.Round(setting)));

    // The native slot first, then a free extra slot; with all slots taken the native item is swapped out.
    public static Wear Equip(bool nativeFree, int extras, int count)
    {
        if (nativeFree) return Wear.Native;
        // The extras fill count minus one slots; with count 2 and one extra already worn, the
        // result is a swap.
        return extras >= Math.Max(0, count - 1) ? Wear.Swap : Wear.Extra;
    }

    // The vanilla UTILITY slot and the second one.
    public static bool IsSlot(string slot) => slot == "UTILITY" || slot == "UTILITY 2";

    // Where a utility goes and which item it pushes out.
    public static (Wear where, T overflow, bool keep) Route<T>(Wear? dropped, bool savedSecond, T native, IReadOnlyList<T> beside, int count) where T : class
    {
        var extras = beside == null ? 0 : beside.Count;
        // A dropped target wins; otherwise a saved-second item takes an extra slot only while one
        // is free. Example: no target, saved second, no extras and count 2 give Extra, no overflow
        // and keep true.
        var act = dropped ?? (savedSecond
            ? (extras < count - 1 ? Wear.Extra : Wear.Refuse)
            : Equip(native == null, extras, count));
        if (act == Wear.Refuse) return (act, null, false);
        if (act == Wear.Extra) return (act, dropped != null && extras > 0 ? beside[0] : null, dropped != null || savedSecond);
        return (act, act == Wear.Swap ? native : null, false);
    }

    // How an item dropped on UTILITY or UTILITY 2 is worn, and which worn item it replaces.
    public static (Wear act, T pack) Drop<T>(string slot, int count, T first, T second) where T : class
    {
        if (slot == "UTILITY") return (first == null ? Wear.Native : Wear.Swap, first);
        // With count 1 the second slot is refused even if an item is passed.
        if (slot == "UTILITY 2" && count >= 2) return (Wear.Extra, second);
        return (Wear.Refuse, null);
    }

    // A pack takes an extra slot when it fits.
    public static Wear EquipPack(bool slots, bool fits, bool nativeFree, int extras, int count) =>
        fits ? Wear.Extra : Wear.Refuse;

    // Extras to carry across a count change, at most one fewer than the slot count.
    public static int Keep(int extras, int count) => Math.Max(0, Math.Min(extras, count - 1));

    // An extra moves into the native slot when that is free, unless the second slot was chosen.
    public static bool Promote(bool nativeFree, int extras, bool explicitSecond = false) => nativeFree && extras > 0 && !explicitSecond;

    public static bool SlotShown(string key, bool occupied, bool slots, bool packs, int count)
    {
        if (key == "PACK" || key == "BACKPACK") return packs || occupied;
        // Only UTILITY 2 is hidden, and only when it is empty with fewer than two slots; every
        // other non-pack key is shown.
        return key != "UTILITY 2" || occupied || count >= 2;
    }

    public static string SlotKey(int index) => index > 0 ? "UTILITY " + (index + 1) : "UTILITY";
}
