/*
 * Removes compensation units from a player's inventory and can put worn equipment back afterwards.
 * The constructor snapshots the eleven slot references from References and the WornExtras state.
 * Restore first runs the base item and equipped restores, then writes those references back in the
 * same order that References lists them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Inventory
{
  /// Exact equipment state for compensation removal that skips effect-runner callbacks.
  internal sealed class ChestEquipment : SlotMovement
  {
    private readonly Player _player;
    private readonly ItemDrop.ItemData[] _worn;
    private readonly WornExtras.Snapshot _extras;

    /// <summary>
    /// The array order is the index order that Restore reads from _worn, so a slot added here needs
    /// a matching assignment there.
    /// </summary>
    internal static ItemDrop.ItemData[] References(Humanoid p)
    {
      return new[] { p.m_helmetItem, p.m_chestItem, p.m_legItem, p.m_shoulderItem, p.m_utilityItem,
        p.m_trinketItem, p.m_rightItem, p.m_leftItem, p.m_hiddenRightItem, p.m_hiddenLeftItem,
        p.m_ammoItem };
    }

    internal ChestEquipment(Player player, global::Inventory inventory) : base(inventory, inventory, inventory, null, i => i.m_shared.m_name)
    {
      _player = player;
      _worn = References(player);
      _extras = WornExtras.Capture();
    }

    internal static bool Worn(Humanoid player, ItemDrop.ItemData item)
    {
      // An item counts as worn if its own flag, any slot reference or WornExtras says so.
      return item.m_equipped || References(player).Any(i => ReferenceEquals(i, item)) || WornExtras.Has(item);
    }

    internal static void Remove(Humanoid player, global::Inventory inventory, ItemDrop.ItemData item, int count,
        Action unequip)
    {
      if (count <= 0) return;
      if (Worn(player, item))
      {
        unequip();
        // An item still reported worn after unequipping cannot be edited safely.
        if (References(player).Any(i => ReferenceEquals(i, item)) || WornExtras.Has(item))
          throw new InvalidOperationException("chest compensation unequip refused");
        item.m_equipped = false;
      }
      item.m_customData.Remove("mw.inventory.slot");
      item.m_stack -= count;
      if (item.m_stack == 0) inventory.m_inventory.Remove(item);
    }

    internal void Restore()
    {
      RestoreItems();
      RestoreEquipped();
      // The indices follow References' order; for example, _worn[6] is the right-hand item and
      // _worn[10] the ammo.
      _player.m_helmetItem = _worn[0]; _player.m_chestItem = _worn[1]; _player.m_legItem = _worn[2];
      _player.m_shoulderItem = _worn[3]; _player.m_utilityItem = _worn[4]; _player.m_trinketItem = _worn[5];
      _player.m_rightItem = _worn[6]; _player.m_leftItem = _worn[7]; _player.m_hiddenRightItem = _worn[8];
      _player.m_hiddenLeftItem = _worn[9]; _player.m_ammoItem = _worn[10];
      WornExtras.Restore(_extras);
    }
  }
}
