/*
 * Small pure predicates that the drag code and the harness consult to decide whether a drag may
 * start, where a dragged item may land, whether a move swaps or merges, and whether the finished
 * move kept item totals. Slot lookups all go through SlotRegistry.At and SlotRules, so ActionSlot,
 * PanelCell, Visible and DrawRows agree on which cell holds which slot. Conserved is the last
 * check of a move and compares identity and stack pairs taken before and after.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.Inventory;
/// <summary>Slot input and drag transaction decisions shared by runtime and the drag harness.</summary>
public static class SlotDragRules
{
    /// <summary>
    /// Marker that MarkAfter returns for an item landing in the bag that already carried a mark.
    /// </summary>
    public const string Bag = "@bag";
    /// <summary>A player item in the first eight cells of the top row may not be dragged onto a
    /// dedicated target unless that target is a pack.</summary>
    public static bool SourceAllowed(bool player, int x, int y,
        bool dedicatedTarget, bool packTarget = false)
        => packTarget || !dedicatedTarget || !player || y != 0 || x < 0 || x >= 8;
    public static bool DisplayDrag(bool dragging, bool fromPlayer, bool inInventory)
        => dragging && fromPlayer && !inInventory;
    /// <summary>
    /// Only a whole player stack on a gear cell within columns 0 to 7 of the top row equips where
    /// it lies.
    /// </summary>
    public static bool EquipsInPlace(bool playerItem, int x, int y, bool gearCell, bool whole)
        => playerItem && gearCell && whole && y == 0 && x >= 0 && x < 8;
    public static bool PlainCells(bool sourceSlot, bool targetSlot,
        bool sourceInBand, bool targetInBand)
        => !sourceSlot && !targetSlot && !sourceInBand && !targetInBand;
    /// <summary>Grants are checked only outside an ordinary drag.</summary>
    public static bool GrantChecked(bool dragging)
        => !dragging;
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so an equipped grid selects on its own, and otherwise a
    /// slot context also needs a slot source or a reserved target.
    /// </summary>
    public static bool JournalSelection(bool slotContext, bool slotSource,
        bool reservedTarget, bool equippedGrid)
        => equippedGrid || slotContext && (slotSource || reservedTarget);
    /// <summary>
    /// Split takes precedence when both split and move are set.
    /// </summary>
    public static InventoryGrid.Modifier ClickModifier(bool split, bool move)
        => split ? InventoryGrid.Modifier.Split
            : move ? InventoryGrid.Modifier.Move : InventoryGrid.Modifier.Select;
    public static int SlotAt(int x, int y, int bagRows) => SlotRegistry.At(x, y, bagRows);
    /// <summary>The dedicated slot under the pointer, when it may take part: its kind is enabled
    /// and available, and an occupied pointer must hold something that fits the kind. -1 otherwise.</summary>
    public static int ActionSlot(int x, int y, int bagRows, bool occupied, int kinds,
        bool dedicated = true, SlotCounts? counts = null)
    {
        int slot = SlotAt(x, y, bagRows);
        // With occupied false the Fits check is skipped, so an empty pointer sees any enabled,
        // available slot. A null counts falls back to SlotCounts.Default.
        if (slot >= 0 && (!SlotRules.Enabled(SlotRules.All[slot].Kind, dedicated)
            || !SlotRules.Available(SlotRules.All[slot], counts ?? SlotCounts.Default)
            || occupied && !SlotRules.Fits(kinds, SlotRules.All[slot].Kind)))
            return -1;
        return slot;
    }
    public static bool ControlDrop(bool occupied, bool displays)
        => !occupied || displays;
    public static bool PanelCell(int x, int y, int bagRows, int kinds, bool dedicated,
        SlotCounts? counts = null)
    {
        int slot = ActionSlot(x, y, bagRows, true, kinds, dedicated, counts);
        // Outside dedicated mode the slot keyed "UTILITY 2" is kept off the panel even when
        // ActionSlot accepts it.
        return slot >= 0 && (dedicated || SlotRules.All[slot].Key != "UTILITY 2");
    }
    /// <summary>
    /// Row 0 and the two hand slots never count as worn on the panel.
    /// </summary>
    public static bool PanelWorn(int row, string slot, bool dedicated)
        => row > 0 && slot != null && slot != "MAIN HAND" && slot != "OFF HAND"
            && (dedicated || slot != "UTILITY 2");
    /// <summary>Whether the grid shows a cell: every bag row, and below the bag only where a
    /// dedicated slot sits.</summary>
    public static bool Visible(int x, int y, int width, int bagRows)
        => x >= 0 && x < width && y >= 0 && (y < bagRows || SlotAt(x, y, bagRows) >= 0);
    /// <summary>The drawn rows grow to include a cell's row unless the cell holds a slot item on
    /// an action slot.</summary>
    public static int DrawRows(int rows, int x, int y, int width, int bagRows)
        => DrawRows(rows, x, y, width, bagRows, true);
    /// <summary>
    /// ActionSlot is asked with occupied false and kinds 0, so only whether the slot is enabled and
    /// available matters here. Example: rows 4 and a non-slot item at y 6 gives 7, while a slot
    /// item on an action slot at y 6 keeps 4.
    /// </summary>
    public static int DrawRows(int rows, int x, int y, int width, int bagRows, bool slotItem)
        => !slotItem || x >= width || ActionSlot(x, y, bagRows, false, 0) < 0
            ? Math.Max(rows, y + 1) : rows;

    public static bool KeepDrag(bool sourceContainsItem, bool sourceAvailable, int remaining)
        => sourceContainsItem && sourceAvailable && remaining > 0;
    public static bool CancelEquippedOutside(bool playerSource, bool equipped, bool explicitDrop)
        => playerSource && equipped && !explicitDrop;
    /// <summary>
    /// Clamped to the range 0 to remaining: requested 5 with remaining 3 gives 3, and a negative
    /// remaining gives 0.
    /// </summary>
    public static int DragAmount(int requested, int remaining) => Math.Max(0, Math.Min(requested, remaining));
    public static bool Commit(bool threw, bool moved, bool conserved) => !threw && moved && conserved;
    /// <summary>
    /// A swap needs a whole stack on an occupied target that differs in name or quality, or that
    /// holds a single item.
    /// </summary>
    public static bool Swaps(bool occupied, bool differentName, bool differentQuality, bool single,
        bool whole) => (occupied && (differentName || differentQuality || single)) && whole;
    public static bool Allowed(bool targetFits, bool swaps, bool returnFits, bool occupied,
        bool sameReference, bool sameType, bool sameData, bool canMerge)
    {
        // The order matters. A move onto the same reference skips the fit and swap checks and is
        // always allowed. Otherwise the target must fit, a swap also needs the displaced item to
        // fit back at the source, and a non-swap onto an occupied cell is allowed only as a merge
        // of matching type and data.
        if (!sameReference && !targetFits) return false;
        if (!sameReference && swaps) return returnFits;
        if (!occupied || sameReference) return true;
        return sameType && sameData && canMerge;
    }
    /// <summary>
    /// Quest items never count as the same stack, even when the strict merge check passes.
    /// </summary>
    public static bool SameStack(ItemDrop.ItemData a, ItemDrop.ItemData b)
        => InventoryStackRules.CanMerge(a, b, true)
            && !a.m_shared.m_questItem && !b.m_shared.m_questItem;
    /// <summary>
    /// A dedicated slot index yields that slot's key. A bag landing turns a non-null mark into Bag
    /// and leaves a null mark null.
    /// </summary>
    public static string MarkAfter(string current, int slot, bool inBag)
        => slot >= 0 ? SlotRules.All[slot].Key : inBag && current != null ? Bag : current;
    public static bool Conserved(IEnumerable<KeyValuePair<string, int>> before,
        IEnumerable<KeyValuePair<string, int>> after)
    {
        // Sums use long so that many large stacks cannot overflow. Each identity nets its before
        // total minus its after total. Example: before {A:5, B:2} and after {A:3, A:2, B:2} net A
        // 0 and B 0, so the totals are conserved. An item whose identity changed leaves one
        // positive and one negative entry and fails.
        var delta = new Dictionary<string, long>();
        foreach (var item in before)
        {
            delta.TryGetValue(item.Key, out long value);
            delta[item.Key] = value + item.Value;
        }
        foreach (var item in after)
        {
            delta.TryGetValue(item.Key, out long value);
            delta[item.Key] = value - item.Value;
        }
        foreach (long value in delta.Values)
            if (value != 0) return false;
        return true;
    }
}
