namespace CyriBex.Inventory;

/// <summary>
/// Pure placement rules behind paired trinket slots. The incoming item's id, occupancy and worn flags,
/// and the requested target are all plain values, so every decision is directly testable.
/// </summary>
public static class TrinketPairRules
{
	/// <summary>The game's own trinket place.</summary>
	public const string First = "TRINKET";
	/// <summary>The place CyriBex adds.</summary>
	public const string Second = "TRINKET 2";

	/// <summary>True for either place.</summary>
	public static bool IsTrinket(string key) => key == First || key == Second;
	/// <summary>True when two trinket identities are the same.</summary>
	public static bool Same(string? worn, string? incoming) => !string.IsNullOrEmpty(worn) && worn == incoming;
	/// <summary>Returns refuse, keep, first, second, replace-first, or swap.</summary>
	public static string Decide(bool firstOccupied, bool secondOccupied, bool sameItem, bool alreadyFirst, bool alreadySecond,
		string? dropSlot, bool markedSecond)
	{
		// A worn trinket dropped onto the other place: it moves there, or trades places when that place is held.
		if (alreadyFirst && dropSlot == Second) return secondOccupied ? "swap" : "second";
		// Mirror of the rule above for an item worn in the second place.
		if (alreadySecond && dropSlot == First) return firstOccupied ? "swap" : "first";
		// A worn item dropped onto its own place, or onto no place, stays put.
		if (alreadyFirst || alreadySecond) return "keep";
		// Another copy of a worn trinket is refused.
		if (sameItem) return "refuse";
		// Restoring a saved loadout is not a drag, so it names no place: the mark decides.
		if (markedSecond && dropSlot != First) return "second";
		// A drop onto a held second place answers replace-first, the same as when both places are
		// full.
		if (dropSlot == Second) return secondOccupied ? "replace-first" : "second";
		// With no place named: fill the first place, then the second, else replace-first.
		return !firstOccupied ? "first" : !secondOccupied ? "second" : "replace-first";
	}

	/// <summary>A non-null trinket without the second mark.</summary>
	public static bool PlainEquipped(bool second) => !second;
	/// <summary>What a trinket reloaded into, if anything.</summary>
	public static string? LoadSlot(string? mark, bool equipped)
	{
		// The mark wins over the equipped flag; an unmarked, unequipped trinket went nowhere.
		if (mark == Second) return Second;
		return equipped ? First : null;
	}

	/// <summary>
	/// The place a trinket restored from a grave goes back to.
	/// </summary>
	public static string GraveRole(bool second) => second ? Second : First;
}
