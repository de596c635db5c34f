namespace CyriBex.Inventory;
using System.Collections.Generic;
using System.Linq;

/// <summary>Which container slots take an item (name per the game's m_text).</summary>
public static class StoreRules
{
	/// <summary>Container positions already holding this item.</summary>
	public static int[] Plan(string name, IEnumerable<KeyValuePair<int, string>> contents)
		=> contents.Where(x => x.Value == name).Select(x => x.Key).Distinct().OrderBy(x => x).ToArray();
}
