using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

/* Drop confirmation: with the guard on, a drag released outside the
   inventory grid, or a drop-style click, passes only while the drop key
   (Ctrl+Mouse0 by default) is held. An equipped item dragged out of the
   player's own inventory is cancelled by SlotDragRules. */
namespace CyriBex.Inventory {
    public static class DropGuard {
        private static Setting<bool> _enabled;
        /// <summary>
        /// The same id is registered with its default chord, shown on the page and checked by
        /// Keys.Held.
        /// </summary>
        private const string DropKey = "inventory.drop";

        public static bool Enabled {
            get { return _enabled != null && _enabled.Value; }
        }

        public static void Init(SettingsPage page) {
            _enabled = page.Toggle("drop_needs_ctrl", "Safe item move",
                false);
            Keys.Register(DropKey, "Ctrl+Mouse0", null);
            page.Key("drop_key", DropKey, "Drop key");
            var h = new Harmony("miteren.cyribex.inventory.dropguard");
            h.PatchAll(typeof(Patches));
            LedgerTrack.Patch(h, "inventory drop guard");
            // Teardown clears the setting, so Enabled reads false afterwards.
            Ledger.Add("inventory drop guard setting", () => { _enabled = null; });
        }

        private static class Patches {
            [HarmonyPatch(typeof(InventoryGui), "OnDropOutside"),
             HarmonyPrefix]
            private static bool Outside(InventoryGui __instance, bool __runOriginal) {
                if (!__runOriginal) return false;
                // An outside release reaches stock only when the equipped-item
                // rule and the guard both let it through; otherwise the drag
                // is cleared.
                bool modifier = Keys.Held(DropKey, true);
                var item = __instance.m_dragItem;
                var player = Player.m_localPlayer;
                // The equipped-item rule is checked first. The guard applies only to what that
                // rule lets through.
                if (!SlotDragRules.CancelEquippedOutside(player != null &&
                        __instance.m_dragInventory ==
                            player.GetInventory(),
                        item != null && item.m_equipped, modifier) &&
                    DropRules.Allowed(Enabled, item != null, modifier)) return true;
                __instance.SetupDragItem(null, null, 1);
                return false;
            }

            [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem"),
             HarmonyPrefix]
            private static bool Click(InventoryGui __instance,
                InventoryGrid.Modifier mod, bool __runOriginal) {
                if (!__runOriginal) return false;
                // An empty-handed click with the drop modifier, or a move
                // with no container open, counts as a drop.
                bool allowed = __instance.m_dragItem == null &&
                    (mod == InventoryGrid.Modifier.Drop ||
                     (mod == InventoryGrid.Modifier.Move &&
                      __instance.m_currentContainer == null));
                // Clicks that are not drops always pass, whatever the guard says.
                return DropRules.Allowed(Enabled, allowed, Keys.Held(DropKey, true));
            }
        }
    }
}
