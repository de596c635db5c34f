using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory
{
    /// <summary>
    /// Bag-management predicates.
    /// </summary>
    public static class InventoryActionRules
    {
        public const string LegacyLockKey = "mw.inventory.locked";

        public const int PickPriority = 901;

        /// <summary>
        /// Removes the legacy lock key from every entry and returns how many held it.
        /// </summary>
        public static int StripLegacyLock(IEnumerable<IDictionary<string, string>> data)
        {
            // Null data gives 0 and null entries are skipped. Only entries that actually held the
            // key are counted.
            int removed = 0;
            if (data == null)
                return 0;
            foreach (IDictionary<string, string> b in data)
            {
                if (b != null && b.Remove(LegacyLockKey))
                    removed++;
            }
            return removed;
        }

        /// <summary>
        /// Hotbar stock or assigned food, mead and ammo can restock; quest gear never does.
        /// </summary>
        public static bool Restockable(bool quest, int row, bool assigned, int kinds)
        {
            // Row 0 is always restockable unless it is quest gear. Elsewhere the item must be
            // assigned and carry a food, mead or ammo bit.
            return !quest && (row == 0 || assigned && (kinds & (SlotRules.Bit(SlotKind.Food) | SlotRules.Bit(SlotKind.Mead) | SlotRules.Bit(SlotKind.Ammo))) != 0);
        }

        /// <summary>Equipped and quest gear are permanent; everything else may be destroyed.</summary>
        public static bool Destroyable(bool equipped, bool quest)
        {
            return !equipped && !quest;
        }

        /// <summary>Trash anything: optional override.</summary>
        public static bool Destroyable(bool equipped, bool quest, bool anything)
        {
            // With anything set, equipped and quest items can be destroyed too.
            return anything || Destroyable(equipped, quest);
        }

        /// <summary>Requires both the toggle and admin.</summary>
        public static bool TrashAnything(bool on, bool admin)
        {
            // The non-short-circuit & gives the same result as && on two bools.
            return on & admin;
        }

        /// <summary>First free bag cell, backpack rows before the hotbar.</summary>
        public static bool FirstEmpty(int width, int height, Func<int, int, bool> occupied, out int x, out int y)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                // Pass 0 scans rows 1 to height-1 and pass 1 scans row 0 only. Example: with
                // height 4 the order is rows 1, 2, 3, then 0.
                int from = pass == 0 ? height : Math.Min(1, height);
                for (y = pass == 0 ? 1 : 0; y < from; y++)
                    for (x = 0; x < width; x++)
                        if (!occupied(x, y))
                            return true;
            }
            // A full bag returns false with -1, -1.
            x = y = -1;
            return false;
        }

        /// <summary>First free top-down cell.</summary>
        public static bool FirstEmptyTop(int width, int height, Func<int, int, bool> occupied, out int x, out int y)
        {
            for (y = 0; y < height; y++)
                for (x = 0; x < width; x++)
                    if (!occupied(x, y))
                        return true;
            x = y = -1;
            return false;
        }

        public static bool SortsLast(bool equipped, int row, bool wornHidden)
        {
            // Only equipped items away from row 0 are sorted last, and only while wornHidden is
            // on.
            return wornHidden && equipped && row > 0;
        }

        /// <summary>
        /// One gate for every consolidated move. Player hotbar cells stay anchored; other inventories have no protected row.
        /// </summary>
        public static bool Movable(bool equipped, bool quest, bool dedicated, int row, bool player)
        {
            // Row 0 of the player's inventory never moves. In other inventories any row can move.
            return !equipped && !quest && !dedicated && (!player || row > 0);
        }

        public static bool Fits(int items, int cells)
        {
            // A negative item count never fits.
            return items >= 0 && items <= cells;
        }

        public static string Counts(int slots, int used)
        {
            return Lang.T("inventory.slot_counts", "{0} slots · used {1}", slots, used);
        }

        /// <summary>
        /// Amount one merge moves, so it can never exceed the source's holdings.
        /// </summary>
        public static int MergeAmount(int source, int destination, int maximum, bool compatible)
        {
            // Example: source 30, destination 40, maximum 50 moves 10. A destination already over
            // maximum moves 0.
            return compatible ? Math.Max(0, Math.Min(source, maximum - destination)) : 0;
        }

        public static IEnumerable<T> Order<T>(IEnumerable<T> items, InventorySortMode mode,
            Func<T, int> category, Func<T, string> name, Func<T, float> weight)
        {
            // Heaviest first, with ties broken by name ignoring case. LINQ ordering is stable, so
            // fully equal items keep their input order.
            if (mode == InventorySortMode.Weight)
                return items.OrderByDescending(weight).ThenBy(name, StringComparer.OrdinalIgnoreCase);
            if (mode == InventorySortMode.Name)
                return items.OrderBy(name, StringComparer.OrdinalIgnoreCase);
            // Category ascending is the default for any other mode.
            return items.OrderBy(category).ThenBy(name, StringComparer.OrdinalIgnoreCase);
        }
    }
}
