namespace CyriBex.Inventory;

using System.Collections.Generic;
using System.Globalization;
using CyriBex.Core;

/// <summary>One labelled contribution to a sheet value.</summary>
public struct StatPart
{
	public readonly string Label;
	public readonly float Amount;

	/// <summary>Specifies one labelled contribution to the sum of one sheet value.</summary>
	public StatPart(string label, float amount) { Label = label; Amount = amount; }
}

/// <summary>One learned skill in the character sheet.</summary>
public struct SkillLine
{
	public readonly string Name;
	public readonly int Level;
	public readonly float Progress;
	public readonly object? Icon;
	public readonly string? Id;

	/// <summary>Records one learned skill as it appears on the sheet.</summary>
	public SkillLine(string name, int level, float progress, object? icon = null, string? id = null)
	{
		Name = name;
		Level = level;
		Progress = progress;
		Icon = icon;
		Id = id;
	}
}

/// <summary>Pure decisions behind the character's stat sheet, held apart from the presentation for testing.</summary>
public static class StatSheetRules
{
	/// <summary>The name of the part that takes the remainder when rounding contributions.</summary>
	public const string Other = "Other";
	/// <summary>Width of an active effect's timer column.</summary>
	public const float EffectTimerWidth = 44f;
	/// <summary>Small vanilla numeral size for formatted effect timers.</summary>
	public const float EffectTimerSize = 13f;
	/// <summary>Icon size for skill and effect rows.</summary>
	public const float EffectIcon = 18f;
	/// <summary>Height reserved under an effect name for its extra contributions.</summary>
	public const float EffectDetail = 16f;
	/// <summary>The minus sign used by parts and signed values.</summary>
	public const string Minus = "−";
	/// <summary>
	/// Looked up on every read, so the text follows the current language.
	/// </summary>
	public static string Base => Lang.T("inventory.base", "Base");
	public static string None => Lang.T("inventory.none", "None");

	/// <summary>
	/// The built-in glyph for a vanilla skill, or null where the skill keeps its own icon.
	/// </summary>
	public static string? SkillGlyph(string? id) => id switch
	{
		"Swords" or "Knives" or "Spears" or "Polearms" => "mainhand",
		"Blocking" => "offhand",
		"Bows" or "Crossbows" => "ammo",
		"Axes" or "Clubs" or "WoodCutting" => "hammer",
		"Pickaxes" => "pickaxe",
		"Jump" or "Swim" or "Sneak" or "Run" or "Unarmed" => "user",
		"ElementalMagic" => "fire",
		"BloodMagic" => "spirit",
		"Cooking" => "food",
		"Farming" => "leaf",
		"Crafting" => "wrench",
		_ => null,
	};

	/// <summary>Total of the parts.</summary>
	public static float Sum(IList<StatPart>? parts)
	{
		float total = 0;
		// Null parts sum to zero.
		if (parts != null) for (int i = 0; i < parts.Count; i++) total += parts[i].Amount;
		return total;
	}

	/// <summary>
	/// Parts worth listing, ending in an <see cref="Other"/> row holding whatever of the sheet's actual value the known
	/// parts do not account for. Parts below noise are dropped first; the base value is always listed.
	/// </summary>
	public static List<StatPart> Close(IList<StatPart>? parts, float total)
	{
		var list = new List<StatPart>();
		if (parts != null) for (int i = 0; i < parts.Count; i++)
			if (i == 0 || System.Math.Abs(parts[i].Amount) >= 0.005f) list.Add(parts[i]);
		// The remainder is taken after dropping, so dropped noise ends up in Other.
		float rest = total - Sum(list);
		// Other appears only when the leftover would show as at least one after rounding. Example:
		// total 57.3 from parts 50 and 7 leaves 0.3, so there is no Other row.
		if (System.Math.Abs(rest) >= 0.5f) list.Add(new StatPart(Other, rest));
		return list;
	}

