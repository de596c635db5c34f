using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using CyriBex.Core;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Inventory
{
    /// <summary>The portal's check for which items it may carry. The game's own global key still answers yes;
    /// the setting adds to it.</summary>
    public static class PortalItems
    {
        private static Setting<bool> _all;

        /// <summary>
        /// False before Init and after the ledger cleanup has run.
        /// </summary>
        public static bool On { get { return _all != null && _all.Value; } }

        public static void Init(SettingsPage page)
        {
            _all = page.Toggle("portal_all_items", "Portals take all items", false, SettingPolicy.SharedBySpace, true);
            Harmony h = new Harmony("miteren.cyribex.inventory.portalitems");
            h.PatchAll(typeof(Sites));
            LedgerTrack.Patch(h, "inventory portal items");
            // The same delegate instance is kept so the cleanup can tell whether the hook is still
            // this one.
            System.Func<bool> teleport = () => On;
            ItemTips.AllItemsTeleport = teleport;
            Ledger.Add("inventory portal items state", () =>
            {
                // If something else has replaced the hook since, it is left in place.
                if (ItemTips.AllItemsTeleport == teleport) ItemTips.AllItemsTeleport = null;
                _all = null;
            });
        }

        /// <summary>Stands in for the game's global key read; asked anew each time, so nothing goes stale.</summary>
        public static bool KeySet(ZoneSystem zone, GlobalKeys key)
        {
            // A missing ZoneSystem counts as the key not set. The setting only adds to the
            // teleport-all key; every other key passes through unchanged.
            return PortalItemRules.KeySet(zone != null && zone.GetGlobalKey(key), key == GlobalKeys.TeleportAll, On);
        }

        internal static MethodInfo GameKey { get { return AccessTools.Method(typeof(ZoneSystem), "GetGlobalKey", new[] { typeof(GlobalKeys) }); } }

        /// <summary>The same swap at every site, so all three say the same thing. Each site reads the key once.</summary>
        private static IEnumerable<CodeInstruction> Ask(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo game = GameKey;
            int replaced = 0;
            foreach (CodeInstruction c in instructions)
            {
                if (c.Calls(game))
                {
                    // A static call fits the stack the instance call used: the ZoneSystem becomes
                    // KeySet's first argument and the key its second.
                    c.opcode = OpCodes.Call;
                    c.operand = AccessTools.Method(typeof(PortalItems), "KeySet");
                    replaced++;
                }
                yield return c;
            }
            // Thrown once every instruction has been yielded. Zero reads or several make the patch
            // fail instead of leaving one site with a different answer.
            if (replaced != 1)
                throw new System.InvalidOperationException("Portal items: expected one global key read, found " + replaced);
        }

        private static class Sites
        {
            [HarmonyPatch(typeof(global::Inventory), "IsTeleportable")]
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Portal(IEnumerable<CodeInstruction> instructions) { return Ask(instructions); }

            [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Mark(IEnumerable<CodeInstruction> instructions) { return Ask(instructions); }

            /// <summary>The item tooltip's sentence on whether the item can pass a portal.</summary>
            [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
                          new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Tip(IEnumerable<CodeInstruction> instructions) { return Ask(instructions); }
        }
    }
}
