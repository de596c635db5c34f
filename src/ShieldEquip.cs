/*
 * Equips a shield from the local player's inventory after a one-handed weapon is equipped with the
 * left hand empty, unless the player has just taken a shield off for that weapon. Harmony prefix
 * and postfix pairs count nested EquipItem, HideHandItems, ShowHandItems and EquipInventoryItems
 * calls. Raised runs after the outermost successful equip and Removed after each unequip. Both
 * ignore hand changes made inside those game routines.
 */
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory
{
    public static class ShieldEquip
    {
        /// <summary>
        /// The shield equipped last, which PickOwnShield prefers.
        /// </summary>
        private static ItemDrop.ItemData _last;
        /// <summary>
        /// The right-hand weapon for which the player removed a shield. No shield is offered again
        /// while that weapon is held.
        /// </summary>
        private static ItemDrop.ItemData _refused;
        /// <summary>
        /// Nesting depths. Each prefix saves the old value and its postfix restores it.
        /// </summary>
        private static int _equipDepth, _hideDepth, _showDepth, _loadDepth;

        public static void Init()
        {
            Harmony harmony = new Harmony("miteren.cyribex.inventory.shield");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "inventory shield equip");
            Ledger.Add("inventory shield equip state", () =>
            {
                _last = null;
                _refused = null;
                _equipDepth = _hideDepth = _showDepth = _loadDepth = 0;
            });
        }

        private static bool Shield(ItemDrop.ItemData item) =>
            item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;

        private static bool OneHanded(ItemDrop.ItemData item) =>
            item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon;

        private static void Raised(Player player, ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return;
            if (Shield(item)) _last = item;
            // A refusal lasts only while the same weapon stays in the right hand.
            if (_refused != null && player.m_rightItem != _refused) _refused = null;
            // ShieldEquipRules weighs the setting, whether the item is one-handed, an empty left
            // hand, swimming, attacks and dodges, the refusal, and whether hands are being shown
            // or items loaded.
            if (!ShieldEquipRules.Offer(AutoEquip.On, OneHanded(item), player.m_leftItem == null,
                player.IsSwimming(), ShieldEquipRules.Forbidden(player.InAttack(), player.InDodge(), player.IsSwimming() && !player.IsOnGround()),
                ShieldEquipRules.Refuse(_refused != null, _refused == item), _showDepth > 0 || _loadDepth > 0))
                return;
            ItemDrop.ItemData shield = PickOwnShield(player);
            if (shield == null) return;
            _last = shield;
            // This nested equip sees a depth of 1 in its prefix, so its postfix does not call
            // Raised again.
            player.EquipItem(shield);
        }

        private static ItemDrop.ItemData PickOwnShield(Player player)
        {
            global::Inventory inv = player.GetInventory();
            if (inv == null) return null;
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            List<ItemDrop.ItemData> shields = new List<ItemDrop.ItemData>(4);
            List<ShieldEquipRules.Option> options = new List<ShieldEquipRules.Option>(4);
            foreach (ItemDrop.ItemData d in all)
            {
                if (!Shield(d) || !inv.ContainsItem(d)) continue;
                // Cells 0 to 7 of the top row map to 1 to 8, so a shield at (2, 0) gets 3 and a
                // shield anywhere else gets 0.
                int row1 = d.m_gridPos.y == 0 && d.m_gridPos.x >= 0 && d.m_gridPos.x < 8 ? d.m_gridPos.x + 1 : 0;
                // A shield counts as broken only if it uses durability and has none left.
                bool broken = d.m_shared.m_useDurability && d.m_durability <= 0;
                shields.Add(d);
                options.Add(new ShieldEquipRules.Option(row1, d.GetBaseBlockPower(), broken, d == _last));
            }
            int best = ShieldEquipRules.Choose(options);
            // Choose returns an index into options, which lines up with shields, or a negative
            // value for none.
            return best < 0 ? null : shields[best];
        }

        private static void Removed(Player player, ItemDrop.ItemData item)
        {
            // Unequips made while hiding hands, equipping or loading do not count as the player's
            // choice.
            if (_hideDepth > 0 || _equipDepth > 0 || _loadDepth > 0 || item == null) return;
            // Removing the refused weapon itself ends the refusal.
            if (item == _refused) { _refused = null; return; }
            // NoteRemoval is told whether the removed item is a shield and whether the right hand
            // holds a one-handed weapon. When it returns true, that weapon becomes refused.
            if (ShieldEquipRules.NoteRemoval(Shield(item), OneHanded(player.m_rightItem), false, false))
                _refused = player.m_rightItem;
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(Humanoid), "EquipItem")]
            [HarmonyPrefix]
            private static void EquipEnter(out int __state) { __state = _equipDepth; _equipDepth++; }

            [HarmonyPatch(typeof(Humanoid), "EquipItem")]
            [HarmonyPostfix]
            private static void EquipLeave(Humanoid __instance, ItemDrop.ItemData item, bool __result, int __state)
            {
                try
                {
                    // Only the outermost successful equip acts. The finally block restores the
                    // depth even if Raised throws.
                    if (__state != 0 || !__result) return;
                    Player player = __instance as Player;
                    if (player != null && player == Player.m_localPlayer) Raised(player, item);
                }
                finally { _equipDepth = __state; }
            }

            [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
            [HarmonyPostfix]
            private static void Unequipped(Humanoid __instance, ItemDrop.ItemData item)
            {
                Player player = __instance as Player;
                if (player != null && player == Player.m_localPlayer) Removed(player, item);
            }

            [HarmonyPatch(typeof(Humanoid), "HideHandItems")]
            [HarmonyPrefix]
            private static void HideEnter(out int __state) { __state = _hideDepth; _hideDepth++; }

            [HarmonyPatch(typeof(Humanoid), "HideHandItems")]
            [HarmonyPostfix]
            private static void HideLeave(int __state) { _hideDepth = __state; }

            [HarmonyPatch(typeof(Humanoid), "ShowHandItems")]
            [HarmonyPrefix]
            private static void ShowEnter(out int __state) { __state = _showDepth; _showDepth++; }

            [HarmonyPatch(typeof(Humanoid), "ShowHandItems")]
            [HarmonyPostfix]
            private static void ShowLeave(int __state) { _showDepth = __state; }

            [HarmonyPatch(typeof(Player), "EquipInventoryItems")]
            [HarmonyPrefix]
            private static void LoadEnter(out int __state) { __state = _loadDepth; _loadDepth++; }

            [HarmonyPatch(typeof(Player), "EquipInventoryItems")]
            [HarmonyPostfix]
            private static void LoadLeave(int __state) { _loadDepth = __state; }
        }
    }
}
