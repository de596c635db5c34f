/*
 * Finds same-item piles in an inventory that are partly filled yet still apart, and logs one line
 * per group naming the differing fields or protections. Each item-and-reason pair is reported once
 * per inventory, or once per chest id when one is given, until Clear empties both memories. Report
 * drives Lines, which yields lazily, so a group is marked as seen only when it is enumerated.
 */
using CyriBex.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
namespace CyriBex.Inventory;

/// <summary>Explains same-item piles that native rules left apart.</summary>
internal static class StackMergeDiagnostics
{
	/// <summary>
	/// Weak keys mean a dropped inventory is not kept alive just to hold its seen set.
	/// </summary>
	static ConditionalWeakTable<global::Inventory, HashSet<(string Item, string Reason)>> _inventories = new();
	static readonly Dictionary<ZDOID, HashSet<(string Item, string Reason)>> Chests = new();

	internal static void Clear()
	{
		_inventories = new();
		Chests.Clear();
	}

	internal static void Report(string action, global::Inventory inventory, bool player, ZDOID? chest = null)
	{
		try
		{
			foreach (string line in Lines(action, inventory, player, chest)) MwLog.Info(line);
		}
		catch (Exception) { }
	}

	/// <summary>Describes each not yet reported group of unmerged same-item piles, with their stack counts.</summary>
	internal static IEnumerable<string> Lines(string action, global::Inventory inventory, bool player, ZDOID? chest = null)
	{
		// Full piles are skipped because only piles with room left could have merged; piles
		// without shared data or with no items are skipped too.
		var groups = inventory.GetAllItems()
			.Where(item => item?.m_shared != null && item.m_stack > 0 && item.m_stack < item.m_shared.m_maxStackSize)
			.GroupBy(Key, StringComparer.Ordinal);
		foreach (var group in groups)
		{
			var piles = group.OrderBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x).ToArray();
			if (piles.Length < 2) continue;
			string details = InventoryStackDiagnosticRules.Differences(piles);
			if (piles.Any(item => !InventoryActions.Movable(item, player))) details = AddReason(details, "protected pile");
			if (piles.Any(item => !InventoryStackRules.MayStack(item))) details = AddReason(details, "protected payload");
			if (details.Length == 0) details = "no differing stack fields";
			// A later report whose reason text differs counts as a new pair and is logged again.
			if (!Seen(inventory, chest).Add((group.Key, details))) continue;
			yield return $"{action} kept {piles.Length} piles of {InventoryStackDiagnosticRules.OneLine(group.Key)} apart " +
				$"({string.Join(", ", piles.Select(item => item.m_stack))}): " + details;
		}
	}

	static string Key(ItemDrop.ItemData item)
	{
		return item.m_dropPrefab is null ? item.m_shared.m_name : Utils.GetPrefabName(item.m_dropPrefab);
	}

	static string AddReason(string details, string reason)
	{
		return details.Length == 0 ? reason : details + ", " + reason;
	}

	static HashSet<(string Item, string Reason)> Seen(global::Inventory inventory, ZDOID? chest)
	{
		// Chest reports go by chest id rather than by the inventory object.
		if (!chest.HasValue) return _inventories.GetOrCreateValue(inventory);
		if (!Chests.TryGetValue(chest.Value, out HashSet<(string Item, string Reason)> seen))
			Chests.Add(chest.Value, seen = new());
		return seen;
	}
}
