/*
 * Harmony patches that let each of the eight top-row hotbar columns stand in for a reserved item
 * from BarHold when that grid cell is empty. A key press, the game's bound-item list, the hotbar
 * icons and the player's grid all consult BarHold for the column in question. A real item in the
 * cell always wins over the reserved one. Press uses the held item only while it is still in the
 * inventory. Bound adds items only for inventories Slots.Banded accepts. Icons and Grid draw the
 * reserved items faded.
 */
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory
{
    internal static class BarHoldPatches
    {
        [HarmonyPatch(typeof(Player), nameof(Player.UseHotbarItem))]
        [HarmonyPrefix]
        private static bool Press(Player __instance, int index, bool __runOriginal = true)
        {
            // When an earlier prefix has already cancelled the original, returning false keeps it
            // cancelled instead of running the game's hotbar use again.
            if (!__runOriginal)
            {
                return false;
            }
            // Hotbar indices start at 1, so index 1 maps to column 0, and index 9 gives column 8,
            // which falls outside 0–7 and goes to the game.
            int x = index - 1;
            var inv = __instance.GetInventory();
            // An occupied cell, or a column outside the bar, is left to the game's own handling.
            if (x < 0 || x > 7 || inv.GetItemAt(x, 0) != null)
            {
                return true;
            }
            var held = BarHold.Hold[x];
            // The stored reference can outlive the item, so an item that has left the inventory
            // falls back to the game's normal behaviour.
            if (held == null || !inv.ContainsItem(held))
            {
                return true;
            }
            __instance.UseItem(inv, held, false);
            Slots.Run();
            // Returning false skips the original, which would find nothing in the empty cell.
            return false;
        }

        [HarmonyPatch(typeof(global::Inventory), nameof(global::Inventory.GetBoundItems))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Bound(global::Inventory __instance, List<ItemDrop.ItemData> bound)
        {
            // Only inventories that Slots.Banded accepts get the extra entries.
            if (!Slots.Banded(__instance))
            {
                return;
            }
            for (int x = 0; x < 8; x++)
            {
                var item = BarHold.Shown(x);
                if (item == null)
                {
                    continue;
                }
                bool taken = false;
                // Looks for a real bound item already at column x of row 0, so a cell never ends
                // up with two entries.
                for (int i = 0; i < bound.Count; i++)
                {
                    if (bound[i] != null && bound[i].m_gridPos.y == 0 && bound[i].m_gridPos.x == x)
                    {
                        taken = true;
                        break;
                    }
                }
                if (!taken)
                {
                    // Because this postfix runs last, entries added by other postfixes are already
                    // in the list when the check above runs.
                    bound.Add(item);
                }
            }
        }

        [HarmonyPatch(typeof(HotkeyBar), nameof(HotkeyBar.UpdateIcons))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Icons(HotkeyBar __instance, Player player)
        {
            var elements = __instance.m_elements;
            foreach (var item in __instance.m_items)
            {
                int x = item.m_gridPos.x;
                // Skips items outside the eight bar columns of row 0, and columns with no UI
                // element, so elements[x] stays in range.
                if (item.m_gridPos.y != 0 || x < 0 || x >= 8 || x >= elements.Count)
                {
                    continue;
                }
                var held = ReferenceEquals(item, BarHold.View[x]) ? BarHold.Hold[x] : null;
                elements[x].m_icon.color = new Color(1f, 1f, 1f, BarHold.IconAlpha(held != null));
                if (held != null)
                {
                    elements[x].m_equiped.SetActive(HandEquipment.Current.Read(player, held).Equipped);
                    elements[x].m_queued.SetActive(player.IsEquipActionQueued(held));
                }
            }
        }

        // Hover text and faint icon for the empty bar cells of the player's grid.
        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
        [HarmonyPostfix]
        private static void Grid(InventoryGrid __instance)
        {
            var gui = InventoryGui.instance;
            // Acts only on the player's own grid in the inventory screen, and only when that grid
            // has elements and a width.
            if (gui == null || !ReferenceEquals(__instance, gui.m_playerGrid) ||
                __instance.m_elements == null || __instance.m_width <= 0)
            {
                return;
            }
            // The loop treats element index x as column x of row 0, so it stops at both the grid
            // width and eight columns.
            for (int x = 0; x < 8 && x < __instance.m_width; x++)
            {
                if (x >= __instance.m_elements.Count)
                {
                    break;
                }
                var element = __instance.m_elements[x];
                // Occupied cells show their own item, so only empty cells get the reserved hint.
                if (element == null || element.m_used)
                {
                    continue;
                }
                var held = BarHold.Reserved(x, 0);
                // The tooltip is rebound only while it is the one currently showing; held may be
                // null here.
                if (UITooltip.m_current == element.m_tooltip)
                {
                    ItemTips.Bind(element.m_tooltip, held);
                }
                if (held == null || element.m_icon == null)
                {
                    continue;
                }
                element.m_icon.enabled = true;
                element.m_icon.sprite = ItemIcons.Get(held);
                // An alpha of 0.45 keeps the hint visibly fainter than a real item drawn at full
                // opacity.
                element.m_icon.color = new Color(1f, 1f, 1f, 0.45f);
            }
        }
    }
}
