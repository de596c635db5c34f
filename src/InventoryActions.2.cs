using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory;

/// <summary>
/// Sorting, stack merging and quick stacking.
/// </summary>
internal static class InventoryActions
{
    /// <summary>The rows new items are placed in: the backpack's place rows when the inventory is banded, else all rows.</summary>
    internal static int PlaceRows(global::Inventory inv) =>
        Slots.Banded(inv) ? Backpack.PlaceRows(inv) : Slots.Rows(inv);

    /// <summary>
    /// Fill order for the local player's inventory: a preferred cell first,
    /// then the first free cell in the place rows, top-down when asked.
    /// Cells held for the bar are skipped.
    /// </summary>
    private static class Fill
    {
        [HarmonyPatch(typeof(global::Inventory), nameof(global::Inventory.FindEmptySlot))]
        [HarmonyPrefix]
        private static bool Slot(global::Inventory __instance, bool topFirst, ref Vector2i __result, bool __runOriginal = true)
        {
            // Another prefix has already skipped the original, so keep skipping it and leave
            // __result as that prefix set it.
            if (!__runOriginal) return false;
            var player = Player.m_localPlayer;
            // Only the local player's inventory is searched here. Containers and other players get
            // the vanilla search.
            if (player == null || __instance != player.GetInventory()) return true;
            // A top-first search in an inventory without bands goes to the vanilla search.
            if (topFirst && !Slots.Banded(__instance)) return true;
            // A preferred cell wins over any free cell in the place rows.
            if (Slots.PreferredCell(__instance, out var cell)) { __result = cell; return false; }
            int x, row;
            // The search covers only the place rows, so a cell below them is never handed out.
            var rows = PlaceRows(__instance);
            if (topFirst)
                InventoryActionRules.FirstEmptyTop(__instance.GetWidth(), rows, (cx, y) =>
                    (__instance.GetItemAt(cx, y) != null) || BarHold.Blocked(__instance, cx, y), out x, out row);
            else
                InventoryActionRules.FirstEmpty(__instance.GetWidth(), rows, (cx, y) =>
                    (__instance.GetItemAt(cx, y) != null) || BarHold.Blocked(__instance, cx, y), out x, out row);
            __result = new Vector2i(x, row);
            return false;
        }
    }

    /// <summary>Strips legacy lock marks from the player's items once the player is loaded.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Load), typeof(ZPackage))]
    private static class LegacyMarks
    {
        [HarmonyPostfix]
        private static void Loaded(Player __instance) =>
            InventoryActionRules.StripLegacyLock(__instance.GetInventory().GetAllItems().Select(i => i.m_customData));
    }

    /// <summary>Registers the patches and the session state they touch.</summary>
    internal static void Init()
    {
        // The Harmony id has its own suffix, so these patches are registered with the ledger apart
        // from the module's other patch sets.
        var harmony = new Harmony(InventoryPlugin.Guid + ".fill");
        harmony.PatchAll(typeof(Fill));     // FindEmptySlot order
        harmony.PatchAll(typeof(LegacyMarks));

        LedgerTrack.Patch(harmony, "inventory fill order");

        Ledger.Add("stack diagnostics", StackMergeDiagnostics.Clear);
    }

    // ----- predicates -------------------------------------------------------

    /// <summary>Whether the item may be moved by sorting and merging.</summary>
    internal static bool Movable(ItemDrop.ItemData item, bool player) =>
        item != null && InventoryActionRules.Movable(item.m_equipped, item.m_shared.m_questItem,
            player && Slots.Assigned(item), item.m_gridPos.y, player);