	/// <summary>
	/// Parts rounded to whole numbers while keeping the rounded total: parts with the largest fractions get the extra whole,
	/// so the contributions add up to the number the sheet header shows.
	/// </summary>
	public static int[] Whole(IList<StatPart>? parts, float total)
	{
		int count = parts == null ? 0 : parts.Count;
		var values = new int[count];
		if (count == 0) return values;
		// Starts from the rounded total and subtracts each floor, leaving how many extra wholes to
		// hand out.
		int remaining = Round(total);
		var order = new int[count];
		var fraction = new double[count];
		for (int i = 0; i < count; i++)
		{
			// Floor, not truncation: -2.3 becomes -3 with fraction 0.7, so negative parts sort
			// consistently.
			double floor = System.Math.Floor(parts![i].Amount);
			values[i] = (int)floor;
			fraction[i] = parts[i].Amount - floor;
			order[i] = i;
			remaining -= values[i];
		}
		// Stable: ties go to the earlier part, which is the base value whenever it shares a fraction.
		System.Array.Sort(order, (a, b) => fraction[a] != fraction[b]
			? fraction[b].CompareTo(fraction[a]) : a.CompareTo(b));
		// Example: parts 10.6 and 5.7 with total 16.3 floor to 10 and 5, leaving 1, which goes to
		// 5.7, giving 10 and 6. If remaining is negative or exceeds the part count, the sum will
		// not match the rounded total.
		for (int i = 0; remaining > 0 && i < count; i++, remaining--) values[order[i]]++;
		return values;
	}

	/// <summary>Nearest whole number, ties away from zero.</summary>
	public static int Round(float value) => (int)System.Math.Round(value, System.MidpointRounding.AwayFromZero);

	/// <summary>A value with no decimals.</summary>
	public static string Number(float value) => Text(Round(value));

	/// <summary>One contribution, with a leading plus unless it is the base value.</summary>
	public static string PartText(bool isBase, int amount)
	{
		return isBase ? Text(amount) : Signed(amount);
	}

	/// <summary>A value with an explicit sign.</summary>
	public static string Signed(int amount) => amount >= 0
		? "+" + amount.ToString(CultureInfo.InvariantCulture) : Text(amount);

	/// <summary>
	/// Spells the split "base + extra" only when the rounded total exceeds the rounded base; otherwise null.
	/// </summary>
	public static string? Baseline(float baseAmount, float total)
	{
		int b = Round(baseAmount);
		int extra = Round(total) - b;
		// Example: base 20.4 and total 25.6 give "20 + 6"; a total that rounds to the base or
		// below gives null.
		return extra > 0 ? Text(b) + " + " + Text(extra) : null;
	}

	/// <summary>
	/// A share as a whole percentage, with a leading plus when positive.
	/// </summary>
	public static string Percent(float share)
	{
		// Example: 0.125 gives 12.5, which rounds away from zero to "+13%"; zero shows "0%" and
		// negatives take the − sign from Text.
		int points = Round(share * 100f);
		return (points > 0 ? "+" : "") + Text(points) + "%";
	}

	/// <summary>A count of seconds as the game writes its timers: minutes and two-digit seconds.</summary>
	public static string Time(float seconds)
	{
		// NaN, zero and negative times give empty text.
		if (float.IsNaN(seconds) || seconds <= 0f) return "";
		// Rounded up, so 0.2 s shows "0:01" rather than "0:00"; 61.5 s shows "1:02".
		int total = (int)System.Math.Ceiling(seconds);
		return (total / 60).ToString(CultureInfo.InvariantCulture) + ":" + (total % 60).ToString("00", CultureInfo.InvariantCulture);
	}

	/// <summary>Plain descriptive label and colour for a vanilla resistance modifier, excluding normal/none.</summary>
	public static bool Resistance(string? modifier, out string? text, out StatTone tone)
	{
		text = null; tone = StatTone.Plain;
		switch (modifier)
		{
			case "SlightlyResistant": text = Lang.T("inventory.slightly_resistant", "Slightly resistant"); tone = StatTone.Up; return true;
			case "Resistant": text = Lang.T("inventory.resistant", "Resistant"); tone = StatTone.Up; return true;
			case "VeryResistant": text = Lang.T("inventory.very_resistant", "Very resistant"); tone = StatTone.Up; return true;
			// Ignore shows as Immune; Normal and unknown names return false.
			case "Immune": case "Ignore": text = Lang.T("inventory.immune", "Immune"); tone = StatTone.Up; return true;
			case "SlightlyWeak": text = Lang.T("inventory.slightly_weak", "Slightly weak"); tone = StatTone.Down; return true;
			case "Weak": text = Lang.T("inventory.weak", "Weak"); tone = StatTone.Down; return true;
			case "VeryWeak": text = Lang.T("inventory.very_weak", "Very weak"); tone = StatTone.Down; return true;
			default: return false;
		}
	}

