/*
 * Holds the engine-free rules behind the slot shortcuts: default key texts, parsing of action ids
 * such as "inventory.ammo_2" into a group and slot number, the display mark and grid row derived
 * from them, and the checks for whether a configured cell still exists and whether a press is
 * accepted. Mark re-parses through TrySlot, so marks and key ids share one validation.
 */
using System.Globalization;

namespace CyriBex.Inventory {
  // The slot rules are deliberately tiny and have no UnityEngine dependency. The
  // UI/key registration shim uses them, but tests can exercise the exact same
  // parser and reachability decisions without loading Valheim.
  public static class SlotShortcutRules {
    public const int Count = 5;

    // The three cells a player can configure: the Alt-held row alternation with
    // Alt+1 borrowed for Ammo 1 (the keyboard shares one number row); the food
    // row has no fitting shared-number slot, so its cells default to unbound.
    public static string DefaultKey(string group, int slot) {
      // Only slots 1 to 3 get a default: ammo 2 yields "Alt+Alpha2", while mead 4 or any slot of
      // an unknown group yields "None".
      if (slot < 1 || slot > 3) return "None";
      switch (group) {
        case "mead": return slot == 1 ? "Alt+Z" : (slot == 2 ? "Alt+X" : "Alt+C");
        case "ammo": return "Alt+Alpha" + slot;
        default: return "None";
      }
    }

    // "inventory.mead_1" -> ("mead", 1), and nothing else.
    public static bool TrySlot(string keyId, out string group, out int slot) {
      group = null; slot = 0;
      if (string.IsNullOrEmpty(keyId) || !keyId.StartsWith("inventory.")) return false;
      string rest = keyId.Substring("inventory.".Length);
      // The last underscore splits group from number, so "inventory.mead_12" gives "mead" and
      // "12"; an id with no group text or nothing after the underscore is refused.
      int under = rest.LastIndexOf('_');
      if (under <= 0 || under == rest.Length - 1) return false;
      string g = rest.Substring(0, under);
      if (g != "food" && g != "mead" && g != "ammo") return false;
      // Numbers outside 1..Count fail and reset slot to 0, so a caller never sees a half-filled
      // result.
      if (!int.TryParse(rest.Substring(under + 1), out slot) || slot < 1 || slot > Count) { slot = 0; return false; }
      group = g; return true;
    }

    // The mark a slot uses everywhere else (hotkey row, corner badge, menu), so
    // a keyboard press and the chip it lights up can never name different cells.
    public static string Mark(string group, int slot) {
      string g; int n;
      // Building the id and parsing it back rejects unknown groups and out-of-range slots with
      // null; food 2 gives "FOOD 2".
      if (!TrySlot("inventory." + group + "_" + slot, out g, out n)) return null;
      return g.ToUpperInvariant() + " " + n;
    }

    public static string GridRow(string group) {
      return string.IsNullOrEmpty(group) ? null : char.ToUpperInvariant(group[0]) + group.Substring(1);
    }

    // Configured bindings outlive slot-count changes: a cell exists while its
    // number does not exceed the rounded count, and an unreadable count keeps it.
    public static bool CellExists(string count, int slot) {
      float limit;
      // The count is parsed with the invariant culture and rounded with Math.Round's default
      // to-even mode: "2.6" keeps slot 3, but "2.5" rounds to 2 and hides it.
      return !float.TryParse(count, NumberStyles.Float, CultureInfo.InvariantCulture, out limit) || slot <= (int)System.Math.Round(limit);
    }

    public static bool Accept(bool bound, bool takeInput, bool available) {
      return bound && takeInput && available;
    }
  }
}
