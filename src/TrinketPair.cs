/*
 * Lets a player wear one extra trinket beside the native trinket slot. The extra trinket is held
 * in the shared static _current and marked on the item by a custom-data label equal to
 * TrinketPairRules.Second. Handle turns an equip request into a decision from
 * TrinketPairRules.Decide, then either answers it through the ref result or returns false as
 * unhandled. Wear and Release set and clear that mark, and Sweep re-links the second trinket from
 * the mark after the inventory changes.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory;

public static class TrinketPair
{
    private static ItemDrop.ItemData _current;
    /// <summary>
    /// Set only while Swap runs, so that if its EquipItem call comes back into Handle, that call is
    /// not decided again.
    /// </summary>
    private static bool _busy;
    internal static string DropSlot;

    public static ItemDrop.ItemData Current => _current;

    internal static void Forget() => _current = null;

    internal static void RestoreHeld(ItemDrop.ItemData current, string dropSlot)
    {
        _current = current;
        DropSlot = dropSlot;
    }

    /// <summary>
    /// The return value says whether this method answered the request, and result carries the
    /// answer. Non-trinkets pass through. Sameness compares drop-prefab names, or shared names when
    /// there is no prefab, so a second copy of a worn trinket is refused.
    /// </summary>
    internal static bool Handle(Player player, ItemDrop.ItemData item, bool effects, ref bool result)
    {
        if (_busy || item?.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trinket) return false;
        var first = player.m_trinketItem;
        var decision = TrinketPairRules.Decide(
            first != null, _current != null,
            TrinketPairRules.Same(Id(first), Id(item)) || TrinketPairRules.Same(Id(_current), Id(item)),
            item == first, item == _current, DropSlot, Marked(item));
        switch (decision)
        {
            case "refuse":
                result = false;
                return true;
            case "keep":
                result = true;
                return true;
            case "swap":
                result = Swap(player);
                return true;
            case "second":
                if (!Can(player, item)) { result = false; return true; }
                break;
            // Covers "first" and "replace-first": returning false hands them back to the caller
            // unhandled.
            default:
                return false;
        }
        // Only the "second" case reaches here; a refusal text is shown centre-screen and the item
        // stays unworn.
        var equipRefusal = CyriBex.Core.EquipChecks.Current.Refusal(item, null);
        if (equipRefusal != null)
        {
            player.Message(MessageHud.MessageType.Center, equipRefusal);
            result = false;
            return true;
        }
        if (item == player.m_trinketItem) player.UnequipItem(item, false);
        result = Wear(player, item, effects);
        return true;
    }

    internal static bool Release(Player player, ItemDrop.ItemData item, bool setup)
    {
        if (item != _current) return false;
        _current = null;
        item.m_equipped = false;
        if (item.m_customData != null && Marked(item)) item.m_customData.Remove("mw.inventory.slot");
        WornExtras.Touch();
        if (setup && player != null) player.SetupEquipment();
        return true;
    }

    internal static bool Sweep(Player player)
    {
        var inv = player.GetInventory();
        var changed = false;
        // A held item that has left the inventory is unworn first, and only then can another
        // marked item take its place.
        if (_current != null && !inv.ContainsItem(_current))
        {
            _current.m_equipped = false;
            _current = null;
            changed = true;
        }
        if (_current != null) return changed;
        // Wears the first marked item that is not the native trinket and passes Can, then stops,
        // so at most one item is worn per call.
        foreach (var item in inv.GetAllItems()
                     .Where(item => Marked(item) && item != player.m_trinketItem && Can(player, item)))
        {
            Wear(player, item, false);
            return true;
        }
        return changed;
    }

    private static bool Swap(Player player)
    {
        var first = player.m_trinketItem;
        var second = _current;
        if (first == null || second == null) return false;
        _busy = true;
        try
        {
            // Cleared first so the old second leaves the held field before EquipItem puts it in
            // the native slot; the former native item then becomes the second through Wear.
            _current = null;
            second.m_customData?.Remove("mw.inventory.slot");
            player.UnequipItem(first, false);
            if (!player.EquipItem(second, false)) return false;
            return Wear(player, first, false);
        }
        finally
        {
            _busy = false;
        }
    }

    private static bool Wear(Player player, ItemDrop.ItemData item, bool effects)
    {
        _current = item;
        item.m_equipped = true;
        item.m_customData ??= [];
        item.m_customData["mw.inventory.slot"] = TrinketPairRules.Second;
        WornExtras.Touch();
        player.SetupEquipment();
        if (effects && player.m_visEquipment != null && player.m_visEquipment.m_isPlayer && FejdStartup.instance == null
            && item.m_shared.m_equipEffect != null)
        {
            item.m_shared.m_equipEffect.Create(player.transform.position + Vector3.up, player.transform.rotation,
                null, 1f, -1, player.GetZDOID());
        }
        if (effects) player.TriggerEquipEffect(item);
        return true;
    }

    private static bool Can(Player player, ItemDrop.ItemData item) =>
        player.GetInventory().ContainsItem(item) && Slots.CanWear(player, item);

    private static bool Marked(ItemDrop.ItemData item) =>
        item.m_customData != null && item.m_customData.TryGetValue("mw.inventory.slot", out var label)
        && label == TrinketPairRules.Second;

    private static string Id(ItemDrop.ItemData item) =>
        item == null ? null : item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
}
