using System;

/* Drag-to-equip-slot rules: the equipment panel accepts an item for a slot
   by its type. */
namespace CyriBex.Inventory {
    public static class EquipDropRules {
        public const string Pack = "Pack";

        // Which item type each slot takes; an unknown slot takes nothing.
        public static bool Fits(string slot, string type) {
            switch (slot) {
                // "Pack" is not an item type name. Callers pass it for backpacks.
                case "PACK": case "BACKPACK": return type == Pack;
                case "UTILITY 2": return type == "Utility";
                case "HEAD": return type == "Helmet";
                case "CAPE": return type == "Shoulder";
                case "CHEST": return type == "Chest";
                case "LEGS": return type == "Legs";
                case "UTILITY": return type == "Utility";
                case "TRINKET 2": case "TRINKET": return type == "Trinket";
                case "AMMO": return type == "Ammo";
                case "OFF HAND": return type == "Shield";
                case "MAIN HAND":
                    return type == "OneHandedWeapon" || type == "TwoHandedWeapon" ||
                           type == "TwoHandedWeaponLeft" || type == "Bow" ||
                           type == "Torch" || type == "Tool";
                default: return false;
            }
        }

        // Equips only a fitting item that is still in the bag. The drag ends
        // after a successful equip, or always when clearRefused is set.
        public static bool Drop(bool fits, bool inBag, Func<bool> equip,
                Action endDrag, bool clearRefused = false) {
            // equip runs only when the item fits and is still in the bag.
            bool result = fits && inBag && equip();
            if (result || clearRefused) endDrag();
            return result;
        }
    }
}
