/*
 * Moves items inside the game's Inventory for the slot features and guards each move with a
 * snapshot. The static helpers check cells with GetItemAt before rewriting m_gridPos, and most
 * return false before touching positions when a check fails. An instance is built before a drag
 * from the source, target and player inventories. It records each item's stack, position, flags
 * and custom data plus per-identity totals. Finish then judges the result through Moved and
 * Conserved, and RestoreItems and RestoreEquipped roll it back. Identity supplies keys that ignore
 * the slot, hand and bar entries, so moving an item between slots does not count as changing it.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;

namespace CyriBex.Inventory;
/// <summary>Mutates the shared vanilla Inventory through pure placement and conservation policy.</summary>
public class SlotMovement
{
    /// <summary>
    /// Accepts only a single non-stackable item and an empty target. It adds the item to this
    /// inventory's list when missing but does not remove it from any other inventory.
    /// </summary>
    public static bool PlaceWhole(global::Inventory inventory, ItemDrop.ItemData item, int amount, Vector2i target)
    {
        if (item == null || amount != 1 || item.m_stack != amount || item.m_shared.m_maxStackSize != 1
            || inventory.GetItemAt(target.x, target.y) != null) return false;
        item.m_gridPos = target;
        if (!inventory.ContainsItem(item)) inventory.GetAllItems().Add(item);
        return true;
    }
    /// <summary>
    /// The source must lie in bag rows 1 to bagRows-1 and really hold the item. The target must be
    /// empty or hold displaced. Displaced moves to the source only if it belongs to this inventory,
    /// and bar records are left untouched.
    /// </summary>
    public static bool PlaceUtilityDrop(global::Inventory inventory, ItemDrop.ItemData item,
        ItemDrop.ItemData displaced, Vector2i target, int bagRows)
    {
        Vector2i source = item.m_gridPos;
        ItemDrop.ItemData occupant = inventory.GetItemAt(target.x, target.y);
        if (source.y <= 0 || source.y >= bagRows || inventory.GetItemAt(source.x, source.y) != item
            || occupant != null && occupant != displaced) return false;
        item.m_gridPos = target;
        if (displaced != null && inventory.ContainsItem(displaced)) displaced.m_gridPos = source;
        return true;
    }

    /// <summary>Whether an item is tied to the quick bar: it sits in the bar row, or below the bag
    /// with a recorded bar column. Its bar column is its x in the bar row, else the recorded one,
    /// and -1 for no item.</summary>
    internal static bool UsesBar(ItemDrop.ItemData item, int bagRows)
        => item != null && (item.m_gridPos.y == 0
            || item.m_gridPos.y >= bagRows && BarHold.Column(BarHold.Read(item)) >= 0);
    internal static int BarColumn(ItemDrop.ItemData item)
        => item == null ? -1 : item.m_gridPos.y == 0 ? item.m_gridPos.x : BarHold.Column(BarHold.Read(item));

    /// <summary>Trades a bag item with a bar-tied item. The item that lands below the bag takes
    /// over the displaced item's bar record; the displaced item loses its own.</summary>
    internal static bool SwapHandBar(global::Inventory inventory, ItemDrop.ItemData item,
        ItemDrop.ItemData displaced, int bagRows, Func<int, bool> lockedColumn = null)
    {
        // lockedColumn lets the caller veto the trade by the displaced item's bar column.
        if (item == null || displaced == null || item == displaced || item.m_gridPos.y <= 0
            || item.m_gridPos.y >= bagRows || !UsesBar(displaced, bagRows)
            || lockedColumn != null && lockedColumn(BarColumn(displaced))) return false;
        Vector2i source = item.m_gridPos, target = displaced.m_gridPos;
        if (inventory.GetItemAt(source.x, source.y) != item
            || inventory.GetItemAt(target.x, target.y) != displaced) return false;
        item.m_gridPos = target;
        displaced.m_gridPos = source;
        // The displaced record is read before it is cleared. An item landing in bar row 0 gets its
        // record cleared, since row 0 already gives its column.
        BarHold.Write(item, target.y >= bagRows ? BarHold.Read(displaced) : null);
        BarHold.Write(displaced, null);
        return true;
    }

    /// <summary>
    /// Swaps a bag item in rows 1 to bagRows-1 with an item below the bag. Unlike SwapHandBar, the
    /// incoming item keeps its own bar record and only the displaced item's record is cleared.
    /// </summary>
    internal static bool TradeWornCell(global::Inventory inventory, ItemDrop.ItemData item,
        ItemDrop.ItemData displaced, int bagRows)
    {
        if (item == null || displaced == null || item == displaced || item.m_gridPos.y <= 0
            || item.m_gridPos.y >= bagRows || displaced.m_gridPos.y < bagRows) return false;
        Vector2i source = item.m_gridPos;
        Vector2i target = displaced.m_gridPos;
        if (inventory.GetItemAt(source.x, source.y) != item || inventory.GetItemAt(target.x, target.y) != displaced) return false;
        item.m_gridPos = target;
        displaced.m_gridPos = source;
        BarHold.Write(displaced, null);
        return true;
    }

    /// <summary>Moves an equipped item within the grid: takes it off into a plain bag cell, replaces
    /// an occupied worn slot, or otherwise falls back to a plain grid move.</summary>
    public static bool MoveEquippedGrid(global::Inventory inventory, ItemDrop.ItemData item, int amount, Vector2i target,
        int rows, EquipmentState worn, EquipmentState otherWorn, string sourceSlot, string targetSlot,
        string wornSlot, string otherWornSlot, Action unequip, bool plainBag = false,
        Action unequipOccupant = null, bool allowReplace = true)
    {
        ItemDrop.ItemData occupant = inventory.GetItemAt(target.x, target.y);
        // A take-off needs the whole stack, an in-range empty target and a source within rows. The
        // unequip callback runs before the position changes.
        if (WornBagRules.Decide(true, sourceSlot, wornSlot, plainBag, occupant != null, true) == WornBagRules.Action.TakeOff)
        {
            if (!WholeStack(inventory, item, amount, target, rows)) return false;
            unequip();
            item.m_gridPos = target;
            return true;
        }
        // Replacing is attempted only when unequipOccupant is given. If allowReplace is false the
        // whole move is refused. If ReplaceOccupiedWorn fails, the checks below still run.
        if (WornReplaceRules.BagOntoOccupiedWorn(sourceSlot, targetSlot, wornSlot, otherWornSlot,
            occupant != null, amount, item == null ? 0 : item.m_stack) && unequipOccupant != null)
        {
            if (!allowReplace) return false;
            if (ReplaceOccupiedWorn(inventory, item, occupant, target, rows, unequipOccupant)) return true;
        }
        // A move into a slot other than the worn one is refused. So is a move out of a slot onto
        // an occupant that is not worn in otherWornSlot, and in that case the source item is still
        // unequipped when it is the worn one.
        if (targetSlot != null && wornSlot != targetSlot || (sourceSlot != null && occupant != null && otherWornSlot != sourceSlot))
        {
            if (occupant != null && sourceSlot != null && wornSlot == sourceSlot) unequip();
            return false;
        }
        // Anything left over falls to the plain overload, which needs non-stackable items and an
        // equipped state.
        return MoveEquippedGrid(inventory, item, amount, target, rows, worn, otherWorn);
    }
    public static bool ReplaceOccupiedWorn(global::Inventory inventory, ItemDrop.ItemData item, ItemDrop.ItemData worn,
        Vector2i target, int rows, Action unequipWorn)
    {
        if (unequipWorn == null || item == null || worn == null || item == worn || item.m_stack < 1)
            return false;
        if (!inventory.ContainsItem(item) || !inventory.ContainsItem(worn))
            return false;
        Vector2i source = item.m_gridPos;
        if (inventory.GetItemAt(source.x, source.y) != item || inventory.GetItemAt(target.x, target.y) != worn)
            return false;
        if (source.y < 0 || source.y >= rows || target.x < 0 || target.y < 0
            || target.x >= inventory.GetWidth() || target.y >= rows)
            return false;
        // The worn item returns to its recorded bar column when BarHold.Home finds one, and the
        // callback treats cells held by any item but worn as taken. Otherwise it goes to the cell
        // the incoming item leaves.
        int home = BarHold.Home(BarHold.Read(worn), false,
            (x, y) => inventory.GetItemAt(x, y) is var o && o != null && o != worn);
        Vector2i wornTarget = home >= 0 ? new Vector2i(home, 0) : source;
        // Unequipping happens only after every check has passed, and before any position changes.
        unequipWorn();
        worn.m_gridPos = wornTarget;
        item.m_gridPos = target;
        BarHold.Write(worn, null);
        return true;
    }
    private static bool WholeStack(global::Inventory inventory, ItemDrop.ItemData item, int amount,
        Vector2i target, int rows)
        => item != null && inventory.ContainsItem(item) && amount > 0 && amount == item.m_stack
            && item.m_gridPos.y >= 0 && item.m_gridPos.y < rows && target.x >= 0
            && target.x < inventory.GetWidth() && target.y >= 0 && target.y < rows
            && inventory.GetItemAt(target.x, target.y) == null;
    public static bool MoveEquippedGrid(global::Inventory inventory, ItemDrop.ItemData item, int amount, Vector2i target,
        int rows, EquipmentState worn, EquipmentState otherWorn)
    {
        // The whole non-stackable item must be moved, from a source within rows to a target on the
        // grid within rows.
        if (item == null || !inventory.ContainsItem(item) || amount != item.m_stack || item.m_shared.m_maxStackSize != 1 || item.m_gridPos.y < 0 || item.m_gridPos.y >= rows
            || target.x < 0 || target.x >= inventory.GetWidth() || target.y < 0 || target.y >= rows) return false;
        ItemDrop.ItemData occupant = inventory.GetItemAt(target.x, target.y);
        // The moved item must be equipped, unless it lands on an occupant while otherWorn is
        // equipped. Example: an unequipped item onto an empty cell gives false. A stackable
        // occupant is never swapped.
        if (!worn.Equipped && (occupant == null || !otherWorn.Equipped)) return false;
        if (occupant != null && occupant.m_shared.m_maxStackSize != 1) return false;
        Vector2i source = item.m_gridPos;
        item.m_gridPos = target;
        if (occupant != null) occupant.m_gridPos = source;
        return true;
    }
    /// <summary>
    /// Stackable items use the stack identity with only the bar entry dropped. Other items use the
    /// prefab plus the share key of a clone stripped of the slot, hand, offhand and bar entries.
    /// Two copies differing only in those entries therefore match, and the original's data is never
    /// changed.
    /// </summary>
    public static string Identity(ItemDrop.ItemData item, string prefab)
    {
        if (item.m_shared.m_maxStackSize > 1 && InventoryStackRules.SameKind(item, item))
        {
            if (BarHold.Read(item) == null) return InventoryStackRules.StackIdentity(item);
            var homeless = item.Clone();
            homeless.m_customData.Remove("mw.inventory.bar");
            return InventoryStackRules.StackIdentity(homeless);
        }
        var clone = item.Clone();
        clone.m_customData.Remove("mw.inventory.slot");
        clone.m_customData.Remove("mw.equipment.hand");
        clone.m_customData.Remove("mw.equipment.offhand");
        clone.m_customData.Remove("mw.inventory.bar");
        return prefab + "|" + ChestShare.Key(clone);
    }
    /// <summary>
    /// Each inventory captured by the constructor, counted once.
    /// </summary>
    protected IEnumerable<global::Inventory> Inventories => _lists.Keys;
    /// <summary>
    /// Data holds a copy of the item's custom data, so later edits to the item do not reach the
    /// snapshot.
    /// </summary>
    private struct ItemState { internal int Stack; internal Vector2i Position; internal bool Equipped, Cheated;
        internal Dictionary<string, string> Data; }
    private readonly Dictionary<global::Inventory, List<ItemDrop.ItemData>> _lists = new();
    private readonly Dictionary<ItemDrop.ItemData, ItemState> _items = new();
    private readonly List<KeyValuePair<string, int>> _before = new();
    /// <summary>
    /// _identity is set before Capture, which calls it. A repeated inventory, such as from equal to
    /// to, is captured once. The incoming item is remembered for restore but adds nothing to the
    /// before totals.
    /// </summary>
    public SlotMovement(global::Inventory from, global::Inventory to, global::Inventory player,
        ItemDrop.ItemData incoming, Func<ItemDrop.ItemData, string> identity)
    {
        _identity = identity;
        Capture(from);
        Capture(to);
        Capture(player);
        Remember(incoming);
    }
    private void Remember(ItemDrop.ItemData item)
    {
        if (item == null || _items.ContainsKey(item)) return;
        _items[item] = new ItemState { Stack = item.m_stack, Position = item.m_gridPos,
            Equipped = item.m_equipped, Cheated = item.m_cheated,
            Data = item.m_customData == null ? null : new Dictionary<string, string>(item.m_customData) };
    }
    private void Capture(global::Inventory inv)
    {
        if (inv == null || _lists.ContainsKey(inv)) return;
        // The list is copied, so later adds and removes on the inventory leave the snapshot as it
        // was.
        _lists[inv] = new List<ItemDrop.ItemData>(inv.GetAllItems());
        foreach (var item in inv.GetAllItems())
        {
            Remember(item);
            _before.Add(new KeyValuePair<string, int>(_identity(item), item.m_stack));
        }
    }
    /// <summary>
    /// Records which item and stack sat at the source and target cells, for Finish to compare
    /// against. Without a call, Finish can only return Rejected or Partial.
    /// </summary>
    public void Endpoints(global::Inventory from, Vector2i source, global::Inventory to, Vector2i target)
    {
        _from = from;
        _to = to;
        _source = source;
        _target = target;
        _sourceItem = from.GetItemAt(source.x, source.y);
        _sourceStack = _sourceItem?.m_stack ?? 0;
        _targetItem = to.GetItemAt(target.x, target.y);
        _targetStack = _targetItem?.m_stack ?? 0;
    }
    private static bool Changed(global::Inventory inv, Vector2i cell, ItemDrop.ItemData before, int stack)
    {
        var item = inv.GetItemAt(cell.x, cell.y);
        return item != before || (item != null ? item.m_stack : 0) != stack;
    }
    /// <summary>
    /// Rejected when the move threw, changed nothing or broke the totals. Complete only when the
    /// pointer is empty, the endpoints are set and distinct, and both cells changed item or stack.
    /// Every other case is Partial. Example: 3 of 5 dragged from A onto an empty B with the pointer
    /// emptied gives source 5 to 2 and target null to item, so Complete.
    /// </summary>
    public SlotMoveOutcome Finish(bool threw, bool pointerEmpty)
    {
        if (!SlotDragRules.Commit(threw, Moved(), Conserved()))
            return SlotMoveOutcome.Rejected;
        return !pointerEmpty || _from == null || _to == null
                || (_from == _to && _source == _target) || !Changed(_from, _source, _sourceItem, _sourceStack)
                || !Changed(_to, _target, _targetItem, _targetStack)
            ? SlotMoveOutcome.Partial : SlotMoveOutcome.Complete;
    }
    private readonly Func<ItemDrop.ItemData, string> _identity;
    private global::Inventory _from, _to;
    private Vector2i _source, _target;
    private ItemDrop.ItemData _sourceItem, _targetItem;
    private int _sourceStack, _targetStack;
    /// <summary>
    /// Rereads every captured inventory now and compares its totals with the snapshot, keyed by the
    /// same identity function.
    /// </summary>
    public bool Conserved()
    {
        var after = new List<KeyValuePair<string, int>>();
        foreach (var inv in _lists.Keys)
            foreach (var item in inv.GetAllItems())
                after.Add(new KeyValuePair<string, int>(_identity(item), item.m_stack));
        return SlotDragRules.Conserved(_before, after);
    }
    /// <summary>
    /// Only membership, count, stack and position count as movement. Changes to custom data or
    /// equipped flags alone do not.
    /// </summary>
    public bool Moved()
    {
        foreach (var item in _lists)
        {
            var after = item.Key.GetAllItems();
            if (after.Count != item.Value.Count) return true;
            foreach (var before in item.Value)
                if (!after.Contains(before) || before.m_stack != _items[before].Stack || before.m_gridPos != _items[before].Position) return true;
        }
        return false;
    }
    /// <summary>Restore vanilla inventory membership without restoring downstream equipped flags.</summary>
    public void RestoreItems()
    {
        // Clearing and refilling the list restores both membership and order. Equipped flags are
        // left for RestoreEquipped.
        foreach (var item in _lists)
        {
            item.Key.m_inventory.Clear();
            item.Key.m_inventory.AddRange(item.Value);
        }
        foreach (var item in _items)
        {
            item.Key.m_stack = item.Value.Stack;
            item.Key.m_cheated = item.Value.Cheated;
            item.Key.m_gridPos = item.Value.Position;
            // Each item gets a fresh copy of its saved data, so the snapshot stays reusable for
            // another restore.
            item.Key.m_customData = item.Value.Data == null ? null : new Dictionary<string, string>(item.Value.Data);
        }
    }
    public void RestoreEquipped()
    {
        foreach (var item in _items) item.Key.m_equipped = item.Value.Equipped;
    }
}
