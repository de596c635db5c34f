/*
 * Records one inventory movement so it can be validated and undone. The constructor snapshots each
 * item list and item state of the involved inventories, together with a per-identity stack tally.
 * Endpoints must be called before the mutation to record both cells. Finish then uses Moved,
 * Conserved and the cell changes to judge the result, and RestoreItems and RestoreEquipped roll
 * the snapshot back. The static helpers perform direct grid placements of single, unstackable
 * items and equipped gear.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory;

// Explicitly owns one validated inventory movement and its journal snapshots.
public class SlotMovement
{
    /// <summary>
    /// Per-item fields as captured, with custom data copied into a new dictionary.
    /// </summary>
    struct ItemState
    {
        internal int Stack;
        internal Vector2i Position;
        internal bool Equipped;
        internal bool Cheated;
        internal Dictionary<string, string> Data;
    }

    /// <summary>
    /// Key used for the conservation tallies.
    /// </summary>
    readonly Func<ItemDrop.ItemData, string> _identity;
    global::Inventory _from;
    global::Inventory _to;
    Vector2i _source, _target;
    ItemDrop.ItemData _sourceItem, _targetItem;
    int _sourceStack, _targetStack;

    public static bool PlaceWhole(global::Inventory inventory, ItemDrop.ItemData item,
        int amount, Vector2i target)
    {
        // Only a single item from an unstackable stack may be placed, and only onto an empty cell.
        // Target bounds are not checked here.
        if (item == null || amount != 1 || item.m_stack != amount ||
            item.m_shared.m_maxStackSize != 1 ||
            inventory.GetItemAt(target.x, target.y) != null) return false;
        item.m_gridPos = target;
        // Adds the item to the inventory's list when it is not already there.
        if (!inventory.ContainsItem(item)) inventory.GetAllItems().Add(item);
        return true;
    }

    public static bool PlaceUtilityDrop(global::Inventory inventory, ItemDrop.ItemData item,
        ItemDrop.ItemData displaced, Vector2i target, int bagRows)
    {
        Vector2i source = item.m_gridPos;
        var occupant = inventory.GetItemAt(target.x, target.y);
        // The item must sit at its own cell in rows 1 to bagRows - 1, and the target must be empty
        // or hold the displaced item.
        if (source.y <= 0 || source.y >= bagRows ||
            inventory.GetItemAt(source.x, source.y) != item ||
            (occupant != null && occupant != displaced)) return false;
        item.m_gridPos = target;
        // The displaced item takes the vacated source cell, so the two trade places.
        if (displaced != null && inventory.ContainsItem(displaced)) displaced.m_gridPos = source;
        return true;
    }

    public static bool MoveEquippedGrid(global::Inventory inventory, ItemDrop.ItemData item,
        int amount, Vector2i target, int rows, EquipmentState worn, EquipmentState otherWorn,
        string sourceSlot, string targetSlot, string wornSlot, string otherWornSlot,
        Action unequip, bool plainBag = false)
    {
        ItemDrop.ItemData occupant = inventory.GetItemAt(target.x, target.y);
        // When WornBagRules says to take off, the whole-stack checks run before unequip, so a
        // failed move leaves the item worn.
        if (WornBagRules.Decide(true, sourceSlot, wornSlot, plainBag,
                occupant != null, true) == WornBagRules.Action.TakeOff)
        {
            if (!WholeStack(inventory, item, amount, target, rows)) return false;
            unequip();
            item.m_gridPos = target;
            return true;
        }
        // A target slot the worn item doesn't hold, or an occupied swap whose source doesn't match
        // the other worn slot, is refused.
        if (targetSlot != null && wornSlot != targetSlot ||
            sourceSlot != null && occupant != null && otherWornSlot != sourceSlot)
        {
            // The vacated grid cell is active while its equipped item exists.
            // Moving the occupant into that live cell can selectively take off
            // the very item being swapped, so release that equipment slot first.
            if (occupant != null && sourceSlot != null && wornSlot == sourceSlot)
                unequip();
            return false;
        }
        // Otherwise the plain equipped-grid move decides.
        return MoveEquippedGrid(inventory, item, amount, target, rows, worn, otherWorn);
    }

    static bool WholeStack(global::Inventory inventory, ItemDrop.ItemData item,
        int amount, Vector2i target, int rows)
    {
        // Whole stack only, with the source inside the first rows and the target in bounds and
        // empty.
        return item != null && inventory.ContainsItem(item) && amount > 0 &&
            amount == item.m_stack && item.m_gridPos.y >= 0 && item.m_gridPos.y < rows &&
            target.x >= 0 && target.x < inventory.GetWidth() &&
            target.y >= 0 && target.y < rows &&
            inventory.GetItemAt(target.x, target.y) == null;
    }

    public static bool MoveEquippedGrid(global::Inventory inventory, ItemDrop.ItemData item,
        int amount, Vector2i target, int rows, EquipmentState worn, EquipmentState otherWorn)
    {
        // Requires a contained unstackable item moved as its whole stack, with source and target
        // rows below rows and the target inside the width.
        if (item == null || !inventory.ContainsItem(item) || amount != item.m_stack ||
            item.m_shared.m_maxStackSize != 1 || item.m_gridPos.y < 0 ||
            item.m_gridPos.y >= rows || target.x < 0 || target.x >= inventory.GetWidth() ||
            target.y < 0 || target.y >= rows) return false;
        var occupant = inventory.GetItemAt(target.x, target.y);
        // Preserve Valheim's same-slot authority, but allow an item in the
        // other equipment location to meet this one at its vacated grid cell.
        if (!worn.Equipped && (occupant == null || !otherWorn.Equipped)) return false;
        if (occupant != null && occupant.m_shared.m_maxStackSize != 1) return false;
        // Swaps grid positions: the occupant, if any, takes the source cell.
        Vector2i source = item.m_gridPos;
        item.m_gridPos = target;
        if (occupant != null) occupant.m_gridPos = source;
        return true;
    }

    // Conservation spans both named transfer participants. Localized names are
    // excluded; immutable prefab identity and the private item key are included.
    public static string Identity(ItemDrop.ItemData item, string prefab)
    {
        // Stackable items use the shared stack identity.
        if (item.m_shared.m_maxStackSize > 1 && InventoryStackRules.SameKind(item, item))
            return InventoryStackRules.StackIdentity(item);
        // Singleton equipment location data is ephemeral presentation; actual
        // identity comes from the unique item data and this immutable prefab.
        ItemDrop.ItemData value = item.Clone();
        // Slot and hand markers are removed so moving gear between locations keeps the same
        // identity.
        value.m_customData.Remove("mw.inventory.slot");
        value.m_customData.Remove("mw.equipment.hand");
        value.m_customData.Remove("mw.equipment.offhand");
        return prefab + "|" + ChestShare.Key(value);
    }

    /// <summary>
    /// Inventories captured at construction, each only once.
    /// </summary>
    protected IEnumerable<global::Inventory> Inventories => _lists.Keys;
    /// <summary>
    /// Copy of each inventory's item list as captured.
    /// </summary>
    readonly Dictionary<global::Inventory, List<ItemDrop.ItemData>> _lists =
        new Dictionary<global::Inventory, List<ItemDrop.ItemData>>();
    /// <summary>
    /// State of each captured item, plus the incoming item.
    /// </summary>
    readonly Dictionary<ItemDrop.ItemData, ItemState> _items =
        new Dictionary<ItemDrop.ItemData, ItemState>();
    /// <summary>
    /// Identity and stack of each captured item, in capture order.
    /// </summary>
    readonly List<KeyValuePair<string, int>> _before =
        new List<KeyValuePair<string, int>>();

    public SlotMovement(global::Inventory from, global::Inventory to,
        global::Inventory player, ItemDrop.ItemData incoming,
        Func<ItemDrop.ItemData, string> identity)
    {
        _identity = identity;
        // Capture skips null and repeated inventories, so from, to and player overlapping is
        // harmless.
        Capture(from);
        Capture(to);
        Capture(player);
        // The incoming item is saved for restoring but adds nothing to the before tally.
        Remember(incoming);
    }

    void Remember(ItemDrop.ItemData item)
    {
        // The first snapshot of an item wins.
        if (item == null || _items.ContainsKey(item)) return;
        _items[item] = new ItemState
        {
            Stack = item.m_stack, Position = item.m_gridPos, Equipped = item.m_equipped,
            Cheated = item.m_cheated, Data = item.m_customData == null ? null :
                new Dictionary<string, string>(item.m_customData)
        };
    }

    void Capture(global::Inventory inv)
    {
        if (inv == null || _lists.ContainsKey(inv)) return;
        // The list is copied so later changes to the inventory do not reach the snapshot.
        _lists[inv] = new List<ItemDrop.ItemData>(inv.GetAllItems());
        foreach (var item in inv.GetAllItems())
        {
            Remember(item);
            _before.Add(new KeyValuePair<string, int>(_identity(item), item.m_stack));
        }
    }

    public void Endpoints(global::Inventory from, Vector2i source,
        global::Inventory to, Vector2i target)
    {
        // An empty cell records a null item and a stack of 0.
        _from = from; _to = to; _source = source; _target = target;
        _sourceItem = from.GetItemAt(source.x, source.y);
        _sourceStack = _sourceItem?.m_stack ?? 0;
        _targetItem = to.GetItemAt(target.x, target.y);
        _targetStack = _targetItem?.m_stack ?? 0;
    }

    static bool Changed(global::Inventory inv, Vector2i cell, ItemDrop.ItemData before,
        int stack)
    {
        var item = inv.GetItemAt(cell.x, cell.y);
        // A cell counts as changed when it holds a different item or a different stack.
        return item != before || (item?.m_stack ?? 0) != stack;
    }

    // A pointer cleared by the vanilla mutation is the direct authority and
    // commits its explicit swap.
    public SlotMoveOutcome Finish(bool threw, bool pointerEmpty)
    {
        // Rejected unless nothing threw, something moved and counts are conserved.
        if (!SlotDragRules.Commit(threw, Moved(), Conserved()))
            return SlotMoveOutcome.Rejected;
        // Complete only when the pointer emptied, Endpoints was called with two different cells,
        // and both cells changed. Dropping onto the source cell itself gives Partial.
        return pointerEmpty && _from != null && _to != null &&
            (_from != _to || _source != _target) &&
            Changed(_from, _source, _sourceItem, _sourceStack) &&
            Changed(_to, _target, _targetItem, _targetStack) ?
            SlotMoveOutcome.Complete : SlotMoveOutcome.Partial;
    }

    public bool Conserved()
    {
        // The after tally covers only the captured inventories, so stacks that left them count as
        // lost.
        var after = new List<KeyValuePair<string, int>>();
        foreach (var inv in _lists.Keys)
            foreach (var item in inv.GetAllItems())
                after.Add(new KeyValuePair<string, int>(_identity(item), item.m_stack));
        return SlotDragRules.Conserved(_before, after);
    }

    public bool Moved()
    {
        foreach (var snapshot in _lists)
        {
            var after = snapshot.Key.GetAllItems();
            // A change in item count, a missing item, or a changed stack or position counts as
            // movement; equip and custom-data changes do not.
            if (after.Count != snapshot.Value.Count) return true;
            foreach (var item in snapshot.Value)
                if (!after.Contains(item) || item.m_stack != _items[item].Stack ||
                    item.m_gridPos != _items[item].Position) return true;
        }
        return false;
    }

    public void RestoreItems()
    {
        foreach (var snapshot in _lists)
        {
            // Lists are refilled in place from the snapshot, and then each item's fields are
            // reset.
            snapshot.Key.m_inventory.Clear();
            snapshot.Key.m_inventory.AddRange(snapshot.Value);
        }
        foreach (var snapshot in _items)
        {
            snapshot.Key.m_stack = snapshot.Value.Stack;
            snapshot.Key.m_cheated = snapshot.Value.Cheated;
            snapshot.Key.m_gridPos = snapshot.Value.Position;
            snapshot.Key.m_customData = snapshot.Value.Data == null ? null :
                new Dictionary<string, string>(snapshot.Value.Data);
        }
    }

    public void RestoreEquipped()
    {
        // Kept apart from RestoreItems so equipped flags can be restored on their own.
        foreach (var snapshot in _items) snapshot.Key.m_equipped = snapshot.Value.Equipped;
    }
}
