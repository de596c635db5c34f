/*
 * Handles coins and keys in the band. The purse cell takes coins first up to CoinRules.Cap for the
 * purse, then coin stacks already in the bag, then empty cells. Every coin entry point is
 * redirected through PutCoins, AddCoins and MoveCoins: AddItem by item, by position, by prefab or
 * by name, and FindFreeStackItem. Capacity checks and CanPlace are overridden to use the coin
 * caps. Drops are split into parts of at most 999, purse weight goes through CoinRules.Weight, and
 * moving everything from a container sends keys to the key ring first. _incoming and
 * _coinPickupInventory are saved and restored around nested calls.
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
        // - - - the purse - - -
        //
        // Coins go to the purse cell first, which holds far more than an ordinary stack; the rest spill into the bag.
        private const int PurseCell = 14;

        /// <summary>
        /// A coin is recognised by CoinRules from the drop prefab name (or null without one) and
        /// the shared name.
        /// </summary>
        internal static bool IsCoin(ItemDrop.ItemData item)
            => item != null && CoinRules.IsCoin(item.m_dropPrefab != null ? item.m_dropPrefab.name : null, item.m_shared.m_name);

        /// <summary>
        /// The item must sit on the purse cell and still belong to the band.
        /// </summary>
        internal static bool InPurse(ItemDrop.ItemData item)
            => _band != null && item != null && item.m_gridPos.x == SlotRules.CellX(PurseCell) && item.m_gridPos.y == SlotRules.CellY(PurseCell, _bagRows)
                && IsCoin(item) && _band.ContainsItem(item);

        private static ItemDrop.ItemData Purse(Inventory inv)
            => Banded(inv) ? inv.GetItemAt(SlotRules.CellX(PurseCell), SlotRules.CellY(PurseCell, _bagRows)) : null;

        internal static int CoinMaximum(Inventory inv, ItemDrop.ItemData item, int x, int y)
        {
            // For non-coins the limit is the occupant's max stack, or the item's own on an empty
            // cell.
            if (!IsCoin(item)) return inv.GetItemAt(x, y)?.m_shared.m_maxStackSize ?? item.m_shared.m_maxStackSize;
            // For coins the cap depends only on whether the cell is the band's purse cell.
            return CoinRules.Cap(Banded(inv) && x == SlotRules.CellX(PurseCell) && y == SlotRules.CellY(PurseCell, _bagRows));
        }

        internal static bool CoinCompatible(ItemDrop.ItemData item, ItemDrop.ItemData target)
            => IsCoin(item) && IsCoin(target) && InventoryStackRules.CanMerge(item, target);

        private static int CoinCellRoom(Inventory inv, ItemDrop.ItemData item, int x, int y, int rows)
        {
            var purse = Banded(inv) && x == SlotRules.CellX(PurseCell) && y == SlotRules.CellY(PurseCell, _bagRows);
            // Cells outside the width or below rows give no room, except the purse cell, which
            // lies in the slot rows.
            if (x < 0 || x >= inv.GetWidth() || y < 0 || y >= rows && !purse) return 0;
            var existing = inv.GetItemAt(x, y);
            // The item's own cell and cells holding incompatible items give no room.
            if (existing == item || existing != null && !CoinCompatible(item, existing)) return 0;
            return Math.Max(0, CoinRules.Cap(purse) - (existing != null ? existing.m_stack : 0));
        }

        internal static int PutCoins(Inventory inv, ItemDrop.ItemData item, int amount, int x, int y, int rows)
        {
            var existing = inv.GetItemAt(x, y);
            var purse = Banded(inv) && x == SlotRules.CellX(PurseCell) && y == SlotRules.CellY(PurseCell, _bagRows);
            // The count is the smaller of what CoinRules.Move allows and the cell's room; a full
            // cell moves nothing.
            var count = Math.Min(CoinRules.Move(amount, item.m_stack, existing != null ? existing.m_stack : 0, purse), CoinCellRoom(inv, item, x, y, rows));
            if (count <= 0) return 0;
            // An optional merge hook can forbid merging either stack.
            var canMerge = PlayerInventoryPersistence.CanMergeItemData;
            var itemMerges = canMerge == null || canMerge(item);
            var existingMerges = existing == null || canMerge == null || canMerge(existing);
            if (!InventoryStackRules.CanMove(itemMerges, existingMerges, existing != null, item.m_stack, count)) return 0;
            // An empty cell gets a clone holding the count, marked PURSE or "@bag" in the band so
            // the planner leaves it there.
            if (existing == null)
            {
                existing = item.Clone();
                existing.m_stack = count;
                existing.m_gridPos = new Vector2i(x, y);
                if (Banded(inv)) SetMark(existing, purse ? "PURSE" : "@bag");
                inv.GetAllItems().Add(existing);
            }
            else
            {
                existing.m_stack += count;
                InventoryStackRules.PreserveCheatFlag(existing, item);
            }
            // The moved count is taken from the source stack, which the caller may drop or remove.
            item.m_stack -= count;
            return count;
        }

        internal static long CoinCapacity(Inventory inv, ItemDrop.ItemData item, int rows)
        {
            // Capacity starts with the purse room.
            long room = CoinRoom(inv, item, out _);
            for (var y = 0; y < rows; y++)
                for (var x = 0; x < inv.GetWidth(); x++)
                {
                    var existing = inv.GetItemAt(x, y);
                    // Each empty cell adds 999 and each compatible stack adds 999 minus its count;
                    // a cell holding 400 coins adds 599.
                    if (existing == null) room += 999;
                    else if (existing != item && CoinCompatible(item, existing)) room += Math.Max(0, 999 - existing.m_stack);
                }
            return room;
        }

        // Fills the purse first, then stacks already in the bag, then empty cells, starting with the second row.
        internal static int AddCoins(Inventory inv, ItemDrop.ItemData item, int amount, int rows, bool purseFirst = true)
        {
            // wanted is capped at the stack, so asking for more than the item holds only moves
            // what it has.
            var left = Math.Min(amount, item.m_stack);
            var wanted = left;
            if (purseFirst && CoinRoom(inv, item, out var purse) > 0) left -= PutCoins(inv, item, left, purse.x, purse.y, rows);
            // Pass 0 only visits occupied cells (tops up stacks), pass 1 only empty ones.
            for (var pass = 0; pass < 2 && left > 0; pass++)
                for (var step = 0; step < rows && left > 0; step++)
                    for (var x = 0; x < inv.GetWidth() && left > 0; x++)
                    {
                        // Rows go 1, 2, ... and wrap to 0 last; with 4 rows the order is 1, 2, 3,
                        // 0.
                        var y = (step + 1) % rows;
                        if ((inv.GetItemAt(x, y) != null) == (pass == 0)) left -= PutCoins(inv, item, left, x, y, rows);
                    }
            return wanted - left;
        }

        internal static int MoveCoins(Inventory inv, ItemDrop.ItemData item, int amount, int x, int y, int rows, bool spill)
        {
            var wanted = Math.Min(amount, item.m_stack);
            var moved = PutCoins(inv, item, wanted, x, y, rows);
            // When spilling, coins the target cell could not take go through AddCoins without the
            // purse.
            if (spill && moved > 0 && moved < wanted) moved += AddCoins(inv, item, wanted - moved, rows, false);
            return moved;
        }

        internal static int CoinRoom(Inventory inv, ItemDrop.ItemData item, out Vector2i cell)
        {
            cell = new Vector2i(-1, -1);
            if (!Banded(inv) || !IsCoin(item)) return 0;
            // Coins that may not leave their current cell get no purse room.
            if (!SlotDragRules.SourceAllowed(inv.ContainsItem(item), item.m_gridPos.x, item.m_gridPos.y, true, false)) return 0;
            var purse = Purse(inv);
            // With no purse yet, a free pocket cell gives 9999 room.
            if (purse == null) return PocketCell(inv, item, out cell) ? 9999 : 0;
            if (!CoinCompatible(item, purse)) return 0;
            cell = purse.m_gridPos;
            // With an existing compatible purse, the room is 9999 minus its stack; an incompatible
            // purse gives none.
            return Math.Max(0, 9999 - purse.m_stack);
        }

        private static class PocketPatches
        {
            // Taking everything from a container sends its keys to the key ring first.
            [HarmonyPatch(typeof(Inventory), "MoveAll")]
            [HarmonyPrefix]
            private static void KeysToRing(Inventory __instance, Inventory fromInventory, bool __runOriginal = true)
            {
                if (!__runOriginal) return;
                var p = Player.m_localPlayer;
                if (p == null || __instance != p.GetInventory() || fromInventory == null || !Banded(__instance)) return;
                // A copy of the list is iterated because RemoveItem changes it; only keys the band
                // accepts are removed.
                foreach (var item in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
                    if (IsKey(item) && __instance.AddItem(item)) fromInventory.RemoveItem(item);
            }

            [HarmonyPatch(typeof(Humanoid), "Pickup")]
            [HarmonyPrefix]
            private static void CoinPickupStarting(Humanoid __instance, out Inventory __state)
            {
                // The previous value is kept so nested pickups restore it.
                __state = _coinPickupInventory;
                _coinPickupInventory = __instance.GetInventory();
            }

            [HarmonyPatch(typeof(Humanoid), "Pickup")]
            [HarmonyFinalizer]
            private static void CoinPickupFinished(Inventory __state) { _coinPickupInventory = __state; }

            // A dropped purse leaves the world as ordinary stacks.
            [HarmonyPatch(typeof(ItemDrop), "DropItem")]
            [HarmonyPrefix]
            private static void CoinDropping(ItemDrop.ItemData item, ref int amount, out int __state)
            {
                __state = 0;
                // Only coins are split.
                if (!IsCoin(item)) return;
                // An amount of zero or less means the whole stack; for example, 2500 coins drop
                // 999 here and leave 1501 for the postfix.
                var total = amount > 0 ? amount : item.m_stack;
                amount = Math.Min(total, 999);
                __state = total - amount;
            }

            [HarmonyPatch(typeof(ItemDrop), "DropItem")]
            [HarmonyPostfix]
            private static void CoinDropped(ItemDrop.ItemData item, Vector3 position, Quaternion rotation, int __state)
            {
                // The remainder drops in parts of at most 999; 1501 becomes 999 and 502.
                while (__state > 0)
                {
                    var part = Math.Min(__state, 999);
                    ItemDrop.DropItem(item, part, position, rotation);
                    __state -= part;
                }
            }

            [HarmonyPatch(typeof(Slots), "CanPlace")]
            [HarmonyPrefix]
            private static bool CoinPlacement(Inventory to, ItemDrop.ItemData item, int amount, Vector2i pos, ref bool __result, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (!IsCoin(item)) return true;
                var existing = to.GetItemAt(pos.x, pos.y);
                // Coins onto a non-coin go to the normal checks only for stacks up to 999; larger
                // ones are refused.
                if (existing != null && !IsCoin(existing))
                {
                    if (item.m_stack <= 999) return true;
                    __result = false;
                    return false;
                }
                var purse = Banded(to) && pos.x == SlotRules.CellX(PurseCell) && pos.y == SlotRules.CellY(PurseCell, _bagRows);
                // Coins may go into placeable rows or the purse cell, onto their own cell, an
                // empty cell, or a compatible stack below its cap.
                __result = amount > 0 && amount <= item.m_stack && pos.x >= 0 && pos.x < to.GetWidth() && pos.y >= 0
                    && (pos.y < InventoryActions.PlaceRows(to) || purse)
                    && (existing == item || existing == null || CoinCompatible(item, existing) && existing.m_stack < CoinRules.Cap(purse));
                return false;
            }

            [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(GameObject), typeof(int) })]
            [HarmonyPrefix]
            [HarmonyPriority(-1)]
            private static bool CoinPrefabAdding(Inventory __instance, GameObject prefab, int amount, ref bool __result, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                // A prefab without ItemDrop gives null data, which IsCoin rejects.
                var data = prefab.GetComponent<ItemDrop>()?.m_itemData;
                if (!IsCoin(data)) return true;
                var coins = data.Clone();
                coins.m_dropPrefab = prefab;
                coins.m_stack = amount;
                // The added coins carry the current world level.
                coins.m_worldLevel = (byte)Game.m_worldLevel;
                // Prefab adds are all-or-nothing: short capacity refuses before anything moves.
                if (amount <= 0 || CoinCapacity(__instance, coins, InventoryActions.PlaceRows(__instance)) < amount)
                {
                    __result = false;
                    return false;
                }
                // The rest goes through CoinAdding with __runOriginal true.
                return CoinAdding(__instance, coins, ref __result, true);
            }

            [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) })]
            [HarmonyPrefix]
            [HarmonyPriority(-1)]
            private static bool CoinCreating(Inventory __instance, string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool cheated, bool pickedUp, bool dropIfFullInv, ref ItemDrop.ItemData __result, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                // Only the name "Coins" is handled; everything else goes to the game.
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
                // A requested position is honoured only when it lies inside the inventory.
                var placed = position.x >= 0 && position.y >= 0 && position.x < __instance.GetWidth() && position.y < __instance.GetHeight();
                var rows = InventoryActions.PlaceRows(__instance);
                long room = CoinCapacity(__instance, item, rows);
                // A placed add only counts the room of that one cell.
                if (placed) room = CoinCellRoom(__instance, item, position.x, position.y, rows);
                var p = Player.m_localPlayer;
                // Short room refuses unless drop-if-full is on and a player exists to drop beside.
                if (room < stack && (!dropIfFullInv || p == null)) return false;
                var added = placed ? PutCoins(__instance, item, stack, position.x, position.y, rows) : AddCoins(__instance, item, stack, rows, true);
                // Whatever did not fit drops above the player in parts of at most 999.
                while (item.m_stack > 0)
                {
                    var part = Math.Min(999, item.m_stack);
                    ItemDrop.DropItem(item, part, p.transform.position + Vector3.up, Quaternion.identity);
                    item.m_stack -= part;
                }
                // The result is the first compatible stack held, or the loose item when nothing
                // was added.
                __result = added > 0 ? __instance.GetAllItems().Find(held => CoinCompatible(item, held)) : item;
                if (added > 0) __instance.Changed(false, false);
                return false;
            }

            [HarmonyPatch(typeof(Inventory), "CanAddItem", new[] { typeof(ItemDrop.ItemData), typeof(int) })]
            [HarmonyPostfix]
            private static void CoinCapacityCheck(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
            {
                // Runs after the CanAddItem prefix and overrides its result for coins; a stack
                // argument of zero or less means the whole stack.
                if (IsCoin(item)) __result = CoinCapacity(__instance, item, InventoryActions.PlaceRows(__instance)) >= (stack > 0 ? stack : item.m_stack);
            }

            [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) })]
            [HarmonyPrefix]
            [HarmonyPriority(-1)]
            private static bool CoinAdding(Inventory __instance, ItemDrop.ItemData item, ref bool __result, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (!IsCoin(item)) return true;
                // Coins already in this inventory are refused.
                if (__instance.ContainsItem(item)) { __result = false; return false; }
                var amount = item.m_stack;
                // A pickup must fit whole; other adds may add part.
                if (__instance == _coinPickupInventory && CoinCapacity(__instance, item, InventoryActions.PlaceRows(__instance)) < amount)
                {
                    __result = false;
                    return false;
                }
                var added = AddCoins(__instance, item, amount, InventoryActions.PlaceRows(__instance), true);
                // Success needs every coin added; a partial add still notifies the inventory.
                __result = added == amount;
                if (added > 0) __instance.Changed(false, false);
                return false;
            }

            [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
            [HarmonyPrefix]
            [HarmonyPriority(-1)]
            private static bool CoinAddingAt(Inventory __instance, ItemDrop.ItemData item, Vector2i pos, ref bool __result, bool __runOriginal = true)
                => __runOriginal && CoinPositioned(__instance, item, item.m_stack, pos.x, pos.y, ref __result, true);

            [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
            [HarmonyPrefix]
            [HarmonyPriority(-1)]
            private static bool CoinPositioned(Inventory __instance, ItemDrop.ItemData item, int amount, int x, int y, ref bool __result, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (!IsCoin(item)) return true;
                var wanted = Math.Min(amount, item.m_stack);
                // Spill to other cells is off for grants and chest-share insertions.
                var moved = MoveCoins(__instance, item, amount, x, y, InventoryActions.PlaceRows(__instance), !_granting && !ChestShare.InsertingSafely);
                __result = moved > 0 && moved == wanted;
                if (moved > 0) __instance.Changed(false, false);
                return false;
            }

            [HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeight")]
            [HarmonyPostfix]
            private static void CoinWeight(ItemDrop.ItemData __instance, ref float __result)
            {
                // CoinRules.Weight adjusts the weight according to whether the coins are in the
                // purse.
                __result = CoinRules.Weight(__result, InPurse(__instance));
            }

            [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.High)]
            private static void TakingCoins(Inventory __instance, ItemDrop.ItemData item, ref int x, ref int y)
            {
                // Selections, grants, chest-share insertions and items already here keep their
                // requested cell.
                if (_selecting || _granting || ChestShare.InsertingSafely || __instance.ContainsItem(item)) return;
                if (CoinRoom(__instance, item, out var cell) > 0)
                {
                    x = cell.x;
                    y = cell.y;
                }
            }

            [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
            [HarmonyFinalizer]
            private static void CoinsTaken(Inventory __instance)
            {
                // The finalizer runs after every positioned add, so a coin purse is re-marked
                // PURSE and a replan is queued even on failure.
                if (!Banded(__instance)) return;
                var purse = Purse(__instance);
                if (purse != null && IsCoin(purse)) SetMark(purse, "PURSE");
                _dirty = true;
            }

            [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) })]
            [HarmonyPrefix]
            private static void Adding(ItemDrop.ItemData item, out ItemDrop.ItemData __state)
            {
                __state = _incoming;
                // The incoming item is saved and restored by the finalizer, so nested adds each
                // see their own item.
                _incoming = item;
            }

            [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) })]
            [HarmonyFinalizer]
            private static void Added(Inventory __instance, ItemDrop.ItemData item, ItemDrop.ItemData __state)
            {
                _incoming = __state;
                if (!Banded(__instance) || !__instance.ContainsItem(item)) return;
                // A key added below the bag is put on the key ring.
                if (IsKey(item) && item.m_gridPos.y >= _bagRows) SetMark(item, "KEY RING");
                _dirty = true;
                EnsureStorage(__instance);
            }

            [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) })]
            [HarmonyPrefix]
            private static void Creating(string name, out ItemDrop.ItemData __state)
            {
                __state = _incoming;
                var prefab = ObjectDB.instance?.GetItemPrefab(name);
                // Adds by name expose the prefab's template item, so FindFreeStackItem can
                // recognise coins.
                _incoming = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
            }

            [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) })]
            [HarmonyFinalizer]
            private static void Created(ItemDrop.ItemData __state) { _incoming = __state; }

            [HarmonyPatch(typeof(Inventory), "FindFreeStackItem")]
            [HarmonyPostfix]
            private static void CoinStack(Inventory __instance, string name, int quality, float worldLevel, ref ItemDrop.ItemData __result)
            {
                if (!Banded(__instance)) return;
                var purse = Purse(__instance);
                // CoinStack decides from whether the incoming item is coins, whether a matching
                // purse exists and whether it has room below 9999.
                var choice = SlotRules.CoinStack(_incoming != null && IsCoin(_incoming), purse != null,
                    purse != null && purse.m_shared.m_name == name && purse.m_quality == quality && purse.m_worldLevel == worldLevel && CoinCompatible(_incoming, purse),
                    purse != null && purse.m_stack < 9999);
                // A negative choice forces a new stack; a positive one uses the purse; zero keeps
                // the game's choice.
                if (choice < 0)
                {
                    __result = null;
                    return;
                }
                if (choice > 0) __result = purse;
            }
        }
    }
}