    /// <summary>Whether two stacks may be merged.</summary>
    internal static bool Compatible(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        InventoryStackRules.CanMerge(a, b);

    /// <summary>Whether the inventory holds a stack of the same kind as the item.</summary>
    internal static bool HasSimilar(global::Inventory inventory, ItemDrop.ItemData item) =>
        inventory.GetAllItems().Any(target => InventoryStackRules.SameKind(item, target));

    /// <summary>Moves up to amount from source into target and returns the count moved.</summary>
    internal static int FillStack(global::Inventory inv, ItemDrop.ItemData source, ItemDrop.ItemData target, int amount)
    {
        // Nothing moves when either stack is null, the target is not in this inventory, either
        // item is a quest item or the target cell is held for the bar.
        if (source == null || target == null || !inv.ContainsItem(target)
            || source.m_shared.m_questItem || target.m_shared.m_questItem
            || BarHold.Blocked(inv, target.m_gridPos.x, target.m_gridPos.y)) return 0;
        // The offer is capped by what the source holds. Asking for 50 from a stack of 30 offers
        // 30.
        var moved = InventoryActionRules.MergeAmount(Math.Min(amount, source.m_stack), target.m_stack,
            target.m_shared.m_maxStackSize, Compatible(source, target));
        target.m_stack += moved;
        // Unlike MergeItems, an emptied source is not removed from the inventory here.
        source.m_stack -= moved;

        // The cheat flag is carried over only when some count actually moved.
        if (moved > 0) InventoryStackRules.PreserveCheatFlag(target, source);
        return moved;
    }

    /// <summary>
    /// Merges equal stacks, then sorts the inventory and returns whether
    /// anything was arranged.
    /// </summary>
    internal static bool Sort(global::Inventory inv, bool player, InventorySortMode mode, Action arranged = null)
    {
        // Merging runs first, so stacks it empties are gone from the list before the movable and
        // locked items are taken.
        var merged = MergeItems(inv.GetAllItems(), player);

        var movable = inv.GetAllItems().Where(i => Movable(i, player)).ToArray();
        var locked = inv.GetAllItems().Where(i => InventoryActionRules.SortsLast(i.m_equipped,
            i.m_gridPos.y, player && Layout3.Active && !Slots.Banded(inv))).ToArray();
        var cells = new List<Vector2i>();    // frozen and worn positions stay where they are
        // Row 0 of the player inventory is never a sort target, so the action-bar row stays as it
        // is.
        for (var row = player ? 1 : 0; row < Slots.Rows(inv); row++)
        for (var x = 0; x < inv.GetWidth(); x++)
        {
            // Quick-transfer hold cells are not available as sort targets.
            if (player && BarHold.Blocks(row, x < 8 && BarHold.Hold[x] != null)) continue;
            var here = inv.GetItemAt(x, row);
            // A cell is a target when it is empty, holds a movable item or holds a locked item.
            // Any other occupied cell keeps its item.
            if (here == null || Movable(here, player) || locked.Contains(here))
                cells.Add(new Vector2i(x, row));
        }

        // Only a banded player inventory limits the bag rows. Otherwise int.MaxValue puts every
        // movable item in the bag rows.
        if (!SortItems(mode, movable, locked, cells,
            player && Slots.Banded(inv) ? Slots.Rows(inv) : int.MaxValue, i => Localization.instance.Localize(i.m_shared.m_name)))
        {
            // Nothing was arranged, but a merge still changed counts, so Changed is raised anyway.
            if (merged > 0) inv.Changed(false, false);
            return false;
        }

        // The callback runs before Changed is raised.
        if (arranged != null) arranged();
        inv.Changed(false, false);
        return true;

    }

    /// <summary>
    /// The pure sorting arithmetic: items already in the bag rows keep their
    /// place in the pool, the rest fill what is left, and worn items go last.
    /// </summary>
    internal static bool SortItems(InventorySortMode mode, ItemDrop.ItemData[] movable, ItemDrop.ItemData[] worn,
        List<Vector2i> cells, int bagRows, Func<ItemDrop.ItemData, string> name)
    {
        // Items in the bag rows are always kept; items beyond them only as
        // far as cells remain.
        var stayed = movable.Where(i => i.m_gridPos.y < bagRows).ToArray();
        // Items past the bag rows are kept only as far as cells remain. With 20 cells, 12 items
        // staying and 3 worn, at most 5 more are taken.
        movable = stayed.Concat(movable.Where(i => i.m_gridPos.y >= bagRows)
            .Take(Math.Max(0, cells.Count - stayed.Length - worn.Length))).ToArray();

        // This fixed tie-break order makes the mode's ordering repeatable: name (ordinal),
        // quality, variant, larger stack first, then grid position. Worn items are appended after
        // it.
        ItemDrop.ItemData[] ordered = InventoryActionRules.Order(
            movable.OrderBy(i => i.m_shared.m_name, StringComparer.Ordinal).ThenBy(i => i.m_quality)
                .ThenBy(i => i.m_variant).ThenByDescending(i => i.m_stack).ThenBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x),
            mode, i => (int)i.m_shared.m_itemType, name, i => i.GetWeight(-1)).Concat(worn).ToArray();
        // When the items don't fit, no position has been changed.
        if (!InventoryActionRules.Fits(ordered.Length, cells.Count)) return false;

        // Cells were collected row by row, left to right, so the first ordered item takes the
        // first free target cell.
        for (var i = 0; i < ordered.Length; i++) ordered[i].m_gridPos = cells[i];
        return true;
    }

    /// <summary>
    /// Joins together stacks of the same item across the inventory, moving
    /// the count onto the stack that comes first in grid order. Returns the
    /// count moved.
    /// </summary>
    internal static int Merge(global::Inventory inv, bool player, Action merged = null)
    {
        var moved = MergeItems(inv.GetAllItems(), player);
        // The callback and Changed run only when some count moved.
        if (moved > 0) { if (merged != null) merged(); inv.Changed(false, false); }
        return moved;
    }

    /// <summary>
    /// Folds equal stacks across the list: the work <see cref="Merge"/> wraps,
    /// without a Changed call. Returns the count moved.
    /// </summary>
    internal static int MergeItems(List<ItemDrop.ItemData> inventory, bool player)
    {
        // Grid order makes the earliest stack the target, so counts flow toward the top-left.
        var items = inventory.Where(i => Movable(i, player)).OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToArray();
        var moved = 0;

        for (var i = 0; i < items.Length; i++)
        for (var j = i + 1; j < items.Length; j++)
        {
            var source = items[j];
            var target = items[i];
            // Stacks emptied by an earlier pass are skipped.
            if (source.m_stack <= 0 || target.m_stack <= 0) continue;
            var amount = InventoryActionRules.MergeAmount(source.m_stack, target.m_stack,
                target.m_shared.m_maxStackSize, Compatible(source, target));
            if (amount == 0) continue;
            target.m_stack += amount;
            InventoryStackRules.PreserveCheatFlag(target, source);
            source.m_stack -= amount;
            moved += amount;
            // Only the passed list loses the emptied stack. The items snapshot keeps it, and the
            // zero-stack check skips it from then on.
            if (source.m_stack == 0) inventory.Remove(source);
        }

        return moved;
    }
}
