/*
 * Runs when another plug-in owns the inventory screen (and no other slot system is present): the
 * pack rows and dedicated rows this plug-in added in earlier sessions are not drawn or kept by
 * it then, so on load the player's grid is grown back to hold every saved item, and nothing that
 * lay in those rows is cut off.
 */
using System;
using System.Linq;
using HarmonyLib;
using CyriBex.Core;

namespace CyriBex.Inventory
{
    internal static class ForeignPackRestore
    {
        internal static void Init()
        {
            var harmony = new Harmony(InventoryPlugin.Guid + ".packrestore");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "inventory pack restore");
        }

        /// <summary>The rows that hold every item, at least the grid's own height.</summary>
        internal static int Rows(global::Inventory inventory) =>
            Math.Max(inventory.GetHeight(), inventory.GetAllItems().Select(i => i.m_gridPos.y + 1).DefaultIfEmpty(0).Max());

        private static class Patches
        {
            [HarmonyPatch(typeof(Player), nameof(Player.Load)), HarmonyPostfix]
            private static void Loaded(Player __instance)
            {
                var inventory = __instance.GetInventory();
                int rows = Rows(inventory);
                if (rows > inventory.GetHeight()) inventory.SetHeight(rows);
            }
        }
    }
}
