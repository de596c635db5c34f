using CyriBex.Core;
using System;
using System.Collections.Generic;
namespace CyriBex.Inventory;

/// <summary>
/// Pure decisions for item upgrades and the inventory-sheet sell action.
/// </summary>
public static class SlotUpgradeRules
{
	/// <summary>
	/// Copies durability, crafter, world level, pickup and cheat flags and a copy of the custom data onto the replacement.
	/// </summary>
	public static void PreserveData(ItemDrop.ItemData original, ItemDrop.ItemData replacement)
	{
		replacement.m_durability = original.m_durability;
		replacement.m_crafterID = original.m_crafterID;
		replacement.m_crafterName = original.m_crafterName;
		replacement.m_worldLevel = original.m_worldLevel;
		replacement.m_pickedUp = original.m_pickedUp;
		// Or-ed rather than copied, so a replacement already flagged as cheated stays flagged.
		replacement.m_cheated |= original.m_cheated;
		// A fresh dictionary, so later edits to either item's custom data do not reach the other;
		// the constructor throws when the original has none.
		replacement.m_customData = new Dictionary<string, string>(original.m_customData);
	}

	/// <summary>True when the free bag cells can receive every conversion result.</summary>
	public static bool CanUpgradeSlotted(int freeBagCells, int outputPieces)
	{
		// Zero or negative output never counts as fitting.
		return outputPieces > 0 && freeBagCells >= outputPieces;
	}

	/// <summary>The amount plus bonus times 1 + 2 + ... + multiplier, saturated at <see cref="int.MaxValue"/>.</summary>
	public static int MaxOutputPieces(int amount, int multiplier, int bonus)
	{
		// Long arithmetic keeps the triangle sum from overflowing; a negative bonus counts as
		// zero. Example: amount 1, multiplier 3, bonus 2 gives 1 + 2 × 3 × 4 / 2 = 13.
		long total = amount + (long)Math.Max(0, bonus) * multiplier * (multiplier + 1L) / 2;
		// Totals that overflow or come out non-positive both saturate to int.MaxValue, so they
		// never fit any bag.
		return total > int.MaxValue || total <= 0 ? int.MaxValue : (int)total;
	}

	/// <summary>True when the strictly positive coin amount fits in the existing coin room plus every free bag cell.</summary>
	public static bool CanSell(bool slotted, int freeBagCells, long coins, int maxStack, long coinRoom = 0)
	{
		if (coins <= 0 || coins > int.MaxValue) return false;
		long roomCells = Math.Max(0, freeBagCells);
		// Negative free cells count as none and a stack limit below one counts as one. Example: 2
		// cells, stack 50, room 10 hold up to 110 coins.
		return coinRoom + roomCells * Math.Max(1, maxStack) >= coins;
	}
}
