/*
 * Answers key ring and pocket questions for the band: which items are on the ring, how tall the
 * band must be, which cell a coin or key would take, and whether it has room. It also carries out
 * ring clicks: opening the panel, dropping a key onto it, releasing a key to the bag, and picking
 * one up. PocketCell is the shared search the other methods use.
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
        internal static List<ItemDrop.ItemData> RingItems()
        {
            var ring = new List<ItemDrop.ItemData>();
            var p = Player.m_localPlayer;
            if (p == null || !Banded(p.GetInventory())) return ring;
            foreach (var item in p.GetInventory().GetAllItems())
                if (SlotRules.RingMark(Mark(item)) && IsKey(item)) ring.Add(item);
            return ring;
        }

        // The band is as tall as the key ring needs, and never cuts off a row that holds an item.
        internal static void EnsureStorage(Inventory inv)
        {
            if (!Banded(inv)) return;
            var keys = 0;
            foreach (var item in inv.GetAllItems())
                if (IsKey(item)) keys++;
            // Room for every key plus one is kept, capped at 255 rows in total.
            inv.m_height = Math.Max(inv.m_height, Math.Min(255, _bagRows + SlotRules.StorageRows(keys + 1)));
            // Any item row below that still extends the height.
            foreach (var item in inv.GetAllItems())
                inv.m_height = Math.Max(inv.m_height, item.m_gridPos.y + 1);
            GridSize.RememberDropBounds(inv);
        }

        private static bool PocketCell(Inventory inv, ItemDrop.ItemData item, out Vector2i cell)
        {
            cell = new Vector2i(-1, -1);
            if (!Banded(inv) || item == null) return false;
            // Items that may not leave their cell have no pocket cell.
            if (!SlotDragRules.SourceAllowed(inv.ContainsItem(item), item.m_gridPos.x, item.m_gridPos.y, true, false)) return false;
            var coin = IsCoin(item);
            var key = !coin && IsKey(item);
            // SlotRules.PocketCell searches up to (255 - bagRows) * 8 cells for the first free one
            // for a coin or key.
            var index = SlotRules.PocketCell(coin, key, false, n => inv.GetItemAt(SlotRules.CellX(n), SlotRules.CellY(n, _bagRows)) != null, (255 - _bagRows) * 8);
            if (index < 0) return false;
            cell = new Vector2i(SlotRules.CellX(index), SlotRules.CellY(index, _bagRows));
            return true;
        }

        public static int KeyPocketCapacity(Inventory inv, ItemDrop.ItemData item)
        {
            if (!Banded(inv) || !IsKey(item) || !PocketCell(inv, item, out _)) return 0;
            // A key with a free pocket cell can take a full stack.
            return item.m_shared.m_maxStackSize;
        }

        internal static void PlaceKeyGrant(Inventory inv, ItemDrop.ItemData item, int amount, Action<int> landed)
        {
            if (!IsKey(item) || !PocketCell(inv, item, out var cell)) return;
            // A marked clone of at most one stack is added at the pocket cell, and ChestProgress
            // reports how many landed.
            var probe = item.Clone();
            var count = Math.Min(amount, item.m_shared.m_maxStackSize);
            probe.m_stack = count;
            SetMark(probe, "KEY RING");
            // The height is raised first so the pocket cell exists.
            inv.m_height = Math.Max(inv.m_height, cell.y + 1);
            ChestProgress.Run(count, () => probe.m_stack, () => inv.AddItem(probe, count, cell.x, cell.y, false), landed, true);
        }

        internal static bool PreferredCell(Inventory inv, out Vector2i cell)
        {
            cell = new Vector2i(-1, -1);
            // During selections and grants no pocket is preferred.
            if (_selecting || _granting || !PocketCell(inv, _incoming, out cell)) return false;
            inv.m_height = Math.Max(inv.m_height, cell.y + 1);
            return true;
        }

        internal static bool PocketRoom(Inventory inv, ItemDrop.ItemData item)
        {
            if (!Banded(inv) || item == null) return false;
            var purse = Purse(inv);
            // A compatible purse needs room for the whole stack.
            if (CoinCompatible(item, purse)) return item.m_stack <= 9999 - purse.m_stack;
            // Otherwise the stack must fit one cell's limit (9999 for coins) and a pocket cell
            // must be free.
            return item.m_stack <= (IsCoin(item) ? 9999 : item.m_shared.m_maxStackSize) && PocketCell(inv, item, out _);
        }

        // Opens the key ring, or drops a dragged key onto it.
        internal static bool RingPress()
        {
            var p = Player.m_localPlayer;
            var gui = InventoryGui.instance;
            if (p == null || gui == null) return false;
            // Drags from the action bar are refused for the ring.
            if (RefuseActionBarDrag(p, gui, null)) return false;
            if (gui.m_dragGo == null)
            {
                KeyRingPanel.Toggle();
                return true;
            }
            var drag = gui.m_dragItem;
            // Only a dragged key with a free pocket cell can drop; anything else cancels the drag.
            if (drag == null || !IsKey(drag) || !PocketCell(p.GetInventory(), drag, out var cell))
            {
                gui.SetupDragItem(null, null, 0);
                return false;
            }
            EnsureStorage(p.GetInventory());
            p.GetInventory().m_height = Math.Max(p.GetInventory().m_height, cell.y + 1);
            // The mark is set before the drop, so the planner treats the key as on the ring.
            SetMark(drag, "KEY RING");
            gui.OnSelectedItem(gui.m_playerGrid, null, cell, InventoryGrid.Modifier.Select);
            Run();
            return true;
        }

        internal static bool ReleaseKey(ItemDrop.ItemData item)
        {
            var p = Player.m_localPlayer;
            if (p == null || !p.GetInventory().ContainsItem(item) || !SlotRules.RingMark(Mark(item))) return false;
            var inv = p.GetInventory();
            // A released key goes to the first empty placeable cell, marked "@bag"; with no empty
            // cell it stays on the ring.
            if (!InventoryActionRules.FirstEmpty(inv.GetWidth(), Backpack.PlaceRows(inv), (x, y) => inv.GetItemAt(x, y) != null, out var column, out var row))
                return false;
            item.m_gridPos = new Vector2i(column, row);
            SetMark(item, "@bag");
            inv.Changed(false, false);
            return true;
        }

        internal static void PickKey(ItemDrop.ItemData item)
        {
            var p = Player.m_localPlayer;
            var gui = InventoryGui.instance;
            if (p == null || gui == null || !p.GetInventory().ContainsItem(item)) return;
            gui.SetupDragItem(item, p.GetInventory(), item.m_stack);
            // Recording the drag marks the key as coming from a slot.
            _slotDragItem = item;
        }
    }
}
