/*
 * Pure rules for dragging and clicking in the inventory slot grid: whether a drag source or a drop
 * target is allowed, which modifier a click uses, and which dedicated slot a grid cell maps to.
 * SlotAt delegates to SlotRegistry.At. ActionSlot layers the SlotRules enable, availability and
 * fit checks on that result, and PanelCell and DrawRows build on ActionSlot. Commit and Conserved
 * decide whether a finished movement stands, comparing per-identity stack tallies taken before and
 * after it.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory;

public static class SlotDragRules
{
    /// <summary>
    /// Mark that MarkAfter gives an item left in the bag without a dedicated slot.
    /// </summary>
    public const string Bag = "@bag";

    public static bool SourceAllowed(bool player, int x, int y, bool dedicatedTarget, bool packTarget = false)
    {
        // False only for a player source at row 0, columns 0 to 7, when the target is dedicated
        // and not a pack. For example, x = 3 and y = 0 is refused, while x = 8 is allowed.
        return packTarget || !dedicatedTarget || !player || y != 0 || x < 0 || x >= 8;
    }

    // A context is either a visible non-equipped slot group or its reserved space.
    // Equipped equipment/backpack grids always remain grid locations in the player bag.
    public static bool JournalSelection(bool slotContext, bool slotSource,
        bool reservedTarget, bool equippedGrid)
    {
        // && binds tighter than ||, so an equipped grid alone is enough; otherwise a slot context
        // needs either a slot source or a reserved target.
        return equippedGrid || slotContext && slotSource || slotContext && reservedTarget;
    }

    public static InventoryGrid.Modifier ClickModifier(bool split, bool move)
    {
        // Split takes precedence when both split and move are set.
        return split ? InventoryGrid.Modifier.Split :
            move ? InventoryGrid.Modifier.Move : InventoryGrid.Modifier.Select;
    }

    public static int SlotAt(int x, int y, int bagRows) => SlotRegistry.At(x, y, bagRows);

    public static int ActionSlot(int x, int y, int bagRows, bool occupied, int kinds,
        bool dedicated = true, SlotCounts? counts = null)
    {
        int slot = SlotAt(x, y, bagRows);
        // Returns -1 when the cell maps to no slot, the slot's kind is disabled, the slot is
        // unavailable under counts (SlotCounts.Default when null), or an occupied drag's kinds
        // don't fit it. When occupied is false, kinds is ignored.
        return slot >= 0 && SlotRules.Enabled(SlotRules.All[slot].Kind, dedicated) &&
               SlotRules.Available(SlotRules.All[slot], counts ?? SlotCounts.Default) &&
               (!occupied || SlotRules.Fits(kinds, SlotRules.All[slot].Kind)) ? slot : -1;
    }

    public static bool ControlDrop(bool occupied, bool displays) => !occupied || displays;

    public static bool PanelCell(int x, int y, int bagRows, int kinds, bool dedicated,
        SlotCounts? counts = null)
    {
        // Passes occupied as true, so kinds must fit. UTILITY 2 is also refused unless dedicated
        // is set.
        int slot = ActionSlot(x, y, bagRows, true, kinds, dedicated, counts);
        return slot >= 0 && (dedicated || SlotRules.All[slot].Key != "UTILITY 2");
    }

    public static bool PanelWorn(int row, string slot, bool dedicated)
    {
        // Row 0 and both hand slots never count as worn panel entries, and a null slot is refused.
        return row > 0 && slot != null && slot != "MAIN HAND" && slot != "OFF HAND" &&
               (dedicated || slot != "UTILITY 2");
    }

    public static bool Visible(int x, int y, int width, int bagRows)
    {
        // Bag rows are visible across the whole width; rows below them are visible only where the
        // registry maps the cell to a slot.
        return x >= 0 && x < width && y >= 0 &&
               (y < bagRows || SlotAt(x, y, bagRows) >= 0);
    }

    public static int DrawRows(int rows, int x, int y, int width, int bagRows)
    {
        return DrawRows(rows, x, y, width, bagRows, true);
    }

    public static int DrawRows(int rows, int x, int y, int width, int bagRows,
        bool slotItem)
    {
        // Grows the row count to include y unless a slot item sits at an action slot inside the
        // width. For example, rows = 4, y = 5 and slotItem = false gives 6.
        return !slotItem || x >= width || ActionSlot(x, y, bagRows, false, 0) < 0 ?
            Math.Max(rows, y + 1) : rows;
    }

    public static bool KeepDrag(bool sourceContainsItem, bool sourceAvailable,
        int remaining)
    {
        return sourceContainsItem && sourceAvailable && remaining > 0;
    }

    public static bool CancelEquippedOutside(bool playerSource, bool equipped,
        bool explicitDrop)
    {
        return playerSource && equipped && !explicitDrop;
    }

    public static int DragAmount(int requested, int remaining)
    {
        // Clamps to between 0 and remaining; requested 10 with 3 remaining gives 3, and a negative
        // request gives 0.
        return Math.Max(0, Math.Min(requested, remaining));
    }

    public static bool Commit(bool threw, bool moved, bool conserved)
    {
        return !threw && moved && conserved;
    }

    public static bool Swaps(bool occupied, bool differentName, bool differentQuality,
        bool single, bool whole)
    {
        // A swap needs a whole-stack move onto an occupied cell whose item differs by name or
        // quality, or is a single.
        return (occupied && (differentName || differentQuality || single)) && whole;
    }

    public static bool Allowed(bool targetFits, bool swaps, bool returnFits,
        bool occupied, bool sameReference, bool sameType, bool sameData, bool canMerge)
    {
        // Moving onto itself always passes. Otherwise the target must fit, and then either the
        // swap's return must fit, the target must be empty, or both stacks must be mergeable with
        // the same type and data.
        return sameReference || (targetFits && (
            swaps ? returnFits : !occupied || (sameType && sameData && canMerge)));
    }

    public static bool SameStack(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        // Quest items on either side never merge, even when InventoryStackRules allows it.
        return InventoryStackRules.CanMerge(a, b, true) && !a.m_shared.m_questItem &&
               !b.m_shared.m_questItem;
    }

    public static string MarkAfter(string current, int slot, bool inBag)
    {
        // A dedicated slot's key wins.
        if (slot >= 0) return SlotRules.All[slot].Key;
        // Otherwise only an already marked item inside the bag becomes Bag; a null mark stays
        // null.
        return inBag && current != null ? Bag : current;
    }

    public static bool Conserved(IEnumerable<KeyValuePair<string, int>> before,
        IEnumerable<KeyValuePair<string, int>> after)
    {
        // Sums counts per identity in long, adding before and subtracting after, so duplicate keys
        // combine. For example, before {wood: 5} and after {wood: 3, wood: 2} nets to 0, which is
        // conserved. Two empty inputs also pass.
        var totals = new Dictionary<string, long>();
        foreach (KeyValuePair<string, int> step in before)
        {
            totals.TryGetValue(step.Key, out long count);
            totals[step.Key] = count + step.Value;
        }
        foreach (KeyValuePair<string, int> step in after)
        {
            totals.TryGetValue(step.Key, out long count);
            totals[step.Key] = count - step.Value;
        }
        foreach (long count in totals.Values)
        {
            if (count != 0) return false;
        }
        return true;
    }
}
