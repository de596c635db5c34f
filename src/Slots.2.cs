/*
 * Keeps a band of dedicated cells below the local player's bag rows and routes every inventory
 * path through it. Init registers the settings, the persistence callbacks and the Harmony patch
 * classes, plus a ledger entry that undoes all of them. When Tick is called it watches the banded
 * inventory and the worn gear and sets _dirty; Run then calls Plan, which reconciles every item
 * against SlotRules until the plan stops changing. The patch classes intercept grid clicks, drops,
 * adds, stacking, ammo equips and crafting so that an item only enters a cell whose kind it fits,
 * and MoveState snapshots put a refused move back. _band and _bagRows are the shared state that
 * every query reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Inventory
{
    using Inventory = global::Inventory;

    /// <summary>
    /// Dedicated inventory slots below the player's bag: food, mead, ammo, worn gear, a coin purse and a key ring.
    /// </summary>
    public static partial class Slots
    {
        /// <summary>
        /// Null until Init and again after teardown; Enabled and StorageActive both treat null as
        /// off.
        /// </summary>
        private static Setting<bool> _on;
        /// <summary>
        /// The three count sliders, null outside Init's lifetime; Counts falls back to 3 for each
        /// while they are null.
        /// </summary>
        private static Setting<float> _foodCount, _meadCount, _ammoCount;
        /// <summary>
        /// The item picked up from a slot by Press or PickKey. DragSource treats it as slotted even
        /// after it leaves its cell. The SetupDragItem postfix clears it unless the new drag item
        /// is the split item.
        /// </summary>
        private static ItemDrop.ItemData _slotDragItem;
        /// <summary>
        /// Set when Press opens the split dialog on a shown item, and cleared when the split dialog
        /// hides. DragSet uses it so a split drag keeps its slot origin.
        /// </summary>
        private static ItemDrop.ItemData _splitSlotItem;
        /// <summary>
        /// The scene that KindCache was filled under. CachedKinds empties the cache when
        /// ZNetScene.instance differs.
        /// </summary>
        private static ZNetScene _kindScene;
        /// <summary>
        /// _selecting is true while an OnSelectedItem call holds a MoveState, and _granting while
        /// InsertGranted runs AddItem. The AddItem patches only enforce slot fit during these, and
        /// the coin redirect and pocket preference stand aside.
        /// </summary>
        [ThreadStatic] private static bool _selecting, _granting;
        /// <summary>
        /// The selection in progress. At reports its TargetSlot for its target cell, so the slot
        /// stays known after the cell's contents change; earlier selections chain through
        /// PreviousSelection.
        /// </summary>
        [ThreadStatic] private static MoveState _selection;
        /// <summary>
        /// The item being added by AddItem(ItemData), or the prefab template for AddItem by name.
        /// The FindFreeStackItem postfix and PreferredCell read it, and it is saved and restored
        /// around nested adds.
        /// </summary>
        [ThreadStatic] private static ItemDrop.ItemData _incoming;
        /// <summary>
        /// The inventory of the humanoid currently inside Pickup. CoinAdding refuses a partial coin
        /// add into it.
        /// </summary>
        [ThreadStatic] private static Inventory _coinPickupInventory;
        /// <summary>
        /// The slotted item being upgraded, set for the duration of DoCrafting so that the output
        /// can take its mark and equip state.
        /// </summary>
        private static CraftState _craft;

        /// <summary>
        /// Moves freshly equipped ammo into an ammo slot: first by topping up a stack already there, else into
        /// the first empty ammo slot.
        /// </summary>
        internal static ItemDrop.ItemData RouteAmmo(Inventory inv, ItemDrop.ItemData item, int bagRows, SlotCounts counts, ItemDrop.ItemData held, out bool changed)
        {
            // Ammo is routed only when it is in the inventory, not being dragged, not marked
            // "@bag", and sits in a bag row from 1 to bagRows-1. Ammo in row 0, in the band or of
            // another type comes back unchanged with changed false.
            changed = false;
            if (item == null || !inv.ContainsItem(item) || item == held || Mark(item) == "@bag" || item.m_gridPos.y < 1 || item.m_gridPos.y >= bagRows
                || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.AmmoNonEquipable)
                return item;
            // First pass: top up each available ammo slot's stack with what FillStack moves. A
            // slot that takes nothing is skipped, and later slots keep taking pieces while the
            // source still has some.
            foreach (var def in SlotRules.All)
            {
                if (def.Kind != SlotKind.Ammo || !SlotRules.Available(def, counts)) continue;
                var slotted = inv.GetItemAt(SlotRules.CellX(def.Cell), SlotRules.CellY(def.Cell, bagRows));
                if (slotted == null || slotted == held || InventoryActions.FillStack(inv, item, slotted, item.m_stack) <= 0) continue;
                changed = true;
                // Once the source stack is empty, the equipped flag moves to the slotted stack and
                // the source is taken out of the item list directly. The caller receives the
                // slotted stack and makes it the player's ammo item.
                if (item.m_stack <= 0)
                {
                    // The source stack is spent, so the slotted stack takes over as the equipped ammo.
                    item.m_equipped = false;
                    slotted.m_equipped = true;
                    inv.GetAllItems().Remove(item);
                    return slotted;
                }
            }
            // Second pass: whatever is left moves whole into the first empty available ammo slot
            // and takes that slot's key as its mark. With no empty slot it stays put, though
            // changed may already be true from the first pass.
            foreach (var def in SlotRules.All)
            {
                if (def.Kind != SlotKind.Ammo || !SlotRules.Available(def, counts)) continue;
                var x = SlotRules.CellX(def.Cell);
                var y = SlotRules.CellY(def.Cell, bagRows);
                if (inv.GetItemAt(x, y) != null) continue;
                item.m_gridPos = new Vector2i(x, y);
                SetMark(item, def.Key);
                changed = true;
                break;
            }
            return item;
        }

        /// <summary>
        /// The slider values are rounded to whole slots, so 4.6 gives 5 and 2.4 gives 2.
        /// </summary>
        internal static SlotCounts Counts => new SlotCounts(
            _foodCount == null ? 3 : Mathf.RoundToInt(_foodCount.Value),
            _meadCount == null ? 3 : Mathf.RoundToInt(_meadCount.Value),
            _ammoCount == null ? 3 : Mathf.RoundToInt(_ammoCount.Value));

        internal static bool Available(SlotRules.Def def) => SlotRules.Available(def, Counts);

        /// <summary>
        /// HUD counts are updated first. Replan plus an immediate Run moves items out of slots that
        /// no longer exist before Refresh re-sizes the grid and reapplies the layout.
        /// </summary>
        private static void CountsChanged()
        {
            HudCarried.SetCounts(Counts);
            Replan();
            Run();
            Refresh();
        }

        /// <summary>The setting, as the panel sees it.</summary>
        public static bool Enabled => _on != null && _on.Value;

        /// <summary>On, and in the layout that lays the slots out.</summary>
        public static bool Active => Enabled && Layout3.Active;

        /// <summary>
        /// Keeping the band needs the setting to exist, and then either the equipment panel or the
        /// full slot layout. With dedicated slots switched off, the band stays while the equipment
        /// panel is enabled.
        /// </summary>
        internal static bool StorageActive => _on != null && (EquipmentPanel.Enabled || Active);
        internal static bool Banded(Inventory inv) => inv != null && inv == _band;
        /// <summary>
        /// For the band, _bagRows is the bag height; the inventory's m_height also counts the slot
        /// rows beneath it.
        /// </summary>
        internal static int Rows(Inventory inv) => Banded(inv) ? _bagRows : inv.GetHeight();

        /// <summary>The rows an inventory is painted at.</summary>
        internal static int DrawRows(Inventory inv)
        {
            // Items below the bag that the panel does not show are counted, and GuestRows turns
            // the bag height, width and that count into the painted row count.
            if (!Banded(inv)) return inv.GetHeight();
            var spare = 0;
            foreach (var live in inv.GetAllItems())
                if (live.m_gridPos.y >= _bagRows && !PanelItem(live)) spare++;
            return GridPresentationRules.GuestRows(_bagRows, inv.GetWidth(), spare);
        }

        /// <summary>The rows the grid draws: the bag plus every row an item outside the panel sits in.</summary>
        internal static int SourceRows(Inventory inv)
        {
            // Example: with 4 bag rows and one non-panel item at row 5, the grid draws 6 rows;
            // panel items never extend it.
            if (!Banded(inv)) return inv.GetHeight();
            var rows = _bagRows;
            foreach (var live in inv.GetAllItems())
                if (!PanelItem(live)) rows = Math.Max(rows, live.m_gridPos.y + 1);
            return rows;
        }

        internal static bool PanelItem(ItemDrop.ItemData item)
        {
            // Only items of the local player's banded inventory can be panel items, and only while
            // storage is active.
            if (item == null || !StorageActive) return false;
            var p = Player.m_localPlayer;
            if (p == null || !Banded(p.GetInventory())) return false;
            // A key carrying any ring mark belongs to the key ring panel wherever its cell is.
            if (SlotRules.RingMark(Mark(item)) && IsKey(item)) return true;
            // Otherwise the cell decides: PanelCell checks the position against the slot layout
            // for this item's kinds and the current counts.
            if (SlotDragRules.PanelCell(item.m_gridPos.x, item.m_gridPos.y, _bagRows, Kinds(item), Active, Counts))
                return true;
            var worn = WornKey(p, item);
            // Without the slot layout but with the equipment panel, equipped ammo counts as worn
            // in an "AMMO" slot so the panel shows it.
            if (worn == null && !Active && EquipmentPanel.Enabled && item.m_equipped && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo) worn = "AMMO";
            return SlotDragRules.PanelWorn(item.m_gridPos.y, worn, Active);
        }

        /// <summary>An item in the rows below the bag.</summary>
        internal static bool Holds(ItemDrop.ItemData item) => _band != null && item != null && item.m_gridPos.y >= _bagRows;

        /// <summary>
        /// True only for band items whose cell ActionSlot maps to a slot that the item's kinds fit.
        /// </summary>
        internal static bool Assigned(ItemDrop.ItemData item) => Holds(item) && SlotDragRules.ActionSlot(item.m_gridPos.x, item.m_gridPos.y, _bagRows, true, Kinds(item), Active, Counts) >= 0;

        internal static bool Restockable(ItemDrop.ItemData item)
        {
            // An item whose cell is a reserved bar cell is never restocked.
            if (item == null || BarHold.Blocked(_band, item.m_gridPos.x, item.m_gridPos.y)) return false;
            // Row 0 items are always checked as group 0, whatever kinds they take.
            var group = item.m_gridPos.y == 0 ? 0 : Kinds(item);
            return InventoryActionRules.Restockable(item.m_shared.m_questItem, item.m_gridPos.y, Assigned(item), group);
        }

        internal static bool DragSource(ItemDrop.ItemData item) => Assigned(item) || item != null && item == _slotDragItem;

        public static void Init(SettingsPage page)
        {
            // The toggle's Changed event only refreshes the grid and layout; the count sliders go
            // through CountsChanged instead.
            _on = page.Toggle("dedicated_slots", "Dedicated slots", true, SettingPolicy.Local, false);
            _on.Changed += Refresh;
            _foodCount = page.Slider("food_slots", "Food slots", 3f, 1f, 5f, 1f, SettingPolicy.Local, true);
            _meadCount = page.Slider("mead_slots", "Mead slots", 3f, 1f, 5f, 1f, SettingPolicy.Local, true);
            _ammoCount = page.Slider("ammo_slots", "Ammo slots", 3f, 1f, 5f, 1f, SettingPolicy.Local, true);
            foreach (var count in new[] { _foodCount, _meadCount, _ammoCount })
                count.Changed += CountsChanged;
            HudCarried.SetCounts(Counts);
            // Persistence asks these callbacks how the player's saved items are placed, sized and
            // ordered on load.
            InventoryPersistence.PlayerPlacement = Placement;
            InventoryPersistence.PlayerSlot = SavedSlot;
            InventoryPersistence.PlayerGeometry = SaveGeometry;
            InventoryPersistence.PlayerLayout = RestoreGeometry;
            InventoryPersistence.WholePlayerPlacement = WholePlacement;
            InventoryPersistence.PlayerRestoreOrder = RestoreOrder;

            // Each nested patch class is applied separately, and LedgerTrack records the instance
            // under this module's label.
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
            // Kept in a local so the teardown below can compare by reference and clear only its
            // own delegate.
            Func<int, ItemDrop.ItemData> reserved = column => BarHold.Reserved(column, 0);
            ItemTips.ReservedHotbarItem = reserved;
            // Teardown runs the setup in reverse. Each hook is cleared only if it still equals
            // this class's delegate, so a hook another module installed later stays.
            Ledger.Add("inventory slots state", () =>
            {
                if (ItemTips.ReservedHotbarItem == reserved) ItemTips.ReservedHotbarItem = null;
                if (HudCarried.SlotItems == (Func<HudGroup, int, ItemDrop.ItemData[]>)HudItems) HudCarried.SlotItems = null;
                if (InventoryPersistence.PlayerPlacement == (Func<Inventory, List<OverflowRules.Record>, PlayerPlacementRules>)Placement)
                    InventoryPersistence.PlayerPlacement = null;
                if (InventoryPersistence.PlayerSlot == (Func<Inventory, OverflowRules.Record, Tuple<int, int>>)SavedSlot)
                    InventoryPersistence.PlayerSlot = null;
                if (InventoryPersistence.PlayerGeometry == (Func<Inventory, List<OverflowRules.Record>, PlayerInventoryRules.Geometry>)SaveGeometry)
                    InventoryPersistence.PlayerGeometry = null;
                if (InventoryPersistence.PlayerLayout == (Action<Inventory, PlayerInventoryRules.Geometry>)RestoreGeometry)
                    InventoryPersistence.PlayerLayout = null;
                if (InventoryPersistence.WholePlayerPlacement == (Func<Inventory, List<OverflowRules.Record>, PlayerPlacementRules>)WholePlacement)
                    InventoryPersistence.WholePlayerPlacement = null;
                if (InventoryPersistence.PlayerRestoreOrder == (Func<Inventory, OverflowRules.Record, PlayerInventoryRules.Geometry, PlayerRestorePhase>)RestoreOrder)
                    InventoryPersistence.PlayerRestoreOrder = null;

                if (_on != null) _on.Changed -= Refresh;
                _on = null;
                foreach (var count in new[] { _foodCount, _meadCount, _ammoCount })
                    if (count != null) count.Changed -= CountsChanged;
                _ammoCount = null;
                _meadCount = null;
                _foodCount = null;
                HudCarried.SetCounts(SlotCounts.Default);

                // Stops watching the inventory, then unbands the live player inventory so its
                // height covers every item before the band reference is dropped.
                if (_watched != null) _watched.m_onChanged -= Changed;
                _watched = null;
                var p = Player.m_localPlayer;
                if (p != null && Banded(p.GetInventory())) Unband(p.GetInventory());
                _band = null;
                _keys = null;
                _keysScene = null;
                // Clearing _running here lets a later Run proceed even if the teardown happened
                // during one.
                _dirty = _running = false;
                KindCache.Clear();
                _kindScene = null;
                _incoming = null;
                _splitSlotItem = null;
                _slotDragItem = null;
                _selection = null;
                _selecting = _granting = false;
                KeyRingPanel.Close();
                // Forgetting the worn snapshot makes the first WornChanged after a new Init report
                // a change.
                Array.Clear(Worn, 0, Worn.Length);
            });
            Refresh();
        }

        private static void Refresh()
        {
            var p = Player.m_localPlayer;
            // GridSize.Apply runs first and may band or unband the inventory; Layout3.Reapply then
            // lays out against the result.
            if (p != null) GridSize.Apply(p, false);
            Layout3.Reapply();
        }

        /// <summary>Takes the inventory as the band, or moves its slots when the bag height changes.</summary>
        internal static void Band(Inventory inv, int bagRows)
        {
            // Banding the same inventory again only shifts rows; banding a new one replaces _band.
            var banded = Banded(inv);
            if (banded)
            {
                // When the bag height changes, each item's row is remapped by ShiftY, which uses
                // both the old and the new bag height.
                if (bagRows != _bagRows)
                    foreach (var item in inv.GetAllItems())
                        item.m_gridPos = new Vector2i(item.m_gridPos.x, SlotRules.ShiftY(item.m_gridPos.y, _bagRows, bagRows));
            }
            else
            {
                // A new band drops the old change subscription so that Tick subscribes to the new
                // inventory.
                if (_watched != null) _watched.m_onChanged -= Changed;
                _watched = null;
                _band = inv;
            }
            // BandDirty decides from the old and new state whether a replan is needed; _bagRows is
            // only updated afterwards because that call needs the old value.
            if (SlotRules.BandDirty(banded, _bagRows, bagRows)) _dirty = true;
            _bagRows = bagRows;
        }

        internal static void Replan() { _dirty = true; }

        internal static void Unband(Inventory inv)
        {
            // Plan runs once without claims or notify, so items settle by their existing marks
            // before the band is released.
            if (!Banded(inv)) return;
            Plan(inv, false, false);
            var height = _bagRows;
            // GridRules.Grow is applied to every item row, starting from the bag height, so the
            // freed inventory keeps every item inside its bounds.
            foreach (var item in inv.GetAllItems()) height = GridRules.Grow(height, item.m_gridPos.y);
            // _band is cleared before Changed fires, so handlers of that event already see an
            // unbanded inventory.
            _band = null;
            inv.m_height = height;
            inv.Changed(false, false);
        }

        private static string Mark(ItemDrop.ItemData item)
        {
            // Returns null when the item has no custom data or no mark entry.
            if (item.m_customData == null || !item.m_customData.TryGetValue("mw.inventory.slot", out var mark)) return null;
            return mark;
        }

        private static void SetMark(ItemDrop.ItemData item, string mark)
        {
            // Clearing a mark never creates a dictionary; setting one creates it on demand.
            if (item.m_customData == null)
            {
                if (mark == null) return;
                item.m_customData = new Dictionary<string, string>();
            }
            if (mark == null)
            {
                item.m_customData.Remove("mw.inventory.slot");
                return;
            }
            item.m_customData["mw.inventory.slot"] = mark;
        }

        /// <summary>The slot an item is worn in, or null when it is not worn.</summary>
        internal static string WornKey(Player p, ItemDrop.ItemData item)
        {
            // The checks run in a fixed order and the first match wins: armour pieces, utility,
            // pack, extra utilities (1-based keys), trinkets, sheathed role, then hand.
            if (item == null) return null;
            if (item == p.m_helmetItem) return "HEAD";
            if (item == p.m_chestItem) return "CHEST";
            if (item == p.m_legItem) return "LEGS";
            if (item == p.m_shoulderItem) return "CAPE";
            if (item == p.m_utilityItem) return "UTILITY";
            if (item == WornExtras.Pack) return "PACK";
            var extra = WornExtras.IndexOf(item);
            if (extra >= 0) return UtilityRules.SlotKey(extra + 1);
            if (item == p.m_trinketItem) return "TRINKET";
            if (item == TrinketPair.Current) return "TRINKET 2";
            var sheathed = HandSheath.Role(item);
            if (sheathed != null) return sheathed;
            var hand = HandEquipment.Current.Read(p, item).Hand;
            if (hand == HandRole.Right) return "MAIN HAND";
            // A left-hand item is the off hand if a right item is present (shown or hidden) or the
            // item is one-handed. A two-handed item alone in the left hand reports MAIN HAND.
            if (hand == HandRole.Left)
                return p.m_rightItem != null || p.m_hiddenRightItem != null || !item.IsTwoHanded() ? "OFF HAND" : "MAIN HAND";
            return null;
        }

        internal static int Kinds(ItemDrop.ItemData item)
        {
            // With packs unavailable, a backpack takes no slot kinds at all.
            if (Backpack.Is(item) && !PackAvailability.Enabled) return 0;
            // The cached kinds are combined with the off-hand bit, which is read from
            // HandEquipment on every call rather than cached.
            return CachedKinds(item) | (HandEquipment.Current.OffhandKind(item) ? SlotRules.Bit(SlotKind.OffHand) : 0);
        }

        // The kinds an item can take are read once per shared data and kept until the item's identity changes.
        private sealed class KindEntry
        {
            public ItemDrop.ItemData.ItemType Type;
            public bool Food;
            public string Ammo, Name;
            public GameObject Prefab;
            public int Kinds;
        }
        /// <summary>
        /// Keyed by the SharedData reference, so items sharing one definition share one entry.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, KindEntry> KindCache = new Dictionary<ItemDrop.ItemData.SharedData, KindEntry>();
        /// <summary>
        /// An entry is reused only when type, food flag, ammo type, name and drop prefab all still
        /// match; strings are compared by reference, so an equal but different string instance also
        /// recomputes.
        /// </summary>
        private static int CachedKinds(ItemDrop.ItemData item)
        {
            var shared = item.m_shared;
            // An item counts as food when any of health, stamina or eitr food values is positive.
            var food = shared.m_food > 0 || shared.m_foodStamina > 0 || shared.m_foodEitr > 0;
            var scene = ZNetScene.instance;
            if (scene != _kindScene) { KindCache.Clear(); _kindScene = scene; }
            if (KindCache.TryGetValue(shared, out var kept)
                && kept.Type == shared.m_itemType && kept.Food == food && ReferenceEquals(kept.Ammo, shared.m_ammoType)
                && ReferenceEquals(kept.Name, shared.m_name) && ReferenceEquals(kept.Prefab, item.m_dropPrefab))
                return kept.Kinds;
            if (kept == null)
            {
                // Past 4096 entries the whole cache is emptied before the new entry is added.
                if (KindCache.Count > 4096) KindCache.Clear();
                KindCache[shared] = kept = new KindEntry();
            }
            kept.Type = shared.m_itemType; kept.Food = food; kept.Ammo = shared.m_ammoType; kept.Name = shared.m_name; kept.Prefab = item.m_dropPrefab;
            // A stale entry is overwritten in place rather than replaced, so only new shared data
            // grows the cache.
            return kept.Kinds = ReadKinds(item);
        }

        private static int ReadKinds(ItemDrop.ItemData item)
        {
            var shared = item.m_shared;
            // Assignable supplies the consumable, ammo, key and coin kinds.
            var kinds = SlotRules.Assignable(shared.m_itemType.ToString(), shared.m_food > 0 || shared.m_foodStamina > 0 || shared.m_foodEitr > 0, shared.m_ammoType, IsKey(item), IsCoin(item));
            var type = Backpack.Is(item) ? "Pack" : shared.m_itemType.ToString();
            // Each gear slot adds its bit when EquipDropRules accepts the item type; backpacks are
            // tested as "Pack" rather than their item type.
            foreach (var def in SlotRules.All)
                if (SlotRules.Gear(def.Kind) && EquipDropRules.Fits(def.Key, type)) kinds |= SlotRules.Bit(def.Kind);
            return kinds;
        }

        // One pass over the items. The rules layer only needs each item's slot, whether it is worn, and which
        // kinds it takes, so Reconcile never touches an item again.
        private static List<SlotRules.Item> Read(Player p, Inventory inv, List<ItemDrop.ItemData> items, bool claims)
        {
            States.Clear();
            var gui = InventoryGui.instance;
            var drag = gui != null && gui.m_dragInventory == inv ? gui.m_dragItem : null;
            foreach (var i in items)
            {
                var s = new SlotRules.Item { X = i.m_gridPos.x, Y = i.m_gridPos.y, Mark = Mark(i), Bar = BarHold.Read(i), Identity = i.m_shared.m_name, Held = i == drag };
                if (claims && p != null)
                {
                    s.Worn = WornKey(p, i);
                    s.Kinds = Kinds(i);
                    // Keys and coins always claim their slots automatically; ammo only does so for
                    // the player's current ammo item.
                    s.Auto = s.Kinds & (SlotRules.Bit(SlotKind.Key) | SlotRules.Bit(SlotKind.Coin));
                    if (i == p.m_ammoItem) s.Auto |= s.Kinds & SlotRules.Bit(SlotKind.Ammo);
                }
                States.Add(s);
            }
            // The returned list is the shared buffer, so it is only valid until the next Read;
            // indices match the items list.
            return States;
        }

        // The states the rules layer reads are kept in one reused buffer.
        private static readonly List<SlotRules.Item> States = new List<SlotRules.Item>();

        private static bool Plan(Inventory inv, bool claims, bool notify)
        {
            var p = Player.m_localPlayer;
            var items = inv.GetAllItems();
            var changed = false;
            // At most 40 rounds. Each round reads fresh states, so a plan that moves items is
            // checked again until Reconcile reports nothing to change.
            for (var round = 0; round < 40; round++)
            {
                var plan = SlotRules.Reconcile(Read(p, inv, items, claims), inv.GetWidth(), _bagRows, claims, Active, Counts);
                if (!plan.Changed) break;
                changed = true;

                for (var i = 0; i < items.Count; i++)
                {
                    // plan.X, plan.Y and plan.Mark are indexed like the items list, because Read
                    // walked that list in order.
                    items[i].m_gridPos = new Vector2i(plan.X[i], plan.Y[i]);
                    if (plan.Mark[i] != Mark(items[i])) SetMark(items[i], plan.Mark[i]);
                    // Bar holds are written only when the plan carries them and the value differs.
                    if (plan.Bar != null && plan.Bar[i] != BarHold.Read(items[i])) BarHold.Write(items[i], plan.Bar[i]);
                }
            }
            // Bar holds and storage height are refreshed even when nothing moved; the inventory is
            // notified once, and only when an item changed.
            BarHold.Refresh(inv);
            EnsureStorage(inv);
            if (changed && notify) inv.Changed(false, false);
            return changed;
        }

        internal static void Run()
        {
            var p = Player.m_localPlayer;
            // _running blocks re-entry: the Changed event that Plan raises calls back into
            // Changed, which ignores it while this is set.
            if (p == null || _running) return;
            var inv = p.GetInventory();
            if (!Banded(inv)) return;
            _running = true;
            // Saved placement is reconciled before the slot plan, so the plan starts from restored
            // positions.
            try { InventoryPersistence.ReconcilePlayerPlacement(p); Plan(inv, true, true); }
            catch (Exception exception) { MwLog.WarnOnce("slots:reconcile:" + exception.GetType().Name, "Slot reconcile skipped; items are left where they are (" + exception.GetType().Name + ")"); }
            finally { _running = false; }
        }

        /// <summary>
        /// Events raised during Run are ignored, so a reconcile does not mark itself dirty again.
        /// </summary>
        private static void Changed() { if (!_running) _dirty = true; }

        /// <summary>
        /// The last seen reference for each of nine equipment positions, compared by WornChanged.
        /// </summary>
        private static readonly ItemDrop.ItemData[] Worn = new ItemDrop.ItemData[9];
        /// <summary>
        /// Starts at -1 so the first WornChanged after start-up reports a change.
        /// </summary>
        private static int _extras = -1;

        /// <summary>
        /// Each position is compared by reference and the snapshot is updated as it goes, so a
        /// change is reported once. A WornExtras version bump alone also counts.
        /// </summary>
        private static bool WornChanged(Player p)
        {
            var changed = _extras != WornExtras.Version;
            _extras = WornExtras.Version;
            for (var i = 0; i < Worn.Length; i++)
            {
                // A hand falls back to its hidden item when the shown slot is empty, so sheathing
                // does not count as a change.
                var item = i == 0 ? p.m_helmetItem
                    : i == 1 ? p.m_chestItem
                    : i == 2 ? p.m_legItem
                    : i == 3 ? p.m_shoulderItem
                    : i == 4 ? p.m_utilityItem
                    : i == 5 ? p.m_trinketItem
                    : i == 6 ? p.m_rightItem ?? p.m_hiddenRightItem
                    : i == 7 ? p.m_leftItem ?? p.m_hiddenLeftItem
                    : p.m_ammoItem;
                if (!ReferenceEquals(item, Worn[i]))
                {
                    Worn[i] = item;
                    changed = true;
                }
            }
            return changed;
        }

        internal static void Tick()
        {
            var p = Player.m_localPlayer;
            // With no local player, grid watches are cleared and nothing else runs.
            if (p == null) { GridPresentation.ClearWatches(); return; }
            var inv = p.GetInventory();
            // When storage being active and the inventory being banded disagree, GridSize.Apply
            // brings them back in line.
            if (StorageActive != Banded(inv)) GridSize.Apply(p, false);
            if (Banded(inv))
            {
                var gui = InventoryGui.instance;
                // A drag is cancelled by KeepDrag once the held item is gone from its source
                // (including bar-hold ownership) or the source is neither the player nor the open
                // container. Otherwise DragAmount clamps the drag amount to the stack.
                if (gui != null && gui.m_dragGo != null && gui.m_dragInventory != null)
                {
                    var source = gui.m_dragInventory;
                    var held = gui.m_dragItem;
                    var here = source == inv || gui.m_currentContainer != null && gui.m_currentContainer.GetInventory() == source;
                    var alive = held != null && (source.ContainsItem(held) || BarHold.DragOwner(source, held) != null);
                    if (!SlotDragRules.KeepDrag(alive, here, held != null ? held.m_stack : 0))
                        gui.SetupDragItem(null, null, 0);
                    else
                        gui.m_dragAmount = SlotDragRules.DragAmount(gui.m_dragAmount, held.m_stack);
                }
                // Subscribes to whichever inventory is banded now and forces one reconcile on the
                // switch.
                if (inv != _watched)
                {
                    if (_watched != null) _watched.m_onChanged -= Changed;
                    _watched = inv;
                    inv.m_onChanged += Changed;
                    _dirty = true;
                }
                // The band keeps at least three rows below the bag.
                if (inv.m_height < _bagRows + 3) inv.m_height = _bagRows + 3;
                if (WornChanged(p)) _dirty = true;
                // The backstop for a change that raises no Changed event, once a second.
                if (Time.unscaledTime >= _next) { _next = Time.unscaledTime + 1; _dirty = true; }
                // _dirty is cleared before Run, so a change raised during the run can set it again
                // for the next tick.
                if (_dirty) { _dirty = false; Run(); }
            }
        }

        /// <summary>Gives an already placed pack its PACK slot.</summary>
        internal static bool ClaimPickedPack(Inventory inventory, ItemDrop.ItemData item)
        {
            // The pack moves to the PACK cell only when that cell is empty or already holds it; it
            // is marked PACK and a replan is queued.
            if (!Banded(inventory) || !inventory.ContainsItem(item)) return false;
            var cell = SlotRules.All[SlotRules.Find("PACK")].Cell;
            var target = new Vector2i(SlotRules.CellX(cell), SlotRules.CellY(cell, _bagRows));
            var occupant = inventory.GetItemAt(target.x, target.y);
            if (occupant != null && occupant != item) return false;
            item.m_gridPos = target;
            SetMark(item, "PACK");
            _dirty = true;
            return true;
        }

        internal static ItemDrop.ItemData ItemAt(string key)
        {
            var p = Player.m_localPlayer;
            var index = SlotRules.Find(key);
            // Null for unknown keys, slots disabled by the counts, and when the player's inventory
            // is not banded.
            if (p == null || index < 0 || !Available(SlotRules.All[index]) || !Banded(p.GetInventory())) return null;
            var item = p.GetInventory().GetItemAt(SlotRules.CellX(SlotRules.All[index].Cell),
                SlotRules.CellY(SlotRules.All[index].Cell, _bagRows));
            // The item at the slot cell counts only when Displays says that cell shows it for this
            // key.
            return item != null && SlotRules.Displays(new SlotRules.Item { X = item.m_gridPos.x, Y = item.m_gridPos.y, Kinds = Kinds(item) }, key, _bagRows) ? item : null;
        }

        private static ItemDrop.ItemData Shown(string key)
        {
            var item = ItemAt(key);
            var p = Player.m_localPlayer;
            // When the slot cell shows nothing, the equipped item the equipment panel assigns to
            // the key is returned instead; the hidden flag is not used.
            if (item != null || p == null) return item;
            bool hidden;
            var worn = EquipmentPanel.Worn(p, p.GetInventory().GetEquippedItems(), key, out hidden);
            return worn;
        }

        internal static int Waiting()
        {
            var p = Player.m_localPlayer;
            if (p == null || !Banded(p.GetInventory())) return 0;
            var waiting = 0;
            // Counts band items that have no mark yet, meaning they are below the bag but not
            // assigned.
            foreach (var i in p.GetInventory().GetAllItems()) if (i.m_gridPos.y >= _bagRows && Mark(i) == null) waiting++;
            return waiting;
        }

        internal static bool Press(string key, InventoryGrid.Modifier modifier = InventoryGrid.Modifier.Select)
        {
            // The key ring has no single cell, so it goes to RingPress.
            if (SlotRules.Canonical(key) == "KEY RING") return RingPress();
            var gui = InventoryGui.instance;
            var p = Player.m_localPlayer;
            var index = SlotRules.Find(key);
            if (gui == null || p == null || index < 0) return false;
            // A plain click lets the hand equip bridge take the slot first; if it handled the key,
            // its result is returned.
            if (modifier == InventoryGrid.Modifier.Select && HandEquipBridge.TryPanel(p, key, out var handled))
                return handled;
            // A drag onto a utility slot, or any drag while unbanded, equips directly instead of
            // going through the grid.
            if (gui.m_dragGo != null && (!Banded(p.GetInventory()) || UtilityRules.IsSlot(key)))
                return EquipmentPanel.EquipDragged(p, key);
            if (RefuseActionBarDrag(p, gui, key)) return false;

            var def = SlotRules.All[index];
            var slot = new Vector2i(SlotRules.CellX(def.Cell), SlotRules.CellY(def.Cell, _bagRows));
            var dragging = gui.m_dragGo != null;
            // ControlDrop decides from whether the cell holds anything and whether a slot item is
            // shown there; a refusal cancels the drag.
            if (dragging && !SlotDragRules.ControlDrop(p.GetInventory().GetItemAt(slot.x, slot.y) != null, ItemAt(key) != null))
            {
                gui.SetupDragItem(null, null, 0);
                return false;
            }
            // Dropping onto the pack slot equips the dragged item; success queues a replan.
            if (dragging && def.Kind == SlotKind.Backpack) { var b = EquipmentPanel.EquipDragged(p, key); if (b) _dirty = true; return b; }
            // A drop targets the slot cell. A plain click picks up the shown item, which may be
            // worn elsewhere, so the click goes to that item's real cell.
            var item = dragging ? ItemAt(key) : Shown(key);
            if (!dragging && item != null) slot = item.m_gridPos;
            // A plain Select turns into whatever modifier Shift, Ctrl or the left trigger and
            // bumper request.
            if (modifier == InventoryGrid.Modifier.Select)
            {
                // A controller binding can still request a modifier explicitly.
                modifier = SlotDragRules.ClickModifier(ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift) || ZInput.GetButton("JoyLTrigger"), ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl) || ZInput.GetButton("JoyLBumper"));
            }
            gui.OnSelectedItem(gui.m_playerGrid, item, slot, modifier);
            // After the game handles the click, a pickup or split of the slot item is recorded so
            // later drag handling knows it came from a slot.
            if (!dragging && item != null && gui.m_dragGo != null && gui.m_dragItem == item) _slotDragItem = item;
            if (!dragging && item != null && gui.m_splitItem == item) _splitSlotItem = item;
            return true;
        }

        internal static bool Use(string key)
        {
            if (SlotRules.Canonical(key) == "KEY RING") return RingPress();
            var p = Player.m_localPlayer;
            var item = Shown(key);
            if (p == null || item == null) return false;
            // The item is used from the player's inventory and a replan is queued, since using it
            // can change its stack or equip state.
            p.UseItem(p.GetInventory(), item, true);
            _dirty = true;
            return true;
        }

        /// <summary>Free cells under the band's own count, for callers that move a number of pieces as a block.</summary>
        private static int Free(Inventory inv)
        {
            // A child pack grows the room, so this must agree with Inventory.CanAddItem.
            var place = Backpack.PlaceRows(inv);
            // Only items inside the placeable rows occupy room; slot-row items below them are not
            // counted.
            var occupied = 0;
            foreach (var live in inv.GetAllItems()) if (live.m_gridPos.y < place) occupied++;
            // A reserved bar cell is empty but cannot take an item.
            for (var column = 0; column < 8 && column < inv.GetWidth(); column++)
                if (BarHold.Blocked(inv, column, 0) && inv.GetItemAt(column, 0) == null) occupied++;
            // FreeBagCells turns width, placeable rows and the occupied count into the free cell
            // count.
            return SlotRules.FreeBagCells(inv.GetWidth(), place, occupied);
        }

        internal static bool InsertGranted(Inventory inv, ItemDrop.ItemData item, int amount, int x, int y)
        {
            // The previous value is restored rather than cleared, so nested grants keep the outer
            // flag.
            var was = _granting;
            _granting = true;
            try { return inv.AddItem(item, amount, x, y, false); }
            finally { _granting = was; }
        }

        private static int At(Inventory inv, Vector2i pos)
        {
            if (!Banded(inv)) return -1;
            // During a selection, the target cell reports the slot recorded when the selection
            // began.
            if (_selection != null && inv == _selection.Target && pos == _selection.Position) return _selection.TargetSlot;
            var item = inv.GetItemAt(pos.x, pos.y);
            // For other cells, ActionSlot maps the cell to a slot index, or -1 for an ordinary
            // cell, using the occupant's kinds.
            return SlotDragRules.ActionSlot(pos.x, pos.y, _bagRows, item != null, item != null ? Kinds(item) : 0, Active, Counts);
        }

        private static bool Fits(ItemDrop.ItemData item, int slot)
        {
            // Any item fits an ordinary cell (slot < 0).
            if (slot < 0)
                return true;
            var def = SlotRules.All[slot];
            // Gear slots check FitsGear; other slots check the item's kind mask.
            return SlotRules.Gear(def.Kind) ? FitsGear(def.Key, item) : SlotRules.Fits(Kinds(item), def.Kind);
        }

        /// <summary>
        /// The hand role comes from the slot, and EquipDropRules' type check is passed in for
        /// HandEquipment to use.
        /// </summary>
        internal static bool FitsGear(string slot, ItemDrop.ItemData item)
            => HandEquipment.Current.Fits(HandPanelRules.Role(slot), Player.m_localPlayer?.RightItem, item, HandFitUse.Panel,
                EquipDropRules.Fits(slot, Backpack.Is(item) ? "Pack" : item.m_shared.m_itemType.ToString()));

        /// <summary>
        /// Equips into the slot's hand role; HandPanelRules judges the outcome, taking the item's
        /// two-handedness into account.
        /// </summary>
        internal static bool EquipGear(Player player, string slot, ItemDrop.ItemData item) => HandPanelRules.Accepted(HandEquipment.Current.Equip(player, item, HandPanelRules.Role(slot), true), HandPanelRules.Role(slot), item.IsTwoHanded());

        internal static bool EquipPanel(Player player, string slot, ItemDrop.ItemData item)
        {
            if (UtilityRules.IsSlot(slot))
                return EquipUtilityPanel(player, slot, item);
            // TrinketPair.DropSlot names the target slot only for the duration of the equip and is
            // always cleared in finally.
            TrinketPair.DropSlot = slot;
            try
            {
                var role = HandPanelRules.Role(slot);
                // An item already equipped in this role counts as success without touching
                // anything.
                if (HandPanelRules.Equipped(HandEquipment.Current.Read(player, item), role, item.IsTwoHanded()))
                    return true;
                // The snapshot's Restore is handed to HandPanelRules as the rollback if the equip
                // result is refused.
                var state = new MoveState(player.GetInventory(), null, item);
                return HandPanelRules.Equip(() => HandEquipment.Current.Equip(player, item, role, true), role, item.IsTwoHanded(), state.Restore);
            }
            finally { TrinketPair.DropSlot = null; }
        }

        private static bool EquipUtilityPanel(Player player, string slot, ItemDrop.ItemData item)
        {
            var inventory = player.GetInventory();
            // UtilityRules.Drop chooses where the item is worn and which item it displaces, from
            // the slot, the extra count and the current utility items.
            var (where, current) = UtilityRules.Drop(slot, WornExtras.Count, player.m_utilityItem, WornExtras.Beside(0));
            // Backpacks never go through utility slots, neither incoming nor displaced.
            if (where == Wear.Refuse || Backpack.Is(item) || Backpack.Is(current)) return false;
            if (current == item) return true;
            if (!CanWear(player, item)) return false;
            // completed stays false on every early return and on exceptions, and the finally block
            // then restores the snapshot.
            var original = new MoveState(inventory, null, item);
            var completed = false;
            try
            {
                if (player.IsItemEquiped(item) && !HandEquipment.Current.Unequip(player, item, false).Succeeded) return false;
                var exchanged = WornExtras.EquipUtilityDrop(player, item, where);
                if (!exchanged.Succeeded) return false;
                // The exchange is only accepted when the item actually ended up in the chosen
                // position and the displaced item is no longer equipped.
                if ((where == Wear.Extra ? WornExtras.Beside(0) : player.m_utilityItem) != item || current != null && player.IsItemEquiped(current)) return false;
                // In the band, the item moves to the slot cell and takes its mark; the displaced
                // item loses its mark.
                if (Banded(inventory))
                {
                    var cell = SlotRules.All[SlotRules.Find(slot)].Cell;
                    var target = new Vector2i(SlotRules.CellX(cell), SlotRules.CellY(cell, _bagRows));
                    SlotMovement.PlaceUtilityDrop(inventory, item, current, target, _bagRows);
                    SetMark(item, slot);
                    if (current != null) SetMark(current, null);
                    _dirty = true;
                }
                // Removing the queued equip actions for both items makes the direct exchange
                // final.
                player.RemoveEquipAction(item);
                if (current != null) player.RemoveEquipAction(current);
                inventory.Changed(false, false);
                completed = true;
                return true;
            }
            finally { if (!completed) original.Restore(); }
        }

        internal static bool CanWear(Player p, ItemDrop.ItemData item)
        {
            // No wearing mid-attack, mid-dodge, or while swimming off the ground (unless dead).
            if (p.InAttack() || p.InDodge() || p.IsSwimming() && !p.IsOnGround() && !p.IsDead()) return false;
            if (item.m_shared.m_useDurability && item.m_durability <= 0) return false;
            if (!string.IsNullOrEmpty(item.m_shared.m_dlc) && !DLCMan.instance.IsDLCInstalled(item.m_shared.m_dlc)) return false;
            // The world-level check applies only to utility and trinket items; other types pass
            // whatever their level.
            return Game.m_worldLevel <= 0 || item.m_worldLevel >= Game.m_worldLevel
                || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trinket;
        }

        // Whether a source grid's placement of an item is permitted.
        private static bool AllowsSource(Inventory to, Inventory from, ItemDrop.ItemData item, Vector2i pos)
        {
            // A target cell's slot index comes from SlotAt only when the target is the band.
            var slot = Banded(to) ? SlotDragRules.SlotAt(pos.x, pos.y, _bagRows) : -1;
            // SourceAllowed judges whether the item may leave its current cell for this target,
            // including the special case of a backpack going to the pack slot.
            return SlotDragRules.SourceAllowed(Banded(from), item.m_gridPos.x, item.m_gridPos.y, slot >= 0, slot >= 0 && SlotRules.All[slot].Kind == SlotKind.Backpack && Backpack.Is(item));
        }

        /// <summary>
        /// The default route moves coins into the bag with MoveItemToThis and notifies the player
        /// inventory.
        /// </summary>
        public static bool MergeFromContainer(Inventory player, Inventory from, ItemDrop.ItemData item, int amount, ItemDrop.ItemData target) => MergeFromContainer(player, from, item, amount, target, (x, y, take) => player.MoveItemToThis(from, item, take, x, y), () => player.Changed(false, false));

        public static bool MergeFromContainer(Inventory player, Inventory from, ItemDrop.ItemData item, int amount, ItemDrop.ItemData target, Func<int, int, int, bool> takeToBag, Action notify)
        {
            // Same-inventory merges, missing items and a missing mover are refused.
            if (player == null || from == null || ReferenceEquals(player, from) || item == null || target == null || target.m_shared == null || takeToBag == null)
                return false;
            var packRoom = target.m_shared.m_maxStackSize - target.m_stack;
            // Only what fits the target stack is taken; for example, a target at 40 of 50 with 20
            // offered takes 10.
            var count = Math.Min(amount, Math.Max(0, packRoom));
            if (count <= 0) return false;
            // The pieces first land in an empty bag cell and are then folded into the target
            // stack.
            if (!EmptyBagCell(player, out var x, out var y)) return false;
            if (!takeToBag(x, y, count)) return false;
            var placed = player.GetItemAt(x, y);
            // When the landed stack does not stack with the target, it stays in the bag cell and
            // the call still succeeds.
            if (placed == null || !SlotDragRules.SameStack(placed, target)) return true;
            InventoryActions.FillStack(player, placed, target, placed.m_stack);
            // An emptied landed stack is removed from the item list directly.
            if (placed.m_stack <= 0) player.GetAllItems().Remove(placed);
            if (notify != null) notify();
            return true;
        }

        private static bool EmptyBagCell(Inventory player, out int x, out int y)
        {
            // Rows are scanned from 1, skipping row 0, left to right, over the inventory's full
            // height.
            for (y = 1; y < player.GetHeight(); y++)
                for (x = 0; x < player.GetWidth(); x++)
                    if (player.GetItemAt(x, y) == null) return true;
            x = y = -1;
            return false;
        }

        /// <summary>
        /// Reused per-call buffers: the slot items of the group and whether each is filled.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> HudSlots = new List<ItemDrop.ItemData>();
        private static readonly List<bool> HudFilled = new List<bool>();
        /// <summary>
        /// One output array and one box map per HUD group, indexed by (int)group.
        /// </summary>
        private static readonly ItemDrop.ItemData[][] HudOut = new ItemDrop.ItemData[3][];
        private static readonly int[][] HudMap = new int[3][];

        internal static ItemDrop.ItemData[] HudItems(HudGroup group, int boxes)
        {
            var p = Player.m_localPlayer;
            // Returns null when the HUD should use its own items: no player, no boxes, slot layout
            // off, or no band.
            if (p == null || boxes <= 0) return null;
            var inv = p.GetInventory();
            if (!Active || !Banded(inv)) return null;
            var kind = group == HudGroup.Food ? SlotKind.Food : group == HudGroup.Mead ? SlotKind.Mead : SlotKind.Ammo;

            HudSlots.Clear();
            HudFilled.Clear();
            // ammo holds the index within HudSlots of the player's current ammo, or -1.
            var ammo = -1;
            foreach (var slot in SlotRules.All)
            {
                if (slot.Kind != kind || !Available(slot)) continue;
                var item = ItemAt(slot.Key);
                if (item != null && item == p.m_ammoItem) ammo = HudSlots.Count;
                HudSlots.Add(item);
                HudFilled.Add(item != null);
            }
            var index = (int)group;
            // The arrays are reallocated only when the box count changes, and the returned array
            // is reused between calls.
            if (HudOut[index] == null || HudOut[index].Length != boxes)
            {
                HudOut[index] = new ItemDrop.ItemData[boxes];
                HudMap[index] = new int[boxes];
            }
            // Boxes fills HudMap with slot indices, or -1 for an empty box, from the filled flags
            // and the ammo index.
            SlotHudRules.Boxes(HudFilled, ammo, HudMap[index]);
            for (var box = 0; box < boxes; box++) HudOut[index][box] = HudMap[index][box] >= 0 ? HudSlots[HudMap[index][box]] : null;
            return HudOut[index];
        }

        private static bool CanPlace(Inventory to, Inventory from, ItemDrop.ItemData item, int amount, Vector2i pos)
        {
            // Source permission and target admission come first; both refuse outright.
            if (!AllowsSource(to, from, item, pos)) return false;
            if (!Admits(to, item, pos.x, pos.y)) return false;
            var existing = to.GetItemAt(pos.x, pos.y);
            var source = At(from, item.m_gridPos);
            var target = At(to, pos);
            // Ordinary-to-ordinary placement inside the bag keeps the game's own rules.
            if (source < 0 && target < 0 && (!Banded(to) || pos.y < _bagRows)) return true;
            // Cells of the band that SlotDragRules does not show are refused.
            if (Banded(to) && !SlotDragRules.Visible(pos.x, pos.y, to.GetWidth(), _bagRows)) return false;
            // The drag amount must be between 1 and the stack size.
            if (amount <= 0 || amount > item.m_stack) return false;
            // Dropping an item onto its own cell is always allowed.
            if (ReferenceEquals(existing, item)) return true;

            // Swaps decides from whether an occupant exists and differs by name, by quality (for
            // items above quality 1), is non-stackable, and whether the whole stack is moving.
            var swap = SlotDragRules.Swaps(existing != null, existing != null && existing.m_shared.m_name != item.m_shared.m_name,
                existing != null && item.m_shared.m_maxQuality > 1 && existing.m_quality != item.m_quality,
                existing != null && existing.m_shared.m_maxStackSize == 1, amount == item.m_stack);
            // A swap sends the occupant back to the dragged item's cell, which has to take it.
            if (swap && (!AllowsSource(from, to, existing, item.m_gridPos) || !Admits(from, existing, item.m_gridPos.x, item.m_gridPos.y))) return false;
            // Allowed combines whether the item fits the target slot, whether a swapped occupant
            // fits the source slot, stacking and room.
            if (!SlotDragRules.Allowed(Fits(item, target), swap, existing == null || Fits(existing, source), existing != null, false, SlotDragRules.SameStack(item, existing), true, existing == null || existing.m_stack < existing.m_shared.m_maxStackSize)) return false;
            // An item entering a gear slot must be wearable right now.
            if (target >= 0 && SlotRules.Gear(SlotRules.All[target].Kind) && !CanWear(Player.m_localPlayer, item)) return false;
            // A swapped occupant going back into a gear source slot must be wearable as well.
            return !swap || source < 0 || !SlotRules.Gear(SlotRules.All[source].Kind) || CanWear(Player.m_localPlayer, existing);
        }

        private static void PrepareCraftOutput(Inventory inventory, ItemDrop.ItemData item)
        {
            // The data is copied only while crafting, when the original has already left the band
            // and the output has the same name.
            if (_craft != null && Banded(inventory) && !inventory.ContainsItem(_craft.Original) && item.m_shared.m_name == _craft.Original.m_shared.m_name)
                SlotUpgradeRules.PreserveData(_craft.Original, item);
        }

        // Upgrading a slotted item puts the output in the bag first, so the bag needs room for it.
        private static bool UpgradeRoom(Player player, ItemDrop.ItemData item, Recipe recipe, int multiplier)
        {
            var inventory = player.GetInventory();
            // Only slotted items of the band are checked; anything else leaves room checks to the
            // game.
            if (item == null || recipe == null || !Banded(inventory) || !Holds(item)) return true;
            var free = Free(inventory);
            if (free <= 0) return false;
            // A one-ingredient recipe with no usable ingredient is left for the game to refuse.
            if (recipe.m_requireOnlyOneIngredient && player.GetFirstRequiredItem(inventory, recipe, item.m_quality + 1, out _, out _, multiplier) == null)
                return true;
            var amount = recipe.GetAmount(item.m_quality + 1, out _, out _, multiplier);
            var station = player.GetCurrentCraftingStation();
            // The craft bonus counts only at a skilled station and for stackable results.
            var bonus = station != null && station.m_craftingSkill != Skills.SkillType.None && recipe.m_item.m_itemData.m_shared.m_maxStackSize > 1 ? InventoryGui.instance.m_craftBonusAmount : 0;
            // CanUpgradeSlotted compares free cells with the most output pieces the amount,
            // multiplier and bonus can produce.
            return SlotUpgradeRules.CanUpgradeSlotted(free, SlotUpgradeRules.MaxOutputPieces(amount, multiplier, bonus));
        }

        private static class AmmoEquipPatches
        {
            [HarmonyPatch(typeof(Humanoid), "EquipItem")]
            [HarmonyPostfix]
            private static void Equipped(Humanoid __instance, ItemDrop.ItemData item, bool __result)
            {
                var p = Player.m_localPlayer;
                // Acts only after a successful equip of the local player's current ammo with the
                // slot layout on.
                if (!__result || p == null || !ReferenceEquals(p, __instance) || !Active || !Banded(p.GetInventory()) || !ReferenceEquals(p.m_ammoItem, item)) return;
                var inventory = p.GetInventory();
                var bound = RouteAmmo(inventory, item, Rows(inventory), Counts, InventoryGui.instance != null ? InventoryGui.instance.m_dragItem : null, out var changed);
                if (!changed) return;
                // The routed stack, possibly the slot's merged stack, becomes the ammo item;
                // equipment visuals are rebuilt only when the stack object changed.
                p.m_ammoItem = bound;
                if (!ReferenceEquals(bound, item)) p.SetupEquipment();
                inventory.Changed(false, false);
                _dirty = true;
            }
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(Inventory), "GetEmptySlots")]
            [HarmonyPrefix]
            private static bool EmptySlots(Inventory __instance, ref int __result, bool __runOriginal = true)
            {
                // If another prefix already skipped the original, this one also returns false.
                if (!__runOriginal) return false;
                if (!Banded(__instance)) return true;
                // For the band, empty slots are the bag's free cells, never the slot rows.
                __result = Free(__instance);
                return false;
            }

            [HarmonyPatch(typeof(Inventory), "HaveEmptySlot")]
            [HarmonyPrefix]
            private static bool HaveEmptySlot(Inventory __instance, ref bool __result, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (!Banded(__instance)) return true;
                __result = Free(__instance) > 0;
                return false;
            }

            [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new[] { typeof(ItemDrop.ItemData), typeof(int) })]
            [HarmonyPrefix, HarmonyPriority(Priority.High)]
            private static bool CanAddItem(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (!Banded(__instance)) return true;
                // A free pocket cell for this item adds one cell to the band's free count.
                var old = PocketCell(__instance, item, out _) ? 1 : 0;
                // InventoryStackRules.Fits decides with existing stacks and that free count; this
                // runs at high priority before other prefixes.
                __result = InventoryStackRules.Fits(__instance, item, stack, Free(__instance) + old);
                return false;
            }

            [HarmonyPatch(typeof(Inventory), "GetAmmoItem")]
            [HarmonyPostfix]
            private static void AmmoItem(Inventory __instance, string ammoName, string matchPrefabName, ref ItemDrop.ItemData __result)
            {
                // Slot ammo wins over the game's choice: the first available ammo slot whose type
                // and prefab match replaces the result.
                if (!Banded(__instance)) return;
                foreach (var def in SlotRules.All)
                {
                    if (def.Kind != SlotKind.Ammo || !Available(def)) continue;
                    var item = ItemAt(def.Key);
                    if (item == null || item.m_shared.m_ammoType != ammoName) continue;
                    var type = item.m_shared.m_itemType;
                    // Only Ammo, AmmoNonEquipable and Consumable items qualify.
                    if (type != ItemDrop.ItemData.ItemType.Ammo && type != ItemDrop.ItemData.ItemType.AmmoNonEquipable && type != ItemDrop.ItemData.ItemType.Consumable) continue;
                    // With no prefab name requested, any matching ammo type qualifies.
                    if (matchPrefabName == null || item.m_dropPrefab != null && item.m_dropPrefab.name == matchPrefabName)
                    {
                        __result = item;
                        return;
                    }
                }
            }

            // Draw only the rows the grid should show; the hidden slot rows are the panel's.
            [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void Drawing(InventoryGrid __instance, out Vector2i __state)
            {
                // (-1, -1) marks that the height was not touched.
                __state = new Vector2i(-1, -1);
                var inv = __instance.m_inventory;
                if (!Banded(inv)) return;
                var shown = SourceRows(inv);
                if (inv.m_height == shown) return;
                // The original and shown heights are kept so the finalizer can restore the
                // original.
                __state = new Vector2i(inv.m_height, shown);
                inv.m_height = shown;
            }

            [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
            [HarmonyFinalizer]
            private static void Drawn(InventoryGrid __instance, Vector2i __state)
            {
                var inv = __instance.m_inventory;
                // The height is restored only if it still equals the shown value, so a height set
                // during drawing stays.
                if (__state.x >= 0 && inv != null && inv.m_height == __state.y) inv.m_height = __state.x;
            }
        }

        private static class DragPatches
        {
            /// <summary>
            /// Which inventories a StackAll call runs between; saved in __state so nested calls
            /// restore the outer scope.
            /// </summary>
            private struct StackScope { internal Inventory From, To; }
            [ThreadStatic] private static StackScope _stacking;

            [HarmonyPatch(typeof(InventoryGui), "SetupDragItem")]
            [HarmonyPostfix]
            private static void DragSet(ItemDrop.ItemData item) { _slotDragItem = item != null && item == _splitSlotItem ? item : null; }

            [HarmonyPatch(typeof(InventoryGui), "HideSplitDialog")]
            [HarmonyPostfix]
            private static void SplitClosed() { _splitSlotItem = null; }

            [HarmonyPatch(typeof(Inventory), "StackAll")]
            [HarmonyPrefix, HarmonyPriority(901)]
            private static void StackAll(Inventory __instance, Inventory fromInventory, out StackScope __state)
            {
                // Runs at priority 901, ahead of default-priority prefixes.
                __state = _stacking;
                _stacking = new StackScope { From = fromInventory, To = __instance };
            }

            [HarmonyPatch(typeof(Inventory), "StackAll")]
            [HarmonyFinalizer]
            private static void Stacked(StackScope __state) { _stacking = __state; }

            // StackAll must leave assigned stacks in their slots.
            [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) })]
            [HarmonyPrefix]
            private static bool StackSource(Inventory __instance, ItemDrop.ItemData item, ref bool __result, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                // During StackAll into another inventory, slot-assigned items of the band source
                // report failure, so they stay.
                if (_stacking.To != __instance || !Banded(_stacking.From) || !_stacking.From.ContainsItem(item) || !Assigned(item)) return true;
                __result = false;
                return false;
            }

            [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
            [HarmonyPrefix]
            [HarmonyPriority(902)]
            private static bool Selecting(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod, out MoveState __state, bool __runOriginal = true)
            {
                // __state is set before the __runOriginal check, so the finalizer always gets a
                // value.
                __state = null;
                if (!__runOriginal) return false;
                var drag = __instance.m_dragItem;
                var from = __instance.m_dragInventory;
                var to = grid.GetInventory();
                // A bar-held drag is handled here entirely: the drag is dropped and the hold moves
                // instead of an item.
                var stakeholderDrag = BarHold.DragOwner(from, drag);
                if (stakeholderDrag != null)
                {
                    var source = drag.m_gridPos;
                    var next = BarHold.Move(BarHold.Read(stakeholderDrag), pos.x, pos.y, from.GetWidth(), from == to, BarHold.Blocked(to, pos.x, pos.y));
                    __instance.SetupDragItem(null, null, 0);
                    // The hold moves only when the player is not teleporting or dead and the
                    // source cell is empty; an occupant of the target cell swaps into the source
                    // cell.
                    if (next != null && !Player.m_localPlayer.IsTeleporting() && !Player.m_localPlayer.IsDead() && from.GetItemAt(source.x, source.y) == null)
                    {
                        var swap = from.GetItemAt(pos.x, pos.y);
                        if (swap != null) swap.m_gridPos = source;
                        BarHold.Write(stakeholderDrag, next);
                        BarHold.Refresh(from); from.Changed(false, false);
                    }
                    return false;
                }
                if (BarHold.Blocked(to, pos.x, pos.y))
                {
                    // A reserved bar cell holds no item of its own: a drop onto it is cancelled, and a click on it
                    // picks up the item it reserves.
                    if (drag != null || item == null)
                    {
                        // A drop onto a reserved cell only cancels the drag; a click picks up the
                        // reserved item with its full stack.
                        if (drag != null) __instance.SetupDragItem(null, null, 0);
                        else if (mod == InventoryGrid.Modifier.Select && Player.m_localPlayer != null && !Player.m_localPlayer.IsTeleporting() && !Player.m_localPlayer.IsDead())
                        {
                            __instance.SetActiveGroup(grid.m_uiGroup, false);
                            var reserved = BarHold.View[pos.x];
                            __instance.SetupDragItem(reserved, to, reserved.m_stack);
                        }
                        return false;
                    }
                }

                if (__instance.m_dragGo == null)
                {
                    // Without a drag, only a move-click on a slotted item with a container open is
                    // tracked; every other pick-up is left to the game.
                    var container = __instance.m_currentContainer;
                    // A move-click on a slotted item sends it into the open container.
                    if (mod == InventoryGrid.Modifier.Move && item != null && At(to, item.m_gridPos) >= 0 && container != null)
                    {
                        __state = new MoveState(to, container.GetInventory(), item)
                        { Remote = ChestShare.IsRemoteView(container), PreviousSelecting = _selecting };
                        _selection = __state; _selecting = true;
                    }
                    return true;
                }
                // If the drag item is no longer in its source, the game handles the click.
                if (drag == null || from == null || !from.ContainsItem(drag)) return true;

                // there marks a drag from a slot, including a split taken from one.
                var there = At(from, drag.m_gridPos) >= 0 || _slotDragItem == drag;
                var player = Player.m_localPlayer;
                // gear marks a move within the player's own grid that involves an equipped hand
                // item.
                var gear = player != null && from == player.GetInventory() && to == from && (HandEquipment.Current.Read(player, drag).Equipped || HandEquipment.Current.Read(player, item).Equipped);
                // JournalSelection decides whether this selection needs a snapshot; if not, the
                // game handles it.
                if (!SlotDragRules.JournalSelection(Banded(from) || Banded(to) || _slotDragItem == drag, there, At(to, pos) >= 0 || Banded(to) && pos.y >= _bagRows, gear)) return true;

                // A pack leaving its slot can be refused by Backpack.Refuse, which skips the
                // click.
                if (there && Backpack.Refuse(Player.m_localPlayer, drag, from != to)) return false;
                // An unplaceable drop, or a player teleporting or dead, cancels the drag.
                if (!CanPlace(to, from, drag, __instance.m_dragAmount, pos) || Player.m_localPlayer.IsTeleporting() || Player.m_localPlayer.IsDead()) { __instance.SetupDragItem(null, null, 0); return false; }
                if (ReferenceEquals(item, drag)) return true;
                var current = __instance.m_currentContainer;
                // The snapshot records the target and its slot before the move; Remote marks a
                // remote container on either side.
                __state = new MoveState(from, to, drag)
                { Target = to, Position = pos, TargetSlot = At(to, pos),
                    Remote = current != null && ChestShare.IsRemoteView(current) && (from == current.GetInventory() || to == current.GetInventory()),
                    PreviousSelecting = _selecting };
                __state.Endpoints(from, drag.m_gridPos, to, pos);
                // The new selection becomes current, and the old one and the flag are restored by
                // the finalizer.
                _selection = __state; _selecting = true;
                return true;
            }

            // Moves worn and slotted items within the player's own grid, keeping their equipment in step.
            [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
            [HarmonyPrefix]
            [HarmonyPriority(900)]
            private static bool MoveEquippedGrid(InventoryGui __instance, InventoryGrid grid, Vector2i pos, bool __runOriginal = true)
            {
                // Priority 900 makes this run after Selecting (902) in the same click.
                if (!__runOriginal) return false;
                var player = Player.m_localPlayer;
                var inv = __instance.m_dragInventory;
                if (__instance.m_dragGo == null || player == null || player.IsTeleporting() || player.IsDead() || inv != player.GetInventory() || grid.GetInventory() != inv) return true;
                var drag = __instance.m_dragItem;
                if (drag == null || !CanPlace(inv, inv, drag, __instance.m_dragAmount, pos)) return true;
                var target = inv.GetItemAt(pos.x, pos.y);
                var source = At(inv, drag.m_gridPos);
                var destination = At(inv, pos);
                // origin is the slot key the drag came from, or null for an ordinary cell.
                var origin = source < 0 ? null : SlotRules.All[source].Key;
                // row marks a drop onto an ordinary bag cell.
                var row = destination < 0 && pos.y < Rows(inv);
                // WornBagRules picks an action from where the item comes from, whether it is worn,
                // the target kind and occupant fit; Refuse cancels the drag.
                var action = WornBagRules.Decide(true, origin, WornKey(player, drag), row, target != null, target == null || source < 0 || Fits(target, source));
                if (action == WornBagRules.Action.Refuse)
                {
                    __instance.SetupDragItem(null, null, 0);
                    return false;
                }
                // SlotMovement moves the items and keeps equipment in step. The callback throws
                // when the unequip is refused, and false leaves the click to the game.
                if (!SlotMovement.MoveEquippedGrid(inv, drag, __instance.m_dragAmount, pos, inv.GetHeight(),
                    HandEquipment.Current.Read(player, drag), HandEquipment.Current.Read(player, target),
                    origin, destination < 0 ? null : SlotRules.All[destination].Key, WornKey(player, drag), WornKey(player, target), () =>
                    {
                        var moved = HandEquipment.Current.Unequip(player, drag, false);
                        if (!moved.Succeeded) throw moved.Error ?? new InvalidOperationException("Dedicated swap unequip refused");
                    }, row))
                    return true;
                // Both items' marks follow their new cells; MarkAfter takes the slot index and
                // whether the cell is a bag row.
                SetMark(drag, SlotDragRules.MarkAfter(Mark(drag), destination, pos.y < Rows(inv)));
                if (target != null) SetMark(target, SlotDragRules.MarkAfter(Mark(target), source, target.m_gridPos.y < Rows(inv)));
                __instance.SetupDragItem(null, null, 0);
                inv.Changed(false, false);
                return false;
            }

            [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
            [HarmonyFinalizer]
            private static void Selected(InventoryGui __instance, MoveState __state, Exception __exception)
            {
                // Only selections that saved a snapshot reach here.
                if (__state == null) return;
                try
                {
                    // For a remote container, a move that did not happen only puts worn gear back.
                    if (__state.Remote)
                    {
                        if (!__state.Moved()) __state.RestoreWorn();
                        return;
                    }
                    // Finish judges the result from whether the click threw and whether the drag
                    // was released; a rejection restores everything and cancels the drag.
                    if (__state.Finish(__exception != null, __instance.m_dragItem == null) == SlotCompletion.Rejected)
                    {
                        __state.Restore();
                        __instance.SetupDragItem(null, null, 0);
                        return;
                    }
                    _dirty = true;
                }
                finally
                {
                    // The previous selection is restored even when restoring throws.
                    _selecting = __state.PreviousSelecting;
                    _selection = __state.PreviousSelection;
                }
            }

            // A slotted item only ever goes where its job is, whatever the other grid's own rules would have allowed.
            [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static bool Dropping(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos, ref bool __result, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                var here = __instance.GetInventory();
                // CanPlace runs at first priority, so the other grid's own drop rules never see a
                // refused placement.
                if (!CanPlace(here, fromInventory, item, amount, pos)) { __result = false; return false; }
                var existing = here.GetItemAt(pos.x, pos.y);
                var slot = At(here, pos);
                var same = SlotDragRules.SameStack(item, existing);

                // This path only handles a Drop result of Merge onto an occupant of a different
                // type; every other case goes to the game.
                if (SlotRules.Drop(Fits(item, slot), existing != null, existing == item, same, item.m_shared != null && item.m_shared.m_maxStackSize > 1, amount == item.m_stack) != SlotDrop.Merge || existing == null || item.IsSameType(existing)) return true;

                if (fromInventory != here)
                {
                    // Merging from another inventory goes through MergeFromContainer's bag-cell
                    // route.
                    __result = MergeFromContainer(here, fromInventory, item, amount, existing);
                    return false;
                }
                // Within one inventory the stacks fill directly; an emptied source is removed,
                // otherwise the source is notified.
                var moved = InventoryActions.FillStack(here, item, existing, amount);
                if (item.m_stack <= 0 && fromInventory.ContainsItem(item)) fromInventory.RemoveItem(item);
                else if (moved > 0) fromInventory.Changed(false, false);
                // Success needs the whole amount moved; moving nothing counts as failure.
                __result = moved == amount && moved > 0;
                return false;
            }

            [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
            [HarmonyPrefix]
            [HarmonyPriority(902)]
            private static bool MovingTo(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y, ref bool __result, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                // A reserved cell or a disallowed source fails the move before any other
                // MoveItemToThis prefix at lower priority.
                if (BarHold.Blocked(__instance, x, y) || !AllowsSource(__instance, fromInventory, item, new Vector2i(x, y))) { __result = false; return false; }
                return MovingWhole(__instance, fromInventory, item, amount, x, y, ref __result);
            }

            // A whole non-stackable item moved inside the band during a selection takes its slot, and a gear slot equips it.
            [MethodImpl(MethodImplOptions.NoInlining)]
            private static bool MovingWhole(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y, ref bool __result)
            {
                // Only a whole non-stackable item moving to an empty cell of the same band during
                // a selection is handled here.
                if (!_selecting || _selection == null || fromInventory != __instance || !Banded(__instance)
                    || amount != item.m_stack || item.m_shared.m_maxStackSize != 1 || __instance.GetItemAt(x, y) != null)
                    return true;
                if (!SlotMovement.PlaceWhole(__instance, item, amount, new Vector2i(x, y))) return true;
                var slot = At(__instance, new Vector2i(x, y));
                SetMark(item, SlotDragRules.MarkAfter(Mark(item), slot, y < _bagRows));
                // A gear slot equips the item unless it is already equipped; a failed equip
                // restores the selection snapshot.
                __result = slot < 0 || !SlotRules.Gear(SlotRules.All[slot].Kind) || Player.m_localPlayer.IsItemEquiped(item) || EquipGear(Player.m_localPlayer, SlotRules.All[slot].Key, item);
                if (!__result) _selection.Restore();
                __instance.Changed(false, false);
                return false;
            }

            [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
            [HarmonyPrefix]
            private static bool Inserting(Inventory __instance, ItemDrop.ItemData item, int x, int y, out InsertState __state, ref bool __result, bool __runOriginal = true)
            {
                __state = null;
                if (!__runOriginal) return false;
                if (!Banded(__instance)) return true;
                // Moving an item already in the band requires its source cell to allow it.
                if (__instance.ContainsItem(item) && !AllowsSource(__instance, __instance, item, new Vector2i(x, y))) { __result = false; return false; }
                if (!Admits(__instance, item, x, y)) { __result = false; return false; }
                // Outside selections and grants, the game's own placement follows once admitted.
                if (!_selecting && !_granting) return true;
                var slot = At(__instance, new Vector2i(x, y));
                // During a selection or grant, only visible cells that the item fits are accepted.
                if (!SlotDragRules.Visible(x, y, __instance.GetWidth(), _bagRows) || !Fits(item, slot)) { __result = false; return false; }
                __state = new InsertState { Slot = slot };
                // For a gear slot, a snapshot is taken so the postfix can equip or roll back.
                if (slot >= 0 && SlotRules.Gear(SlotRules.All[slot].Kind)) __state.Before = new MoveState(null, __instance, item);
                return true;
            }

            [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
            [HarmonyPostfix]
            private static void Inserted(Inventory __instance, int x, int y, InsertState __state, ref bool __result)
            {
                // Without state, the prefix did not take part.
                if (__state == null || !Banded(__instance)) return;
                var placed = __instance.GetItemAt(x, y);
                if (placed == null) return;
                var slot = __state.Slot;
                // A gear insert that moved the item but could not equip it is rolled back and
                // reported as failed.
                if (__state.Before != null && __state.Before.Moved() && !Player.m_localPlayer.IsItemEquiped(placed) && !EquipGear(Player.m_localPlayer, SlotRules.All[slot].Key, placed))
                {
                    __state.Before.Restore();
                    __result = false;
                    return;
                }
                // The placed item is marked after its new cell and a replan is queued.
                SetMark(placed, SlotDragRules.MarkAfter(Mark(placed), slot, y < _bagRows));
                _dirty = true;
            }

            [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
            [HarmonyFinalizer]
            private static void InsertFailed(InsertState __state, Exception __exception)
            {
                // An exception inside AddItem also rolls back a gear insert.
                if (__exception != null && __state?.Before != null) __state.Before.Restore();
            }

            private sealed class InsertState
            {
                /// <summary>
                /// Before is only set for gear slots; Slot is the target slot, or -1.
                /// </summary>
                internal MoveState Before;
                internal int Slot;
            }
        }

        // A snapshot of items and worn gear taken before a move, so a refused move can be put back.
        private sealed class MoveState : SlotMovement
        {
            /// <summary>
            /// The player and equipment captured at construction are what RestoreWorn writes back.
            /// </summary>
            private readonly Player _player;
            private readonly ItemDrop.ItemData[] _worn;
            private readonly WornExtras.Snapshot _extras;
            internal Inventory Target;
            internal Vector2i Position;
            internal int TargetSlot;
            internal MoveState PreviousSelection;
            internal bool Remote, PreviousSelecting;

            /// <summary>
            /// The current selection is captured first, so the finalizer can pop back to it.
            /// </summary>
            internal MoveState(Inventory from, Inventory to, ItemDrop.ItemData incoming) : base(from, to, Player.m_localPlayer.GetInventory(), incoming, Identity)
            {
                PreviousSelection = Slots._selection;
                _player = Player.m_localPlayer;
                // The index order here must match RestoreWorn's assignments.
                _worn = new[] { _player.m_helmetItem, _player.m_chestItem, _player.m_legItem, _player.m_shoulderItem, _player.m_utilityItem, _player.m_trinketItem, _player.m_rightItem, _player.m_leftItem, _player.m_hiddenRightItem, _player.m_hiddenLeftItem, _player.m_ammoItem };
                _extras = WornExtras.Capture();
            }

            /// <summary>
            /// Items are identified by drop prefab name, falling back to the shared name.
            /// </summary>
            private static string Identity(ItemDrop.ItemData item) => SlotMovement.Identity(item, item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);

            internal void Restore()
            {
                // Items are put back before equipment, and every involved inventory is notified.
                RestoreItems(); RestoreWorn();
                foreach (var inv in Inventories) inv.Changed(false, false);
            }

            internal void RestoreWorn()
            {
                // Equipped flags are restored first, then every worn reference, the extras, and
                // finally the visuals.
                RestoreEquipped();
                _player.m_helmetItem = _worn[0]; _player.m_chestItem = _worn[1]; _player.m_legItem = _worn[2];
                _player.m_shoulderItem = _worn[3]; _player.m_utilityItem = _worn[4]; _player.m_trinketItem = _worn[5]; _player.m_rightItem = _worn[6];
                _player.m_leftItem = _worn[7]; _player.m_hiddenRightItem = _worn[8]; _player.m_hiddenLeftItem = _worn[9]; _player.m_ammoItem = _worn[10];
                WornExtras.Restore(_extras);
                _player.SetupEquipment();
            }
        }

        private sealed class CraftState
        {
            /// <summary>
            /// Original is the slotted item; Worn and SlotMark describe where the output should go.
            /// </summary>
            internal ItemDrop.ItemData Original;
            internal bool Worn;
            internal string SlotMark;
        }

        private static class UpgradePatches
        {
            [HarmonyPatch(typeof(StoreGui), "SellItem")]
            [HarmonyPrefix]
            private static bool Selling(StoreGui __instance, bool __runOriginal = true)
            {
                // Selling always sells the whole stack through TraderSkin when a player and a
                // sellable item exist.
                if (!__runOriginal) return false;
                if (Player.m_localPlayer == null) return true;
                var item = __instance.GetSellableItem();
                if (item == null) return true;
                TraderSkin.Sell(__instance, item, item.m_stack);
                return false;
            }

            [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
            [HarmonyPostfix]
            private static void RecipeRoom(InventoryGui __instance, Player player)
            {
                // When the upgrade output would not fit, the craft button is disabled with the
                // localized inventory-full tooltip.
                if (UpgradeRoom(player, __instance.m_selectedRecipe.ItemData, __instance.m_selectedRecipe.Recipe, 1)) return;
                __instance.m_craftButton.interactable = false;
                __instance.m_craftButton.GetComponent<UITooltip>().m_text = Localization.instance.Localize("$inventory_full");
            }

            [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static bool Crafting(InventoryGui __instance, Player player, out CraftState __state, bool __runOriginal = true)
            {
                // The previous _craft is saved before the __runOriginal check, so the finalizer
                // always restores it.
                __state = _craft;
                if (!__runOriginal) return false;
                _craft = null;
                var item = __instance.m_craftUpgradeItem;
                // The multiplier is the multi-craft amount only while multi-crafting.
                if (!UpgradeRoom(player, item, __instance.m_craftRecipe, __instance.m_multiCrafting ? __instance.m_multiCraftAmount : 1))
                {
                    player.Message(MessageHud.MessageType.Center, "$inventory_full", 0, null, false);
                    return false;
                }
                // Only upgrades of slotted band items are tracked; the worn key is preferred over
                // the mark.
                if (item != null && Banded(player.GetInventory()) && Holds(item))
                    _craft = new CraftState { Original = item, Worn = player.IsItemEquiped(item) || WornKey(player, item) != null, SlotMark = WornKey(player, item) ?? Mark(item) };
                return true;
            }

            [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
            [HarmonyFinalizer]
            private static void Crafted(CraftState __state) { _craft = __state; }

            // The upgraded item is created where the original was; for a slotted original that cell is not the bag's,
            // so the output is placed by the game instead.
            [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) })]
            [HarmonyPrefix]
            private static void BagOutput(Inventory __instance, string name, ref Vector2i position, ref bool dropIfFullInv, out CraftState __state)
            {
                __state = null;
                var craft = _craft;
                var gui = InventoryGui.instance;
                // Only the output of the tracked craft counts: the original already removed, the
                // requested cell still equal to its old cell, and the name matching the recipe.
                if (craft == null || !Banded(__instance) || __instance.ContainsItem(craft.Original) || position != craft.Original.m_gridPos || gui.m_craftRecipe.m_item.gameObject.name != name) return;
                // (-1, -1) lets the game pick a cell, and drop-if-full is turned off.
                position = new Vector2i(-1, -1);
                dropIfFullInv = false;
                __state = craft;
            }

            [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) })]
            [HarmonyPrefix]
            private static void PreparingOutput(Inventory __instance, ItemDrop.ItemData item) { PrepareCraftOutput(__instance, item); }

            [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) })]
            [HarmonyPostfix]
            private static void BagOutputAdded(Inventory __instance, CraftState __state, ItemDrop.ItemData __result)
            {
                if (__state == null) return;
                // Output that did not land puts the original back if it is missing, reconciles,
                // and notifies.
                if (__result == null || !__instance.ContainsItem(__result))
                {
                    if (!__instance.ContainsItem(__state.Original)) __instance.GetAllItems().Add(__state.Original);
                    Run();
                    __instance.Changed(false, false);
                    return;
                }
                // Successful output takes the saved mark and is re-equipped if the original was
                // worn.
                SetMark(__result, __state.SlotMark);
                var p = Player.m_localPlayer;
                if (__state.Worn && !p.IsItemEquiped(__result)) p.EquipItem(__result, true);
                _dirty = true;
            }
        }
    }
}
