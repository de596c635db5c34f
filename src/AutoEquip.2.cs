/*
 * When the local player picks up an item with auto-equip requested, equips it if the toggle is on
 * and its gear slot is empty. Init creates the local-only toggle, applies the Harmony patches and
 * registers a ledger callback that clears the toggle so On reads false. The pickup prefix captures
 * the ItemData and the postfix hands it to Picked. Picked maps the item to a slot through
 * AutoEquipRules, checks the slot is free, and equips. A pack that is equipped and then claimed by
 * Slots also marks the inventory changed.
 */
namespace CyriBex.Inventory;

using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using CyriBex.Core;

public static class AutoEquip {
    static Setting<bool> _on;
    /// <summary>
    /// False both before Init and after the ledger callback has set _on to null.
    /// </summary>
    public static bool On => _on != null && _on.Value;

    public static void Init(SettingsPage page) {
        _on = page.Toggle("auto_equip", "Auto equip", true, SettingPolicy.LocalOnly);
        var h = new Harmony("miteren.cyribex.inventory.autoequip");
        h.PatchAll(typeof(Patches));
        LedgerTrack.Patch(h, "inventory auto equip");
        ShieldEquip.Init();
        Ledger.Add("inventory auto equip state", () => { _on = null; });
    }

    /// <summary>
    /// Utility is not read here, because Picked asks WornExtras instead; None yields null, which
    /// counts as empty, but ShouldEquip still rejects None.
    /// </summary>
    static ItemDrop.ItemData Worn(Player p, GearSlot slot) => slot switch {
        GearSlot.Head => p.m_helmetItem,
        GearSlot.Chest => p.m_chestItem,
        GearSlot.Legs => p.m_legItem,
        GearSlot.Cape => p.m_shoulderItem,
        GearSlot.Pack => Backpack.Worn(p),
        _ => null,
    };

    static void Picked(Player p, ItemDrop.ItemData item) {
        var slot = AutoEquipRules.SlotFor(item.m_shared.m_itemType.ToString(), Backpack.Is(item));
        // Utility has its own free check because it is not a single worn field; every other slot
        // is empty when nothing is worn in it.
        var empty = slot == GearSlot.Utility ? WornExtras.UtilitySlotFree(p) : Worn(p, slot) == null;
        if (!AutoEquipRules.ShouldEquip(On, slot, empty)) return;
        // The equip goes ahead only while the captured ItemData is itself in the player's
        // inventory.
        if (!p.GetInventory().ContainsItem(item)) return;
        // Short-circuiting means ClaimPickedPack runs only after a pack was actually equipped, and
        // Changed fires only when that claim returns true.
        if (p.EquipItem(item) && slot == GearSlot.Pack && Slots.ClaimPickedPack(p.GetInventory(), item)) p.GetInventory().Changed();
    }

    static class Patches {
        // Capture the picked-up item data before Pickup destroys its object.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))] [HarmonyPrefix]
        static void PickupPre(GameObject go, out ItemDrop.ItemData __state) {
            // A missing object or a missing ItemDrop leaves __state null, and the postfix then
            // does nothing.
            var drop = go == null ? null : go.GetComponent<ItemDrop>();
            __state = drop == null ? null : drop.m_itemData;
        }

        // Runs after the native pickup; only pickups that ask for auto equip are handled.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))] [HarmonyPostfix]
        static void PickupPost(Humanoid __instance, bool __result, bool autoequip, ItemDrop.ItemData __state) {
            // A false __result means the pickup did not happen.
            if (!__result || __state == null || !On || !autoequip) return;
            // Only the local player is handled; other humanoids picking up items are ignored.
            if (__instance is Player p && p == Player.m_localPlayer) Picked(p, __state);
        }
    }
}
