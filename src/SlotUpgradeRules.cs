/*
 * Supplies the data and capacity checks for replacing an item with an upgraded one: it copies
 * progression fields from the old item to the new one, checks that free cells can take the
 * produced pieces, bounds the pieces one source may produce, and checks that sale coins fit into
 * existing room plus free cells.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Inventory {
  // Pure, UI-free item-identity helpers used by the quality/variant slot buttons,
  // kept separate so the data copy and capacity checks are unit-testable without
  // any game session.
  public static class SlotUpgradeRules {
    // Carry the player/progression data from the original onto its replacement:
    // durability, crafter, world level, the looted flag, the cheated flag (never
    // cleared by an upgrade), and the whole custom data dictionary. This keeps
    // "upgrading" from repairing the item or resetting ownership/world level.
    public static void PreserveData(ItemDrop.ItemData original, ItemDrop.ItemData replacement) {
      replacement.m_durability = original.m_durability;
      replacement.m_crafterID = original.m_crafterID;
      replacement.m_crafterName = original.m_crafterName;
      replacement.m_worldLevel = original.m_worldLevel;
      replacement.m_pickedUp = original.m_pickedUp;
      replacement.m_cheated |= original.m_cheated;
      // A fresh dictionary made from the original's pairs -- never a reference to
      // the original's own dictionary, so the two items cannot mutate each
      // other's custom data.
      replacement.m_customData = new Dictionary<string, string>(original.m_customData);
    }

    // Whether `freeBagCells` can hold `outputPieces`. Always refuses empty output.
    public static bool CanUpgradeSlotted(int freeBagCells, int outputPieces) {
      // Example: 3 free cells take 3 pieces but not 4, and 0 pieces is refused no matter how much
      // space is free.
      return outputPieces > 0 && freeBagCells >= outputPieces;
    }

    // How many total pieces one source item can produce at most: the amount plus
    // bonus*multiplier*(multiplier+1)/2. Computed in long math; a result that
    // does not fit a positive int reports int.MaxValue.
    public static int MaxOutputPieces(int amount, int multiplier, int bonus) {
      // A negative bonus counts as zero. Example: amount 1, multiplier 3 and bonus 2 give 1 +
      // 2*3*4/2 = 13.
      long value = (long)amount + ((long)Math.Max(0, bonus) * multiplier * (multiplier + 1L)) / 2;
      return value <= int.MaxValue && value > 0 ? (int)value : int.MaxValue;
    }

    // Whether `coins` fit: the existing coin room plus the free bag cells at
    // `maxStack` per cell must hold the entire coin total. Refuses non-positive
    // amounts and totals above int.MaxValue, and never overflows.
    public static bool CanSell(bool slotted, int freeBagCells, long coins, int maxStack, long coinRoom = 0L) {
      // Negative free cells count as none, and a maxStack below 1 counts as 1. Example: room 60, 2
      // free cells with stacks of 100, and 250 coins give 60 + 200 = 260, so the sale fits.
      return coins > 0L && coins <= int.MaxValue && coinRoom + (long)Math.Max(0, freeBagCells) * Math.Max(1, maxStack) >= coins;
    }
  }
}
