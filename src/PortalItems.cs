/*
 * Lets portals, the inventory grid and item tooltips treat every item as teleportable while a
 * host-synced setting is on. Three game methods are rewritten so that their single global-key read
 * goes through KeySet, which adds the teleport-all case. A tooltip hook reads the same setting.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory
{
    public static class PortalItems
    {
        private static Setting<bool> _all;
        public static bool On => _all != null && _all.Value;

        public static void Init(SettingsPage page)
        {
            _all = page.Toggle("portal_all_items", "Portals take all items", false, SettingPolicy.HostSync, true);
            Harmony harmony = new Harmony("miteren.cyribex.inventory.portalitems");
            LedgerTrack.Patch(harmony, "inventory portal items");
            harmony.PatchAll(typeof(Sites));
            Func<bool> teleport = () => On;
            ItemTips.AllItemsTeleport = teleport;
            Ledger.Add("inventory portal items state", () =>
            {
                // Clears the tooltip hook only if it is still this delegate, so a hook set by
                // other code is left alone.
                if (ItemTips.AllItemsTeleport == teleport) ItemTips.AllItemsTeleport = null;
                _all = null;
            });
        }

        /// <summary>
        /// Takes the same stack as the game's instance call, first the zone and then the key, so
        /// the transpiler can swap the call without changing the stack. A null zone counts as the
        /// game saying no.
        /// </summary>
        public static bool KeySet(ZoneSystem zone, GlobalKeys key) =>
            PortalItemRules.KeySet(zone != null && zone.GetGlobalKey(key), key == GlobalKeys.TeleportAll, On);

        internal static System.Reflection.MethodInfo GameKey => AccessTools.Method(typeof(ZoneSystem), "GetGlobalKey", new[] { typeof(GlobalKeys) }, null);

        private static IEnumerable<CodeInstruction> Ask(IEnumerable<CodeInstruction> instructions)
        {
            System.Reflection.MethodInfo game = GameKey;
            int replaced = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(game))
                {
                    // A plain call fits here because KeySet is static.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(PortalItems), "KeySet");
                    replaced++;
                }
                yield return instruction;
            }
            // This check runs only after every instruction has been yielded. Any count other than
            // one makes the patch fail, rather than leaving a read unchanged or changing several.
            if (replaced != 1)
                throw new InvalidOperationException("Portal items: expected one global key read, found " + replaced);
        }

        private static class Sites
        {
            [HarmonyPatch(typeof(global::Inventory), nameof(global::Inventory.IsTeleportable))]
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Portal(IEnumerable<CodeInstruction> instructions) => Ask(instructions);

            [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Mark(IEnumerable<CodeInstruction> instructions) => Ask(instructions);

            [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Tip(IEnumerable<CodeInstruction> instructions) => Ask(instructions);
        }
    }
}