	/// <summary>The sheet's height: header, one line per head, one per row below it.</summary>
	public static float SheetHeight(int heads, int rows, int details = 0)
	{
		// Negative counts count as zero. Example: 2 heads, 5 rows and 1 detail give 34 + 68 + 125
		// + 16 = 243.
		return 34f + System.Math.Max(0, heads) * 34f + System.Math.Max(0, rows) * 25f + System.Math.Max(0, details) * EffectDetail;
	}

	/// <summary>True when the sheet is taller than the room the grid leaves for it and has to scroll behind its own bar.</summary>
	public static bool Scrolls(int heads, int rows, float room, int details = 0) => SheetHeight(heads, rows, details) > room;

	/// <summary>
	/// The sheet's width, narrowed to leave room for a scroll bar when it scrolls.
	/// </summary>
	public static float SheetWidth(bool scrolls) => 254f - (scrolls ? 12f : 0f);
	/// <summary>
	/// The skill column's next order, toggled by the small button between name and level.
	/// </summary>
	public static SkillOrder Next(SkillOrder order) => order == SkillOrder.Name ? SkillOrder.Level : SkillOrder.Name;

	/// <summary>The order's name as the settings hive stores it.</summary>
	public static string OrderLabel(SkillOrder order) => order.ToString();

	/// <summary>The "n skills" count under a heading.</summary>
	public static string SkillCount(int count)
		=> count == 1 ? Lang.T("inventory.skill_count", "{0} skill", Text(System.Math.Max(0, count)))
			: Lang.T("inventory.skills_count", "{0} skills", Text(System.Math.Max(0, count)));

	/// <summary>
	/// Skills ordered for the column. <see cref="SkillOrder.Level"/> sorts by level, then progress, highest first,
	/// and breaks remaining ties by name; the name order sorts by name alone.
	/// </summary>
	public static List<SkillLine> Sort(System.Collections.Generic.IEnumerable<SkillLine> skills, SkillOrder order)
	{
		var list = new List<SkillLine>();
		// Copied into a new list, so the caller's sequence is never reordered; null gives an empty
		// list.
		if (skills != null) list.AddRange(skills);
		list.Sort((a, b) =>
		{
			if (order == SkillOrder.Level)
			{
				if (a.Level != b.Level) return b.Level.CompareTo(a.Level);
				// Past the rounded number, which skill is partway through its next level is still an order, not noise.
				if (a.Progress != b.Progress) return b.Progress.CompareTo(a.Progress);
			}
			// Case-insensitive first, then ordinal, so names differing only in case still get a
			// fixed order; null names sort as empty.
			int byName = string.Compare(a.Name ?? "", b.Name ?? "", System.StringComparison.OrdinalIgnoreCase);
			return byName != 0 ? byName : string.CompareOrdinal(a.Name ?? "", b.Name ?? "");
		});
		return list;
	}

	/// <summary>The level beside a skill, clamped, with its ceiling.</summary>
	public static string SkillLevel(int level) => Lang.T("inventory.skill_level_max", "{0} / {1}", System.Math.Max(0, System.Math.Min(MaxSkillLevel, level)), MaxSkillLevel);
	/// <summary>The fill width for a skill bar, from the level alone.</summary>
	public static float SkillFraction(int level)
	{
		// Float division after clamping to 0–100: level 50 gives 0.5.
		return Progress(System.Math.Max(0, System.Math.Min(MaxSkillLevel, level)) / (float)MaxSkillLevel);
	}
	/// <summary>Bounds a measured share to a whole bar.</summary>
	public static float Progress(float share) => float.IsNaN(share) || share <= 0f ? 0f : (share >= 1f ? 1f : share);
	/// <summary>The highest skill level.</summary>
	public const int MaxSkillLevel = 100;
	/// <summary>
	/// Uses the same − sign as Minus; negating as long keeps int.MinValue from overflowing.
	/// </summary>
	static string Text(int value)
	{
		return value >= 0
			? value.ToString(CultureInfo.InvariantCulture)
			: "−" + (-(long)value).ToString(CultureInfo.InvariantCulture);
	}
}
