using CyriBex.Core;
namespace CyriBex.Inventory;

/// <summary>
/// Co-location with the game's own trinket slot. Each trinket can be worn in one of two places: the game's own, and a
/// second one whose item carries a mark in its custom data rather than standing in the game's slot.
/// </summary>
/// <remarks>
/// Which place a trinket takes is decided by where a drop lands. When both places are taken, dropping a worn trinket onto
/// the other place swaps them. Placements that are not handled here are left to the game.
/// </remarks>
public static class TrinketPair
{
	/// <summary>
	/// Static, so it outlives a player; Forget must clear it on world or player swaps.
	/// </summary>
	static ItemDrop.ItemData? _current;
	/// <summary>
	/// Set during Swap so the game's own equip calls pass through Handle untouched.
	/// </summary>
	static bool _busy;
	/// <summary>
	/// The place a drag targeted, First or Second; null means no place was named.
	/// </summary>
	internal static string? DropSlot;
	/// <summary>The item worn in the second trinket place.</summary>
	/// <remarks>
	/// The game's m_trinketItem is always trinket one; <see cref="Current"/> tells which item occupies place two, or is
	/// <c>null</c> when that place is empty.
	/// </remarks>
	public static ItemDrop.ItemData? Current => _current;

	/// <summary>Clears the remembered item on a world or player swap.</summary>
	internal static void Forget() => _current = null;

	/// <summary>Wears an incoming trinket into whichever of its two places the drop targeted; returns false to leave it to the game.</summary>
	internal static bool Handle(Player player, ItemDrop.ItemData? item, bool effects, ref bool result)
	{
		if (_busy || item?.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trinket) return false;
		var worn = player.m_trinketItem;
		// Same-item checks both worn trinkets, so a second copy of either is refused.
		switch (TrinketPairRules.Decide(worn != null, _current != null, TrinketPairRules.Same(Id(worn), Id(item)) || TrinketPairRules.Same(Id(_current), Id(item)),
			item == worn, item == _current, DropSlot, Marked(item)))
		{
			case "refuse": result = false; return true;   // one item cannot occupy both places
			case "keep": result = true; return true;      // already worn in the requested place
			case "swap":
				// Both places held: the trinket dropped onto the other place trades places with the item there.
				result = Swap(player);
				return true;
			case "second":
				// Only an item still in the inventory may take the second place.
				if (!Can(player, item!)) { result = false; return true; }
				// Falls through to Wear. First and replace-first land in default and stay with the
				// game.
				break;
			default:
				return false;
		}
		result = Wear(player, item!, effects);
		return true;
	}

	/// <summary>Drops our bookkeeping for the item in the second place when it is unequipped or destroyed.</summary>
	/// <remarks>
	/// The item loses its worn flag and its second-place mark.
	/// </remarks>
	internal static bool Release(Player player, ItemDrop.ItemData? item, bool setup)
	{
		// Only the tracked item is handled here; every other unequip is left to the game.
		if (item == null || item != _current) return false;
		_current = null;
		item.m_equipped = false;
		// Dropping the mark keeps Sweep from wearing the item again.
		if (item.m_customData != null && Marked(item)) item.m_customData.Remove("mw.inventory.slot");
		WornExtras.Touch();
		// Rebuild the character's visuals only when asked to.
		if (setup && player != null) player.SetupEquipment();
		return true;
	}

	/// <summary>Reinstates a marked trinket that reloaded without standing in its second place. Cheap once resolved.</summary>
	internal static bool Sweep(Player player)
	{
		var inventory = player.GetInventory();
		bool changed = false;
		// A tracked item that has left the inventory is untracked and loses its worn flag.
		if (_current != null && !inventory.ContainsItem(_current))
		{
			_current.m_equipped = false;
			_current = null;
			changed = true;
		}
		// Once place two is held, no scan runs, which keeps repeated calls cheap.
		if (_current != null) return changed;
		foreach (var item in inventory.GetAllItems())
			if (Marked(item) && item != player.m_trinketItem && Can(player, item))
			{
				Wear(player, item, false);
				return true;
			}
		return changed;
	}

	/// <summary>Trades the items in the two places: the second one goes into the game's slot, the first into the second place.</summary>
	private static bool Swap(Player player)
	{
		var first = player.m_trinketItem;
		var second = _current;
		// Swapping needs both places held.
		if (first == null || second == null) return false;
		_busy = true;
		try
		{
			// Forget the tracked one before the game unequips the other, so the teardown does not treat it as still worn.
			_current = null;
			second.m_customData?.Remove("mw.inventory.slot");
			player.UnequipItem(first, false);
			if (!player.EquipItem(second, false)) return false;
			return Wear(player, first, false);
		}
		finally { _busy = false; }
	}

	private static bool Wear(Player player, ItemDrop.ItemData item, bool effects)
	{
		_current = item;
		item.m_equipped = true;
		// Items without custom data get an empty dictionary before the mark is written.
		item.m_customData ??= new System.Collections.Generic.Dictionary<string, string>();
		item.m_customData["mw.inventory.slot"] = TrinketPairRules.Second;
		WornExtras.Touch();
		player.SetupEquipment();
		// The equip effect plays only for a player's visual model outside the start screen, and
		// only when the item has one.
		if (effects && player.m_visEquipment != null && player.m_visEquipment.m_isPlayer && FejdStartup.instance == null && item.m_shared.m_equipEffect != null)
			item.m_shared.m_equipEffect.Create(player.transform.position + UnityEngine.Vector3.up, player.transform.rotation, null, 1f, -1, player.GetZDOID());
		if (effects) player.TriggerEquipEffect(item);
		return true;
	}

	private static bool Can(Player player, ItemDrop.ItemData item)
		=> player.GetInventory().ContainsItem(item) && Slots.CanWear(player, item);

	private static bool Marked(ItemDrop.ItemData item)
		=> item.m_customData != null && item.m_customData.TryGetValue("mw.inventory.slot", out string? mark) && mark == TrinketPairRules.Second;

	/// <summary>
	/// Prefab name where one exists, else the shared name; null stays null, which Same never
	/// matches.
	/// </summary>
	private static string? Id(ItemDrop.ItemData? item) => item == null ? null
		: item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
}
