/*
 * Maps an item-type name to a gear slot, with the pack flag winning over the type, and equips only
 * when enabled, the slot is known and it is empty.
 */
namespace CyriBex.Inventory;

// Pure automation policy, kept free of Harmony and pickup objects.
public static class AutoEquipRules {
    /// <summary>
    /// A pack maps to Pack whatever its type string, so its type never decides its slot.
    /// </summary>
    public static GearSlot SlotFor(string itemType, bool pack = false) {
        if (pack) return GearSlot.Pack;
        return itemType switch {
            "Helmet" => GearSlot.Head,
            "Chest" => GearSlot.Chest,
            "Legs" => GearSlot.Legs,
            "Shoulder" => GearSlot.Cape,
            "Utility" => GearSlot.Utility,
            _ => GearSlot.None,
        };
    }

    public static bool UtilitySlotFree(bool nativeFree, int wornBeside, int count)
        => UtilityRules.Equip(nativeFree, wornBeside, count) is Wear.Native or Wear.Extra;

    public static bool ShouldEquip(bool enabled, GearSlot slot, bool slotEmpty) => enabled && slot != GearSlot.None && slotEmpty;
}
