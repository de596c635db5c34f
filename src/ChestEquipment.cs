/*
 * Records a player's equipment slot references and extra worn state when constructed, so a chest
 * compensation can change the inventory and Restore can undo it. Restore first restores items and
 * equipped flags through SlotMovement, then writes every slot field back from the snapshot, then
 * restores the extra state. Remove takes units off a stack. When the item is worn it unequips it
 * first, and it throws before touching the stack if the item is still referenced.
 */
using System;
using System.Linq;
using CyriBex.Core;

namespace CyriBex.Inventory
{
    internal sealed class ChestEquipment : SlotMovement
    {
        private readonly Player _player;
        private readonly ItemDrop.ItemData[] _worn;
        private readonly WornExtras.Snapshot _extras;

        /// <summary>
        /// Restore reads this array by position, so the slot order here must match the assignments
        /// there.
        /// </summary>
        internal static ItemDrop.ItemData[] References(Humanoid p)
        {
            return new[] { p.m_helmetItem, p.m_chestItem, p.m_legItem, p.m_shoulderItem,
                           p.m_utilityItem, p.m_trinketItem, p.m_rightItem, p.m_leftItem,
                           p.m_hiddenRightItem, p.m_hiddenLeftItem, p.m_ammoItem };
        }

        internal ChestEquipment(Player player, global::Inventory inventory)
            : base(inventory, inventory, inventory, null, i => i.m_shared.m_name)
        {
            _player = player;
            _worn = References(player);
            _extras = WornExtras.Capture();
        }

        internal static bool Worn(Humanoid player, ItemDrop.ItemData item)
        {
            return item.m_equipped ||
                   References(player).Any(i => ReferenceEquals(i, item)) ||
                   WornExtras.Has(item);
        }

        internal static void Remove(Humanoid player, global::Inventory inventory,
                                    ItemDrop.ItemData item, int count, Action unequip)
        {
            if (count <= 0) return;
            if (Worn(player, item))
            {
                unequip();
                // The throw comes before any change to custom data or the stack, so a refused
                // unequip leaves the item as it was.
                if (References(player).Any(i => ReferenceEquals(i, item)) || WornExtras.Has(item))
                    throw new InvalidOperationException("chest compensation unequip refused");
                item.m_equipped = false;
            }

            item.m_customData.Remove("mw.inventory.slot");
            item.m_stack -= count;
            // The item leaves the inventory only when the stack lands exactly on zero.
            if (item.m_stack == 0) inventory.m_inventory.Remove(item);
        }

        internal void Restore()
        {
            RestoreItems();
            RestoreEquipped();
            _player.m_helmetItem = _worn[0];
            _player.m_chestItem = _worn[1];
            _player.m_legItem = _worn[2];
            _player.m_shoulderItem = _worn[3];
            _player.m_utilityItem = _worn[4];
            _player.m_trinketItem = _worn[5];
            _player.m_rightItem = _worn[6];
            _player.m_leftItem = _worn[7];
            _player.m_hiddenRightItem = _worn[8];
            _player.m_hiddenLeftItem = _worn[9];
            _player.m_ammoItem = _worn[10];
            WornExtras.Restore(_extras);
        }
    }
}
