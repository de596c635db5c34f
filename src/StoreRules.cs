/*
 * Lists the source cells whose item name equals the anchor exactly, with duplicates dropped and in
 * ascending order: Wood at cells 7, 2 and 7 gives 2, 7.
 */
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Inventory {
  public static class StoreRules {
    // Ascending unique source cells whose displayed item name matches the anchor.
    public static int[] Plan(string name, IEnumerable<KeyValuePair<int, string>> contents) {
      return contents.Where(x => x.Value == name).Select(x => x.Key).Distinct().OrderBy(x => x).ToArray();
    }
  }
}
