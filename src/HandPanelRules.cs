/*
 * Hand-panel equips: the bridge that takes a dragged hand item into a hand panel, and the pure
 * rules it and the slots follow. Moved here from GridSize.2.cs, whose GridSize repeats GridSize.cs.
 */
using System;
using CyriBex.Core;

namespace CyriBex.Inventory
{
    // Equips the local player's dragged item through a hand panel.
    internal static class HandEquipBridge
    {
        // true when the panel took the request; result tells whether the item was equipped
        internal static bool TryPanel(Player player, string slot, out bool result)
        {
            result = false;
            InventoryGui gui = InventoryGui.instance;
            ItemDrop.ItemData slotItem = gui == null ? null : gui.m_dragItem;
            // No drag item, or one not in the player's own inventory: the panel does not take the
            // request.
            if (player == null || slotItem == null || !player.GetInventory().ContainsItem(slotItem)) return false;
            HandRole role = HandPanelRules.Role(slot);
            EquipmentState state = HandEquipment.Current.Read(player, slotItem);
            bool type = HandPanelRules.PanelItem(role, slotItem.m_shared.m_itemType.ToString(),
                HandEquipment.Current.OffhandKind(slotItem));
            if (!HandPanelRules.Direct(HandEquipment.Current.Enabled, gui.m_dragInventory == player.GetInventory(),
                type, player.GetInventory().GetHeight(), Slots.Rows(player.GetInventory()),
                slotItem.m_gridPos.y, state.Equipped)) return false;
            // a dead or teleporting player: taken, but nothing is equipped
            if (player.IsDead() || player.IsTeleporting()) return true;
            result = Slots.EquipPanel(player, slot, slotItem);
            // The drag is cleared only when the item was equipped; a refused equip leaves it in
            // hand.
            if (result) gui.SetupDragItem(null, null, 0);
            return true;
        }

        /// <summary>
        /// The hand items before a panel equip. In gives what held a hand then; SwapBar gives the
        /// bar place of the item that the equip put away to the item that took its hand.
        /// </summary>
        internal readonly struct Hands
        {
            private readonly ItemDrop.ItemData _right, _left;

            internal Hands(Player player) { _right = player.m_rightItem; _left = player.m_leftItem; }

            internal ItemDrop.ItemData In(HandRole hand) =>
                hand == HandRole.RightHand ? _right : hand == HandRole.LeftHand ? _left : null;

            internal void SwapBar(Player player, ItemDrop.ItemData item, HandRole role)
            {
                ItemDrop.ItemData old = role == HandRole.Offhand ? _left : _right;
                if (old == null || ReferenceEquals(old, item) || player.IsItemEquiped(old) ||
                    !player.GetInventory().ContainsItem(old)) return;
                Slots.SwapHandBar(player.GetInventory(), item, old);
            }
        }
    }

    /// <summary>
    /// Pure rules for hand-panel equips; they read no game state.
    /// </summary>
    public static class HandPanelRules
    {
        public static HandRole Role(string slot)
        {
            // Exact, case-sensitive names; any other slot string requests All.
            return slot == "MAIN HAND" ? HandRole.Weapon : slot == "OFF HAND" ? HandRole.Offhand : HandRole.All;
        }

        // A two-handed weapon in the off hand counts as equipped for a weapon request.
        public static bool Equipped(EquipmentState state, HandRole requested, bool twoHanded)
        {
            if (!state.Equipped) return false;
            if (requested == HandRole.All || state.Hand == requested) return true;
            // Any other role mismatch is unequipped.
            return requested == HandRole.Weapon && twoHanded && state.Hand == HandRole.Offhand;
        }

        // Accepted only when the request succeeded and the item is equipped in the requested role.
        public static bool Accepted(EquipResult result, HandRole requested, bool twoHanded)
        {
            return result.Succeeded && Equipped(new EquipmentState(result.Equipped, result.Hand), requested, twoHanded);
        }

        // Runs the equip; anything but an accepted result, an exception included, runs the rollback once.
        public static bool Equip(Func<EquipResult> equip, HandRole requested, bool twoHanded, Action rollback)
        {
            bool done = false;
            try
            {
                // done turns true only after an accepted result. An exception from equip leaves it
                // false, and it still propagates after the rollback.
                done = Accepted(equip(), requested, twoHanded);
                return done;
            }
            finally
            {
                if (!done) rollback();
            }
        }

        // Only an unequipped hand item dragged from the player's own inventory, from a row inside the
        // band other than the first.
        public static bool Direct(bool enabled, bool playerInventory, bool handItem, int height, int rows,
            int row, bool equipped)
        {
            // For example, with 5 band rows only rows 1 to 4 qualify, and only while the inventory
            // height is no more than 5.
            return enabled && playerInventory && handItem && height <= rows && row > 0 && row < rows && !equipped;
        }

        // The item types a role's panel accepts:
        //   main hand: an off-hand kind, Tool, Bow, TwoHandedWeapon, TwoHandedWeaponLeft
        //   off hand: an off-hand kind, Shield
        public static bool PanelItem(HandRole role, string type, bool offhandKind)
        {
            // && binds tighter than ||, so the two role branches stand apart; HandRole.All accepts
            // no item.
            return role == HandRole.Weapon && (offhandKind || type == "Tool" || type == "Bow" || type == "TwoHandedWeapon" || type == "TwoHandedWeaponLeft") ||
                role == HandRole.Offhand && (offhandKind || type == "Shield");
        }
    }
}
