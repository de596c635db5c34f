/*
 * Keeps loose ground stacks within the native stack limit, so saves keep the native shape while
 * larger stacks are allowed in inventories. Init switches InventoryPersistence on, installs
 * YieldedPlacement only when no other placement owner is present, patches the game, and registers
 * a Ledger teardown that undoes each setting. The Harmony patches split a dropped stack when it is
 * saved, loaded or has its stack set. They also note whether a player is doing the dropping, so
 * split pieces are flagged as player drops. _splitting and _playerDropping are static flags shared
 * across these paths.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;

namespace CyriBex.Inventory;

/// <summary>
/// Keeps the native Inventory save shape usable while higher limits are active.
/// </summary>
public static class VanillaSaves
{
    private static bool _splitting;
    private static bool _playerDropping;

    public static void Init()
    {
        InventoryPersistence.InventoryEnabled = true;
        InventoryPersistence.NativeMaximum = BiggerStacks.VanillaMaximum;
        // Another owner places with its own placement hook (ForeignSlots, or another adapter under
        // PanelOwners). Overflow stays attached there instead of being packed over by this layout.
        if (!ForeignSlots.Present && !PanelOwners.CanUse(PanelSurface.Inventory))
        {
            Func<global::Inventory, List<OverflowRules.Record>, PlayerPlacementRules> yielded = YieldedPlacement;
            InventoryPersistence.WholePlayerPlacement = yielded;
            InventoryPersistence.PlayerPlacement = yielded;
        }
        var harmony = new Harmony("miteren.cyribex.inventory.vanillasaves");
        harmony.PatchAll(typeof(Patches));
        LedgerTrack.Patch(harmony, "inventory loose stack saves");
        Ledger.Add("inventory persistence adapter", () =>
        {
            InventoryPersistence.InventoryEnabled = false;
            InventoryPersistence.NativeMaximum = null;
            // Each hook is cleared only if it still points at YieldedPlacement, so a hook set by
            // another owner survives teardown.
            if (InventoryPersistence.PlayerPlacement == (Func<global::Inventory, List<OverflowRules.Record>, PlayerPlacementRules>)YieldedPlacement)
                InventoryPersistence.PlayerPlacement = null;
            if (InventoryPersistence.WholePlayerPlacement == (Func<global::Inventory, List<OverflowRules.Record>, PlayerPlacementRules>)YieldedPlacement)
                InventoryPersistence.WholePlayerPlacement = null;
            _splitting = false;
            _playerDropping = false;
        });
    }

    // Placement that leaves every item where its record already puts it.
    internal static PlayerPlacementRules YieldedPlacement(global::Inventory inventory, List<OverflowRules.Record> records)
    {
        var player = Player.m_localPlayer;
        // The local player's own inventory uses GridSize.VanillaRows as the column count; any
        // other inventory uses 4.
        var columns = player != null && player.GetInventory() == inventory ? GridSize.VanillaRows(player) : 4;
        return PlayerPlacementRules.ForeignLayout(inventory.GetWidth(), inventory.GetHeight(), columns, records, record =>
        {
            var item = InventoryPersistence.ReadItem(inventory, record);
            // A record counts as placed only when its item is still in the inventory at the
            // record's exact X and Y.
            return item != null && inventory.ContainsItem(item) && item.m_gridPos.x == record.X && item.m_gridPos.y == record.Y;
        });
    }

    internal static void Normalize() => InventoryPersistence.Normalize();

    private static void SplitDrop(ItemDrop drop)
    {
        // Only the owner of a valid network view splits, and never while a split is already
        // running.
        if (_splitting || drop.m_nview == null || !drop.m_nview.IsValid() || !drop.m_nview.IsOwner()) return;
        // The native limit is clamped to 1 through 65535, so the loop below takes at least one
        // unit per piece.
        var maximum = Math.Max(1, Math.Min(65535, BiggerStacks.VanillaMaximum(drop.m_itemData)));
        var count = DropRules.SplitUnits(drop.m_itemData.m_stack, maximum, 4096);
        if (count <= 0) return;
        // A positive SplitLeft means some units stay unsplit in this pass, and that is only warned
        // about.
        if (DropRules.SplitLeft(drop.m_itemData.m_stack, maximum, 4096) > 0)
            Oversized(drop, "it is too large to split in one go");
        _splitting = true;
        try
        {
            while (count > 0)
            {
                // Each piece holds at most maximum units, taken off the source stack: with 250
                // units to split and a maximum of 100, the pieces are 100, 100 and 50.
                var take = Math.Min(count, maximum);
                var piece = ItemDrop.DropItem(drop.m_itemData, take, drop.transform.position, drop.transform.rotation);
                piece.m_autoPickup = drop.m_autoPickup;
                // Pieces inherit the source's auto-pickup setting and, inside a player's DropItem,
                // the player-drop state.
                if (_playerDropping) piece.OnPlayerDrop();
                drop.m_itemData.m_stack -= take;
                count -= take;
            }
        }
        finally
        {
            _splitting = false;
        }
    }

    private static void Oversized(ItemDrop drop, string why)
    {
        var data = drop.m_itemData;
        var name = data.m_dropPrefab != null ? data.m_dropPrefab.name : data.m_shared.m_name;
        MwLog.WarnOnce("oversize-drop:" + name,
            "Oversized loose stack left as it is: " + why);
    }

    private static void SplitSafe(ItemDrop drop)
    {
        try { SplitDrop(drop); }
        // A stack that cannot be split is left as it is, with one warning per item.
        catch (Exception error) { Oversized(drop, error.GetType().Name); }
    }

    internal static void NormalizeLooseDrop(ItemDrop drop)
    {
        // Stacks within the native limit are left alone; otherwise the split result is saved back
        // while the drop is still owned.
        if (drop.m_itemData.m_stack <= BiggerStacks.VanillaMaximum(drop.m_itemData)) return;
        try
        {
            SplitDrop(drop);
            if (drop.m_nview != null && drop.m_nview.IsValid() && drop.m_nview.IsOwner()) drop.Save();
        }
        catch (Exception error) { Oversized(drop, error.GetType().Name); }
    }

    private static class Patches
    {
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem)), HarmonyPrefix]
        private static void PlayerDropBegin(Humanoid __instance, out bool? __state, bool __runOriginal = true)
        {
            // A null state tells the finalizer that nothing changed, as when another prefix has
            // skipped the original.
            __state = null;
            if (!__runOriginal) return;
            __state = _playerDropping;
            _playerDropping = __instance.IsPlayer();
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem)), HarmonyFinalizer]
        private static void PlayerDropEnd(bool? __state)
        {
            // Restores the earlier flag even when DropItem throws, so nested drops keep the outer
            // value.
            if (__state.HasValue) _playerDropping = __state.Value;
        }

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Save)), HarmonyPrefix]
        private static void DropSaving(ItemDrop __instance) => SplitSafe(__instance);

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Load)), HarmonyPostfix]
        private static void DropLoaded(ItemDrop __instance) => NormalizeLooseDrop(__instance);

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.SetStack)), HarmonyPrefix]
        private static bool DropStack(ItemDrop __instance, int stack, bool __runOriginal = true)
        {
            // Keeps the original skipped when another prefix has already skipped it.
            if (!__runOriginal) return false;
            if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return true;
            // On the owner path this replaces the original: it sets the stack, splits any excess
            // into pieces, then saves.
            __instance.m_itemData.m_stack = stack;
            SplitSafe(__instance);
            __instance.Save();
            return false;
        }

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.SaveToZDO)), HarmonyPrefix]
        private static void DropZdoSaving(ItemDrop.ItemData itemData)
        {
            // The ZDO format keeps the amount as it is; an oversized stack is only warned about, once per item.
            if (DropRules.SplitRequired(itemData.m_stack, BiggerStacks.VanillaMaximum(itemData)))
            {
                var name = itemData.m_dropPrefab != null ? itemData.m_dropPrefab.name : itemData.m_shared.m_name;
                MwLog.WarnOnce("oversize-zdo:" + name,
                    "Oversized loose item kept in the old save format; it must be split before saving");
            }
        }
    }
}
