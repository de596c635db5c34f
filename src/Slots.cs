/*
 * Keeps a band of dedicated cells below the player's bag rows and reconciles items into it. Band
 * sets which inventory is banded and how many bag rows it has. Tick requests a reconcile on
 * inventory changes, on worn-gear changes and once a second, and Run calls Plan, which writes back
 * the positions, slot marks and bar holds that SlotRules.Reconcile returns. Harmony patches on
 * adds, capacity checks, clicks, drops, pickups, equips, crafting and selling keep items in or out
 * of the band, journal moves with MoveState for rollback, and pass context to nested calls through
 * thread-static fields. Init also installs save and load delegates on InventoryPersistence and
 * registers a callback that unhooks them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory;

using Inventory = global::Inventory;

/// <summary>Dedicated food, mead, ammo, gear, purse and key-ring slots kept below the player's bag rows.</summary>
public static class Slots
{
    /// <summary>
    /// Master switch for the dedicated slots. It is null until Init runs and is set back to null by
    /// the teardown, so Enabled, StorageActive and the teardown test it for null before reading
    /// Value.
    /// </summary>
    static Setting<bool> _on;
    /// <summary>
    /// Float sliders with range 1 to 5 and step 1, so Counts rounds them before use; each one is
    /// null before Init and after teardown.
    /// </summary>
    static Setting<float> _foodCount;
    static Setting<float> _meadCount;
    static Setting<float> _ammoCount;
    /// <summary>
    /// Builds the current per-kind slot counts. A slider value of 2.6 would round to 3. A missing
    /// setting falls back to 3, the same as each slider's default, so code that runs before Init or
    /// after teardown still sees three cells of each kind.
    /// </summary>
    internal static SlotCounts Counts => new(
        _foodCount == null ? 3 : Mathf.RoundToInt(_foodCount.Value),
        _meadCount == null ? 3 : Mathf.RoundToInt(_meadCount.Value),
        _ammoCount == null ? 3 : Mathf.RoundToInt(_ammoCount.Value));
    /// <summary>
    /// Asks SlotRules whether a slot definition is open under the current counts, so every caller
    /// judges availability against the same rounded settings.
    /// </summary>
    internal static bool Available(SlotRules.Def def) => SlotRules.Available(def, Counts);
    /// <summary>
    /// Runs when any count slider moves. The HUD learns the new counts first. The band is then
    /// marked dirty and reconciled at once with Run instead of waiting for the next Tick. Last,
    /// Refresh reapplies grid size and layout so the drawn grid matches the new number of cells.
    /// </summary>
    static void CountsChanged() { HudCarried.SetCounts(Counts); Replan(); Run(); Refresh(); }
    public static bool Enabled => _on != null && _on.Value;
    /// <summary>
    /// Active needs the dedicated-slot layout in use and no other slot system detected by
    /// ForeignSlots. StorageActive is wider: it also holds when only the equipment panel is
    /// enabled. Banding follows StorageActive in Tick and RestoreGeometry, while food, mead and
    /// ammo handling checks Active.
    /// </summary>
    public static bool Active => !ForeignSlots.Present && Enabled && Layout3.Active;
    internal static bool StorageActive => !ForeignSlots.Present && _on != null && (EquipmentPanel.Enabled || Active);
    /// <summary>
    /// The inventory whose rows from _bagRows downward form the dedicated band. It is compared by
    /// reference, so only the exact object passed to Band counts as banded. _bagRows is the number
    /// of ordinary bag rows above the band.
    /// </summary>
    static Inventory _band;
    static int _bagRows;
    /// <summary>
    /// _dirty asks the next Tick to reconcile. _running blocks re-entry while Run is inside Plan:
    /// Plan can raise the inventory's change event, and Changed ignores that event while _running
    /// is set.
    /// </summary>
    static bool _dirty, _running;
    /// <summary>
    /// Unscaled time of the next forced reconcile, so a time scale of zero does not stop the
    /// once-a-second check.
    /// </summary>
    static float _next;
    /// <summary>
    /// The inventory whose m_onChanged carries the Changed handler. It is kept so the handler can
    /// be removed before a different inventory is hooked, and again during teardown.
    /// </summary>
    static Inventory _watched;
    /// <summary>
    /// Names of items that some door prefab takes as its key, gathered once per ZNetScene instance.
    /// _keysScene remembers which scene built the set, so a new scene rebuilds it.
    /// </summary>
    static HashSet<string> _keys;
    static object _keysScene;

    internal static bool Banded(Inventory inv) => inv != null && inv == _band;
    /// <summary>
    /// Bag rows for the banded inventory. Any other inventory reports its full height, so callers
    /// can treat unbanded grids as all bag.
    /// </summary>
    internal static int Rows(Inventory inv) => Banded(inv) ? _bagRows : inv.GetHeight();
    /// <summary>
    /// Rows the grid should draw: the bag rows plus room for band items that the side panel does
    /// not show. GridPresentationRules.GuestRows turns the bag rows, the width and the count of
    /// such items into a row total.
    /// </summary>
    internal static int DrawRows(Inventory inv)
    {
        if (!Banded(inv)) return inv.GetHeight();
        var extra = 0;
        // Counts only band items that are not panel items; a panel item is shown on the panel
        // instead of the grid.
        foreach (var it in inv.GetAllItems()) if (it.m_gridPos.y >= _bagRows && !PanelItem(it)) extra++;
        return GridPresentationRules.GuestRows(_bagRows, inv.GetWidth(), extra);
    }
    /// <summary>
    /// Rows the stock grid code must see to reach every non-panel item. With 4 bag rows and one
    /// non-panel item at row 6, the result is 7. Panel items in lower rows do not extend it.
    /// </summary>
    internal static int SourceRows(Inventory inv)
    {
        if (!Banded(inv)) return inv.GetHeight();
        var rows = _bagRows;
        foreach (var it in inv.GetAllItems()) if (!PanelItem(it)) rows = Math.Max(rows, it.m_gridPos.y + 1);
        return rows;
    }
    /// <summary>
    /// Decides whether an item belongs to the side panel instead of the drawn grid. It needs
    /// storage mode and the local player's banded inventory. It then accepts ring-marked keys,
    /// items on a panel cell that SlotDragRules.PanelCell accepts for their kinds, and worn items
    /// passed through SlotDragRules.PanelWorn.
    /// </summary>
    internal static bool PanelItem(ItemDrop.ItemData item)
    {
        if (item == null || !StorageActive) return false;
        var player = Player.m_localPlayer;
        if (player == null || !Banded(player.GetInventory())) return false;
        if (SlotRules.RingMark(Mark(item)) && IsKey(item)) return true;
        if (SlotDragRules.PanelCell(item.m_gridPos.x, item.m_gridPos.y, _bagRows, Kinds(item), Active, Counts))
            return true;
        // With the equipment panel on but the dedicated layout inactive, equipped ammo has no gear
        // key of its own, so it is treated as worn under the AMMO key.
        var worn = WornKey(player, item);
        if (worn == null && !Active && EquipmentPanel.Enabled && item.m_equipped
            && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo) worn = "AMMO";
        return SlotDragRules.PanelWorn(item.m_gridPos.y, worn, Active);
    }
    /// <summary>
    /// True when a band exists and the item sits at or below the band's first row, for example at y
    /// 5 with 4 bag rows.
    /// </summary>
    internal static bool Holds(ItemDrop.ItemData item) => _band != null && item != null
        && item.m_gridPos.y >= _bagRows;
    /// <summary>
    /// An item held in the band whose cell SlotDragRules.ActionSlot resolves to a slot index of 0
    /// or more for the item's kinds; a negative index means a cell with no slot.
    /// </summary>
    internal static bool Assigned(ItemDrop.ItemData item) => Holds(item)
        && SlotDragRules.ActionSlot(item.m_gridPos.x, item.m_gridPos.y, _bagRows, true,
            Kinds(item), Active, Counts) >= 0;
    /// <summary>
    /// An item on a cell blocked by a bar hold is not restockable. Otherwise InventoryActionRules
    /// decides from the quest flag, the row and whether the item is assigned. Items on row 0, the
    /// bar, are passed no kinds.
    /// </summary>
    internal static bool Restockable(ItemDrop.ItemData item)
        => item != null && !BarHold.Blocked(_band, item.m_gridPos.x, item.m_gridPos.y)
        && InventoryActionRules.Restockable(item.m_shared.m_questItem, item.m_gridPos.y, Assigned(item),
            item.m_gridPos.y == 0 ? 0 : Kinds(item));
    /// <summary>
    /// An item may start a drag from the band when it sits in an assigned slot or is the item
    /// recorded as dragged out of a slot.
    /// </summary>
    internal static bool DragSource(ItemDrop.ItemData item)
        => Assigned(item) || item != null && item == _slotDragItem;
    /// <summary>
    /// _slotDragItem is the item currently dragged out of a slot cell; Press and PickKey set it.
    /// The SetupDragItem postfix keeps it only while it matches _splitSlotItem, the item whose
    /// split dialog was opened from a slot.
    /// </summary>
    static ItemDrop.ItemData _slotDragItem,
        _splitSlotItem;
    /// <summary>
    /// Auto-fill switch. It is read through AutoFillSlots, which treats a missing setting as on.
    /// </summary>
    static Setting<bool> _autoFill;

    /// <summary>
    /// Creates and hooks the settings, installs the persistence delegates, applies the patch
    /// classes, sets the HUD and tooltip callbacks, and registers a teardown with Ledger. Last,
    /// Refresh applies the grid to the current player, if there is one.
    /// </summary>
    public static void Init(SettingsPage page)
    {
        _on = page.Toggle("dedicated_slots", "Dedicated slots", true, default(SettingPolicy), false);
        _autoFill = page.Toggle("auto_fill_slots", "Auto-fill equipment slots", true, true, default(SettingPolicy), true);
        _autoFill.Changed += RefreshAutoFill;
        _on.Changed += Refresh;
        _foodCount = page.Slider("food_slots", "Food slots", 3f, 1f, 5f, 1f, default(SettingPolicy), true);
        _meadCount = page.Slider("mead_slots", "Mead slots", 3f, 1f, 5f, 1f, default(SettingPolicy), true);
        _ammoCount = page.Slider("ammo_slots", "Ammo slots", 3f, 1f, 5f, 1f, default(SettingPolicy), true);
        // All three count sliders share one handler, so any change re-counts every kind together.
        foreach (var count in new[] { _foodCount, _meadCount, _ammoCount }) count.Changed += CountsChanged;
        HudCarried.SetCounts(Counts);
        // InventoryPersistence calls these delegates during player save and load to place records,
        // find saved slots, record and restore geometry, and order the restore. The teardown
        // clears each one only if it still points here.
        InventoryPersistence.PlayerPlacement = Placement;
        InventoryPersistence.PlayerSlot = SavedSlot;
        InventoryPersistence.PlayerGeometry = SaveGeometry;
        InventoryPersistence.PlayerLayout = RestoreGeometry;
        InventoryPersistence.WholePlayerPlacement = WholePlacement;
        InventoryPersistence.PlayerRestoreOrder = RestoreOrder;
        // Each PatchAll call applies the Harmony attributes found on one nested patch class.
        var harmony = new Harmony("miteren.cyribex.inventory.slots");
        harmony.PatchAll(typeof(Patches));
        harmony.PatchAll(typeof(DragPatches));
        harmony.PatchAll(typeof(UpgradePatches));
        harmony.PatchAll(typeof(PocketPatches));
        harmony.PatchAll(typeof(PlacementPatches));
        harmony.PatchAll(typeof(AmmoEquipPatches));
        harmony.PatchAll(typeof(BarHoldPatches));
        HandSheath.Init();
        LedgerTrack.Patch(harmony, "inventory slots");
        HudCarried.SlotItems = HudItems;
        // The reserved-item lambda is held in a local, so the teardown can compare against this
        // exact delegate instance and leave alone any replacement installed since.
        Func<int, ItemDrop.ItemData> reserved = column => BarHold.Reserved(column, 0);
        ItemTips.ReservedHotbarItem = reserved;
        Localization.OnLanguageChange += KeyRingPanel.LanguageChanged;
        // The teardown clears each shared hook only when it still equals what Init installed. It
        // then detaches the handlers, unbands the player's inventory so its height covers every
        // item again, and resets the caches and the drag, selection and grant state.
        Ledger.AddRuntime("inventory slots state", () =>
        {
            if (ItemTips.ReservedHotbarItem == reserved) ItemTips.ReservedHotbarItem = null;
            // The casts build delegates from the method groups. Delegates that wrap the same
            // static method compare equal, so the check matches what Init assigned.
            if (HudCarried.SlotItems == (Func<HudGroup, int, ItemDrop.ItemData[]>)HudItems) HudCarried.SlotItems = null;
            if (InventoryPersistence.PlayerPlacement
                == (Func<Inventory, List<OverflowRules.Record>, PlayerPlacementRules>)Placement)
                InventoryPersistence.PlayerPlacement = null;
            if (InventoryPersistence.PlayerSlot
                == (Func<Inventory, OverflowRules.Record, Tuple<int, int>>)SavedSlot)
                InventoryPersistence.PlayerSlot = null;
            if (InventoryPersistence.PlayerGeometry
                == (Func<Inventory, List<OverflowRules.Record>, PlayerInventoryRules.Geometry>)SaveGeometry)
                InventoryPersistence.PlayerGeometry = null;
            if (InventoryPersistence.PlayerLayout
                == (Action<Inventory, PlayerInventoryRules.Geometry>)RestoreGeometry)
                InventoryPersistence.PlayerLayout = null;
            if (InventoryPersistence.WholePlayerPlacement
                == (Func<Inventory, List<OverflowRules.Record>, PlayerPlacementRules>)WholePlacement)
                InventoryPersistence.WholePlayerPlacement = null;
            if (InventoryPersistence.PlayerRestoreOrder
                == (Func<Inventory, OverflowRules.Record, PlayerInventoryRules.Geometry, PlayerRestorePhase>)RestoreOrder)
                InventoryPersistence.PlayerRestoreOrder = null;
            if (_on != null) _on.Changed -= Refresh;
            _on = null;
            _autoFill.Changed -= RefreshAutoFill;
            _autoFill = null;
            foreach (var count in new[] { _foodCount, _meadCount, _ammoCount })
                if (count != null) count.Changed -= CountsChanged;
            _ammoCount = null;
            _meadCount = null;
            _foodCount = null;
            // The HUD goes back to the default counts once the sliders are gone.
            HudCarried.SetCounts(SlotCounts.Default);
            if (_watched != null) _watched.m_onChanged -= Changed;
            _watched = null;
            var player = Player.m_localPlayer;
            // Unband runs a last non-claiming plan and grows the height to cover every item before
            // _band is cleared, so band items stay inside the grid.
            if (player != null && Banded(player.GetInventory())) Unband(player.GetInventory());
            _band = null;
            _keys = null;
            _keysScene = null;
            _dirty = _running = false;
            KindCache.Clear();
            _kindScene = null;
            _incoming = null;
            _splitSlotItem = null;
            _slotDragItem = null;
            _selection = null;
            _selecting = _granting = false;
            Localization.OnLanguageChange -= KeyRingPanel.LanguageChanged;
            KeyRingPanel.Reset();
            Array.Clear(Worn, 0, Worn.Length);
        });
        Refresh();
    }

    /// <summary>
    /// Moves equipped ammo out of the bag into the dedicated ammo cells. The first pass tops up
    /// stacks already in open ammo cells. If every unit merges, the emptied source is removed and
    /// the receiving stack is marked equipped and returned, so the caller can make it the ammo
    /// item. Otherwise the second pass moves the item, with whatever is left, into the first empty
    /// open ammo cell and marks it with that cell's key. changed reports whether anything moved.
    /// </summary>
    internal static ItemDrop.ItemData RouteAmmo(Inventory inv, ItemDrop.ItemData item, int bagRows,
        SlotCounts counts, ItemDrop.ItemData held, out bool changed)
    {
        changed = false;
        // These items are left as they are: items not in this inventory, the dragged item, items
        // marked @bag, non-ammo items, and items outside rows 1 to bagRows−1. With bagRows 4, only
        // rows 1, 2 and 3 qualify, so items on the bar and in the band are not touched.
        if (item == null || !inv.ContainsItem(item) || item == held || Mark(item) == "@bag"
            || item.m_gridPos.y < 1 || item.m_gridPos.y >= bagRows
            || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo
                && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.AmmoNonEquipable)
            return item;
        foreach (var candidate in SlotRules.All)
            if (candidate.Kind == SlotKind.Ammo && SlotRules.Available(candidate, counts))
            {
                var existing = inv.GetItemAt(SlotRules.CellX(candidate.Cell), SlotRules.CellY(candidate.Cell, bagRows));
                // An empty cell or the dragged stack is no merge target; empty cells are handled
                // by the second pass.
                if (existing == null || existing == held) continue;
                if (InventoryActions.FillStack(inv, item, existing, item.m_stack) > 0)
                {
                    changed = true;
                    // The emptied stack is taken out of the item list, and its equipped flag moves
                    // to the stack that absorbed it.
                    if (item.m_stack <= 0)
                    {
                        item.m_equipped = false;
                        existing.m_equipped = true;
                        inv.GetAllItems().Remove(item);
                        return existing;
                    }
                }
            }
        foreach (var candidate in SlotRules.All)
            if (candidate.Kind == SlotKind.Ammo && SlotRules.Available(candidate, counts))
            {
                // Takes the first empty open ammo cell, marking the item with that cell's key as
                // other slot placements do, and stops.
                int x = SlotRules.CellX(candidate.Cell), y = SlotRules.CellY(candidate.Cell, bagRows);
                if (inv.GetItemAt(x, y) != null) continue;
                item.m_gridPos = new Vector2i(x, y);
                SetMark(item, candidate.Key);
                changed = true;
                break;
            }
        return item;
    }
    /// <summary>
    /// A missing setting counts as on, matching the toggle's default.
    /// </summary>
    static bool AutoFillSlots => _autoFill?.Value ?? true;
    /// <summary>
    /// Auto-fill changes only request a reconcile; the next Tick applies it.
    /// </summary>
    static void RefreshAutoFill() { _dirty = true; }
    /// <summary>
    /// Reapplies grid size for the local player, which can band or unband its inventory, then
    /// re-lays the panels. It runs on enable changes, on count changes and at the end of Init.
    /// </summary>
    static void Refresh()
    {
        var player = Player.m_localPlayer;
        if (player != null) GridSize.Apply(player, false);
        Layout3.Reapply();
    }

    /// <summary>Designates the bag band; existing bag-stored stacks shift with it.</summary>
    internal static void Band(Inventory inv, int bagRows)
    {
        // When the inventory is already banded, a new row count shifts every item's row through
        // SlotRules.ShiftY, so band items keep their place relative to the band's start. A newly
        // banded inventory drops the change handler from whatever was watched before, so Tick
        // hooks this inventory and reconciles it.
        var była = Banded(inv);
        if (była)
        {
            if (bagRows != _bagRows)
                foreach (var item in inv.GetAllItems())
                    item.m_gridPos = new Vector2i(item.m_gridPos.x, SlotRules.ShiftY(item.m_gridPos.y, _bagRows, bagRows));
        }
        else
        {
            if (_watched != null) _watched.m_onChanged -= Changed;
            _watched = null;
            _band = inv;
        }
        // SlotRules.BandDirty decides from the previous band state and both row counts whether
        // this call needs a reconcile.
        if (SlotRules.BandDirty(była, _bagRows, bagRows)) _dirty = true;
        _bagRows = bagRows;
    }

    /// <summary>
    /// Requests a reconcile on the next Tick without running one now.
    /// </summary>
    internal static void Replan() => _dirty = true;

    /// <summary>
    /// Returns an inventory to plain rows. One last Plan without claims or notification settles
    /// marks and positions, and the height grows to reach the lowest item. Only then is _band
    /// cleared and the change broadcast.
    /// </summary>
    internal static void Unband(Inventory inv)
    {
        if (!Banded(inv)) return;
        Plan(inv, false, false);
        var rows = _bagRows;
        foreach (var item in inv.GetAllItems()) rows = GridRules.Grow(rows, item.m_gridPos.y);
        _band = null;
        inv.m_height = rows;
        inv.Changed(false, false);
    }

    /// <summary>
    /// The slot mark is stored in the item's custom data under mw.inventory.slot, so it goes
    /// wherever that data goes. A missing dictionary or key reads as null.
    /// </summary>
    static string Mark(ItemDrop.ItemData item)
        => item.m_customData != null && item.m_customData.TryGetValue("mw.inventory.slot", out var mark) ? mark : null;
    internal static bool Slotted(ItemDrop.ItemData item) => item != null && SlotRules.Find(Mark(item)) >= 0;
    /// <summary>
    /// Counts changes in key-ring membership. SetMark raises it whenever an item's mark moves onto
    /// or off the ring, so a reader can detect a membership change by comparing two values.
    /// </summary>
    internal static int RingRevision { get; private set; }
    /// <summary>
    /// Removing a mark from an item without custom data does nothing, so unmarked items do not gain
    /// an empty dictionary.
    /// </summary>
    static void SetMark(ItemDrop.ItemData item, string mark)
    {
        if (SlotRules.RingMark(Mark(item)) != SlotRules.RingMark(mark)) RingRevision++;
        if (item.m_customData == null)
        {
            if (mark == null) return;
            item.m_customData = new Dictionary<string, string>();
        }
        if (mark == null) item.m_customData.Remove("mw.inventory.slot");
        else item.m_customData["mw.inventory.slot"] = mark;
    }

    /// <summary>
    /// Null when the item is not worn. Otherwise it is the gear key of the worn place the item
    /// fills, read from a fresh WornItems snapshot.
    /// </summary>
    internal static string WornKey(Player p, ItemDrop.ItemData item) => item == null ? null
        : WornItems.Read(p).GearKey(item);

    /// <summary>Reads the worn gear as one snapshot, so a comparison costs one read instead of one per slot.</summary>
    internal struct WornItems
    {
        internal ItemDrop.ItemData Helmet, Chest, Legs, Cape, Utility, Pack,
            SecondUtility, Trinket, SecondTrinket, Main, Off, HiddenMain, HiddenOff, Ammo;
        /// <summary>
        /// The pack and the second utility item come from WornExtras, and the second trinket from
        /// TrinketPair; the other fields come straight from the player.
        /// </summary>
        internal static WornItems Read(Player p) => new()
        {
            Helmet = p.m_helmetItem, Chest = p.m_chestItem, Legs = p.m_legItem, Cape = p.m_shoulderItem,
            Utility = p.m_utilityItem, Pack = WornExtras.Pack, SecondUtility = WornExtras.Beside(0),
            Trinket = p.m_trinketItem, SecondTrinket = TrinketPair.Current,
            Main = p.m_rightItem, Off = p.m_leftItem, HiddenMain = p.m_hiddenRightItem,
            HiddenOff = p.m_hiddenLeftItem, Ammo = p.m_ammoItem
        };
        /// <summary>
        /// Gear in hands-first order. Ammo is left out, because ClaimKey handles it on its own.
        /// </summary>
        internal ItemDrop.ItemData[] Gear() => new[] { Main, Off, HiddenMain, HiddenOff, Helmet,
            Chest, Legs, Cape, Utility, SecondUtility, Trinket, SecondTrinket, Pack };
        internal bool Matches(WornItems other) => ReferenceEquals(Helmet, other.Helmet)
            && ReferenceEquals(Chest, other.Chest) && ReferenceEquals(Legs, other.Legs)
            && ReferenceEquals(Cape, other.Cape) && ReferenceEquals(Utility, other.Utility)
            && ReferenceEquals(Pack, other.Pack) && ReferenceEquals(SecondUtility, other.SecondUtility)
            && ReferenceEquals(Trinket, other.Trinket) && ReferenceEquals(SecondTrinket, other.SecondTrinket)
            && ReferenceEquals(Main, other.Main) && ReferenceEquals(Off, other.Off)
            && ReferenceEquals(HiddenMain, other.HiddenMain) && ReferenceEquals(HiddenOff, other.HiddenOff)
            && ReferenceEquals(Ammo, other.Ammo);
        /// <summary>
        /// Armour, cape, utility, pack and trinket fields are checked by reference before the
        /// hands, and a sheathed role wins over the live hand reading. A two-handed item read as
        /// left hand while both main-hand fields are empty reports MAIN HAND, so it claims the
        /// main-hand cell.
        /// </summary>
        internal string GearKey(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            if (ReferenceEquals(item, Helmet)) return "HEAD";
            if (ReferenceEquals(item, Chest)) return "CHEST";
            if (ReferenceEquals(item, Legs)) return "LEGS";
            if (ReferenceEquals(item, Cape)) return "CAPE";
            if (ReferenceEquals(item, Utility)) return "UTILITY";
            if (ReferenceEquals(item, Pack)) return "PACK";
            if (ReferenceEquals(item, SecondUtility)) return UtilityRules.SlotKey(1);
            if (ReferenceEquals(item, Trinket)) return "TRINKET";
            if (ReferenceEquals(item, SecondTrinket)) return "TRINKET 2";
            var sheathed = HandSheath.Role(item);
            if (sheathed != null) return sheathed;
            var role = HandEquipment.ReadHand(item, Main, Off, HiddenMain, HiddenOff);
            if (role == HandRole.RightHand) return "MAIN HAND";
            if (role == HandRole.LeftHand)
                return Main == null && HiddenMain == null && item.IsTwoHanded() ? "MAIN HAND" : "OFF HAND";
            return null;
        }
        /// <summary>
        /// Equipped ammo claims the ammo cell named by its own mark, when that mark names an ammo
        /// slot. Any other item, including unmarked ammo, falls through to GearKey.
        /// </summary>
        internal string ClaimKey(ItemDrop.ItemData item)
        {
            if (ReferenceEquals(item, Ammo))
            {
                var ammo = SlotRules.Find(Slots.Mark(item));
                if (ammo >= 0 && SlotRules.All[ammo].Kind == SlotKind.Ammo) return SlotRules.All[ammo].Key;
            }
            return GearKey(item);
        }
    }

    /// <summary>
    /// Last seen worn items for WornChanged, nine in all: helmet, chest, legs, cape, utility,
    /// trinket, right hand (or hidden right), left hand (or hidden left) and ammo.
    /// </summary>
    static readonly ItemDrop.ItemData[] Worn = new ItemDrop.ItemData[9];
    /// <summary>
    /// Reused buffer that Read fills and returns, so a list from Read is valid only until the next
    /// call.
    /// </summary>
    static readonly List<SlotRules.Item> States = new();
    /// <summary>
    /// Last WornExtras version seen. Starting at -1 makes the first WornChanged call report a
    /// change unless the version is also -1.
    /// </summary>
    static int _extras = -1;
    /// <summary>Per-shared-data cache of an item's slot kinds.</summary>
    sealed class KindEntry
    {
        /// <summary>
        /// Inputs the cached Kinds were computed from; CachedKinds reuses Kinds only while all of
        /// them still match the item.
        /// </summary>
        public ItemDrop.ItemData.ItemType Type;
        public bool Food;
        public string Ammo, Name;
        public GameObject Prefab;
        public int Kinds;
    }
    /// <summary>
    /// Kind cache keyed by shared item data. It is emptied when the ZNetScene instance changes and
    /// when it passes 4096 entries.
    /// </summary>
    static readonly Dictionary<ItemDrop.ItemData.SharedData, KindEntry> KindCache = new();
    static ZNetScene _kindScene;
    /// <summary>
    /// Parallel lists for SettleBagEquip. Displaced[i] is an item the equip pushed out, and
    /// DisplacedFacts[i] describes it to EquipSwapRules.Decide, whose returned indexes point back
    /// into Displaced.
    /// </summary>
    static readonly List<ItemDrop.ItemData> Displaced = new();
    static readonly List<EquipSwapRules.Old> DisplacedFacts = new();

    /// <summary>
    /// Compares the nine tracked worn fields with the last snapshot and stores any new values, so
    /// one call both detects and records a change. A new WornExtras version also counts as a
    /// change.
    /// </summary>
    static bool WornChanged(Player p)
    {
        var changed = _extras != WornExtras.Version; _extras = WornExtras.Version;
        for (var i = 0; i < Worn.Length; i++)
        {
            var item = i switch
            {
                0 => p.m_helmetItem, 1 => p.m_chestItem, 2 => p.m_legItem, 3 => p.m_shoulderItem,
                4 => p.m_utilityItem, 5 => p.m_trinketItem, 6 => p.m_rightItem ?? p.m_hiddenRightItem,
                7 => p.m_leftItem ?? p.m_hiddenLeftItem, _ => p.m_ammoItem
            };
            if (!ReferenceEquals(item, Worn[i]))
            {
                Worn[i] = item;
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>Reconciles the band once a second and whenever the bag changes.</summary>
    internal static void Tick()
    {
        // With no local player, bar holds, grid watches and the key-ring panel are reset.
        var player = Player.m_localPlayer;
        if (player == null)
        {
            BarHold.Clear();
            GridPresentation.ClearWatches();
            KeyRingPanel.Reset();
            return;
        }
        var inv = player.GetInventory();
        // Storage mode and band state disagree, for example after the setting is turned off, so
        // GridSize.Apply re-bands or unbands the inventory before anything else runs.
        if (StorageActive != Banded(inv)) GridSize.Apply(player, false);
        if (!Banded(inv)) return;
        var gui = InventoryGui.instance;
        // SlotDragRules.KeepDrag decides whether a drag in progress survives. It is told whether
        // the dragged item is still in its source or owned by a bar hold, and whether the source
        // is the player or the open container. A refused drag is cancelled; otherwise DragAmount
        // recomputes the drag amount from the item's current stack.
        if (gui != null && gui.m_dragGo != null && gui.m_dragInventory != null)
        {
            var source = gui.m_dragInventory; var sourceItem = gui.m_dragItem;
            var current = source == inv || gui.m_currentContainer != null && gui.m_currentContainer.GetInventory() == source;
            if (!SlotDragRules.KeepDrag(sourceItem != null && (source.ContainsItem(sourceItem)
                || BarHold.DragOwner(source, sourceItem) != null), current,
                sourceItem != null ? sourceItem.m_stack : 0))
                gui.SetupDragItem(item: null, inventory: null, amount: 0);
            else gui.m_dragAmount = SlotDragRules.DragAmount(gui.m_dragAmount, sourceItem.m_stack);
        }
        // The player's inventory object changed, so the change handler moves to it and a reconcile
        // is requested.
        if (!ReferenceEquals(inv, _watched))
        {
            if (_watched != null) _watched.m_onChanged -= Changed;
            _watched = inv;
            inv.m_onChanged += Changed;
            _dirty = true;
        }
        // Keeps at least three rows below the bag rows; with 4 bag rows the height is raised to at
        // least 7.
        if (inv.m_height < _bagRows + 3) inv.m_height = _bagRows + 3;
        if (WornChanged(player)) _dirty = true;
        // Even with no change event, a reconcile runs once per second of unscaled time.
        if (Time.unscaledTime >= _next)
        {
            _next = Time.unscaledTime + 1f;
            _dirty = true;
        }
        if (!_dirty) return;
        _dirty = false;
        Run();
    }

    /// <summary>
    /// Reconciles the band right away. Placement records are reconciled first, then Plan claims
    /// worn items and notifies listeners. Re-entry is refused while a run is in progress. An
    /// exception is logged once per exception type, and items stay where they are.
    /// </summary>
    internal static void Run()
    {
        var player = Player.m_localPlayer;
        if (player == null || _running) return;
        var inv = player.GetInventory();
        if (!Banded(inv)) return;
        _running = true;
        try
        {
            InventoryPersistence.ReconcilePlayerPlacement(player);
            Plan(inv, true, true);
        }
        catch (Exception ex) { MwLog.WarnOnce("slots:reconcile:" + ex.GetType().Name,
            $"Slot reconcile skipped; items are left where they are ({ex.GetType().Name})"); }
        finally { _running = false; }
    }

    /// <summary>
    /// Change-event handler. Changes made by Run itself do not mark the band dirty again.
    /// </summary>
    static void Changed()
    {
        if (!_running) _dirty = true;
    }

    /// <summary>
    /// Where the backpack cell lies in a banded inventory; false for any other inventory.
    /// </summary>
    static bool PackCell(Inventory inventory, out Vector2i pos)
    {
        pos = new();
        if (!Banded(inventory)) return false;
        var cell = SlotRules.All[SlotRules.Find("PACK")].Cell;
        pos = new(SlotRules.CellX(cell), SlotRules.CellY(cell, _bagRows));
        return true;
    }
    /// <summary>
    /// The item being added through AddItem(item), or created by name, on this thread. The
    /// Adding/Added and Creating/Created patches save and restore it around nested calls.
    /// PreferredCell and CoinStack read it.
    /// </summary>
    [ThreadStatic] static ItemDrop.ItemData _incoming;

    /// <summary>
    /// Puts a backpack back into an empty pack cell through InsertGranted, so the insert patches
    /// treat it as a grant.
    /// </summary>
    internal static bool ReturnPack(Inventory inventory, ItemDrop.ItemData item, int amount)
        => Backpack.Is(item) && PackCell(inventory, out var pos) && inventory.GetItemAt(pos.x, pos.y) == null
           && InsertGranted(inventory, item, amount, pos.x, pos.y);

    /// <summary>
    /// After a pickup, moves a backpack already in the inventory onto the pack cell and marks it
    /// PACK. This needs auto-fill on and a pack cell that is empty or already holds this item.
    /// </summary>
    internal static bool ClaimPickedPack(Inventory inventory, ItemDrop.ItemData item)
    {
        if (!AutoFillSlots || !inventory.ContainsItem(item) || !PackCell(inventory, out var pos)) return false;
        var occupant = inventory.GetItemAt(pos.x, pos.y);
        if (occupant != null && occupant != item) return false;
        item.m_gridPos = pos;
        SetMark(item, "PACK");
        _dirty = true;
        return true;
    }
    /// <summary>
    /// Item shown in a slot. The slot must be open under the current counts, and the occupant must
    /// pass SlotRules.Displays for that key; an item sitting on the cell that fails the test gives
    /// null.
    /// </summary>
    internal static ItemDrop.ItemData ItemAt(string key)
    {
        var player = Player.m_localPlayer;
        var index = SlotRules.Find(key);
        if (player == null || index < 0 || !Available(SlotRules.All[index])
            || !Banded(player.GetInventory()))
            return null;
        var item = player.GetInventory().GetItemAt(
            SlotRules.CellX(SlotRules.All[index].Cell), SlotRules.CellY(SlotRules.All[index].Cell, _bagRows));
        return item != null && SlotRules.Displays(new() { X = item.m_gridPos.x, Y = item.m_gridPos.y,
            Kinds = Kinds(item) }, key, _bagRows) ? item : null;
    }

    /// <summary>
    /// What a slot displays: its cell's item or, when the cell is empty, the worn item that the
    /// equipment panel maps to this key.
    /// </summary>
    static ItemDrop.ItemData Shown(string key)
    {
        var item = ItemAt(key); var player = Player.m_localPlayer;
        return item != null || player == null ? item
            : EquipmentPanel.Worn(player, player.GetInventory().GetEquippedItems(), key, out var _);
    }
    /// <summary>
    /// Counts band items that are unmarked, plus band items marked for a gear slot other than
    /// TRINKET 2 that are neither equipped nor worn.
    /// </summary>
    internal static int Waiting()
    {
        var player = Player.m_localPlayer;
        if (player == null || !Banded(player.GetInventory())) return 0;
        var count = 0;
        foreach (var item in player.GetInventory().GetAllItems())
            if (item.m_gridPos.y >= _bagRows)
            {
                var mark = Mark(item);
                var index = SlotRules.Find(mark);
                if (mark == null || index >= 0 && SlotRules.Gear(SlotRules.All[index].Kind)
                    && mark != "TRINKET 2" && !item.m_equipped && WornKey(player, item) == null) count++;
            }
        return count;
    }

    /// <summary>Clicks an assigned slot cell; storage uses stock placement, while gear uses the touched worn cell.</summary>
    internal static bool Press(string key, InventoryGrid.Modifier modifier = InventoryGrid.Modifier.Select)
    {
        // The key ring has its own press handler, RingPress, instead of a cell click.
        if (SlotRules.Canonical(key) == "KEY RING") return RingPress();
        var gui = InventoryGui.instance; var player = Player.m_localPlayer;
        var index = SlotRules.Find(key);
        if (gui == null || player == null || index < 0) return false;
        // A plain click first offers the key to the hand bridge; when it handles the key, its
        // result is returned.
        if (modifier == InventoryGrid.Modifier.Select && HandEquipBridge.TryPanel(player, key, out var usedHand))
            return usedHand;
        var def = SlotRules.All[index];
        // Drag-and-click equips a dragged gear item in place while stock grid handling keeps storage.
        if (gui.m_dragGo != null
            && (!Banded(player.GetInventory()) || UtilityRules.IsSlot(key) || EquipsFromBar(player, gui, def)))
        {
            var equipped = EquipmentPanel.EquipDragged(player, key);
            if (equipped) _dirty = true;
            return equipped;
        }
        // RefuseDisplayDrag cancels drags that SlotDragRules.DisplayDrag rejects, and the press
        // stops there.
        if (RefuseDisplayDrag(player, gui)) return false;
        var pos = new Vector2i(SlotRules.CellX(def.Cell), SlotRules.CellY(def.Cell, _bagRows));
        var placing = gui.m_dragGo == null;
        // Dropping onto a slot: SlotDragRules.ControlDrop compares whether the cell is occupied
        // with whether the slot displays an item, and a refusal cancels the drag.
        if (!placing && !SlotDragRules.ControlDrop(
            player.GetInventory().GetItemAt(pos.x, pos.y) != null, ItemAt(key) != null))
        {
            gui.SetupDragItem(item: null, inventory: null, amount: 0);
            return false;
        }
        // A dragged item dropped on the backpack slot is equipped instead of placed.
        if (!placing && def.Kind == SlotKind.Backpack)
        {
            var equipped = EquipmentPanel.EquipDragged(player, key);
            if (equipped) _dirty = true;
            return equipped;
        }
        // Picking up uses what the slot displays, which may be a worn item on another cell, and
        // clicks that item's real cell. Dropping targets the slot cell itself.
        var item = placing ? Shown(key) : ItemAt(key);
        if (placing && item != null) pos = item.m_gridPos;
        // A plain select becomes another modifier from the held keys. Either Shift key or the left
        // gamepad trigger, and either Ctrl key or the left bumper, are passed to
        // SlotDragRules.ClickModifier.
        if (modifier == InventoryGrid.Modifier.Select)
            modifier = SlotDragRules.ClickModifier(
                ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift) || ZInput.GetButton("JoyLTrigger"),
                ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl) || ZInput.GetButton("JoyLBumper"));
        // The stock click handler does the work, with the OnSelectedItem patches applying the slot
        // rules.
        gui.OnSelectedItem(gui.m_playerGrid, item, pos, modifier);
        // When the pick-up started a drag of the slot item, or opened its split dialog, that is
        // recorded so the item keeps its slot-drag status.
        if (placing && item != null)
        {
            if (gui.m_dragGo != null && ReferenceEquals(gui.m_dragItem, item)) _slotDragItem = item;
            if (ReferenceEquals(gui.m_splitItem, item)) _splitSlotItem = item;
        }
        return true;
    }

    /// <summary>
    /// Uses what the slot displays, including a worn item, then requests a reconcile.
    /// </summary>
    internal static bool Use(string key)
    {
        if (SlotRules.Canonical(key) == "KEY RING") return RingPress();
        var player = Player.m_localPlayer; var item = Shown(key);
        if (player == null || item == null) return false;
        player.UseItem(player.GetInventory(), item, true);
        _dirty = true;
        return true;
    }

    /// <summary>
    /// Adds an item with _granting set, so TakingCoins and PreferredCell do not redirect it and the
    /// Inserting prefix checks its target cell. The earlier value is restored in finally, so nested
    /// grants unwind.
    /// </summary>
    internal static bool InsertGranted(Inventory inv, ItemDrop.ItemData item, int amount, int x, int y)
    {
        var previous = _granting;
        _granting = true;
        try { return inv.AddItem(item, amount, x, y, false); }
        finally { _granting = previous; }
    }

    /// <summary>
    /// Free bag cells for the capacity patches. Items in placeable rows count as used. Empty bar
    /// cells in the first 8 columns that a bar hold blocks also count, and so, when pickup locks
    /// exist, do cells that BagLockRules.BlocksPickup flags. SlotRules.FreeBagCells turns the
    /// width, the rows and that count into the result. With width 8, 4 rows, 20 items and one
    /// blocked empty bar cell, the count passed is 21.
    /// </summary>
    static int Free(Inventory inv)
    {
        var rows = Banded(inv) ? Backpack.PlaceRows(inv) : inv.GetHeight();
        var count = 0;
        foreach (var it in inv.GetAllItems()) if (it.m_gridPos.y < rows) count++;
        for (var x = 0; x < 8 && x < inv.GetWidth(); x++)
            if (BarHold.Blocked(inv, x, 0) && inv.GetItemAt(x, 0) == null) count++;
        if (BagLocks.HasPickupLocks(inv))
            for (var y = 0; y < rows; y++) for (var x = 0; x < inv.GetWidth(); x++)
                if (!BarHold.Blocked(inv, x, y) && BagLockRules.BlocksPickup(true, BagLocks.Locked(new(x, y)), inv.GetItemAt(x, y) != null)) count++;
        return SlotRules.FreeBagCells(inv.GetWidth(), rows, count);
    }

    /// <summary>The pocket cell for the incoming item, growing the grid to reach it.</summary>
    internal static bool PreferredCell(Inventory inv, out Vector2i cell)
    {
        // Gives the incoming item's pocket cell unless a selection or grant is in progress, and
        // raises the height so the cell lies inside the grid.
        cell = new Vector2i(-1, -1);
        if (_selecting || _granting || !PocketCell(inv, _incoming, out cell)) return false;
        inv.m_height = Math.Max(inv.m_height, cell.y + 1);
        return true;
    }

    /// <summary>
    /// Whether auto-fill can pocket the item. A coin compatible with the purse needs its whole
    /// stack to fit under 9999, so 600 coins into a purse of 9500 are refused. Any other item must
    /// not exceed its stack limit (9999 for coins) and needs a free pocket cell.
    /// </summary>
    internal static bool PocketRoom(Inventory inv, ItemDrop.ItemData item)
    {
        if (!AutoFillSlots || !Banded(inv) || item == null) return false;
        var purse = Purse(inv);
        if (CoinCompatible(item, purse)) return item.m_stack <= CoinRules.Maximum - purse.m_stack;
        return item.m_stack <= (IsCoin(item) ? CoinRules.Maximum : item.m_shared.m_maxStackSize)
               && PocketCell(inv, item, out _);
    }

    /// <summary>
    /// Known key prefab names are matched first. Otherwise the item counts as a key when some door
    /// prefab in the current scene names it as its key item.
    /// </summary>
    internal static bool IsKey(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        if (KeyRingRules.IsGameKey(item.m_dropPrefab != null ? item.m_dropPrefab.name : null)) return true;
        var scene = ZNetScene.instance;
        if (_keys == null || scene != _keysScene)
        {
            _keys = new HashSet<string>();
            _keysScene = scene;
            if (scene != null)
                foreach (var prefab in scene.m_prefabs)
                {
                    var door = prefab != null ? prefab.GetComponent<Door>() : null;
                    if (door != null && door.m_keyItem != null) _keys.Add(door.m_keyItem.m_itemData.m_shared.m_name);
                }
        }
        return _keys.Contains(item.m_shared.m_name);
    }

    internal static bool IsCoin(ItemDrop.ItemData item)
        => item != null && CoinRules.IsCoin(item.m_dropPrefab != null ? item.m_dropPrefab.name : null, item.m_shared.m_name);

    /// <summary>
    /// Cell index 14 is the purse; this returns whatever occupies it, coin or not.
    /// </summary>
    static ItemDrop.ItemData Purse(Inventory inv)
        => Banded(inv) ? inv.GetItemAt(SlotRules.CellX(14), SlotRules.CellY(14, _bagRows)) : null;
    /// <summary>
    /// Whether an item is the coin stack on the purse cell of the banded inventory; the weight
    /// patch uses it.
    /// </summary>
    internal static bool InPurse(ItemDrop.ItemData item)
        => _band != null && item != null && item.m_gridPos.x == SlotRules.CellX(14)
           && item.m_gridPos.y == SlotRules.CellY(14, _bagRows) && IsCoin(item) && _band.ContainsItem(item);

    /// <summary>
    /// Stack cap for a cell. Coins get CoinRules.Cap, told whether the cell is the purse; other
    /// items take the occupant's limit or their own.
    /// </summary>
    internal static int CoinMaximum(Inventory inv, ItemDrop.ItemData item, int x, int y)
        => IsCoin(item)
            ? CoinRules.Cap(Banded(inv) && x == SlotRules.CellX(14) && y == SlotRules.CellY(14, _bagRows))
            : inv.GetItemAt(x, y)?.m_shared.m_maxStackSize ?? item.m_shared.m_maxStackSize;

    internal static bool CoinCompatible(ItemDrop.ItemData item, ItemDrop.ItemData target)
        => IsCoin(item) && IsCoin(target) && InventoryStackRules.CanMerge(item, target);

    /// <summary>Remaining coin units; only the marked, bounded purse cell may exceed stock placement.</summary>
    static int CoinCellRoom(Inventory inv, ItemDrop.ItemData item, int x, int y, int rows)
    {
        // Outside the grid the room is 0, and so it is for rows at or past rows, unless the cell
        // is the purse.
        var purse = Banded(inv) && x == SlotRules.CellX(14) && y == SlotRules.CellY(14, _bagRows);
        if (x < 0 || x >= inv.GetWidth() || y < 0 || y >= rows && !purse) return 0;
        var existing = inv.GetItemAt(x, y);
        // An empty non-purse cell blocked by a bar hold or a pickup lock takes nothing.
        if (existing == null && !purse && (BarHold.Blocked(inv, x, y) || BagLocks.HasPickupLocks(inv) && BagLocks.Locked(new Vector2i(x, y)))) return 0;
        // A coin stack has no room on its own cell.
        if (existing == item) return 0;
        // Room is the cell's cap minus what is there: if Cap returns 999 and the cell holds 700,
        // 299 remain. A cell holding anything other than compatible coins gives 0.
        return existing == null || CoinCompatible(item, existing)
            ? Math.Max(0, CoinRules.Cap(purse) - (existing?.m_stack ?? 0)) : 0;
    }

    /// <summary>Moves coins onto one exact identical-coin cell; every uncredited unit remains on the incoming item.</summary>
    internal static int PutCoins(Inventory inv, ItemDrop.ItemData item, int amount, int x, int y, int rows)
    {
        var existing = inv.GetItemAt(x, y);
        var purse = Banded(inv) && x == SlotRules.CellX(14) && y == SlotRules.CellY(14, _bagRows);
        // The request is the smaller of what CoinRules.Move allows and the cell's room.
        var request = Math.Min(CoinRules.Move(amount, item.m_stack, existing?.m_stack ?? 0, purse), CoinCellRoom(inv, item, x, y, rows));
        if (request <= 0) return 0;
        // Each merge checker from PlayerInventoryPersistence counts as allowing the merge when
        // none is installed.
        if (!InventoryStackRules.CanMove(
            PlayerInventoryPersistence.CanMergeItemData?.Invoke(item) ?? true,
            existing == null || (PlayerInventoryPersistence.CanMergeItemData?.Invoke(existing) ?? true),
            existing != null, item.m_stack, request)) return 0;
        // An empty cell gets a clone carrying the moved amount. In a banded inventory the clone is
        // marked PURSE on the purse cell or @bag anywhere else.
        if (existing == null)
        {
            existing = item.Clone();
            existing.m_stack = request;
            existing.m_gridPos = new Vector2i(x, y);
            if (Banded(inv)) SetMark(existing, purse ? "PURSE" : "@bag");
            inv.GetAllItems().Add(existing);
        }
        else
        {
            existing.m_stack += request;
            InventoryStackRules.PreserveCheatFlag(existing, item);
        }
        // Only credited units leave the incoming item; the return value is how many moved.
        item.m_stack -= request;
        return request;
    }

    /// <summary>Stock free cells plus the purse capacity, so callers know whether forcing is needed.</summary>
    internal static long CoinCapacity(Inventory inv, ItemDrop.ItemData item, int rows)
    {
        // CoinRoom gives the purse's room, or 9999 for an empty pocket; each cell in rows then
        // adds its own room. The total is a long, so summing many cells cannot overflow an int.
        var room = CoinRoom(inv, item, out _);
        var total = (long)room;
        for (var y = 0; y < rows; y++) for (var x = 0; x < inv.GetWidth(); x++) total += CoinCellRoom(inv, item, x, y, rows);
        return total;
    }

    /// <summary>Fills the purse first, then existing coin stacks, then empty cells; returns the coins moved.</summary>
    internal static int AddCoins(Inventory inv, ItemDrop.ItemData item, int amount, int rows, bool purseFirst = true)
    {
        var requested = Math.Min(amount, item.m_stack);
        var total = requested;
        // The purse is filled first when purseFirst is set and it has room.
        if (purseFirst && CoinRoom(inv, item, out var purse) > 0)
            requested -= PutCoins(inv, item, requested, purse.x, purse.y, rows);
        // Two sweeps over the grid: pass 0 only tops up occupied cells, pass 1 only uses empty
        // cells. Rows are visited from row 1, wrapping to row 0 last, so with 4 rows the order is
        // 1, 2, 3, 0 and the bar row is filled after the bag.
        for (var pass = 0; pass < 2 && requested > 0; pass++)
            for (var row = 0; row < rows && requested > 0; row++)
                for (var x = 0; x < inv.GetWidth() && requested > 0; x++)
                {
                    var y = (row + 1) % rows;
                    if ((inv.GetItemAt(x, y) != null) == (pass == 0)) requested -= PutCoins(inv, item, requested, x, y, rows);
                }
        // Coins moved are the amount requested minus what is left.
        return total - requested;
    }

    /// <summary>
    /// Moves coins onto one cell. When spill is set and the cell took some but not all, the rest
    /// goes through AddCoins without the purse step; a cell that took nothing spills nothing.
    /// </summary>
    internal static int MoveCoins(Inventory inv, ItemDrop.ItemData item, int amount, int x, int y, int rows, bool spill)
    {
        var requested = Math.Min(amount, item.m_stack);
        var moved = PutCoins(inv, item, requested, x, y, rows);
        if (spill && moved > 0 && moved < requested) moved += AddCoins(inv, item, requested - moved, rows, false);
        return moved;
    }

    /// <summary>
    /// Purse room for auto-filled coins. It is 0 unless auto-fill is on, the inventory is banded,
    /// the item is a coin and its cell passes SlotDragRules.SourceAllowed. With no purse, a free
    /// pocket cell gives 9999. An incompatible purse gives 0. Otherwise the room is 9999 minus the
    /// purse stack, for example 9999 − 4000 = 5999.
    /// </summary>
    internal static int CoinRoom(Inventory inv, ItemDrop.ItemData item, out Vector2i cell)
    {
        cell = new(-1, -1);
        if (!AutoFillSlots || !Banded(inv) || !IsCoin(item)
            || !SlotDragRules.SourceAllowed(inv.ContainsItem(item), item.m_gridPos.x, item.m_gridPos.y, true, false))
            return 0;
        var purse = Purse(inv);
        if (purse == null)
        {
            if (!PocketCell(inv, item, out cell)) return 0;
            return CoinRules.Maximum;
        }
        if (!CoinCompatible(item, purse)) return 0;
        cell = purse.m_gridPos;
        return Math.Max(0, CoinRules.Maximum - purse.m_stack);
    }

    /// <summary>Rebuilds the key-ring item list, as the preview and ring disc consult it per frame.</summary>
    internal static void FillRingItems(Inventory inventory, List<ItemDrop.ItemData> items)
    {
        // The list is cleared first and stays empty for unbanded inventories.
        items.Clear();
        if (!Banded(inventory)) return;
        foreach (var item in inventory.GetAllItems()) if (SlotRules.RingMark(Mark(item)) && IsKey(item)) items.Add(item);
    }

    /// <summary>
    /// Sizes the storage band: enough rows below the bag rows for every key plus one more
    /// (StorageRows(keys + 1)), capped at 255, then enough to reach the lowest item. The height
    /// never shrinks here. The resulting bounds go to GridSize.
    /// </summary>
    internal static void EnsureStorage(Inventory inv)
    {
        if (!Banded(inv)) return;
        var keys = 0;
        foreach (var item in inv.GetAllItems()) if (IsKey(item)) keys++;
        inv.m_height = Math.Max(inv.m_height, Math.Min(255, _bagRows + SlotRules.StorageRows(keys + 1)));
        foreach (var item in inv.GetAllItems()) inv.m_height = Math.Max(inv.m_height, item.m_gridPos.y + 1);
        GridSize.RememberDropBounds(inv);
    }

    /// <summary>The next free pocket cell for a coin, key or other item below the bag rows.</summary>
    static bool PocketCell(Inventory inv, ItemDrop.ItemData item, out Vector2i cell, bool byHand = false)
    {
        cell = new Vector2i(-1, -1);
        if (!Banded(inv) || item == null) return false;
        // A drop by hand skips the auto-fill switch and the drag-source test, which apply only to
        // automatic pocketing.
        if (!byHand && !AutoFillSlots) return false;
        if (!byHand && !SlotDragRules.SourceAllowed(inv.ContainsItem(item), item.m_gridPos.x, item.m_gridPos.y,
            true, false)) return false;
        var coin = IsCoin(item);
        var keys = !coin && IsKey(item);
        // SlotRules.PocketCell searches for a free coin, key or other pocket cell, probing
        // occupancy through the grid. The search limit is (255 − bagRows) × 8 cells, so 5 bag rows
        // allow 2000.
        var index = SlotRules.PocketCell(coin, keys, false,
            n => inv.GetItemAt(SlotRules.CellX(n), SlotRules.CellY(n, _bagRows)) != null,
            (255 - _bagRows) * 8);
        if (index < 0) return false;
        cell = new Vector2i(SlotRules.CellX(index), SlotRules.CellY(index, _bagRows));
        return true;
    }

    /// <summary>The stack allowance of the next free key cell, or none when nothing can be keyed.</summary>
    public static int KeyPocketCapacity(Inventory inv, ItemDrop.ItemData item)
        => Banded(inv) && IsKey(item) && PocketCell(inv, item, out _)
            ? item.m_shared.m_maxStackSize : 0;

    /// <summary>Files fresh key stacks as individual grants so keys above the stock cap reach the ring.</summary>
    internal static void PlaceKeyGrant(Inventory inv, ItemDrop.ItemData item, int amount,
        Action<int> landed, Action<ItemDrop.ItemData, ItemDrop.ItemData, int, int> paymentLanded = null)
    {
        // Nothing is filed unless the item is a key with a free pocket cell.
        if (!IsKey(item) || !PocketCell(inv, item, out var cell)) return;
        // The clone carries at most one stack's worth: 12 keys with a stack limit of 10 file 10.
        // It is marked KEY RING.
        var probe = item.Clone();
        var count = Math.Min(amount, item.m_shared.m_maxStackSize);
        probe.m_stack = count;
        SetMark(probe, "KEY RING");
        // The height is raised first, so the AddItem at the pocket cell lies inside the grid.
        inv.m_height = Math.Max(inv.m_height, cell.y + 1);
        // ChestProgress.Run performs the add and reports the units that landed; the payment
        // callback gets the stack now on the cell.
        ChestProgress.Run(count, () => probe.m_stack,
            () => inv.AddItem(probe, count, cell.x, cell.y, false),
            units =>
            {
                landed(units);
                var target = inv.GetItemAt(cell.x, cell.y);
                if (target != null) paymentLanded?.Invoke(item, target, 0, units);
            },
            true);
    }

    /// <summary>
    /// Key-ring press. With nothing dragged it toggles the ring panel. With a key dragged, it drops
    /// the key into a free pocket chosen as by hand, marking it KEY RING first, then reconciles. A
    /// drag of anything else is cancelled.
    /// </summary>
    internal static bool RingPress()
    {
        var player = Player.m_localPlayer; var gui = InventoryGui.instance;
        if (player == null || gui == null) return false;
        if (RefuseDisplayDrag(player, gui)) return false;
        if (gui.m_dragGo == null)
        {
            KeyRingPanel.Toggle();
            return true;
        }
        var dragged = gui.m_dragItem;
        if (dragged == null || !IsKey(dragged) || !PocketCell(player.GetInventory(), dragged, out var cell, true))
        {
            gui.SetupDragItem(item: null, inventory: null, amount: 0);
            return false;
        }
        // Storage and height are grown before the click, so the pocket cell exists when
        // OnSelectedItem places the key there.
        EnsureStorage(player.GetInventory());
        player.GetInventory().m_height = Math.Max(player.GetInventory().m_height, cell.y + 1);
        SetMark(dragged, "KEY RING");
        gui.OnSelectedItem(gui.m_playerGrid, null, cell, InventoryGrid.Modifier.Select);
        Run();
        return true;
    }

    /// <summary>
    /// Starts a drag of the whole key stack, flagged as a slot drag.
    /// </summary>
    internal static void PickKey(ItemDrop.ItemData item)
    {
        var player = Player.m_localPlayer; var gui = InventoryGui.instance;
        if (player == null || gui == null || !player.GetInventory().ContainsItem(item)) return;
        gui.SetupDragItem(item, player.GetInventory(), item.m_stack);
        _slotDragItem = item;
    }

    /// <summary>
    /// Thread-static flags. _selecting is set while a journaled OnSelectedItem runs, _granting
    /// while InsertGranted adds, and _selection is the MoveState of the current selection. Nested
    /// selections chain through PreviousSelection and PreviousSelecting.
    /// </summary>
    [ThreadStatic] static bool _selecting;
    [ThreadStatic] static bool _granting;
    [ThreadStatic] static MoveState _selection;
    /// <summary>
    /// Remembers the slotted item being upgraded, whether it was worn, and its gear key or mark, so
    /// the crafted result can take its place.
    /// </summary>
    sealed class CraftState { internal ItemDrop.ItemData Original; internal bool Worn; internal string SlotMark; }
    static CraftState _craft;
    /// <summary>
    /// Once the upgrade has taken the original out of the banded inventory, a new item with the
    /// same name is treated as its output and takes data from the original.
    /// </summary>
    static void PrepareCraftOutput(Inventory inventory, ItemDrop.ItemData item)
    {
        if (_craft != null && Banded(inventory) && !inventory.ContainsItem(_craft.Original)
            && item.m_shared.m_name == _craft.Original.m_shared.m_name)
            SlotUpgradeRules.PreserveData(_craft.Original, item);
    }
    /// <summary>Whether the bag has room for the pieces an upgrade of a slotted item puts out.</summary>
    static bool UpgradeRoom(Player player, ItemDrop.ItemData item, Recipe recipe, int multiplier)
    {
        var inventory = player.GetInventory();
        // Only slotted items in a banded inventory need the check; every other case returns true.
        if (item == null || recipe == null || !Banded(inventory) || !Holds(item)) return true;
        // No free bag cell at all refuses the upgrade.
        var pieces = Free(inventory);
        if (pieces <= 0) return false;
        // A one-ingredient recipe with no ingredient present is passed through as true.
        if (recipe.m_requireOnlyOneIngredient
            && player.GetFirstRequiredItem(inventory, recipe, item.m_quality + 1, out _, out _, multiplier) == null)
            return true;
        var amount = recipe.GetAmount(item.m_quality + 1, out _, out _, multiplier);
        var station = player.GetCurrentCraftingStation();
        // Crafting bonus pieces count only at a station with a crafting skill and for stackable
        // outputs.
        var bonus = station != null && station.m_craftingSkill != Skills.SkillType.None
                    && recipe.m_item.m_itemData.m_shared.m_maxStackSize > 1
            ? InventoryGui.instance.m_craftBonusAmount : 0;
        // SlotUpgradeRules.MaxOutputPieces combines the amount, the multiplier and the bonus, and
        // CanUpgradeSlotted compares the result with the free pieces.
        return SlotUpgradeRules.CanUpgradeSlotted(pieces, SlotUpgradeRules.MaxOutputPieces(amount, multiplier, bonus));
    }

    /// <summary>
    /// Whether a dragged item equips into a gear slot in place. SlotDragRules.EquipsInPlace gets
    /// whether the item is dragged from, and still in, the player's inventory, its cell, whether
    /// the slot is gear, and whether the whole stack is dragged.
    /// </summary>
    static bool EquipsFromBar(Player player, InventoryGui gui, SlotRules.Def def)
    {
        var dragged = gui.m_dragItem;
        var carried = player.GetInventory();
        return dragged != null && SlotDragRules.EquipsInPlace(
            ReferenceEquals(gui.m_dragInventory, carried) && carried.ContainsItem(dragged),
            dragged.m_gridPos.x, dragged.m_gridPos.y, SlotRules.Gear(def.Kind), gui.m_dragAmount == dragged.m_stack);
    }

    /// <summary>Merges a container stack into a bag stack by way of a free bag cell.</summary>
    public static bool MergeFromContainer(Inventory player, Inventory from, ItemDrop.ItemData item, int amount,
        ItemDrop.ItemData target)
        => MergeFromContainer(player, from, item, amount, target,
            (x, y, take) => player.MoveItemToThis(from, item, take, x, y), () => player.Changed(false, false));
    /// <summary>
    /// Fills an existing bag stack from a container in two steps: take into a free bag cell, then
    /// merge there. With the target at 40 of 50 and 25 requested, 10 move. If the taken stack does
    /// not match the target, it stays on the free cell and the call still returns true.
    /// </summary>
    public static bool MergeFromContainer(Inventory player, Inventory from, ItemDrop.ItemData item, int amount,
        ItemDrop.ItemData target, Func<int, int, int, bool> takeToBag, Action notify)
    {
        if (player == null || from == null || ReferenceEquals(player, from) || item == null
            || target == null || target.m_shared == null || takeToBag == null) return false;
        var room = target.m_shared.m_maxStackSize - target.m_stack;
        var requested = Math.Min(amount, Math.Max(0, room));
        if (requested <= 0 || !EmptyBagCell(player, out var x, out var y)) return false;
        if (!takeToBag(x, y, requested)) return false;
        var owned = player.GetItemAt(x, y);
        if (owned == null || !SlotDragRules.SameStack(owned, target)) return true;
        var moved = InventoryActions.FillStack(player, owned, target, owned.m_stack);
        if (owned.m_stack <= 0) player.GetAllItems().Remove(owned);
        notify?.Invoke();
        return true;
    }

    /// <summary>
    /// Scans bag rows from row 1, leaving the bar row 0 alone, and returns -1, -1 when the bag is
    /// full.
    /// </summary>
    static bool EmptyBagCell(Inventory player, out int x, out int y)
    {
        for (y = 1; y < Rows(player); y++) for (x = 0; x < player.GetWidth(); x++)
            if (player.GetItemAt(x, y) == null) return true;
        x = y = -1;
        return false;
    }
    /// <summary>The slot kinds an item may occupy.</summary>
    internal static int Kinds(ItemDrop.ItemData item)
        => Backpack.Is(item) && !PackAvailability.Enabled ? 0 : CachedKinds(item)
            | (HandEquipment.Current.OffhandKind(item) ? SlotRules.Bit(SlotKind.OffHand) : 0);
    /// <summary>
    /// Cached kind lookup. The cache is dropped when the ZNetScene changes. An entry is reused only
    /// while item type, food flag, ammo type, name and drop prefab are unchanged, with strings and
    /// prefab compared by reference; otherwise the entry is refreshed in place.
    /// </summary>
    static int CachedKinds(ItemDrop.ItemData item)
    {
        var data = item.m_shared;
        var food = data.m_food > 0f || data.m_foodStamina > 0f || data.m_foodEitr > 0f;
        var current = ZNetScene.instance;
        if (!ReferenceEquals(current, _kindScene)) { KindCache.Clear(); _kindScene = current; }
        if (KindCache.TryGetValue(data, out var entry) && entry.Type == data.m_itemType && entry.Food == food
            && ReferenceEquals(entry.Ammo, data.m_ammoType) && ReferenceEquals(entry.Name, data.m_name)
            && ReferenceEquals(entry.Prefab, item.m_dropPrefab))
            return entry.Kinds;
        if (entry == null)
        {
            // A cap of 4096 entries empties the cache before a new entry is added, which keeps its
            // size bounded.
            if (KindCache.Count > 4096) KindCache.Clear();
            KindCache[data] = entry = new KindEntry();
        }
        entry.Type = data.m_itemType; entry.Food = food; entry.Ammo = data.m_ammoType;
        entry.Name = data.m_name; entry.Prefab = item.m_dropPrefab;
        return entry.Kinds = ReadKinds(item);
    }
    /// <summary>
    /// Fresh kind bits. SlotRules.Assignable gives bits from the item's type, food values, ammo
    /// type, key status and coin status, and each gear slot whose key accepts the item's type adds
    /// its bit; backpacks are typed as Pack for that test.
    /// </summary>
    static int ReadKinds(ItemDrop.ItemData item)
    {
        var data = item.m_shared;
        var food = data.m_food > 0f || data.m_foodStamina > 0f || data.m_foodEitr > 0f;
        var kinds = SlotRules.Assignable(data.m_itemType.ToString(), food, data.m_ammoType,
            IsKey(item), IsCoin(item));
        var type = Backpack.Is(item) ? "Pack" : data.m_itemType.ToString();
        foreach (var def in SlotRules.All)
            if (SlotRules.Gear(def.Kind) && EquipDropRules.Fits(def.Key, type))
                kinds |= SlotRules.Bit(def.Kind);
        return kinds;
    }
    /// <summary>
    /// Turns items into SlotRules.Item records for the reconcile. With no worn snapshot, Worn,
    /// Kinds and Auto stay unset.
    /// </summary>
    static List<SlotRules.Item> Read(List<ItemDrop.ItemData> items, WornItems? worn, ItemDrop.ItemData held)
    {
        States.Clear();
        foreach (var item in items)
        {
            var state = new SlotRules.Item
            {
                X = item.m_gridPos.x, Y = item.m_gridPos.y, Mark = Mark(item), Bar = BarHold.Read(item),
                Identity = item.m_shared.m_name, Held = ReferenceEquals(item, held)
            };
            if (worn.HasValue)
            {
                // Worn keys are recorded for band items always, and for bag items only when
                // auto-fill is on.
                if (AutoFillSlots || item.m_gridPos.y >= _bagRows) state.Worn = worn.Value.GearKey(item);
                state.Kinds = Kinds(item);
                if (AutoFillSlots)
                {
                    // Auto carries the item's key and coin bits, plus its ammo bit when it is the
                    // worn ammo.
                    state.Auto = state.Kinds & (SlotRules.Bit(SlotKind.Key) | SlotRules.Bit(SlotKind.Coin));
                    if (ReferenceEquals(item, worn.Value.Ammo)) state.Auto |= state.Kinds & SlotRules.Bit(SlotKind.Ammo);
                }
            }
            States.Add(state);
        }
        return States;
    }

    /// <summary>
    /// One planning run. The item dragged from this inventory is marked as held, and a worn
    /// snapshot is taken only when claims are wanted. Bar holds and storage height are refreshed
    /// after the plan, and the change event fires only when something moved and notify is set.
    /// </summary>
    static bool Plan(Inventory inv, bool claims, bool notify)
    {
        var player = Player.m_localPlayer;
        var gui = InventoryGui.instance;
        var held = gui != null && ReferenceEquals(gui.m_dragInventory, inv) ? gui.m_dragItem : null;
        var changed = ApplySlotPlan(inv, claims,
            claims && player != null ? WornItems.Read(player) : null, held);
        BarHold.Refresh(inv);
        EnsureStorage(inv);
        if (changed && notify) inv.Changed(false, false);
        return changed;
    }

    static bool ApplySlotPlan(Inventory inv, bool claims, WornItems? worn, ItemDrop.ItemData held)
    {
        var items = inv.GetAllItems();
        var changed = false;
        // Up to 40 rounds of plan-and-apply, stopping as soon as a plan reports no change; a plan
        // that keeps changing ends after 40 rounds.
        for (var pass = 0; pass < 40; pass++)
        {
            var plan = SlotRules.Reconcile(Read(items, worn, held), inv.GetWidth(), _bagRows, claims, Active, Counts);
            if (!plan.Changed) break;
            changed = true;
            for (var i = 0; i < items.Count; i++)
            {
                // Positions are written for every item before the next round's Read; marks and bar
                // holds are written only where they differ.
                items[i].m_gridPos = new Vector2i(plan.X[i], plan.Y[i]);
                if (plan.Mark[i] != Mark(items[i])) SetMark(items[i], plan.Mark[i]);
                if (plan.Bar != null && plan.Bar[i] != BarHold.Read(items[i])) BarHold.Write(items[i], plan.Bar[i]);
            }
        }
        return changed;
    }

    /// <summary>
    /// Slot index for a cell. During a journaled selection, the cell being dropped on reports the
    /// slot captured when the selection began, even if items have shifted since.
    /// </summary>
    static int At(Inventory inv, Vector2i pos)
    {
        if (!Banded(inv)) return -1;
        if (_selection != null && inv == _selection.Target && pos == _selection.Position) return _selection.TargetSlot;
        var item = inv.GetItemAt(pos.x, pos.y);
        return SlotDragRules.ActionSlot(pos.x, pos.y, _bagRows, item != null, item != null ? Kinds(item) : 0, Active, Counts);
    }

    /// <summary>
    /// With no slot, any item fits. Gear slots use the equip rules; other slots compare kind bits.
    /// </summary>
    static bool Fits(ItemDrop.ItemData item, int slot)
    {
        if (slot < 0) return true;
        return SlotRules.Gear(SlotRules.All[slot].Kind)
            ? FitsGear(SlotRules.All[slot].Key, item)
            : SlotRules.Fits(Kinds(item), SlotRules.All[slot].Kind);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool FitsGear(string slot, ItemDrop.ItemData item)
        => HandEquipment.Current.Fits(HandPanelRules.Role(slot), Player.m_localPlayer?.RightItem, item, default(HandFitUse),
            EquipDropRules.Fits(slot, Backpack.Is(item) ? "Pack" : item.m_shared.m_itemType.ToString()));

    /// <summary>
    /// Equips through the hand layer in the slot's role; HandPanelRules.Accepted judges the result,
    /// given the role and whether the item is two-handed.
    /// </summary>
    internal static bool EquipGear(Player player, string slot, ItemDrop.ItemData item)
        => HandPanelRules.Accepted(HandEquipment.Current.Equip(player, item, HandPanelRules.Role(slot), true),
            HandPanelRules.Role(slot), item.IsTwoHanded());

    /// <summary>
    /// TrinketPair.DropSlot names the target slot only while equip runs, and is cleared even if
    /// equip throws.
    /// </summary>
    internal static bool EquipDroppedGear(string slot, Func<bool> equip)
    {
        TrinketPair.DropSlot = slot;
        try { return equip(); }
        finally { TrinketPair.DropSlot = null; }
    }

    /// <summary>
    /// Equips an item into a panel slot. Utility slots take their own path. Other slots return true
    /// at once when the item is already equipped in that role. Otherwise a MoveState snapshot
    /// serves as the rollback passed to HandPanelRules.Equip, and on success the hand bridge swaps
    /// the bar.
    /// </summary>
    internal static bool EquipPanel(Player player, string slot, ItemDrop.ItemData item)
    {
        if (UtilityRules.IsSlot(slot)) return EquipUtilityPanel(player, slot, item);
        TrinketPair.DropSlot = slot;
        try
        {
            var role = HandPanelRules.Role(slot);
            if (HandPanelRules.Equipped(HandEquipment.Current.Read(player, item), role, item.IsTwoHanded())) return true;
            var transaction = new MoveState(player.GetInventory(), null, item);
            var hands = role != HandRole.None ? new HandEquipBridge.Hands(player) : default;
            if (!HandPanelRules.Equip(() => HandEquipment.Current.Equip(player, item, role, true), role,
                item.IsTwoHanded(), transaction.Restore)) return false;
            hands.SwapBar(player, item, role);
            return true;
        }
        finally { TrinketPair.DropSlot = null; }
    }

    internal static string GearSlotAt(Inventory inv, Vector2i cell)
    {
        var slot = At(inv, cell);
        return slot < 0 || !SlotRules.Gear(SlotRules.All[slot].Kind) ? null : SlotRules.All[slot].Key;
    }

    /// <summary>
    /// A slot is unfilled when it neither holds an item nor displays a worn one.
    /// </summary>
    internal static bool Unfilled(string slot) => Shown(slot) == null;

    internal static bool WearFromBag(Player player, string slot, ItemDrop.ItemData item)
    {
        if (!EquipPanel(player, slot, item)) return false;
        _dirty = true;
        return true;
    }

    /// <summary>Swaps a hand item with the displaced stack on the bar and clears the displaced stack's mark.</summary>
    internal static void SwapHandBar(Inventory inventory, ItemDrop.ItemData item, ItemDrop.ItemData displaced)
    {
        // Nothing changes unless SlotMovement performs the swap. Then the displaced stack loses
        // its slot mark, bar holds refresh and a reconcile is requested.
        if (!SlotMovement.SwapHandBar(inventory, item, displaced, Rows(inventory), null)) return;
        SetMark(displaced, null);
        if (Banded(inventory)) BarHold.Refresh(inventory);
        Replan();
        inventory.Changed(false, false);
    }

    /// <summary>
    /// Wears an item in a utility slot. UtilityRules.Drop picks how to wear it and which item it
    /// replaces. A Refuse result, a backpack on either side or an item that cannot be worn stops
    /// early, and dropping the replaced item on itself succeeds with no change.
    /// </summary>
    static bool EquipUtilityPanel(Player player, string slot, ItemDrop.ItemData item)
    {
        var inventory = player.GetInventory();
        var (wear, replaced) = UtilityRules.Drop(slot, WornExtras.Count, player.m_utilityItem, WornExtras.Beside(0));
        if (wear == Wear.Refuse || Backpack.Is(item) || Backpack.Is(replaced)) return false;
        if (ReferenceEquals(replaced, item)) return true;
        if (!CanWear(player, item)) return false;
        // If any later step fails or throws, the finally block restores the snapshot.
        var transaction = new MoveState(inventory, null, item); var complete = false;
        try
        {
            // Fails when unequipping the item from where it is fails, when the utility equip
            // fails, when the intended field does not end up holding the item, or when the
            // replaced item is still equipped.
            if (player.IsItemEquiped(item) && !HandEquipment.Current.Unequip(player, item, false).Succeeded
                || !WornExtras.EquipUtilityDrop(player, item, wear).Succeeded
                || !ReferenceEquals(wear == Wear.Extra ? WornExtras.Beside(0) : player.m_utilityItem, item)
                || (replaced != null && player.IsItemEquiped(replaced))) return false;
            // In a banded inventory the item moves to the slot's cell and takes the slot mark, and
            // the replaced item loses its mark.
            if (Banded(inventory))
            {
                var target = SlotRules.All[SlotRules.Find(slot)].Cell;
                SlotMovement.PlaceUtilityDrop(inventory, item, replaced,
                    new Vector2i(SlotRules.CellX(target), SlotRules.CellY(target, _bagRows)), _bagRows);
                SetMark(item, slot); if (replaced != null) SetMark(replaced, null);
                _dirty = true;
            }
            // Pending equip actions for both items are removed.
            player.RemoveEquipAction(item);
            if (replaced != null) player.RemoveEquipAction(replaced);
            inventory.Changed(false, false); complete = true; return true;
        }
        finally { if (!complete) transaction.Restore(); }
    }

    /// <summary>
    /// Game-side limits on equipping: attacking, dodging, the swim rule, broken items, uninstalled
    /// DLC content and, for utility and trinket items only, an item world level below the current
    /// world's.
    /// </summary>
    internal static bool CanWear(Player p, ItemDrop.ItemData item)
    {
        var data = item.m_shared;
        var worlds = data.m_itemType == ItemDrop.ItemData.ItemType.Utility || data.m_itemType == ItemDrop.ItemData.ItemType.Trinket;
        return WornReplaceRules.GameAllows(
            p.InAttack(), p.InDodge(),
            WornReplaceRules.SwimRefuses(p.IsSwimming(), p.IsOnGround(), p.IsDead(), EquipChecks.Current.SwimmingAllowed),
            EquipChecks.Current.IsBroken(item),
            !string.IsNullOrEmpty(data.m_dlc) && !DLCMan.instance.IsDLCInstalled(data.m_dlc),
            Game.m_worldLevel > 0 && item.m_worldLevel < Game.m_worldLevel && worlds);
    }

    /// <summary>
    /// Cancels a drag that SlotDragRules.DisplayDrag flags. The rule gets whether something is
    /// dragged, whether it comes from the player's inventory and whether that inventory still holds
    /// it.
    /// </summary>
    internal static bool RefuseDisplayDrag(Player player, InventoryGui gui)
    {
        var dragged = gui.m_dragItem;
        var carried = player.GetInventory();
        if (!SlotDragRules.DisplayDrag(dragged != null, gui.m_dragInventory == carried, dragged != null && carried.ContainsItem(dragged)))
            return false;
        gui.SetupDragItem(item: null, inventory: null, amount: 0);
        return true;
    }
    // A refused source click must not leave a visible drag behind.
    internal static bool RefuseActionBarDrag(Player player, InventoryGui gui, string slot = null)
    {
        var dragged = gui.m_dragItem;
        if (dragged == null
            || SlotDragRules.SourceAllowed(gui.m_dragInventory == player.GetInventory(), dragged.m_gridPos.x, dragged.m_gridPos.y, true, SlotRules.Canonical(slot) == "PACK" && Backpack.Is(dragged)))
            return false;
        gui.SetupDragItem(null, null, 0);
        return true;
    }
    /// <summary>
    /// Refusal message from the last Refused check on this thread. TellRefusal shows it once and
    /// clears it; CanPlace and Wears clear it before they check.
    /// </summary>
    [ThreadStatic] static string _refusal;
    internal static bool Refused(ItemDrop.ItemData item, ItemDrop.ItemData leaving)
    {
        _refusal = EquipChecks.Current.Refusal(item, leaving);
        return _refusal != null;
    }
    static void TellRefusal()
    {
        var refusal = _refusal; _refusal = null;
        if (refusal != null && Player.m_localPlayer != null)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, refusal);
    }
    static bool Wears(Player player, ItemDrop.ItemData item, ItemDrop.ItemData leaving)
    { _refusal = null; return CanWear(player, item) && !Refused(item, leaving); }

    /// <summary>
    /// Load placement for the banded inventory. Each saved record becomes a SlotRules.Item with its
    /// saved cell, mark, bar hold and kinds. SlotRules.Placement then assigns cells within the kept
    /// rows, given StackIdentity and the stock maximum of each record. A record that cannot be read
    /// throws.
    /// </summary>
    static PlayerPlacementRules Placement(Inventory inventory, List<OverflowRules.Record> records)
    {
        if (!Banded(inventory)) return null;
        var states = new List<SlotRules.Item>(); var loaded = new List<ItemDrop.ItemData>();
        foreach (var record in records)
        {
            var item = InventoryPersistence.ReadItem(inventory, record);
            if (item == null) throw new InvalidOperationException("Player placement item is unavailable");
            loaded.Add(item); var state = new SlotRules.Item { X = record.X, Y = record.Y, Mark = Mark(item), Bar = BarHold.Read(item),
                Identity = item.m_shared.m_name,
                Kinds = Kinds(item) };
            var gui = InventoryGui.instance;
            state.Held = gui != null && ReferenceEquals(gui.m_dragInventory, inventory)
                && ReferenceEquals(gui.m_dragItem, item);
            // An item already in the inventory on a cell it may not be dragged from is pinned: it
            // is marked held at its live cell.
            if (inventory.ContainsItem(item) && !SlotDragRules.SourceAllowed(true, item.m_gridPos.x, item.m_gridPos.y, true,
                Backpack.Is(item) && item.m_equipped)) { state.Held = true; state.X = item.m_gridPos.x; state.Y = item.m_gridPos.y; }
            if (AutoFillSlots) state.Auto = state.Kinds & (SlotRules.Bit(SlotKind.Key) | SlotRules.Bit(SlotKind.Coin));
            // Worn claims apply when auto-fill is on, or for records saved in the band.
            if (AutoFillSlots || record.Y >= _bagRows)
            {
                // Equipped items, except packs while packs are disabled, take the live worn key,
                // or else the first gear slot their kinds fit. A fitting gear mark overrides that
                // when the item is not worn right now.
                if (item.m_equipped && (!Backpack.Is(item) || PackAvailability.Enabled))
                {
                    var player = Player.m_localPlayer;
                    if (player != null) state.Worn = WornKey(player, item);
                    foreach (var candidate in SlotRules.All)
                        if (state.Worn == null && SlotRules.Gear(candidate.Kind) && SlotRules.Fits(state.Kinds, candidate.Kind))
                            state.Worn = candidate.Key;
                    var gear = SlotRules.Find(state.Mark);
                    if (gear >= 0 && SlotRules.Gear(SlotRules.All[gear].Kind)
                        && SlotRules.Fits(state.Kinds, SlotRules.All[gear].Kind)
                        && (player == null || WornKey(player, item) == null)) state.Worn = SlotRules.All[gear].Key;
                    // With auto-fill on, equipped items that fit an ammo slot also get the ammo
                    // auto bit.
                    if (AutoFillSlots && SlotRules.Fits(state.Kinds, SlotKind.Ammo)) state.Auto |= SlotRules.Bit(SlotKind.Ammo);
                }
            }
            states.Add(state);
        }
        return SlotRules.Placement(records, states, inventory.GetWidth(), _bagRows, KeptRows(inventory, Backpack.PlaceRows(inventory)), Active,
            i => StackIdentity(loaded[i]), i => BiggerStacks.VanillaMaximum(loaded[i]), Counts);
    }
    /// <summary>
    /// Stack identity for load. It clones the item with stack 1, a zeroed position and no slot
    /// mark, and sorts the custom data by key, so entry order does not matter. It then serialises
    /// the clone and Base64-encodes it. Two stacks that differ only in count, cell or slot mark get
    /// the same string.
    /// </summary>
    static string StackIdentity(ItemDrop.ItemData item)
    {
        var clone = item.Clone(); clone.m_stack = 1; clone.m_gridPos = new Vector2i();
        clone.m_customData.Remove("mw.inventory.slot");
        clone.m_customData = clone.m_customData.OrderBy(p => p.Key, StringComparer.Ordinal).ToDictionary(p => p.Key, p => p.Value);
        var package = new ZPackage();
        clone.Save(package);
        return Convert.ToBase64String(package.GetArray());
    }
    /// <summary>
    /// Bag rows to keep: BackpackRules.KeptRows weighs the wanted rows against the current bag rows
    /// and the floor from GridSize.
    /// </summary>
    internal static int KeptRows(Inventory inventory, int wanted)
    { GridSize.Needed(inventory, out _, out var floor); return BackpackRules.KeptRows(wanted, Rows(inventory), floor); }

    /// <summary>
    /// Inventories other than the local player's save their full height as both grid rows and bag
    /// rows.
    /// </summary>
    static PlayerInventoryRules.Geometry SaveGeometry(Inventory inventory, List<OverflowRules.Record> records)
    {
        var player = Player.m_localPlayer;
        if (player == null || !ReferenceEquals(player.GetInventory(), inventory))
            return PlayerInventoryRules.Geometry.FromGrid(inventory.GetWidth(), inventory.GetHeight(), inventory.GetHeight());
        return SaveLocalGeometry(inventory, records,
            () => GridSize.Rows, () => WornExtras.Pack);
    }

    /// <summary>
    /// Bag rows for saving are the requested rows plus any pack rows, passed through KeptRows. When
    /// packs are enabled and death retention has a signature prefab, a bag-area record past those
    /// rows that holds an always-kept unslotted item stretches them to reach it: 4 rows and such an
    /// item at row 5 give 6.
    /// </summary>
    internal static PlayerInventoryRules.Geometry SaveLocalGeometry(Inventory inventory,
        List<OverflowRules.Record> records, Func<int> requestedRows, Func<ItemDrop.ItemData> registeredPack)
    {
        var wanted = requestedRows();
        var width = inventory.GetWidth();
        var bagRows = Rows(inventory);
        if (records != null)
        {
            bagRows = KeptRows(inventory, BackpackRules.WantedRows(wanted, PackRows(inventory, records, registeredPack())));
            if (PackAvailability.Enabled && DeathItemRetention.SignaturePrefabHash != 0)
                foreach (var record in records)
                    if (PlayerPlacementRules.BagCell(record.X, record.Y, width, wanted + 3)
                        && record.Y >= bagRows)
                    {
                        var item = InventoryPersistence.ReadItem(inventory, record);
                        if (DeathItemRetention.AlwaysKeeps(item) && !Slotted(item)) bagRows = record.Y + 1;
                    }
        }
        return PlayerInventoryRules.Geometry.FromGrid(width, wanted, bagRows);
    }

    /// <summary>The rows a carried backpack adds, read from the worn pack when there is one.</summary>
    internal static int PackRows(Inventory inventory, List<OverflowRules.Record> records,
        ItemDrop.ItemData wornPack)
    {
        // Scans the records for backpacks. The worn pack sets the rows and ends the scan. Without
        // a worn pack, the first backpack that gives rows ends it. While packs are disabled, every
        // pack gives 0.
        var rows = 0;
        foreach (var record in records)
        {
            var item = InventoryPersistence.ReadItem(inventory, record);
            if (item == null || !Backpack.Is(item)) continue;
            var panelItem = ReferenceEquals(item, wornPack);
            if ((panelItem || rows == 0))
                rows = !PackAvailability.Enabled ? 0 : PackRules.RestoreRows(
                    Backpack.Prefab(item), item.m_equipped, panelItem);
            if (panelItem) break;
            if (rows > 0 && wornPack == null) break;
        }
        return rows;
    }

    /// <summary>
    /// Applies saved geometry. Nothing happens while another slot system is present. In storage
    /// mode the band is first set to the saved bag rows. The height becomes what
    /// SlotRules.TotalRows gives, and storage rows are then grown for keys and items.
    /// </summary>
    static void RestoreGeometry(Inventory inventory, PlayerInventoryRules.Geometry geometry)
    {
        if (ForeignSlots.Present) return;
        var band = StorageActive && Banded(inventory);
        if (band) Band(inventory, geometry.BagRows);
        inventory.m_width = geometry.Width;
        inventory.m_height = SlotRules.TotalRows(geometry.BagRows, band);
        if (band) EnsureStorage(inventory);
    }

    /// <summary>
    /// Entry point for whole-inventory placement. Worn data is used only for the local player's
    /// inventory, and the loading flag comes from PlayerInventoryPersistence.
    /// </summary>
    static PlayerPlacementRules WholePlacement(Inventory inventory, List<OverflowRules.Record> records)
    {
        var player = Player.m_localPlayer;
        var worn = player != null && ReferenceEquals(player.GetInventory(), inventory)
            ? WornItems.Read(player) : (WornItems?)null;
        return WholePlacement(inventory, records, SaveGeometry(inventory, records), worn,
            worn.HasValue && PlayerInventoryPersistence.IsLoading(player));
    }

    /// <summary>
    /// Whole-inventory placement. Each record in the band is matched to a saved slot. When several
    /// records claim one slot, the strongest claim wins: 4 for a live gear swap, 3 for a worn item,
    /// 2 for an equipped item, 1 for an item already on that cell and 0 otherwise, with ties going
    /// to the first record. Winners are claimed with their marks, and losers are staged without
    /// their slot data.
    /// </summary>
    static PlayerPlacementRules WholePlacement(Inventory inventory, List<OverflowRules.Record> records,
        PlayerInventoryRules.Geometry geometry, WornItems? worn, bool loading)
    {
        var policy = new PlayerPlacementRules(geometry.Width, geometry.BagRows)
        { PreserveUnavailablePackRows = false };
        // The band's current bag rows are read before anything changes, so live swaps and band
        // checks use the rows items sit in now.
        var band = StorageActive && Banded(inventory);
        var previousBagRows = Rows(inventory);
        var liveGearSwaps = band && worn.HasValue ? LiveGearSwaps(inventory, worn.Value, previousBagRows) : null;
        var items = new List<(OverflowRules.Record Record, ItemDrop.ItemData Item, Tuple<int, int> Slot, string Mark,
            bool Coin, bool Live)>();
        var cleanUtilities = loading && AutoFillSlots ? new List<(OverflowRules.Record, ItemDrop.ItemData)>() : null;
        var claimKinds = new Dictionary<Tuple<int, int>, (OverflowRules.Record Record, int Kind)>();
        foreach (var record in records)
        {
            var item = InventoryPersistence.ReadItem(inventory, record);
            if (item == null) continue;
            var coin = IsCoin(item);
            // Coin records are capped at 999 per stack here. Other multi-item records keep at
            // least their own count: a saved stack of 150 with an effective maximum of 100 is
            // allowed 150.
            if (coin) policy.SetMaximum(record, CoinRules.NativeMaximum);
            else if (record.Count > 1)
                policy.SetMaximum(record, Math.Max(record.Count, BiggerStacks.EffectiveMaximum(item)));
            if (band)
            {
                // When auto-fill is on, any item may claim the cell of the worn gear or ammo place
                // it fills; when it is off, only items already in the band may.
                var wornMark = AutoFillSlots || item.m_gridPos.y >= previousBagRows
                    ? worn?.ClaimKey(item) : null;
                var mark = SlotRules.Canonical(Mark(item));
                // While loading, an equipped item marked for a utility slot is matched as worn,
                // even without a live claim.
                var utilityCleanUp = loading && item.m_equipped && UtilityRules.IsSlot(mark);
                var liveSwap = liveGearSwaps?.Contains(item) ?? false;
                // Live swaps keep their column and shift their row into the new band; everything
                // else looks up its saved slot.
                var slot = liveSwap
                    ? Tuple.Create(item.m_gridPos.x, SlotRules.ShiftY(item.m_gridPos.y, previousBagRows, geometry.BagRows))
                    : SavedSlot(inventory, record, geometry.BagRows, item, wornMark ?? mark, wornMark != null || utilityCleanUp);
                // An unslotted, unworn, unequipped record from the band may return to the row-0
                // home column of its bar hold, when no other record holds that column.
                if (slot == null && wornMark == null && !item.m_equipped && record.Y >= geometry.BagRows)
                {
                    var column = BarHold.Home(BarHold.Read(item), false,
                        (x, y) => ColumnHeld(inventory, records, record, x));
                    if (column >= 0) slot = Tuple.Create(column, 0);
                }
                if (slot == null)
                {
                    // Equipped utility items left without a slot are kept for the utility pass at
                    // the end.
                    if (cleanUtilities != null && item.m_equipped && SlotRules.Fits(Kinds(item), SlotKind.Utility))
                        cleanUtilities.Add((record, item));
                    continue;
                }
                items.Add((record, item, slot, wornMark, coin, liveSwap));
                // For example, an unequipped, unworn item saved at (3,5) whose slot is (3,5)
                // scores 1, and the same item saved elsewhere scores 0.
                var kind = !liveSwap ? wornMark == null
                    ? !item.m_equipped ? record.X == slot.Item1 && record.Y == slot.Item2 ? 1 : 0
                    : 2 : 3 : 4;
                if (!claimKinds.TryGetValue(slot, out var existing) || kind > existing.Kind) claimKinds[slot] = (record, kind);
            }
        }
        foreach (var candidate in items)
        {
            // Only the record stored as the winner for the slot claims it.
            if (ReferenceEquals(claimKinds[candidate.Slot].Record, candidate.Record))
            {
                var item = candidate.Item;
                if (candidate.Live)
                {
                    // A live swap from inside the band is claimed whole with its bar reserve; one
                    // from the bag is claimed only at the shifted cell.
                    if (item.m_gridPos.y >= previousBagRows) ClaimWhole(policy, candidate.Record, item, candidate.Slot);
                    else policy.Claim(candidate.Record, candidate.Slot.Item1, candidate.Slot.Item2, 0, null);
                    continue;
                }
                if (candidate.Mark != null)
                {
                    var bar = BarHold.Read(item);
                    // Gear going to a slot keeps its bar hold only as far as BarHold.Keep allows.
                    // If the mark or the bar changes, a clone with the new values is staged, so
                    // the live item is untouched.
                    var movedBar = SlotRules.Gear(SlotRules.All[SlotRules.Find(candidate.Mark)].Kind)
                        ? BarHold.Keep(candidate.Record.X, candidate.Record.Y, bar, true, true) : bar;
                    if (candidate.Mark != SlotRules.Canonical(Mark(item)) || movedBar != bar)
                    {
                        item = item.Clone();
                        SetMark(item, candidate.Mark);
                        BarHold.Write(item, movedBar);
                        InventoryPersistence.StageEquipmentData(candidate.Record, item);
                    }
                }
                // Coins claimed into a slot may hold 9999; other items use the default maximum.
                ClaimWhole(policy, candidate.Record, item, candidate.Slot, candidate.Coin ? CoinRules.Maximum : 0);
            }
            else
            {
                // A losing record is staged as a clone without slot mark, bar hold or hand data,
                // and is unequipped unless it was worn. If it was saved in the band, it is sent to
                // row 254.
                var clean = candidate.Item.Clone();
                if (candidate.Mark == null) clean.m_equipped = false;
                SetMark(clean, null); BarHold.Write(clean, null); clean.m_customData.Remove("mw.equipment.hand");
                InventoryPersistence.StageEquipmentData(candidate.Record, clean);
                if (candidate.Record.Y >= geometry.BagRows) candidate.Record.Y = 254;
            }
        }
        if (cleanUtilities == null) return policy;
        // Clean-up pass: each equipped utility item left without a cell takes the first utility
        // slot whose saved cell is unclaimed, at claim strength 2. If none is free, the staged
        // clone stays unequipped.
        foreach (var (record, item) in cleanUtilities)
        {
            var utility = item.Clone(); utility.m_equipped = false;
            for (var index = 0; index < WornExtras.Count; index++)
            {
                var key = UtilityRules.SlotKey(index);
                var slot = SavedSlot(inventory, record, geometry.BagRows, item, key, true);
                if (slot == null || claimKinds.ContainsKey(slot)) continue;
                claimKinds.Add(slot, (record, 2)); SetMark(utility, key); utility.m_equipped = true;
                ClaimWhole(policy, record, utility, slot);
                break;
            }
            InventoryPersistence.StageEquipmentData(record, utility);
        }
        return policy;
    }

    /// <summary>Worn items and the fitting items occupying their worn cells, which trade places in one pass.</summary>
    static HashSet<ItemDrop.ItemData> LiveGearSwaps(Inventory inventory, WornItems worn, int bagRows)
    {
        // Collects worn items whose gear cell holds another item that fits the slot, together with
        // those occupants. Both members of each pair are added, so the pair trades cells in one
        // placement pass.
        HashSet<ItemDrop.ItemData> swaps = null;
        foreach (var item in inventory.GetAllItems())
        {
            var index = SlotRules.Find(worn.GearKey(item));
            if (index < 0) continue;
            var def = SlotRules.All[index];
            if (!SlotRules.Gear(def.Kind) || !SlotRules.Fits(Kinds(item), def.Kind)) continue;
            var other = inventory.GetItemAt(SlotRules.CellX(def.Cell), SlotRules.CellY(def.Cell, bagRows));
            if (other == null || ReferenceEquals(other, item) || !SlotRules.Fits(Kinds(other), def.Kind)) continue;
            (swaps ?? (swaps = new HashSet<ItemDrop.ItemData>())).Add(item);
            swaps.Add(other);
        }
        return swaps;
    }

    /// <summary>
    /// A bar column counts as held when another record sits on row 0 of it or has a bar hold on it.
    /// </summary>
    static bool ColumnHeld(Inventory inventory, List<OverflowRules.Record> records,
        OverflowRules.Record item, int column) => records.Any(other => !ReferenceEquals(other, item) &&
        (other.X == column && other.Y == 0 || BarHold.Column(BarHold.Read(InventoryPersistence.ReadItem(inventory, other))) == column));

    /// <summary>The shared claim recipe: position, mark, and the whole-stack bars on a reserved column.</summary>
    static void ClaimWhole(PlayerPlacementRules policy, OverflowRules.Record record, ItemDrop.ItemData item,
        Tuple<int, int> slot, int maximum = 0)
    {
        // Claims the cell and reserves row 0 of the item's bar-hold column, if it has one.
        policy.Claim(record, slot.Item1, slot.Item2, maximum, null);
        var column = BarHold.Column(BarHold.Read(item));
        if (column >= 0) policy.Reserve(column, 0);
    }

    /// <summary>
    /// Saved-slot lookup at the current bag rows, installed as InventoryPersistence.PlayerSlot.
    /// </summary>
    static Tuple<int, int> SavedSlot(Inventory inventory, OverflowRules.Record record)
        => SavedSlot(inventory, record, Rows(inventory));

    static PlayerRestorePhase RestoreOrder(Inventory inventory, OverflowRules.Record record,
        PlayerInventoryRules.Geometry geometry) => RestoreOrder(SavedSlot(inventory, record, geometry.BagRows), record, geometry);

    /// <summary>
    /// Restore phase for a record: a backpack slot gives Pack, the second utility slot gives
    /// Utility and any other slot gives Ordinary. A record without a slot gives Overflow outside
    /// the base bag region and Cleanup inside it.
    /// </summary>
    static PlayerRestorePhase RestoreOrder(Tuple<int, int> slot, OverflowRules.Record record,
        PlayerInventoryRules.Geometry geometry)
    {
        if (slot != null)
        {
            var index = SlotRegistry.At(slot.Item1, slot.Item2, geometry.BagRows);
            if (index >= 0 && SlotRules.All[index].Kind == SlotKind.Backpack) return PlayerRestorePhase.Pack;
            if (index >= 0 && SlotRules.All[index].Key == UtilityRules.SlotKey(1))
                return PlayerRestorePhase.Utility;
            return PlayerRestorePhase.Ordinary;
        }
        if (new SlotRegionRules(geometry.Width, geometry.BaseRows, geometry.BagRows).Region(record.X, record.Y)
            != SlotRegion.BaseBag)
            return PlayerRestorePhase.Overflow;
        return PlayerRestorePhase.Cleanup;
    }

    /// <summary>
    /// Works only in storage mode on the banded inventory; the mark is read from the saved item.
    /// </summary>
    static Tuple<int, int> SavedSlot(Inventory inventory, OverflowRules.Record record, int bagRows)
    {
        if (!StorageActive || !Banded(inventory)) return null;
        var item = InventoryPersistence.ReadItem(inventory, record);
        return item == null ? null : SavedSlot(inventory, record, bagRows, item, SlotRules.Canonical(Mark(item)));
    }

    /// <summary>
    /// Saved cell for a record's mark. An unmarked coin saved on the purse cell is treated as
    /// PURSE. Disabled or unfitting slots and pinned items give null. An unavailable slot keeps the
    /// record's band cell, and a ring key already on a key cell keeps that cell. A numbered ring
    /// mark picks its own ring cell, so KEY RING 3 gives KeyCell(2).
    /// </summary>
    static Tuple<int, int> SavedSlot(Inventory inventory, OverflowRules.Record record, int bagRows,
        ItemDrop.ItemData item, string mark, bool worn = false)
    {
        if (mark == null && IsCoin(item) && record.X == SlotRules.CellX(14) && record.Y == SlotRules.CellY(14, bagRows))
            mark = "PURSE";
        var index = SlotRules.Find(mark);
        if (index < 0) return null;
        var def = SlotRules.All[index];
        if (!SlotRules.Enabled(def.Kind, Active) || !SlotRules.Fits(Kinds(item), def.Kind)) return null;
        if (inventory.ContainsItem(item) && !SlotDragRules.SourceAllowed(true, item.m_gridPos.x, item.m_gridPos.y, true,
            worn && SlotRules.Gear(def.Kind) || Backpack.Is(item) && item.m_equipped)) return null;
        if (!Available(def) && record.Y >= bagRows) return Tuple.Create(record.X, record.Y);
        var cell = def.Cell;
        if (SlotRules.RingMark(mark) && record.Y >= bagRows && record.X >= 0 && record.X < 8 && SlotRules.IsKeyCell((record.Y - bagRows) * 8 + record.X))
            return Tuple.Create(record.X, record.Y);
        if (SlotRules.RingMark(mark) && mark != "KEY RING" && int.TryParse(mark.Substring("KEY RING ".Length), out var rung))
            cell = SlotRules.KeyCell(rung - 1);
        return Tuple.Create(SlotRules.CellX(cell), SlotRules.CellY(cell, bagRows));
    }

    /// <summary>
    /// Container-transfer check: true only for the food, mead, ammo and key cells in the band of a
    /// banded inventory that admit the item.
    /// </summary>
    internal static bool ChestStorageCell(Inventory inventory, ItemDrop.ItemData item, int x, int y)
    {
        if (!Banded(inventory) || y < _bagRows || y >= inventory.GetHeight()) return false;
        var slot = SlotRegistry.At(x, y, _bagRows);
        if (slot < 0) return false;
        var kind = SlotRules.All[slot].Kind;
        return (kind == SlotKind.Food || kind == SlotKind.Mead || kind == SlotKind.Ammo || kind == SlotKind.Key)
            && Admits(inventory, item, x, y);
    }

    /// <summary>
    /// Unbanded inventories admit anything. Banded ones refuse cells blocked by a bar hold and
    /// cells that SlotRules.CanPlace rejects for the item's kinds.
    /// </summary>
    internal static bool Admits(Inventory inventory, ItemDrop.ItemData item, int x, int y)
        => !Banded(inventory) || !BarHold.Blocked(inventory, x, y)
           && SlotRules.CanPlace(Kinds(item), x, y, inventory.GetWidth(), _bagRows, Active, Counts);

    /// <summary>
    /// Inventory of the humanoid whose Pickup is running on this thread, saved and restored around
    /// nested pickups; CoinAdding requires full coin capacity for it.
    /// </summary>
    [ThreadStatic] static Inventory _coinPickupInventory;

    /// <summary>
    /// Capacity, ammo-lookup and drawing patches on the stock inventory and grid.
    /// </summary>
    static class Patches
    {
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
        [HarmonyPrefix]
        static bool EmptySlots(Inventory __instance, ref int __result, bool __runOriginal = true)
        {
            // __runOriginal false means an earlier prefix already skipped the original; returning
            // false keeps it skipped and leaves that prefix's result alone.
            if (!__runOriginal) return false;
            // Plain inventories without pickup locks use the stock count; otherwise Free supplies
            // it.
            if (!Banded(__instance) && !BagLocks.HasPickupLocks(__instance)) return true;
            __result = Free(__instance);
            return false;
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
        [HarmonyPrefix]
        static bool HaveEmptySlot(Inventory __instance, ref bool __result, bool __runOriginal = true)
        {
            if (!__runOriginal) return false;
            if (!Banded(__instance) && !BagLocks.HasPickupLocks(__instance)) return true;
            __result = Free(__instance) > 0;
            return false;
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), typeof(ItemDrop.ItemData), typeof(int))]
        [HarmonyPrefix, HarmonyPriority(Priority.High)]
        static bool CanAddItem(Inventory __instance, ItemDrop.ItemData item, int stack,
            ref bool __result, bool __runOriginal = true)
        {
            if (!__runOriginal) return false;
            if (!Banded(__instance) && !BagLocks.HasPickupLocks(__instance)) return true;
            // A free pocket cell for the item counts as one more free cell.
            int purse = PocketCell(__instance, item, out _) ? 1 : 0;
            __result = InventoryStackRules.Fits(__instance, item, stack, Free(__instance) + purse);
            return false;
        }

        /// <summary>Prefers ammo held in the dedicated ammo cells.</summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetAmmoItem))]
        [HarmonyPostfix]
        static void AmmoItem(Inventory __instance, string ammoName, string matchPrefabName, ref ItemDrop.ItemData __result)
        {
            // Replaces the stock ammo choice with the first ammo slot, in slot order, that holds
            // ammo of the requested type. Ammo and consumable item types qualify, and a prefab
            // name, when given, narrows the match. With no match, the stock result stands.
            if (!Banded(__instance)) return;
            foreach (var candidate in SlotRules.All)
                if (candidate.Kind == SlotKind.Ammo && Available(candidate))
                {
                    var item = ItemAt(candidate.Key);
                    if (item == null || item.m_shared.m_ammoType != ammoName) continue;
                    switch (item.m_shared.m_itemType)
                    {
                        case ItemDrop.ItemData.ItemType.Ammo: case ItemDrop.ItemData.ItemType.AmmoNonEquipable: break;
                        case ItemDrop.ItemData.ItemType.Consumable: break;
                        default: continue;
                    }
                    if (matchPrefabName == null || item.m_dropPrefab != null && item.m_dropPrefab.name == matchPrefabName)
                    {
                        __result = item; return;
                    }
                }
        }

        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static void Drawing(InventoryGrid __instance, out Vector2i __state)
        {
            // During UpdateGui the height is set to SourceRows, so the stock grid draws only bag
            // rows and stray items. __state keeps the old height and the drawn height.
            __state = new Vector2i(-1, -1);
            var inventory = __instance.m_inventory;
            if (!Banded(inventory)) return;
            var rows = SourceRows(inventory);
            if (inventory.m_height == rows) return;
            __state = new Vector2i(inventory.m_height, rows);
            inventory.m_height = rows;
        }

        /// <summary>
        /// The finalizer restores the height even if drawing throws, but only while the height
        /// still equals the drawn value, so a height changed during drawing is kept.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
        [HarmonyFinalizer]
        static void Drawn(InventoryGrid __instance, Vector2i __state)
        {
            var inventory = __instance.m_inventory;
            if (__state.x >= 0 && inventory != null && inventory.m_height == __state.y) inventory.m_height = __state.x;
        }
    }

    /// <summary>Equipped ammo merges into, or moves to, a dedicated ammo cell.</summary>
    static class AmmoEquipPatches
    {
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        [HarmonyPostfix]
        static void Equipped(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            // Acts only after a successful equip, by the local player, of the item that is now its
            // ammo, with the dedicated layout active, auto-fill on and the inventory banded.
            if (!__result || Player.m_localPlayer == null || !ReferenceEquals(Player.m_localPlayer, __instance)
                || !Active || !AutoFillSlots || !Banded(Player.m_localPlayer.GetInventory())
                || !ReferenceEquals(Player.m_localPlayer.m_ammoItem, item)) return;
            var inventory = Player.m_localPlayer.GetInventory();
            var replacement = RouteAmmo(inventory, item, Rows(inventory), Counts,
                InventoryGui.instance != null ? InventoryGui.instance.m_dragItem : null, out var changed);
            if (!changed) return;
            // The ammo item follows the returned stack, and equipment is rebuilt when that is a
            // different object.
            Player.m_localPlayer.m_ammoItem = replacement;
            if (!ReferenceEquals(replacement, item)) Player.m_localPlayer.SetupEquipment();
            inventory.Changed(false, false);
            _dirty = true;
        }
    }

    static class DragPatches
    {
        /// <summary>
        /// Records the source and target of a running StackAll on this thread. Harmony priority 901
        /// runs this prefix ahead of prefixes at default priority, and the finalizer restores the
        /// outer scope for nesting.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
        [HarmonyPrefix, HarmonyPriority(901)]
        static void StackAll(Inventory __instance, Inventory fromInventory, out StackScope __state)
        {
            __state = _stacking;
            _stacking = new StackScope { From = fromInventory, To = __instance };
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
        [HarmonyFinalizer]
        static void Stacked(StackScope __state) => _stacking = __state;

        struct StackScope { internal Inventory From, To; }
        [ThreadStatic] static StackScope _stacking;

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupDragItem))]
        [HarmonyPostfix]
        static void DragSet(ItemDrop.ItemData item)
        {
            // Any new drag clears the slot-drag flag unless it drags the item whose split dialog
            // came from a slot.
            _slotDragItem = item != null && ReferenceEquals(item, _splitSlotItem) ? item : null;
        }

        /// <summary>
        /// Closing the split dialog ends the split item's slot status.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.HideSplitDialog))]
        [HarmonyPostfix]
        static void SplitClosed() => _splitSlotItem = null;

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData))]
        [HarmonyPrefix]
        static bool StackSource(Inventory __instance, ItemDrop.ItemData item, ref bool __result, bool __runOriginal = true)
        {
            if (!__runOriginal) return false;
            // During StackAll out of a banded inventory, items assigned to slots stay put, because
            // their AddItem into the target fails.
            if (!ReferenceEquals(__instance, _stacking.To) || !Banded(_stacking.From)
                || !_stacking.From.ContainsItem(item) || !Assigned(item)) return true;
            __result = false; return false;
        }

        /// <summary>
        /// Main click-and-drop prefix at priority 902. It handles bar-hold drags, blocked bar cells
        /// and move-clicks out of slots itself. For drags that touch the band, it validates the
        /// drop and records a MoveState, so the finalizer can commit or roll back.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
        [HarmonyPrefix, HarmonyPriority(902)]
        static bool Selecting(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos,
            InventoryGrid.Modifier mod, out MoveState __state, bool __runOriginal = true)
        {
            __state = null;
            if (!__runOriginal) return false;
            var dragged = __instance.m_dragItem;
            var source = __instance.m_dragInventory;
            var target = grid.GetInventory();
            // A drag owned by a bar hold moves the hold, not the item. The drag ends. If the old
            // cell is empty and the player is neither teleporting nor dead, any occupant of the
            // target cell takes the old cell and the moved hold is written.
            var owner = BarHold.DragOwner(source, dragged);
            if (owner != null)
            {
                var from = dragged.m_gridPos;
                var bar = BarHold.Move(BarHold.Read(owner), pos.x, pos.y, source.GetWidth(), source == target,
                    BarHold.Blocked(target, pos.x, pos.y));
                __instance.SetupDragItem(item: null, inventory: null, amount: 0);
                if (bar != null && !Player.m_localPlayer.IsTeleporting() && !Player.m_localPlayer.IsDead()
                    && source.GetItemAt(from.x, from.y) == null)
                {
                    var occupant = source.GetItemAt(pos.x, pos.y);
                    if (occupant != null) occupant.m_gridPos = from;
                    BarHold.Write(owner, bar);
                    BarHold.Refresh(source);
                    source.Changed(false, false);
                }
                return false;
            }
            // On blocked bar cells, a drag ends there, and dropping an item on its own reserved
            // cell in the same inventory unequips it. A plain click with nothing dragged picks up
            // the reserved item that the bar view shows.
            if (BarHold.Blocked(target, pos.x, pos.y) && (dragged != null || item == null))
            {
                if (dragged != null)
                {
                    var unequip = source == target && BarHold.Reserved(pos.x, pos.y) == dragged;
                    __instance.SetupDragItem(item: null, inventory: null, amount: 0);
                    var wearer = Player.m_localPlayer;
                    if (unequip && wearer != null && !wearer.IsTeleporting() && !wearer.IsDead()
                        && HandEquipment.Current.Unequip(wearer, dragged, false).Succeeded)
                        Run();
                }
                else if (mod == InventoryGrid.Modifier.Select && Player.m_localPlayer != null
                    && !Player.m_localPlayer.IsTeleporting() && !Player.m_localPlayer.IsDead())
                {
                    __instance.SetActiveGroup(grid.m_uiGroup, false);
                    var held = BarHold.View[pos.x];
                    __instance.SetupDragItem(held, target, held.m_stack);
                }
                return false;
            }
            if (__instance.m_dragGo == null)
            {
                var container = __instance.m_currentContainer;
                // A move-click on a slot item while a container is open is journaled, so it can be
                // rolled back.
                if (mod == InventoryGrid.Modifier.Move && item != null && At(target, item.m_gridPos) >= 0 && container != null)
                {
                    __state = new MoveState(target, container.GetInventory(), item)
                    { Remote = ChestShare.IsRemoteView(container), PreviousSelecting = _selecting };
                    _selection = __state;
                    _selecting = true;
                }
                return true;
            }
            // Drags whose item has already left its source go to the stock handler.
            if (dragged == null || source == null || !source.ContainsItem(dragged)) return true;
            // A drag counts as coming from a slot if its cell is a slot or it was picked up from
            // one.
            var fromSlot = At(source, dragged.m_gridPos) >= 0 || _slotDragItem == dragged;
            var player = Player.m_localPlayer;
            // A move within the player's own grid that involves an equipped hand item is flagged
            // for the journal rule.
            var inHands = player != null && source == player.GetInventory() && target == source
                && (HandEquipment.Current.Read(player, dragged).Equipped || HandEquipment.Current.Read(player, item).Equipped);
            // Only selections that SlotDragRules.JournalSelection picks are checked and recorded.
            if (!SlotDragRules.JournalSelection(Banded(source) || Banded(target) || _slotDragItem == dragged, fromSlot,
                At(target, pos) >= 0 || Banded(target) && pos.y >= _bagRows, inHands)) return true;
            // A backpack drag out of a slot may be refused by Backpack.Refuse, which ends the
            // click.
            if (fromSlot && Backpack.Refuse(Player.m_localPlayer, dragged, source != target)) return false;
            // A drop that CanPlace rejects, or any drop while teleporting or dead, shows the
            // refusal message and cancels the drag.
            if (!CanPlace(target, source, dragged, __instance.m_dragAmount, pos)
                || Player.m_localPlayer.IsTeleporting() || Player.m_localPlayer.IsDead())
            {
                TellRefusal();
                __instance.SetupDragItem(item: null, inventory: null, amount: 0);
                return false;
            }
            // Dropping an item on itself moves nothing, so it is not journaled.
            if (item == dragged) return true;
            var current = __instance.m_currentContainer;
            // Records both inventories, the target cell and the slot it resolves to, before the
            // stock handler moves anything. Remote is set when a remote container is at either
            // end.
            __state = new MoveState(source, target, dragged)
            {
                Target = target, Position = pos, TargetSlot = At(target, pos),
                Remote = current != null && ChestShare.IsRemoteView(current)
                    && (source == current.GetInventory() || target == current.GetInventory()),
                PreviousSelecting = _selecting
            };
            __state.Endpoints(source, dragged.m_gridPos, target, pos);
            _selection = __state;
            _selecting = true;
            return true;
        }

        /// <summary>
        /// Replacing a worn item needs the game to allow the incoming item. For trinket slots, the
        /// pairing rule also gets the prefab name (or item name) of the other worn trinket and of
        /// the incoming item.
        /// </summary>
        static bool MayReplace(Player player, string slot, ItemDrop.ItemData incoming, ItemDrop.ItemData occupant)
        {
            if (!Wears(player, incoming, occupant)) return false;
            if (!TrinketPairRules.IsTrinket(slot)) return true;
            var other = ReferenceEquals(occupant, TrinketPair.Current) ? player.m_trinketItem
                : ReferenceEquals(occupant, player.m_trinketItem) ? TrinketPair.Current : null;
            var partner = other == null ? null : other.m_dropPrefab != null ? other.m_dropPrefab.name : other.m_shared.m_name;
            var self = incoming.m_dropPrefab != null ? incoming.m_dropPrefab.name : incoming.m_shared.m_name;
            return WornReplaceRules.TrinketAllows(slot, partner, self);
        }

        /// <summary>
        /// Handles drags inside the player's own grid. It runs at priority 900, so Selecting has
        /// already recorded its MoveState. It checks replacement rules, moves both items with
        /// SlotMovement, equips into gear slots, updates marks and ends the drag itself.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
        [HarmonyPrefix, HarmonyPriority(900)]
        static bool MoveEquippedGrid(InventoryGui __instance, InventoryGrid grid, Vector2i pos, bool __runOriginal = true)
        {
            if (!__runOriginal) return false;
            var player = Player.m_localPlayer;
            var inventory = __instance.m_dragInventory;
            if (__instance.m_dragGo == null || player == null || player.IsTeleporting() || player.IsDead()
                || inventory != player.GetInventory() || grid.GetInventory() != inventory) return true;
            var drag = __instance.m_dragItem;
            if (drag == null) return true;
            var other = inventory.GetItemAt(pos.x, pos.y);
            var fromSlot = At(inventory, drag.m_gridPos);
            var toSlot = At(inventory, pos);
            var fromKey = fromSlot < 0 ? null : SlotRules.All[fromSlot].Key;
            var targetKey = toSlot < 0 ? null : SlotRules.All[toSlot].Key;
            var dragWorn = WornKey(player, drag);
            var otherWorn = WornKey(player, other);
            // Dropping bag gear onto an occupied worn cell needs MayReplace to allow it; otherwise
            // the refusal is shown and the drag ends.
            if (WornReplaceRules.BagOntoOccupiedWorn(fromKey, targetKey, dragWorn, otherWorn, other != null,
                __instance.m_dragAmount, drag.m_stack) && !MayReplace(player, targetKey, drag, other))
            {
                TellRefusal();
                __instance.SetupDragItem(item: null, inventory: null, amount: 0);
                return false;
            }
            // Cells that CanPlace rejects are left to the stock path.
            if (!CanPlace(inventory, inventory, drag, __instance.m_dragAmount, pos)) return true;
            var toBag = toSlot < 0 && pos.y < Rows(inventory);
            // WornBagRules.Decide gets, among other facts, whether the occupant fits the slot left
            // behind; a Refuse result ends the drag.
            if (WornBagRules.Decide(true, fromKey, dragWorn, toBag, other != null,
                other == null || fromSlot < 0 || Fits(other, fromSlot)) == WornBagRules.Action.Refuse)
            {
                __instance.SetupDragItem(item: null, inventory: null, amount: 0);
                return false;
            }
            // SlotMovement moves the pair, and each callback unequips an item, throwing when that
            // is refused. A false return leaves the click to the stock handler.
            if (!SlotMovement.MoveEquippedGrid(inventory, drag, __instance.m_dragAmount, pos, inventory.GetHeight(),
                HandEquipment.Current.Read(player, drag), HandEquipment.Current.Read(player, other),
                fromKey, targetKey, dragWorn, otherWorn,
                () =>
                {
                    var result = HandEquipment.Current.Unequip(player, drag, false);
                    if (!result.Succeeded) throw result.Error ?? new InvalidOperationException("Dedicated swap unequip refused");
                },
                toBag,
                () =>
                {
                    var result = HandEquipment.Current.Unequip(player, other, false);
                    if (!result.Succeeded) throw result.Error ?? new InvalidOperationException("Dedicated swap unequip refused");
                },
                true)) return true;
            // Gear dropped onto a gear cell and not yet equipped is equipped there. If that fails,
            // the recorded selection is rolled back and the drag ends.
            if (toSlot >= 0 && SlotRules.Gear(SlotRules.All[toSlot].Kind) && inventory.GetItemAt(pos.x, pos.y) == drag
                && !HandEquipment.Current.Read(player, drag).Equipped
                && !EquipDroppedGear(targetKey, () => EquipGear(player, targetKey, drag)))
            {
                _selection?.Restore();
                __instance.SetupDragItem(item: null, inventory: null, amount: 0);
                return false;
            }
            // Each item's mark is recomputed for the slot it now occupies and for whether it is
            // now in the bag.
            SetMark(drag, SlotDragRules.MarkAfter(Mark(drag), toSlot, pos.y < Rows(inventory)));
            if (other != null)
                SetMark(other, SlotDragRules.MarkAfter(Mark(other), fromSlot, other.m_gridPos.y < Rows(inventory)));
            __instance.SetupDragItem(item: null, inventory: null, amount: 0);
            inventory.Changed(false, false);
            return false;
        }

        /// <summary>
        /// Commits or rolls back a journaled selection. Remote views restore worn gear only when
        /// nothing moved. Otherwise Finish judges the outcome: a default result restores everything
        /// and ends the drag, and any other result requests a reconcile. The selection flags are
        /// restored in finally.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
        [HarmonyFinalizer]
        static void Selected(InventoryGui __instance, MoveState __state, Exception __exception)
        {
            if (__state == null) return;
            try
            {
                if (__state.Remote)
                {
                    if (!__state.Moved()) __state.RestoreWorn();
                    return;
                }
                if (__state.Finish(__exception != null, __instance.m_dragItem == null) == default)
                {
                    __state.Restore();
                    __instance.SetupDragItem(item: null, inventory: null, amount: 0);
                    return;
                }
                _dirty = true;
            }
            finally
            {
                _selecting = __state.PreviousSelecting;
                _selection = __state.PreviousSelection;
            }
        }

        /// <summary>
        /// Grid drops must pass CanPlace, and remote inventories keep stock handling. When the slot
        /// rules call for a merge between stacks that IsSameType does not match, the merge is done
        /// here. Across inventories it goes through MergeFromContainer, and within one inventory
        /// through FillStack, succeeding only when the whole amount moved.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool Dropping(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount,
            Vector2i pos, ref bool __result, bool __runOriginal = true)
        {
            if (!__runOriginal) return false;
            var inventory = __instance.GetInventory();
            if (!CanPlace(inventory, fromInventory, item, amount, pos))
            {
                __result = false;
                return false;
            }
            if (ChestShare.IsRemoteInventory(fromInventory) || ChestShare.IsRemoteInventory(inventory)) return true;
            var target = inventory.GetItemAt(pos.x, pos.y);
            var slot = At(inventory, pos);
            var same = SlotDragRules.SameStack(item, target);
            if (SlotRules.Drop(Fits(item, slot), target != null, target == item, same,
                    item.m_shared != null && item.m_shared.m_maxStackSize > 1, amount == item.m_stack) != SlotDrop.Merge
                || target == null || item.IsSameType(target)) return true;
            if (fromInventory != inventory)
            {
                __result = MergeFromContainer(inventory, fromInventory, item, amount, target);
                return false;
            }
            var moved = InventoryActions.FillStack(inventory, item, target, amount);
            // An emptied source stack is removed; a partial move only notifies the source.
            if (item.m_stack <= 0 && fromInventory.ContainsItem(item)) fromInventory.RemoveItem(item);
            else if (moved > 0) fromInventory.Changed(false, false);
            __result = moved == amount && moved > 0;
            return false;
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis),
            typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int))]
        [HarmonyPrefix, HarmonyPriority(902)]
        static bool MovingTo(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount,
            int x, int y, ref bool __result, bool __runOriginal = true)
        {
            // Moves into a banded inventory must pass Admits; the rest goes to MovingWhole.
            if (!__runOriginal) return false;
            if (!Admits(__instance, item, x, y))
            {
                __result = false;
                return false;
            }
            return MovingWhole(__instance, fromInventory, item, amount, x, y, ref __result);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool MovingWhole(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount,
            int x, int y, ref bool __result)
        {
            // Acts only within a journaled selection in the same banded inventory, for the whole
            // stack of an unstackable item dropped onto an empty cell.
            if (!_selecting || _selection == null || fromInventory != __instance || !Banded(__instance)
                || amount != item.m_stack || item.m_shared.m_maxStackSize != 1 || __instance.GetItemAt(x, y) != null)
                return true;
            if (!SlotMovement.PlaceWhole(__instance, item, amount, new Vector2i(x, y))) return true;
            var slot = At(__instance, new Vector2i(x, y));
            SetMark(item, SlotDragRules.MarkAfter(Mark(item), slot, y < _bagRows));
            // On a gear slot, success needs the item to be equipped already or to equip now;
            // otherwise the selection is rolled back.
            __result = slot < 0 || !SlotRules.Gear(SlotRules.All[slot].Kind)
                || Player.m_localPlayer.IsItemEquiped(item)
                || EquipGear(Player.m_localPlayer, SlotRules.All[slot].Key, item);
            if (!__result) _selection.Restore();
            __instance.Changed(false, false);
            return false;
        }

        /// <summary>
        /// Positioned adds into a banded inventory must pass Admits. During a selection or grant,
        /// SlotDragRules.GrantChecked decides whether the target must also be visible and fit its
        /// slot. A gear slot gets a MoveState snapshot for rollback.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
            typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
        [HarmonyPrefix]
        static bool Inserting(Inventory __instance, ItemDrop.ItemData item, int x, int y, out InsertState __state,
            ref bool __result, bool __runOriginal = true)
        {
            __state = null;
            if (!__runOriginal) return false;
            if (!Banded(__instance)) return true;
            if (!Admits(__instance, item, x, y))
            {
                __result = false;
                return false;
            }
            if (!_selecting && !_granting) return true;
            var slot = At(__instance, new Vector2i(x, y));
            if (SlotDragRules.GrantChecked(_selecting)
                && (!SlotDragRules.Visible(x, y, __instance.GetWidth(), _bagRows) || !Fits(item, slot)))
            {
                __result = false;
                return false;
            }
            __state = new InsertState { Slot = slot };
            if (slot >= 0 && SlotRules.Gear(SlotRules.All[slot].Kind)) __state.Before = new MoveState(null, __instance, item);
            return true;
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
            typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
        [HarmonyPostfix]
        static void Inserted(Inventory __instance, int x, int y, InsertState __state, ref bool __result)
        {
            // After an add into a gear slot that moved items, the placed item is equipped there; a
            // failed equip rolls back and reports false. Otherwise the placed item's mark follows
            // its cell.
            if (__state == null || !Banded(__instance)) return;
            var placed = __instance.GetItemAt(x, y);
            if (placed == null) return;
            var slot = __state.Slot;
            if (__state.Before != null && __state.Before.Moved() && !Player.m_localPlayer.IsItemEquiped(placed)
                && !EquipDroppedGear(SlotRules.All[slot].Key,
                    () => EquipGear(Player.m_localPlayer, SlotRules.All[slot].Key, placed)))
            {
                __state.Before.Restore();
                __result = false;
                return;
            }
            SetMark(placed, SlotDragRules.MarkAfter(Mark(placed), slot, y < _bagRows));
            _dirty = true;
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
            typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
        [HarmonyFinalizer]
        static void InsertFailed(InsertState __state, Exception __exception)
        {
            // If the add throws, the gear snapshot is restored.
            if (__exception != null && __state?.Before != null) __state.Before.Restore();
        }

        sealed class InsertState
        {
            internal MoveState Before;
            internal int Slot;
        }
    }

    /// <summary>
    /// Move journal. SlotMovement tracks item positions, and this class adds the local player's
    /// worn fields, the extra worn state and the selection it nests inside. Construction reads the
    /// local player, so it needs one.
    /// </summary>
    sealed class MoveState : SlotMovement
    {
        private readonly Player _player;
        private readonly ItemDrop.ItemData[] _worn;
        private readonly WornExtras.Snapshot _extras;
        internal Inventory Target;
        internal Vector2i Position;
        internal int TargetSlot;
        internal MoveState PreviousSelection;
        internal bool Remote;
        internal bool PreviousSelecting;

        internal MoveState(Inventory from, Inventory to, ItemDrop.ItemData incoming)
            : base(from, to, Player.m_localPlayer.GetInventory(), incoming, Identity)
        {
            PreviousSelection = _selection; _player = Player.m_localPlayer;
            var p = _player;
            // Eleven worn fields, in the order RestoreWorn writes them back.
            _worn = new[] { p.m_helmetItem, p.m_chestItem, p.m_legItem, p.m_shoulderItem,
                p.m_utilityItem, p.m_trinketItem, p.m_rightItem, p.m_leftItem,
                p.m_hiddenRightItem, p.m_hiddenLeftItem, p.m_ammoItem };
            _extras = WornExtras.Capture();
        }

        static string Identity(ItemDrop.ItemData item) => SlotMovement.Identity(item,
            item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);

        /// <summary>
        /// Rolls back items and gear, then raises a change on each inventory involved.
        /// </summary>
        internal void Restore()
        {
            RestoreItems(); RestoreWorn();
            foreach (var inventory in Inventories) inventory.Changed(false, false);
        }

        /// <summary>
        /// Restores equipped flags, then the raw worn fields and the extra worn state, and rebuilds
        /// equipment with SetupEquipment.
        /// </summary>
        internal void RestoreWorn()
        {
            RestoreEquipped();
            _player.m_helmetItem = _worn[0]; _player.m_chestItem = _worn[1];
            _player.m_legItem = _worn[2]; _player.m_shoulderItem = _worn[3];
            _player.m_utilityItem = _worn[4]; _player.m_trinketItem = _worn[5];
            _player.m_rightItem = _worn[6]; _player.m_leftItem = _worn[7];
            _player.m_hiddenRightItem = _worn[8]; _player.m_hiddenLeftItem = _worn[9]; _player.m_ammoItem = _worn[10];
            WornExtras.Restore(_extras);
            _player.SetupEquipment();
        }
    }

    static class PlacementPatches
    {
        /// <summary>
        /// Crafting output data is prepared first. A position that Admits rejects is moved to the
        /// first empty, unblocked cell in the placeable rows; with none, the add fails.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData), typeof(Vector2i))]
        [HarmonyPrefix]
        static bool Positioned(Inventory __instance, ItemDrop.ItemData item, ref Vector2i pos, ref bool __result,
            bool __runOriginal = true)
        {
            if (!__runOriginal) return false;
            PrepareCraftOutput(__instance, item);
            if (Admits(__instance, item, pos.x, pos.y)) return true;
            if (InventoryActionRules.FirstEmpty(__instance.GetWidth(), Backpack.PlaceRows(__instance),
                (x, y) => __instance.GetItemAt(x, y) != null || BarHold.Blocked(__instance, x, y),
                out var column, out var row))
            {
                pos = new Vector2i(column, row);
                return true;
            }
            __result = false;
            return false;
        }
    }

    static class PocketPatches
    {
        /// <summary>
        /// Before a take-all into the banded player inventory, keys are moved one by one with
        /// AddItem. A copy of the list is iterated because RemoveItem changes the original.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
        [HarmonyPrefix]
        static void KeysToRing(Inventory __instance, Inventory fromInventory, bool __runOriginal = true)
        {
            if (!__runOriginal) return;
            var player = Player.m_localPlayer;
            if (player == null || __instance != player.GetInventory() || fromInventory == null || !Banded(__instance)) return;
            foreach (var item in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
                if (IsKey(item) && __instance.AddItem(item)) fromInventory.RemoveItem(item);
        }

        /// <summary>
        /// Records the inventory that Pickup is filling; the finalizer restores the previous value
        /// even on exceptions.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
        [HarmonyPrefix]
        static void CoinPickupStarting(Humanoid __instance, out Inventory __state)
        {
            __state = _coinPickupInventory;
            _coinPickupInventory = __instance.GetInventory();
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
        [HarmonyFinalizer]
        static void CoinPickupFinished(Inventory __state) => _coinPickupInventory = __state;

        /// <summary>
        /// Coin drops are limited to 999 per dropped item. The prefix trims the amount, and the
        /// postfix drops the rest in further 999 chunks: dropping 2500 gives 999, then 999 and 502.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.DropItem))]
        [HarmonyPrefix]
        static void CoinDropping(ItemDrop.ItemData item, ref int amount, out int __state)
        {
            __state = 0;
            if (!IsCoin(item)) return;
            var total = amount > 0 ? amount : item.m_stack;
            amount = Math.Min(total, CoinRules.NativeMaximum);
            __state = total - amount;
        }

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.DropItem))]
        [HarmonyPostfix]
        static void CoinDropped(ItemDrop.ItemData item, Vector3 position, Quaternion rotation, int __state)
        {
            while (__state > 0)
            {
                var amount = Math.Min(__state, CoinRules.NativeMaximum);
                ItemDrop.DropItem(item, amount, position, rotation);
                __state -= amount;
            }
        }

        /// <summary>
        /// Prefix on this class's own CanPlace, so coin drops are judged here. Onto a non-coin, a
        /// coin stack of up to 999 follows the normal rules and a larger one is refused. Otherwise
        /// the amount must be valid, the cell must lie within the placeable rows or be the purse,
        /// and the target must be the same stack, empty, or compatible coins under that cell's cap.
        /// </summary>
        [HarmonyPatch(typeof(Slots), nameof(CanPlace))]
        [HarmonyPrefix]
        static bool CoinPlacement(Inventory to, ItemDrop.ItemData item, int amount, Vector2i pos, ref bool __result,
            bool __runOriginal = true)
        {
            if (!__runOriginal) return false;
            if (!IsCoin(item)) return true;
            var at = to.GetItemAt(pos.x, pos.y);
            if (at != null && !IsCoin(at))
            {
                if (item.m_stack <= CoinRules.NativeMaximum) return true;
                __result = false;
                return false;
            }
            var purse = Banded(to) && pos.x == SlotRules.CellX(14) && pos.y == SlotRules.CellY(14, _bagRows);
            __result = amount > 0 && amount <= item.m_stack && pos.x >= 0 && pos.x < to.GetWidth() && pos.y >= 0
                && (pos.y < InventoryActions.PlaceRows(to) || purse)
                && (at == item || at == null || CoinCompatible(item, at) && at.m_stack < CoinRules.Cap(purse));
            return false;
        }

        /// <summary>
        /// Adding coins by prefab builds a coin item from the prefab, refuses when capacity is
        /// short, then runs the coin add path.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(GameObject), typeof(int))]
        [HarmonyPrefix, HarmonyPriority(-1)]
        static bool CoinPrefabAdding(Inventory __instance, GameObject prefab, int amount, ref bool __result,
            bool __runOriginal = true)
        {
            if (!__runOriginal) return false;
            var data = prefab.GetComponent<ItemDrop>()?.m_itemData;
            if (!IsCoin(data)) return true;
            var item = data.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = amount;
            item.m_worldLevel = (byte)Game.m_worldLevel;
            if (amount <= 0 || CoinCapacity(__instance, item, InventoryActions.PlaceRows(__instance)) < amount)
            {
                __result = false;
                return false;
            }
            return CoinAdding(__instance, item, ref __result, true);
        }

        /// <summary>
        /// Creating Coins by name copies the creation arguments onto a clone of the prefab's item
        /// data, then places it through the coin helpers; an exact in-grid position uses only that
        /// cell's room. Short room fails unless dropIfFullInv is set and a player exists, in which
        /// case the rest is dropped at the player in drops of at most 999.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(string), typeof(int), typeof(int), typeof(int),
            typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool))]
        [HarmonyPrefix, HarmonyPriority(-1)]
        static bool CoinCreating(Inventory __instance, string name, int stack, int quality, int variant, long crafterID,
            string crafterName, Vector2i position, bool cheated, bool pickedUp, bool dropIfFullInv,
            ref ItemDrop.ItemData __result, bool __runOriginal = true)
        {
            if (!__runOriginal) return false;
            if (name != "Coins") return true;
            __result = null;
            var prefab = ObjectDB.instance.GetItemPrefab(name);
            if (prefab == null || stack <= 0) return false;
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_worldLevel = (byte)Game.m_worldLevel;
            item.m_cheated = cheated;
            item.m_pickedUp = pickedUp;
            item.m_durability = item.GetMaxDurability();
            var exact = position.x >= 0 && position.y >= 0 && position.x < __instance.GetWidth() && position.y < __instance.GetHeight();
            var room = CoinCapacity(__instance, item, InventoryActions.PlaceRows(__instance));
            if (exact) room = CoinCellRoom(__instance, item, position.x, position.y, InventoryActions.PlaceRows(__instance));
            var player = Player.m_localPlayer;
            if (room < stack && (!dropIfFullInv || player == null)) return false;
            var moved = exact
                ? PutCoins(__instance, item, stack, position.x, position.y, InventoryActions.PlaceRows(__instance))
                : AddCoins(__instance, item, stack, InventoryActions.PlaceRows(__instance), true);
            while (item.m_stack > 0)
            {
                var amount = Math.Min(CoinRules.NativeMaximum, item.m_stack);
                ItemDrop.DropItem(item, amount, player.transform.position + Vector3.up, Quaternion.identity);
                item.m_stack -= amount;
            }
            // The result is a compatible coin stack from the inventory when anything moved, and
            // otherwise the unplaced item.
            __result = moved > 0 ? __instance.GetAllItems().Find(held => CoinCompatible(item, held)) : item;
            if (moved > 0) __instance.Changed(false, false);
            return false;
        }

        /// <summary>
        /// Coin capacity replaces the stock answer; a stack argument of 0 or less checks the item's
        /// own stack.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), typeof(ItemDrop.ItemData), typeof(int))]
        [HarmonyPostfix]
        static void CoinCapacityCheck(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            if (IsCoin(item))
                __result = CoinCapacity(__instance, item, InventoryActions.PlaceRows(__instance)) >= (stack > 0 ? stack : item.m_stack);
        }

        /// <summary>
        /// Adding a coin stack that the inventory already holds fails. During a pickup, too little
        /// total capacity fails before any coins move. Otherwise as many coins as fit are added,
        /// and the call succeeds only when all of them are.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData))]
        [HarmonyPrefix, HarmonyPriority(-1)]
        static bool CoinAdding(Inventory __instance, ItemDrop.ItemData item, ref bool __result, bool __runOriginal = true)
        {
            if (!__runOriginal) return false;
            if (!IsCoin(item)) return true;
            if (__instance.ContainsItem(item))
            {
                __result = false;
                return false;
            }
            var amount = item.m_stack;
            if (__instance == _coinPickupInventory
                && CoinCapacity(__instance, item, InventoryActions.PlaceRows(__instance)) < amount)
            {
                __result = false;
                return false;
            }
            var moved = AddCoins(__instance, item, amount, InventoryActions.PlaceRows(__instance), true);
            __result = moved == amount;
            if (moved > 0) __instance.Changed(false, false);
            return false;
        }

        /// <summary>
        /// Adds at a position reuse CoinPositioned with the item's whole stack.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData), typeof(Vector2i))]
        [HarmonyPrefix, HarmonyPriority(-1)]
        static bool CoinAddingAt(Inventory __instance, ItemDrop.ItemData item, Vector2i pos, ref bool __result,
            bool __runOriginal = true)
            => __runOriginal && CoinPositioned(__instance, item, item.m_stack, pos.x, pos.y, ref __result, true);

        /// <summary>
        /// Coins aimed at a cell go there, and the rest spills across the grid unless a grant is
        /// running or ChestShare.InsertingSafely is set. Success means the full requested amount
        /// moved.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
            typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
        [HarmonyPrefix, HarmonyPriority(-1)]
        static bool CoinPositioned(Inventory __instance, ItemDrop.ItemData item, int amount, int x, int y,
            ref bool __result, bool __runOriginal = true)
        {
            if (!__runOriginal) return false;
            if (!IsCoin(item)) return true;
            var requested = Math.Min(amount, item.m_stack);
            var moved = MoveCoins(__instance, item, amount, x, y, InventoryActions.PlaceRows(__instance),
                !_granting && !ChestShare.InsertingSafely);
            __result = moved > 0 && moved == requested;
            if (moved > 0) __instance.Changed(false, false);
            return false;
        }

        /// <summary>
        /// CoinRules.Weight reworks the stack's weight, given whether it is the purse stack.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight))]
        [HarmonyPostfix]
        static void CoinWeight(ItemDrop.ItemData __instance, ref float __result)
            => __result = CoinRules.Weight(__result, InPurse(__instance));

        /// <summary>
        /// Runs at high priority, before Inserting and CoinPositioned, and redirects a coin add
        /// from outside to the purse or pocket cell when there is room. Selections, grants,
        /// ChestShare.InsertingSafely and items already in the inventory keep their target.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
            typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
        [HarmonyPrefix, HarmonyPriority(Priority.High)]
        static void TakingCoins(Inventory __instance, ItemDrop.ItemData item, ref int x, ref int y)
        {
            if (_selecting || _granting || ChestShare.InsertingSafely || __instance.ContainsItem(item)) return;
            if (CoinRoom(__instance, item, out var cell) > 0)
            {
                x = cell.x;
                y = cell.y;
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
            typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
        [HarmonyFinalizer]
        static void CoinsTaken(Inventory __instance)
        {
            // After any positioned add to a banded inventory, coins on the purse cell are marked
            // PURSE and a reconcile is requested.
            if (!Banded(__instance)) return;
            var purse = Purse(__instance);
            if (purse != null && IsCoin(purse)) SetMark(purse, "PURSE");
            _dirty = true;
        }

        /// <summary>
        /// Saves the outer incoming item and exposes this one, so PreferredCell and CoinStack see
        /// it; the finalizer restores the outer value.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData))]
        [HarmonyPrefix]
        static void Adding(ItemDrop.ItemData item, out ItemDrop.ItemData __state)
        {
            __state = _incoming;
            _incoming = item;
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData))]
        [HarmonyFinalizer]
        static void Added(Inventory __instance, ItemDrop.ItemData item, ItemDrop.ItemData __state)
        {
            _incoming = __state;
            // A key added into the band is marked for the ring, and storage rows grow to fit.
            if (!Banded(__instance) || !__instance.ContainsItem(item)) return;
            if (IsKey(item) && item.m_gridPos.y >= _bagRows) SetMark(item, "KEY RING");
            _dirty = true;
            EnsureStorage(__instance);
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(string), typeof(int), typeof(int), typeof(int),
            typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool))]
        [HarmonyPrefix]
        static void Creating(string name, out ItemDrop.ItemData __state)
        {
            // Creating by name exposes the prefab's item data as the incoming item.
            __state = _incoming;
            var prefab = ObjectDB.instance?.GetItemPrefab(name);
            _incoming = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(string), typeof(int), typeof(int), typeof(int),
            typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool))]
        [HarmonyFinalizer]
        static void Created(ItemDrop.ItemData __state) => _incoming = __state;

        /// <summary>
        /// Steers the stock free-stack search. Without auto-fill, the purse is never offered. With
        /// auto-fill, SlotRules.CoinStack decides from whether the incoming item is a coin, whether
        /// a purse exists, whether it matches by name, quality, world level and compatibility, and
        /// whether it holds under 9999. A negative choice means no stack, a positive one means the
        /// purse, and zero keeps the stock result.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindFreeStackItem))]
        [HarmonyPostfix]
        static void CoinStack(Inventory __instance, string name, int quality, float worldLevel, ref ItemDrop.ItemData __result)
        {
            if (!Banded(__instance)) return;
            var purse = Purse(__instance);
            if (!AutoFillSlots)
            {
                if (__result == purse) __result = null;
                return;
            }
            var choice = SlotRules.CoinStack(_incoming != null && IsCoin(_incoming), purse != null,
                purse != null && purse.m_shared.m_name == name && purse.m_quality == quality
                    && purse.m_worldLevel == worldLevel && CoinCompatible(_incoming, purse),
                purse != null && purse.m_stack < CoinRules.Maximum);
            if (choice < 0)
            {
                __result = null;
                return;
            }
            if (choice > 0) __result = purse;
        }
    }

    static class UpgradePatches
    {
        /// <summary>
        /// Selling goes through TraderSkin.Sell for the whole sellable stack instead of the stock
        /// handler.
        /// </summary>
        [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.SellItem))]
        [HarmonyPrefix]
        static bool Selling(StoreGui __instance, bool __runOriginal = true)
        {
            if (!__runOriginal) return false;
            if (Player.m_localPlayer == null) return true;
            var item = __instance.GetSellableItem();
            if (item == null) return true;
            TraderSkin.Sell(__instance, item, item.m_stack);
            return false;
        }

        /// <summary>
        /// Disables the craft button, with an inventory-full tooltip, when an upgrade of a slotted
        /// item lacks bag room.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
        [HarmonyPostfix]
        static void RecipeRoom(InventoryGui __instance, Player player)
        {
            if (UpgradeRoom(player, __instance.m_selectedRecipe.ItemData, __instance.m_selectedRecipe.Recipe, 1)) return;
            __instance.m_craftButton.interactable = false;
            __instance.m_craftButton.GetComponent<UITooltip>().m_text = Localization.instance.Localize("$inventory_full");
        }

        /// <summary>
        /// Checks bag room before crafting and, for an upgrade of a band item, records what the
        /// output must inherit. __state saves the outer _craft, which the finalizer puts back.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool Crafting(InventoryGui __instance, Player player, out CraftState __state, bool __runOriginal = true)
        {
            __state = _craft;
            if (!__runOriginal) return false;
            _craft = null;
            var upgrade = __instance.m_craftUpgradeItem;
            if (!UpgradeRoom(player, upgrade, __instance.m_craftRecipe,
                __instance.m_multiCrafting ? __instance.m_multiCraftAmount : 1))
            {
                player.Message(MessageHud.MessageType.Center, "$inventory_full");
                return false;
            }
            if (upgrade != null && Banded(player.GetInventory()) && Holds(upgrade))
                _craft = new CraftState
                {
                    Original = upgrade,
                    Worn = player.IsItemEquiped(upgrade) || WornKey(player, upgrade) != null,
                    SlotMark = WornKey(player, upgrade) ?? Mark(upgrade)
                };
            return true;
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
        [HarmonyFinalizer]
        static void Crafted(CraftState __state) => _craft = __state;

        /// <summary>
        /// When the recorded upgrade's output is created by name at the original's old cell after
        /// the original has left, the position is cleared so the add picks its own cell, and
        /// dropping when full is turned off.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(string), typeof(int), typeof(int), typeof(int),
            typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool))]
        [HarmonyPrefix]
        static void BagOutput(Inventory __instance, string name, ref Vector2i position, ref bool dropIfFullInv,
            out CraftState __state)
        {
            __state = null;
            var craft = _craft;
            var gui = InventoryGui.instance;
            if (craft == null || !Banded(__instance) || __instance.ContainsItem(craft.Original)
                || position != craft.Original.m_gridPos || gui.m_craftRecipe.m_item.gameObject.name != name) return;
            position = new Vector2i(-1, -1);
            dropIfFullInv = false;
            __state = craft;
        }

        /// <summary>
        /// Outputs added as item objects also inherit the upgraded original's data.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData))]
        [HarmonyPrefix]
        static void PreparingOutput(Inventory __instance, ItemDrop.ItemData item) => PrepareCraftOutput(__instance, item);

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(string), typeof(int), typeof(int), typeof(int),
            typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool))]
        [HarmonyPostfix]
        static void BagOutputAdded(Inventory __instance, CraftState __state, ItemDrop.ItemData __result)
        {
            // A failed output puts the original back in the list and reconciles the band. A
            // successful one takes the original's gear key or mark, and is equipped again if the
            // original was worn.
            if (__state == null) return;
            if (__result == null || !__instance.ContainsItem(__result))
            {
                if (!__instance.ContainsItem(__state.Original)) __instance.GetAllItems().Add(__state.Original);
                Run();
                __instance.Changed(false, false);
                return;
            }
            SetMark(__result, __state.SlotMark);
            var player = Player.m_localPlayer;
            if (__state.Worn && !player.IsItemEquiped(__result)) player.EquipItem(__result, true);
            _dirty = true;
        }
    }

    /// <summary>Tracks an equip started from a bag cell so displaced gear can settle into the freed cell.</summary>
    internal struct BagEquip
    {
        private bool _active;
        private Vector2i _source;
        private WornItems _before;
        private HandEquipBridge.Hands _hands;
        internal static BagEquip Begin(Player player, ItemDrop.ItemData item)
        {
            // Tracking starts only when nothing is dragged, the equip is not deferred, and the
            // item is in the inventory on a bag cell; otherwise an inactive default is returned,
            // whose Finish does nothing.
            var gui = InventoryGui.instance;
            if (item == null || gui != null && gui.m_dragItem != null
                || PlayerInventoryPersistence.DefersSlotEquip(player))
                return default;
            var inventory = player.GetInventory();
            if (!inventory.ContainsItem(item) || !EquipSwapRules.FromBag(item.m_gridPos.y, Rows(inventory)))
                return default;
            return new BagEquip { _active = true, _source = item.m_gridPos, _before = WornItems.Read(player),
                _hands = new(player) };
        }

        internal void Finish(Player player, ItemDrop.ItemData item)
        {
            if (!_active) return;
            // Errors while settling are logged once per exception type, and the cells are left to
            // the slot plan.
            try { SettleBagEquip(player, item, _source, _before, _hands); }
            catch (Exception ex) { MwLog.WarnOnce("slots:bag-equip:" + ex.GetType().Name,
                $"Bag equip cells left to the slot plan ({ex.GetType().Name})"); }
        }
    }
    /// <summary>
    /// After an equip from a bag cell, the items it displaced are listed with facts about each, and
    /// EquipSwapRules.Decide picks one to swap with the bar or to trade into the freed cell. A
    /// trade clears that item's mark and requests a reconcile.
    /// </summary>
    static void SettleBagEquip(Player player, ItemDrop.ItemData item, Vector2i source, WornItems before, HandEquipBridge.Hands hands)
    {
        var inventory = player.GetInventory();
        // Equipped means the item is now equipped and still on its source cell.
        var equipped = player.IsItemEquiped(item) && inventory.ContainsItem(item) && item.m_gridPos == source;
        var rows = Rows(inventory); var banded = Banded(inventory);
        var hand = HandEquipment.ReadHand(player, item);
        // A two-handed item read as left hand is treated as right hand.
        if (hand == HandRole.LeftHand && item.IsTwoHanded()) hand = HandRole.RightHand;
        var inHand = hands.In(hand);
        var key = equipped ? WornKey(player, item) : null;
        Displaced.Clear(); DisplacedFacts.Clear();
        // The item that held the same hand before is noted first, then every previously worn gear
        // item.
        Note(player, inventory, item, inHand, inHand, key, rows, banded);
        foreach (var old in before.Gear()) Note(player, inventory, item, old, inHand, key, rows, banded);
        var plan = EquipSwapRules.Decide(EquipSwapRules.FromBag(source.y, rows), equipped, DisplacedFacts);
        if (plan.Swap >= 0) SwapHandBar(inventory, item, Displaced[plan.Swap]);
        else if (plan.Trade >= 0 && SlotMovement.TradeWornCell(inventory, item, Displaced[plan.Trade], rows))
        {
            SetMark(Displaced[plan.Trade], null); BarHold.Refresh(inventory); Replan();
            inventory.Changed(false, false);
        }
        Displaced.Clear(); DisplacedFacts.Clear();
    }
    static void Note(Player player, Inventory inv, ItemDrop.ItemData item,
        ItemDrop.ItemData old, ItemDrop.ItemData inHand, string key, int rows, bool banded)
    {
        // An item joins the displaced lists only if it is still in the inventory and is no longer
        // equipped or in a hand. Its facts are whether it held the same hand, whether it sits on
        // the band cell of the equipped item's key, its bar column, and whether that column is
        // bag-locked or held by another item.
        if (old == null || ReferenceEquals(old, item) || Displaced.Contains(old) || !inv.ContainsItem(old)) return;
        if (player.IsItemEquiped(old) || HandEquipment.ReadHand(player, old) != HandRole.None) return;
        var column = SlotMovement.UsesBar(old, rows) ? SlotMovement.BarColumn(old) : -1;
        var cell = banded && old.m_gridPos.y >= rows
            ? SlotRegistry.At(old.m_gridPos.x, old.m_gridPos.y, rows) : -1;
        var occupant = column >= 0 ? inv.GetItemAt(column, 0) : null;
        Displaced.Add(old);
        DisplacedFacts.Add(new EquipSwapRules.Old
        {
            SameHand = ReferenceEquals(old, inHand), InSlot = cell >= 0 && key != null && SlotRules.All[cell].Key == key,
            Column = column, Locked = column >= 0 && BagLocks.HasBagLocks(inv) && BagLocks.Locked(new(column, 0)),
            ColumnTaken = occupant != null && !ReferenceEquals(occupant, old)
        });
    }

    /// <summary>
    /// HUD buffers reused across calls. HudSlots and HudFilled list the open slots of one kind,
    /// while HudOut and HudMap keep one array per HUD group, indexed by the group's value.
    /// </summary>
    static readonly List<ItemDrop.ItemData> HudSlots = new();
    static readonly List<bool> HudFilled = new();
    static readonly ItemDrop.ItemData[][] HudOut = new ItemDrop.ItemData[3][];
    static readonly int[][] HudMap = new int[3][];
    /// <summary>Hands the HUD its kind's dedicated slot items; null defers to the width bands.</summary>
    internal static ItemDrop.ItemData[] HudItems(HudGroup group, int boxes)
    {
        var player = Player.m_localPlayer;
        if (player == null || boxes <= 0) return null;
        var inv = player.GetInventory();
        if (!Active || !Banded(inv)) return null;
        // Food and Mead map to their kinds; any other group is ammo.
        var kind = group == HudGroup.Food ? SlotKind.Food : group == HudGroup.Mead ? SlotKind.Mead : SlotKind.Ammo;
        HudSlots.Clear(); HudFilled.Clear();
        var equipped = -1;
        foreach (var def in SlotRules.All)
            if (def.Kind == kind && Available(def))
            {
                var item = ItemAt(def.Key);
                // Remembers which open slot holds the equipped ammo, if any.
                if (item != null && ReferenceEquals(item, player.m_ammoItem)) equipped = HudSlots.Count;
                HudSlots.Add(item);
                HudFilled.Add(item != null);
            }
        var index = (int)group;
        // Output arrays are rebuilt only when the number of boxes changes, so the HUD receives the
        // same array on each call.
        if (HudOut[index] == null || HudOut[index].Length != boxes)
        {
            HudOut[index] = new ItemDrop.ItemData[boxes];
            HudMap[index] = new int[boxes];
        }
        // SlotHudRules.Boxes maps each box to a slot index, or to -1, which leaves that box empty.
        SlotHudRules.Boxes(HudFilled, equipped, HudMap[index]);
        for (var i = 0; i < boxes; i++) HudOut[index][i] = HudMap[index][i] >= 0 ? HudSlots[HudMap[index][i]] : null;
        return HudOut[index];
    }

    /// <summary>
    /// Drop check shared by the drag patches. After Admits, SlotDragRules.PlainCells lets moves
    /// between plain cells pass. Otherwise the target must be visible, the amount must be from 1 to
    /// the stack size, and a swap must leave the occupant admitted on the dragged item's old cell
    /// and fitting its slot. Gear slots at either end need the arriving item to be wearable.
    /// </summary>
    static bool CanPlace(Inventory to, Inventory from, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        _refusal = null;
        if (!Admits(to, item, pos.x, pos.y)) return false;
        var at = to.GetItemAt(pos.x, pos.y);
        var fromSlot = At(from, item.m_gridPos);
        var slot = At(to, pos);
        if (SlotDragRules.PlainCells(fromSlot >= 0, slot >= 0,
            Banded(from) && !(item.m_gridPos.y < _bagRows),
            Banded(to) && !(pos.y < _bagRows))) return true;
        if (Banded(to) && !SlotDragRules.Visible(pos.x, pos.y, to.GetWidth(), _bagRows)) return false;
        if (amount <= 0 || amount > item.m_stack) return false;
        if (at == item) return true;
        var swap = SlotDragRules.Swaps(at != null, at != null && at.m_shared.m_name != item.m_shared.m_name,
            at != null && item.m_shared.m_maxQuality > 1 && at.m_quality != item.m_quality,
            at != null && at.m_shared.m_maxStackSize == 1, amount == item.m_stack);
        if (swap && !Admits(from, at, item.m_gridPos.x, item.m_gridPos.y)) return false;
        if (!SlotDragRules.Allowed(Fits(item, slot), swap, at == null || Fits(at, fromSlot),
            at != null, false, SlotDragRules.SameStack(item, at), true,
            at == null || at.m_stack < at.m_shared.m_maxStackSize)) return false;
        if (slot >= 0 && SlotRules.Gear(SlotRules.All[slot].Kind) && !Wearable(item, swap ? at : null)) return false;
        return !swap || fromSlot < 0 || !SlotRules.Gear(SlotRules.All[fromSlot].Kind) || Wearable(at, item);
    }

    /// <summary>
    /// Wear check for the local player against the item that would leave the slot.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static bool Wearable(ItemDrop.ItemData item, ItemDrop.ItemData leaving) => Wears(Player.m_localPlayer, item, leaving);
}
