/*
 * Registers the fifteen food, mead and ammo slot shortcuts. For each cell it registers a shared
 * key action whose press routes to Press, adds a settings key row, hides that row while the
 * group's slot-count setting excludes the cell, and places it in the group's grid row. Binding
 * changes refresh the slot key labels, the unsubscribe is recorded in the ledger, and one refresh
 * runs at once.
 */
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory {
  public static class SlotShortcuts {
    public static void Init(SettingsPage page) {
      // One binding per cell, independent of slot health or panel state.
      Food(page, 1);
      Food(page, 2);
      Food(page, 3);
      Food(page, 4);
      Food(page, 5);

      Mead(page, 1);
      Mead(page, 2);
      Mead(page, 3);
      Mead(page, 4);
      Mead(page, 5);

      Ammo(page, 1);
      Ammo(page, 2);
      Ammo(page, 3);
      Ammo(page, 4);
      Ammo(page, 5);

      // Subscribing, recording the matching unsubscribe, then refreshing once lets the labels show
      // the current bindings before any change event arrives.
      Keys.BindingsChanged += Layout3.RefreshSlotKeys;
      Ledger.Add("slot shortcut labels", delegate { Keys.BindingsChanged -= Layout3.RefreshSlotKeys; });
      Layout3.RefreshSlotKeys();
    }

    static void Food(SettingsPage page, int slot) {
      string action = "inventory.food_" + slot;
      Keys.RegisterShared(action, SlotShortcutRules.DefaultKey("food", slot), delegate { Press("food", slot); });
      // Any slot other than 1 to 4 falls to the last branch and gets the slot-5 settings key; the
      // mead and ammo builders follow the same pattern.
      KeySetting row = slot == 1 ? page.Key("food_slot_1_key", action, "Food 1", true)
        : slot == 2 ? page.Key("food_slot_2_key", action, "Food 2", true)
        : slot == 3 ? page.Key("food_slot_3_key", action, "Food 3", true)
        : slot == 4 ? page.Key("food_slot_4_key", action, "Food 4", true)
        : page.Key("food_slot_5_key", action, "Food 5", true);
      ForCell(page, row, "food", slot);
    }

    static void Mead(SettingsPage page, int slot) {
      string action = "inventory.mead_" + slot;
      Keys.RegisterShared(action, SlotShortcutRules.DefaultKey("mead", slot), delegate { Press("mead", slot); });
      KeySetting row = slot == 1 ? page.Key("mead_slot_1_key", action, "Mead 1", true)
        : slot == 2 ? page.Key("mead_slot_2_key", action, "Mead 2", true)
        : slot == 3 ? page.Key("mead_slot_3_key", action, "Mead 3", true)
        : slot == 4 ? page.Key("mead_slot_4_key", action, "Mead 4", true)
        : page.Key("mead_slot_5_key", action, "Mead 5", true);
      ForCell(page, row, "mead", slot);
    }

    static void Ammo(SettingsPage page, int slot) {
      string action = "inventory.ammo_" + slot;
      Keys.RegisterShared(action, SlotShortcutRules.DefaultKey("ammo", slot), delegate { Press("ammo", slot); });
      KeySetting row = slot == 1 ? page.Key("ammo_slot_1_key", action, "Ammo 1", true)
        : slot == 2 ? page.Key("ammo_slot_2_key", action, "Ammo 2", true)
        : slot == 3 ? page.Key("ammo_slot_3_key", action, "Ammo 3", true)
        : slot == 4 ? page.Key("ammo_slot_4_key", action, "Ammo 4", true)
        : page.Key("ammo_slot_5_key", action, "Ammo 5", true);
      ForCell(page, row, "ammo", slot);
    }

    static void ForCell(SettingsPage page, KeySetting row, string group, int slot) {
      // The visibility predicate receives the slot-count setting's text and defers to CellExists,
      // so a stored binding survives while the count is lowered.
      page.Depends(row, Settings.Find("inventory." + group + "_slots"), delegate (string count) { return SlotShortcutRules.CellExists(count, slot); });
      page.KeyGrid(row, SlotShortcutRules.GridRow(group));
    }

    static void Press(string group, int slot) {
      Player player = Player.m_localPlayer;
      string chosen; int number;
      // Re-parsing the built id refuses presses for unknown groups or slots outside 1..Count, and
      // nothing happens without a local player.
      if (player == null || !SlotShortcutRules.TrySlot("inventory." + group + "_" + slot, out chosen, out number)) return;
      string mark = SlotShortcutRules.Mark(group, slot);
      int index = mark == null ? -1 : SlotRules.Find(mark);
      bool ready = index >= 0 && Slots.Available(SlotRules.All[index]);
      // A press is used only when the player takes input and the slot's index was found and
      // reported available; bound is passed as true because the key has already fired.
      if (!SlotShortcutRules.Accept(true, player.TakeInput(), ready)) return;
      Slots.Use(mark);
    }
  }
}
