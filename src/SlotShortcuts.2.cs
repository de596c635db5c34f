namespace CyriBex.Inventory;

using CyriBex.Core;

/// <summary>
/// Rules for the food, mead and ammo slot shortcuts, which act through <see cref="Slots.Use"/>.
/// </summary>
public static class SlotShortcutRules
{
	/// <summary>The number of shortcuts (slots) available per group.</summary>
	public const int Count = 5;

	/// <summary>The default key for the given slot index of a group; slots past the third have none.</summary>
	public static string DefaultKey(string group, int slot)
	{
		// Slot zero, negative slots and slots four and five all start unbound, whatever the group.
		if (slot < 1 || slot > 3) return "None";
		return group switch
		{
			"food" => slot == 1 ? "Z" : (slot == 2 ? "X" : "C"),
			"mead" => slot == 1 ? "Alt+Z" : (slot == 2 ? "Alt+X" : "Alt+C"),
			"ammo" => "Alt+Alpha" + slot,
			_ => "None",
		};
	}

	/// <summary>Validates a shortcut key id ("inventory.group_slot") and returns its components.</summary>
	public static bool TrySlot(string? keyId, out string? group, out int slot)
	{
		group = null; slot = 0;
		if (string.IsNullOrEmpty(keyId) || !keyId!.StartsWith("inventory.")) return false;
		string rest = keyId.Substring("inventory.".Length);
		// The last underscore splits group from number: "inventory.food_3" gives "food" and 3,
		// while "inventory.food_x_2" gives group "food_x", which is refused below.
		int split = rest.LastIndexOf('_');
		// Refuses an empty group ("inventory._2") and an empty number ("inventory.food_").
		if (split <= 0 || split == rest.Length - 1) return false;
		string name = rest.Substring(0, split);
		if (name != "food" && name != "mead" && name != "ammo") return false;
		// Slot is reset to zero on failure, so a false result never leaves a parsed but
		// out-of-range slot behind.
		if (!int.TryParse(rest.Substring(split + 1), out slot) || slot < 1 || slot > Count) { slot = 0; return false; }
		group = name;
		return true;
	}

	/// <summary>The slot mark (for example "FOOD 1") for a group and slot, or null when they are not valid.</summary>
	public static string? Mark(string group, int slot)
	{
		// Going through TrySlot means only the three groups and slots one to five get a mark:
		// ("mead", 2) gives "MEAD 2".
		if (!TrySlot("inventory." + group + "_" + slot, out string? name, out int index)) return null;
		return name!.ToUpperInvariant() + " " + index;
	}

	/// <summary>A shortcut acts only when bound, allowed to process the keyboard, and its target slot is present.</summary>
	public static bool Accept(bool bound, bool takeInput, bool available)
	{
		return bound && takeInput && available;
	}
}

/// <summary>
/// Binds the five Food, Mead and Ammo slots to shared shortcuts; a pressed shortcut uses its slot through <see cref="Slots.Use"/>.
/// </summary>
public static class SlotShortcuts
{
	/// <summary>Registers all fifteen shortcuts and exposes them in order on the settings page.</summary>
	public static void Init(SettingsPage page)
	{
		// The call order is the order the shortcuts appear on the settings page: all food, then
		// mead, then ammo.
		Food(page, 1); Food(page, 2); Food(page, 3); Food(page, 4); Food(page, 5);
		Mead(page, 1); Mead(page, 2); Mead(page, 3); Mead(page, 4); Mead(page, 5);
		Ammo(page, 1); Ammo(page, 2); Ammo(page, 3); Ammo(page, 4); Ammo(page, 5);
	}

	/// <summary>Registers one food slot's shortcut and exposes it under a per-slot translation key.</summary>
	static void Food(SettingsPage page, int slot)
	{
		string id = "inventory.food_" + slot;
		Keys.RegisterShared(id, SlotShortcutRules.DefaultKey("food", slot), () => Press("food", slot));
		if (slot == 1) page.Key("food_slot_1_key", id, "Food 1", true);
		else if (slot == 2) page.Key("food_slot_2_key", id, "Food 2", true);
		else if (slot == 3) page.Key("food_slot_3_key", id, "Food 3", true);
		else if (slot == 4) page.Key("food_slot_4_key", id, "Food 4", true);
		else page.Key("food_slot_5_key", id, "Food 5", true);
	}

	/// <summary>Registers one mead slot's shortcut and exposes it under a per-slot translation key.</summary>
	static void Mead(SettingsPage page, int slot)
	{
		string id = "inventory.mead_" + slot;
		Keys.RegisterShared(id, SlotShortcutRules.DefaultKey("mead", slot), () => Press("mead", slot));
		if (slot == 1) page.Key("mead_slot_1_key", id, "Mead 1", true);
		else if (slot == 2) page.Key("mead_slot_2_key", id, "Mead 2", true);
		else if (slot == 3) page.Key("mead_slot_3_key", id, "Mead 3", true);
		else if (slot == 4) page.Key("mead_slot_4_key", id, "Mead 4", true);
		else page.Key("mead_slot_5_key", id, "Mead 5", true);
	}

	/// <summary>Registers one ammo slot's shortcut and exposes it under a per-slot translation key.</summary>
	static void Ammo(SettingsPage page, int slot)
	{
		string id = "inventory.ammo_" + slot;
		Keys.RegisterShared(id, SlotShortcutRules.DefaultKey("ammo", slot), () => Press("ammo", slot));
		if (slot == 1) page.Key("ammo_slot_1_key", id, "Ammo 1", true);
		else if (slot == 2) page.Key("ammo_slot_2_key", id, "Ammo 2", true);
		else if (slot == 3) page.Key("ammo_slot_3_key", id, "Ammo 3", true);
		else if (slot == 4) page.Key("ammo_slot_4_key", id, "Ammo 4", true);
		else page.Key("ammo_slot_5_key", id, "Ammo 5", true);
	}

	/// <summary>Uses one slot when its shortcut is pressed and the slot is available.</summary>
	static void Press(string group, int slot)
	{
		var player = Player.m_localPlayer;
		// Re-checks the slot even though only registered ids reach here, so a bad group or slot
		// does nothing.
		if (player == null || !SlotShortcutRules.TrySlot("inventory." + group + "_" + slot, out _, out _)) return;
		string? mark = SlotShortcutRules.Mark(group, slot);
		// A mark that SlotRules cannot find gives -1, which counts as unavailable.
		int index = mark == null ? -1 : SlotRules.Find(mark);
		bool available = index >= 0 && Slots.Available(SlotRules.All[index]);
		// Bound is passed as true because this handler only runs for a shortcut that was
		// registered and pressed.
		if (!SlotShortcutRules.Accept(true, player.TakeInput(), available)) return;
		Slots.Use(mark!);
	}
}
