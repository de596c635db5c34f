/*
 * Supplies the callbacks InventoryPersistence uses when loading and saving the player's inventory.
 * Placement turns saved records into slot states and asks SlotRules where each goes, SaveGeometry
 * and RestoreGeometry size the bag and band, WholePlacement claims the saved slot cells, and
 * RestoreOrder sequences packs, then slots, then rows outside the base bag, then the base bag.
 * SavedSlot maps a record to its slot cell from the item's mark. PlacementPatches sends positioned
 * adds at refused cells to the first free bag cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Inventory
{
    using Inventory = global::Inventory;

    public static partial class Slots
    {
        // - - - where saved items go back to - - -

        private static PlayerPlacementRules Placement(Inventory inventory, List<OverflowRules.Record> records)
        {
            // Returns null for an unbanded inventory.
            if (!Banded(inventory)) return null;
            var states = new List<SlotRules.Item>();
            var items = new List<ItemDrop.ItemData>();
            foreach (var record in records)
            {
                var item = InventoryPersistence.ReadItem(inventory, record);
                // An unreadable record throws, which aborts the whole placement.
                if (item == null) throw new InvalidOperationException("Player placement item is unavailable");
                items.Add(item);
                var state = new SlotRules.Item { X = record.X, Y = record.Y, Mark = Mark(item), Bar = BarHold.Read(item), Identity = item.m_shared.m_name, Kinds = Kinds(item) };
                var gui = InventoryGui.instance;
                state.Held = gui != null && gui.m_dragInventory == inventory && gui.m_dragItem == item;
                // An item that may not leave its current cell stays where it is.
                if (inventory.ContainsItem(item) && !SlotDragRules.SourceAllowed(true, item.m_gridPos.x, item.m_gridPos.y, true, Backpack.Is(item) && item.m_equipped))
                {
                    state.Held = true;
                    state.X = item.m_gridPos.x;
                    state.Y = item.m_gridPos.y;
                }
                // Keys and coins always claim their slot.
                state.Auto = state.Kinds & (SlotRules.Bit(SlotKind.Key) | SlotRules.Bit(SlotKind.Coin));
                // Equipped items, packs only when packs are available, claim a worn gear slot.
                if (item.m_equipped && (!Backpack.Is(item) || PackAvailability.Enabled))
                {
                    var p = Player.m_localPlayer;
                    if (p != null) state.Worn = WornKey(p, item);
                    foreach (var def in SlotRules.All)
                    {
                        // With no worn key, the first gear slot the item's kinds fit is used.
                        if (state.Worn == null && SlotRules.Gear(def.Kind) && SlotRules.Fits(state.Kinds, def.Kind))
                        {
                            state.Worn = def.Key;
                            break;
                        }
                    }
                    var marked = SlotRules.Find(state.Mark);
                    // A fitting gear mark wins over that guess when the player is not wearing the
                    // item.
                    if (marked >= 0 && SlotRules.Gear(SlotRules.All[marked].Kind) && SlotRules.Fits(state.Kinds, SlotRules.All[marked].Kind)
                        && (p == null || WornKey(p, item) == null))
                        state.Worn = SlotRules.All[marked].Key;
                    // Equipped ammo claims an ammo slot.
                    if (SlotRules.Fits(state.Kinds, SlotKind.Ammo)) state.Auto |= SlotRules.Bit(SlotKind.Ammo);
                }
                states.Add(state);
            }
            // SlotRules.Placement gets each item's stack identity and vanilla max stack by index.
            return SlotRules.Placement(records, states, inventory.GetWidth(), _bagRows, Backpack.PlaceRows(inventory), Active,
                i => StackIdentity(items[i]), i => BiggerStacks.VanillaMaximum(items[i]), Counts);
        }

        // Two stacks are the same when everything but count, cell and slot mark matches.
        private static string StackIdentity(ItemDrop.ItemData item)
        {
            // The copy is normalised to stack 1, cell (0,0), no slot mark and ordinally sorted
            // custom data, so only other differences change the identity.
            var copy = item.Clone();
            copy.m_stack = 1;
            copy.m_gridPos = new Vector2i(0, 0);
            copy.m_customData.Remove("mw.inventory.slot");
            copy.m_customData = copy.m_customData.OrderBy(p => p.Key, StringComparer.Ordinal).ToDictionary(p => p.Key, p => p.Value);
            var package = new ZPackage();
            copy.Save(package);
            // The serialised package encoded as Base64 is the comparison key.
            return Convert.ToBase64String(package.GetArray());
        }

        private static PlayerInventoryRules.Geometry SaveGeometry(Inventory inventory, List<OverflowRules.Record> records)
        {
            var p = Player.m_localPlayer;
            // Inventories other than the local player's keep their own size.
            if (p == null || p.GetInventory() != inventory)
                return new PlayerInventoryRules.Geometry(inventory.GetWidth(), inventory.GetHeight(), inventory.GetHeight());
            var rows = Rows(inventory);
            if (records != null)
            {
                var packRows = 0;
                foreach (var record in records)
                {
                    var item = InventoryPersistence.ReadItem(inventory, record);
                    if (item == null || !Backpack.Is(item)) continue;
                    // The first pack record that yields rows decides; with packs off it yields 0.
                    packRows = !PackAvailability.Enabled ? 0 : PackRules.RestoreRows(item.m_dropPrefab.name, SlotRules.Canonical(Mark(item)) == "PACK", item.m_equipped, item == WornExtras.Pack);
                    if (packRows > 0) break;
                }
                // With records, WantedRows derives the bag rows from the grid height and the pack
                // rows.
                rows = BackpackRules.WantedRows(GridSize.Height, packRows);
            }
            return new PlayerInventoryRules.Geometry(inventory.GetWidth(), GridSize.Height, rows);
        }

        private static void RestoreGeometry(Inventory inventory, PlayerInventoryRules.Geometry geometry)
        {
            // Only an active, already banded inventory is re-banded; others just take the width
            // and height.
            var banded = StorageActive && Banded(inventory);
            if (banded) Band(inventory, geometry.BagRows);
            inventory.m_width = geometry.Width;
            // TotalRows adds the band rows only when banded.
            inventory.m_height = SlotRules.TotalRows(geometry.BagRows, banded);
            if (banded) EnsureStorage(inventory);
        }

        private static PlayerPlacementRules WholePlacement(Inventory inventory, List<OverflowRules.Record> records)
        {
            var geometry = SaveGeometry(inventory, records);
            var placement = new PlayerPlacementRules(geometry.Width, geometry.BagRows);
            foreach (var record in records)
            {
                var item = InventoryPersistence.ReadItem(inventory, record);
                if (item == null) continue;
                // Coin records may hold up to 999 outside slots.
                if (IsCoin(item)) placement.SetMaximum(record, 999);
                var slot = SavedSlot(inventory, record, geometry.BagRows);
                if (slot == null) continue;
                // Slotted coins may hold up to 9999 in their cell; other items claim with no
                // special cap.
                placement.Claim(record, slot.Item1, slot.Item2, IsCoin(item) ? 9999 : 0, null);
                var column = BarHold.Column(BarHold.Read(item));
                // Bar-held items reserve their column in row 0.
                if (column >= 0) placement.Reserve(column, 0);
            }
            return placement;
        }

        private static Tuple<int, int> SavedSlot(Inventory inventory, OverflowRules.Record record)
            => SavedSlot(inventory, record, Rows(inventory));

        private static PlayerRestorePhase RestoreOrder(Inventory inventory, OverflowRules.Record record, PlayerInventoryRules.Geometry geometry)
            => RestoreOrder(SavedSlot(inventory, record, geometry.BagRows), record, geometry);

        // Packs come back first, then the other slots, then what lies outside the base bag, then the base bag.
        private static PlayerRestorePhase RestoreOrder(Tuple<int, int> slot, OverflowRules.Record record, PlayerInventoryRules.Geometry geometry)
        {
            if (slot != null)
            {
                var index = SlotRegistry.At(slot.Item1, slot.Item2, geometry.BagRows);
                // Pack slots return in the Backpack phase, every other slot in the Slot phase.
                return index < 0 || SlotRules.All[index].Kind != SlotKind.Backpack ? PlayerRestorePhase.Slot : PlayerRestorePhase.Backpack;
            }
            // Unslotted records are sorted by region: the base bag last, anything else as Outside.
            return new SlotRegionRules(geometry.Width, geometry.BaseRows, geometry.BagRows).Region(record.X, record.Y) != SlotRegion.BaseBag
                ? PlayerRestorePhase.Outside
                : PlayerRestorePhase.Bag;
        }

        private static Tuple<int, int> SavedSlot(Inventory inventory, OverflowRules.Record record, int bagRows)
        {
            if (!StorageActive || !Banded(inventory)) return null;
            var item = InventoryPersistence.ReadItem(inventory, record);
            if (item == null) return null;
            // Items that may not leave their current cell have no saved slot.
            if (inventory.ContainsItem(item) && !SlotDragRules.SourceAllowed(true, item.m_gridPos.x, item.m_gridPos.y, true, Backpack.Is(item) && item.m_equipped))
                return null;
            var mark = SlotRules.Canonical(Mark(item));
            // An unmarked coin saved at the purse cell is treated as marked PURSE.
            if (mark == null && IsCoin(item) && record.X == SlotRules.CellX(PurseCell) && record.Y == SlotRules.CellY(PurseCell, bagRows))
                mark = "PURSE";
            var index = SlotRules.Find(mark);
            // The mark must name a slot that is enabled for the layout and fits the item's kinds.
            if (index < 0 || !SlotRules.Enabled(SlotRules.All[index].Kind, Active) || !SlotRules.Fits(Kinds(item), SlotRules.All[index].Kind))
                return null;
            // A slot disabled by the counts keeps a saved cell below the bag as it is.
            if (!Available(SlotRules.All[index]) && record.Y >= bagRows)
                return Tuple.Create(record.X, record.Y);
            var cell = SlotRules.All[index].Cell;
            // A ring key saved in a key cell in the first eight columns keeps that cell.
            if (SlotRules.RingMark(mark) && record.Y >= bagRows && record.X >= 0 && record.X < 8 && SlotRules.IsKeyCell((record.Y - bagRows) * 8 + record.X))
                return Tuple.Create(record.X, record.Y);
            // "KEY RING n" goes to key cell n-1, so "KEY RING 3" takes KeyCell(2).
            if (SlotRules.RingMark(mark) && mark != "KEY RING" && int.TryParse(mark.Substring("KEY RING ".Length), out var ring))
                cell = SlotRules.KeyCell(ring - 1);
            return Tuple.Create(SlotRules.CellX(cell), SlotRules.CellY(cell, bagRows));
        }

        internal static bool Admits(Inventory inventory, ItemDrop.ItemData item, int x, int y)
            => !Banded(inventory) || !BarHold.Blocked(inventory, x, y) && SlotRules.CanPlace(Kinds(item), x, y, inventory.GetWidth(), _bagRows, Active, Counts);

        private static class PlacementPatches
        {
            // An item added at a cell it may not take goes to the first free bag cell instead.
            [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
            [HarmonyPrefix]
            private static bool Positioned(Inventory __instance, ItemDrop.ItemData item, ref Vector2i pos, ref bool __result, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                // Craft output gets the original's data before its position is checked.
                PrepareCraftOutput(__instance, item);
                if (Admits(__instance, item, pos.x, pos.y)) return true;
                // A refused cell is swapped for the first empty placeable cell that is not a
                // reserved bar cell; with none, the add fails.
                if (InventoryActionRules.FirstEmpty(__instance.GetWidth(), Backpack.PlaceRows(__instance),
                    (x, y) => __instance.GetItemAt(x, y) != null || BarHold.Blocked(__instance, x, y), out var column, out var row))
                {
                    pos = new Vector2i(column, row);
                    return true;
                }
                __result = false;
                return false;
            }
        }
    }
}
