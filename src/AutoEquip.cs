/*
 * Equips gear the local player has just picked up, provided the matching slot is empty and the
 * toggle is on. A Harmony prefix on Humanoid.Pickup captures the dropped ItemData before the
 * original runs. The postfix passes it to Picked only when the pickup succeeded, auto-equip was
 * asked for, and the humanoid is the local player. Picked maps the item to a GearSlot through
 * AutoEquipRules, tests that slot for emptiness, confirms the item sits in the inventory, then
 * equips it. Nothing equips until Init has bound the toggle.
 */
using BepInEx.Configuration;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory
{
    public static class AutoEquip
    {
        private static Setting<bool> _on;
        /// <summary>
        /// Reads false before Init binds the toggle and after the ledger delegate nulls it, so the
        /// patches stay idle in both windows.
        /// </summary>
        public static bool On
        {
            get
            {
                return _on != null && _on.Value;
            }
        }
        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("auto_equip", "Auto equip", true);
            Harmony h = new Harmony("miteren.cyribex.inventory.autoequip");
            h.PatchAll(typeof(Patches));
            LedgerTrack.Patch(h, "inventory auto equip");
            ShieldEquip.Init();
            Ledger.Add("inventory auto equip state", delegate
            {
                _on = null;
            });
        }
        /// <summary>
        /// Utility and None fall through to null here; Picked asks WornExtras about utility instead
        /// of calling this.
        /// </summary>
        private static ItemDrop.ItemData Worn(Player p, GearSlot slot)
        {
            switch (slot)
            {
                case GearSlot.Head:
                    return p.m_helmetItem;
                case GearSlot.Chest:
                    return p.m_chestItem;
                case GearSlot.Legs:
                    return p.m_legItem;
                case GearSlot.Cape:
                    return p.m_shoulderItem;
                case GearSlot.Pack:
                    return Backpack.Worn(p);
            }
            return null;
        }
        private static void Picked(Player p, ItemDrop.ItemData item)
        {
            // The pack flag wins before the type string is looked at, so a pack maps to Pack
            // whatever its item type says.
            GearSlot slot = AutoEquipRules.SlotFor(item.m_shared.m_itemType.ToString(), Backpack.Is(item));
            bool empty = slot == GearSlot.Utility ? WornExtras.UtilitySlotFree(p) : Worn(p, slot) == null;
            if (!AutoEquipRules.ShouldEquip(On, slot, empty)) return;
            // If the captured ItemData is not itself in the inventory, no equip is attempted.
            if (!p.GetInventory().ContainsItem(item)) return;
            // Short-circuiting means ClaimPickedPack runs only after a successful equip of a pack,
            // and Changed is raised only when it reports a claim.
            if (p.EquipItem(item) && slot == GearSlot.Pack && Slots.ClaimPickedPack(p.GetInventory(), item))
                p.GetInventory().Changed(false, false);
        }
        private static class Patches
        {
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
            [HarmonyPrefix]
            private static void PickupPre(GameObject go, out ItemDrop.ItemData __state)
            {
                // A null GameObject or one without ItemDrop leaves __state null, which the postfix
                // skips.
                ItemDrop drop = go == null ? null : go.GetComponent<ItemDrop>();
                __state = drop == null ? null : drop.m_itemData;
            }
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
            [HarmonyPostfix]
            private static void PickupPost(Humanoid __instance, bool __result, bool autoequip, ItemDrop.ItemData __state)
            {
                if (!__result || __state == null || !On || !autoequip) return;
                Player p = __instance as Player;
                if (p != null && p == Player.m_localPlayer) Picked(p, __state);
            }
        }
    }
    public static class AutoEquipRules
    {
        /// <summary>
        /// Type names are matched exactly; any other string, the empty one included, returns None.
        /// </summary>
        public static GearSlot SlotFor(string itemType, bool pack = false)
        {
            if (pack) return GearSlot.Pack;
            switch (itemType)
            {
                case "Helmet":
                    return GearSlot.Head;
                case "Chest":
                    return GearSlot.Chest;
                case "Legs":
                    return GearSlot.Legs;
                case "Shoulder":
                    return GearSlot.Cape;
                case "Utility":
                    return GearSlot.Utility;
                default:
                    return GearSlot.None;
            }
        }
        public static bool UtilitySlotFree(bool nativeFree, int wornBeside, int count)
        {
            Wear slot = UtilityRules.Equip(nativeFree, wornBeside, count);
            // Any other Wear result counts as no free utility slot.
            return slot == Wear.Native || slot == Wear.Extra;
        }
        public static bool ShouldEquip(bool enabled, GearSlot slot, bool slotEmpty)
        {
            return enabled && slot != GearSlot.None && slotEmpty;
        }

    }
}
