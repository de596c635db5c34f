using System.Collections.Generic;
using CyriBex.Core;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Inventory
{
    /// <summary>Raises a shield from the pack when a one-handed weapon is equipped and the left hand is empty;
    /// nothing when the pack has none.</summary>
    public static class ShieldEquip
    {
        private static ItemDrop.ItemData _last;     // the shield the player last raised: the tie-break guest
        private static ItemDrop.ItemData _refused;  // the weapon left in the right hand after the player took the shield down

        public static void Init()
        {
            var h = new Harmony("miteren.cyribex.inventory.shield");
            h.PatchAll(typeof(Patches));
            LedgerTrack.Patch(h, "inventory shield equip");
            // The depth counters are reset too, so a stale bracket cannot block raises after a
            // reload.
            Ledger.Add("inventory shield equip state", () => { _last = null; _refused = null; _loadDepth = _showDepth = _hideDepth = _equipDepth = 0; });
        }

        // How deep the game currently is inside each of the patched calls; each prefix/postfix pair adds
        // exactly one level.
        private static int _equipDepth;
        private static int _hideDepth;
        private static int _showDepth;
        private static int _loadDepth;

        private static bool Shield(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
        }

        private static bool OneHanded(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon;
        }

        /// <summary>After an item is equipped: a shield is remembered, and a one-handed weapon with an empty left
        /// hand may bring a shield up, unless the player took the shield down from this very weapon.</summary>
        private static void Raised(Player player, ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return;
            // Any shield equip is remembered, the player's own included, and becomes the first
            // choice next time.
            if (Shield(item)) _last = item;
            // The note lives only while the noted weapon is still in the right hand.
            if (_refused != null && player.m_rightItem != _refused) _refused = null;
            if (!ShieldEquipRules.Offer(AutoEquip.On, OneHanded(item), player.m_leftItem == null,
                    player.IsSwimming(), ShieldEquipRules.Forbidden(player.InAttack(), player.InDodge(), player.IsSwimming() && !player.IsOnGround()),
                    ShieldEquipRules.Refuse(_refused != null, _refused == item),
                    _showDepth > 0 || _loadDepth > 0)) return;
            ItemDrop.ItemData pick = Pick(player);
            if (pick == null) return;
            _last = pick;
            // This EquipItem is itself patched. Its prefix sees _equipDepth already above zero, so
            // its postfix skips Raised and does not recurse.
            player.EquipItem(pick);
        }

        /// <summary>The pack's unbroken shields, chosen by ShieldEquipRules.Choose. The hotbar number is 1..8 for
        /// the first row and 0 elsewhere.</summary>
        private static ItemDrop.ItemData Pick(Player player)
        {
            global::Inventory inv = player.GetInventory();
            if (inv == null) return null;
            List<ItemDrop.ItemData> pack = inv.GetAllItems();
            var shields = new List<ItemDrop.ItemData>(4);
            var options = new List<ShieldEquipRules.Option>(4);
            foreach (ItemDrop.ItemData item in pack)
            {
                // Only items the inventory still reports as held can be picked.
                if (!Shield(item) || !inv.ContainsItem(item)) continue;
                // Example: grid (3,0) gives hotbar 4; (3,1) gives 0.
                int hotbar = item.m_gridPos.y == 0 && item.m_gridPos.x >= 0 && item.m_gridPos.x < 8 ? item.m_gridPos.x + 1 : 0;
                // Durability only counts for items that use it; others are never broken.
                bool broken = item.m_shared.m_useDurability && item.m_durability <= 0f;
                shields.Add(item);
                // shields and options are filled in step, so Choose's index maps straight back to
                // a shield.
                options.Add(new ShieldEquipRules.Option(hotbar, item.GetBaseBlockPower(), broken, ReferenceEquals(item, _last)));
            }
            int chosen = ShieldEquipRules.Choose(options);
            if (chosen >= 0) return shields[chosen];
            return null;
        }

        /// <summary>A shield the player took down while a one-handed weapon stays up notes that weapon, so the
        /// shield is not raised again for it. Removals while hiding the hands, equipping or restoring the pack's
        /// equipment are not the player's.</summary>
        private static void Removed(Player player, ItemDrop.ItemData item)
        {
            // An unequip inside hide, equip or load brackets is treated as the game's own, not the
            // player's.
            if (_hideDepth > 0 || _equipDepth > 0 || _loadDepth > 0 || item == null) return;
            // Putting the noted weapon itself away clears the note.
            if (ReferenceEquals(item, _refused)) { _refused = null; return; }
            // m_rightItem is read after the unequip. The two false flags stand for sheathing and
            // equipping, which the depth check above has already ruled out.
            if (ShieldEquipRules.NoteRemoval(Shield(item), OneHanded(player.m_rightItem), false, false)) _refused = player.m_rightItem;
        }

        private static class Patches
        {
            // Publisher bracket, reentrancy-safe by restoring the incoming depth rather than assuming 0.
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem)), HarmonyPrefix]
            private static void EquipEnter(out int __state) { __state = _equipDepth; _equipDepth = __state + 1; }

            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem)), HarmonyPostfix]
            private static void EquipLeave(Humanoid __instance, ItemDrop.ItemData item, bool __result, int __state)
            {
                try
                {
                    // Only the outermost call that took the item; nested equips must not trigger a second
                    // shield pass.
                    if (__state != 0 || !__result) return;
                    Player player = __instance as Player;
                    if (player != null && player == Player.m_localPlayer) Raised(player, item);
                }
                finally { _equipDepth = __state; }
            }

            /// <summary>
            /// Unequip has no depth bracket; the postfix sees the hands as they are after the
            /// removal.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem)), HarmonyPostfix]
            private static void Unequipped(Humanoid __instance, ItemDrop.ItemData item)
            {
                Player player = __instance as Player;
                if (player != null && player == Player.m_localPlayer) Removed(player, item);
            }

            // The visual pair: hiding and showing the hand items are brackets like the one above, restoring
            // the incoming depth on the way out.
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.HideHandItems)), HarmonyPrefix]
            private static void HideEnter(out int __state) { __state = _hideDepth; _hideDepth = __state + 1; }

            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.HideHandItems)), HarmonyPostfix]
            private static void HideLeave(int __state) { _hideDepth = __state; }

            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.ShowHandItems)), HarmonyPrefix]
            private static void ShowEnter(out int __state) { __state = _showDepth; _showDepth = __state + 1; }

            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.ShowHandItems)), HarmonyPostfix]
            private static void ShowLeave(int __state) { _showDepth = __state; }

            // Restoring the pack's equipment: the raises done there are restorations, not a pick.
            [HarmonyPatch(typeof(Player), "EquipInventoryItems"), HarmonyPrefix]
            private static void LoadEnter(out int __state) { __state = _loadDepth; _loadDepth = __state + 1; }

            [HarmonyPatch(typeof(Player), "EquipInventoryItems"), HarmonyPostfix]
            private static void LoadLeave(int __state) { _loadDepth = __state; }
        }
    }
}
