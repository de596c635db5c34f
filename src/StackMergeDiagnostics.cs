/*
 * Logs why partial stacks of the same item stay in separate piles after an inventory action. Lines
 * groups the partial piles, describes what differs between them and whether a pile is protected,
 * and Report writes each new line to the log. Each description is remembered per inventory object
 * or per chest id, so the same item and details are logged once until Clear starts a new session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using CyriBex.Core;

namespace CyriBex.Inventory {
  internal static class StackMergeDiagnostics {
    /// <summary>
    /// Weak keys let an inventory's seen set disappear along with the inventory, while chest sets
    /// are keyed by id and held until Clear.
    /// </summary>
    static ConditionalWeakTable<global::Inventory, HashSet<(string Item, string Details)>> _inventories = new ConditionalWeakTable<global::Inventory, HashSet<(string Item, string Details)>>();
    static readonly Dictionary<ZDOID, HashSet<(string Item, string Details)>> Chests = new Dictionary<ZDOID, HashSet<(string Item, string Details)>>();

    // New-session-only state: an old world's deduplication must not silence the
    // first diagnostic of a load.
    internal static void Clear() { _inventories = new ConditionalWeakTable<global::Inventory, HashSet<(string Item, string Details)>>(); Chests.Clear(); }

    internal static void Report(string action, global::Inventory inventory, bool player, ZDOID? chest = null) {
      // Any exception from building or writing lines is discarded, so the diagnostics never
      // interrupt the action being reported; lines already written stay in the log.
      try { foreach (string line in Lines(action, inventory, player, chest)) MwLog.Info(line); } catch (Exception) { }
    }

    internal static IEnumerable<string> Lines(string action, global::Inventory inventory, bool player, ZDOID? chest = null) {
      var candidates = inventory.GetAllItems().Where(item => item != null && item.m_shared != null && item.m_stack > 0 && item.m_stack < item.m_shared.m_maxStackSize);
      // Casting to object makes this a plain reference test that bypasses UnityEngine.Object's
      // overloaded equality.
      var groups = candidates.GroupBy(item => (object)item.m_dropPrefab == null ? item.m_shared.m_name : Utils.GetPrefabName(item.m_dropPrefab), StringComparer.Ordinal);
      foreach (var group in groups) {
        var piles = group.OrderBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x).ToArray();
        if (piles.Length < 2) continue;
        string details = InventoryStackDiagnosticRules.Differences(piles);
        if (piles.Any(item => !InventoryActions.Movable(item, player))) details = AddReason(details, "protected pile");
        if (piles.Any(item => !InventoryStackRules.MayStack(item))) details = AddReason(details, "protected payload");
        if (details.Length == 0) details = "no differing stack fields";
        // The pair is marked as seen while the lazy sequence is enumerated, so a later call with
        // the same item and details yields nothing.
        if (!Seen(inventory, chest).Add((group.Key, details))) continue;
        yield return action + " kept " + piles.Length + " piles of " + InventoryStackDiagnosticRules.OneLine(group.Key) + " apart " +
          "(" + string.Join(", ", piles.Select(item => item.m_stack)) + "): " + details;
      }
    }

    static string AddReason(string details, string reason) => details.Length == 0 ? reason : details + ", " + reason;

    static HashSet<(string Item, string Details)> Seen(global::Inventory inventory, ZDOID? chest) {
      if (chest == null) return _inventories.GetOrCreateValue(inventory);
      if (!Chests.TryGetValue(chest.Value, out var seen)) Chests.Add(chest.Value, seen = new HashSet<(string, string)>());
      return seen;
    }
  }
}
