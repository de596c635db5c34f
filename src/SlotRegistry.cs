/*
 * Table of dedicated slot definitions, each with a key, a label, an icon name, a kind and a cell
 * number. At maps a grid coordinate to an index in this table, so other code can use it to index
 * SlotRules.All. Definitions gives the HUD's ordered list, filtered by counts and extended with
 * extra key rings. Action picks what using a slot kind does.
 */
using System.Collections.Generic;
using CyriBex.Core;

namespace CyriBex.Inventory;

public static class SlotRegistry
{
    /// <summary>
    /// The array order is what At returns and what HUD indices follow. Cell numbers run from 0 to
    /// 28, and TRINKET 2 sits at 31.
    /// </summary>
    internal static readonly SlotRules.Def[] All = new[]
    {
        new SlotRules.Def("HEAD", "Head", "head", SlotKind.Head, 0),
        new SlotRules.Def("CHEST", "Chest", "chest", SlotKind.Chest, 1),
        new SlotRules.Def("LEGS", "Legs", "legs", SlotKind.Legs, 2),
        new SlotRules.Def("CAPE", "Cape", "cape", SlotKind.Cape, 3),
        new SlotRules.Def("UTILITY", "Utility", "utility", SlotKind.Utility, 4),
        new SlotRules.Def("TRINKET", "Trinket", "trinket", SlotKind.Trinket, 5),
        new SlotRules.Def("MAIN HAND", "Main", "mainhand", SlotKind.MainHand, 6),
        new SlotRules.Def("OFF HAND", "Off", "offhand", SlotKind.OffHand, 7),
        new SlotRules.Def("FOOD 1", "Food", "food", SlotKind.Food, 8),
        new SlotRules.Def("FOOD 2", "Food", "food", SlotKind.Food, 9),
        new SlotRules.Def("FOOD 3", "Food", "food", SlotKind.Food, 10),
        new SlotRules.Def("MEAD 1", "Mead", "mead", SlotKind.Mead, 11),
        new SlotRules.Def("MEAD 2", "Mead", "mead", SlotKind.Mead, 12),
        new SlotRules.Def("MEAD 3", "Mead", "mead", SlotKind.Mead, 13),
        new SlotRules.Def("PURSE", "Coins", "coin", SlotKind.Coin, 14),
        new SlotRules.Def("PACK", "Pack", "bag", SlotKind.Backpack, 15),
        new SlotRules.Def("AMMO 1", "Ammo", "ammo", SlotKind.Ammo, 16),
        new SlotRules.Def("AMMO 2", "Ammo", "ammo", SlotKind.Ammo, 17),
        new SlotRules.Def("AMMO 3", "Ammo", "ammo", SlotKind.Ammo, 18),
        new SlotRules.Def("KEY RING", "Key ring", "keyring", SlotKind.Key, 19),
        new SlotRules.Def("KEY RING 2", "Key ring", "keyring", SlotKind.Key, 20),
        new SlotRules.Def("KEY RING 3", "Key ring", "keyring", SlotKind.Key, 21),
        new SlotRules.Def("UTILITY 2", "Utility", "utility", SlotKind.Utility, 22),
        new SlotRules.Def("FOOD 4", "Food", "food", SlotKind.Food, 23),
        new SlotRules.Def("FOOD 5", "Food", "food", SlotKind.Food, 24),
        new SlotRules.Def("MEAD 4", "Mead", "mead", SlotKind.Mead, 25),
        new SlotRules.Def("MEAD 5", "Mead", "mead", SlotKind.Mead, 26),
        new SlotRules.Def("AMMO 4", "Ammo", "ammo", SlotKind.Ammo, 27),
        new SlotRules.Def("AMMO 5", "Ammo", "ammo", SlotKind.Ammo, 28),
        new SlotRules.Def("TRINKET 2", "Trinket", "trinket", SlotKind.Trinket, 31)
    };

    public static SlotAction Action(SlotKind kind)
    {
        // Gear is tested first, so any kind SlotRules treats as gear equips.
        if (SlotRules.Gear(kind)) return SlotAction.Equip;
        if (kind == SlotKind.Ammo) return SlotAction.SelectAmmo;
        return kind == SlotKind.Food || kind == SlotKind.Mead ? SlotAction.Use : SlotAction.Store;
    }

    // One ordered authority for HUD display indices.
    public static SlotRules.Def[] Definitions(int keys, int bagRows, SlotCounts counts)
    {
        var defs = new List<SlotRules.Def>();
        // Keeps table order and drops slots unavailable under the counts.
        foreach (var def in All) if (SlotRules.Available(def, counts)) defs.Add(def);
        // Keys beyond the three dedicated positions extend the same grid below.
        for (int i = 3; i < keys && SlotRules.CellY(SlotRules.KeyCell(i), bagRows) < 255; i++)
            defs.Add(new SlotRules.Def("KEY RING " + (i + 1), "Key ring", "keyring",
                SlotKind.Key, SlotRules.KeyCell(i)));
        return defs.ToArray();
    }

    // Dedicated cells first; reserved cells from the fourth key cell onward
    // belong to the key ring.
    public static int At(int x, int y, int bagRows)
    {
        // Scans in table order and returns the first slot whose cell matches.
        for (int i = 0; i < All.Length; i++)
            if (x == SlotRules.CellX(All[i].Cell) && y == SlotRules.CellY(All[i].Cell, bagRows))
                return i;
        // Flattens the reserved area in rows of 8; for bagRows 6, x = 2 and y = 9 gives 26.
        // Reserved cells at or beyond KeyCell(3) map to the KEY RING entry.
        int flat = (y - bagRows) * 8 + x;
        if (x < 0 || x >= 8 || y < bagRows || flat < SlotRules.KeyCell(3))
            return -1;
        return SlotRules.Find("KEY RING");
    }
}
