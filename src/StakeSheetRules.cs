/*
 * Formats the character stats and skills sheet. Stat totals are split into parts whose rounded
 * rows add up to the rounded total, numbers print with invariant digits and a typographic minus,
 * resistance modifiers map to labelled tones, and skills sort and render with clamped levels and
 * progress bars. Sheet height, the scroll decision and width come from counts of heads, rows and
 * details. Displayed integers go through Round, so parts, totals and baselines agree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CyriBex.Core;

namespace CyriBex.Inventory {
  /// <summary>
  /// One named contribution to a stat; Sum, Close and Whole read its Amount.
  /// </summary>
  public struct StatPart {
    public readonly string Label;
    public readonly float Amount;
    public StatPart(string label, float amount) { Label = label; Amount = amount; }
  }

  /// <summary>
  /// One skills-sheet row; Sort orders by Level and Progress, with Name breaking ties.
  /// </summary>
  public struct SkillLine {
    public readonly string Name;
    public readonly int Level;
    public readonly float Progress;
    public readonly object Icon;
    public readonly string Id;
    public SkillLine(string name, int level, float progress, object icon = null, string id = null) { Name = name; Level = level; Progress = progress; Icon = icon; Id = id; }
  }

  public static class StatSheetRules {
    public const string Other = "Other";
    // Effect row dimensions: timer column width, timer text size, icon size and
    // the height of one detail line.
    public const float EffectTimerWidth = 44f, EffectTimerSize = 13f, EffectIcon = 18f, EffectDetail = 16f;
    public const string Minus = "−";
    /// <summary>
    /// Read through Lang.T on every access rather than stored in a field.
    /// </summary>
    public static string Base { get { return Lang.T("inventory.base", "Base"); } }
    public static string None { get { return Lang.T("inventory.none", "None"); } }

    // An explicit allowlist, fail-closed: known skill ids map to a glyph name,
    // any other id gets none and keeps the plain text fallback.
    public static string SkillGlyph(string id) {
      switch (id) {
      case "Swords": case "Knives": case "Spears": case "Polearms": return "mainhand";
      case "Blocking": return "offhand";
      case "Bows": case "Crossbows": return "ammo";
      case "Axes": case "Clubs": case "WoodCutting": return "hammer";
      case "Pickaxes": return "pickaxe";
      case "Jump": case "Swim": case "Sneak": case "Run": case "Unarmed": return "user";
      case "ElementalMagic": return "fire";
      case "BloodMagic": return "spirit";
      case "Cooking": return "food";
      case "Farming": return "leaf";
      case "Crafting": return "wrench";
      default: return null;
      }
    }

    public static float Sum(IList<StatPart> parts) {
      float total = 0f;
      if (parts != null) for (int i = 0; i < parts.Count; i++) total += parts[i].Amount;
      return total;
    }

    // Authority rows remain exact. Tooltip elision is presentational and its
    // remainder is shown as "Other". The first row is always kept, even at zero;
    // other tiny parts are dropped rather than shown as a visible numeric claim.
    public static List<StatPart> Close(IList<StatPart> parts, float total) {
      List<StatPart> shown = new List<StatPart>();
      // Example: parts 10 and 0.003 with total 10.4 keep only the 10, and the 0.4 remainder is
      // below 0.5, so no Other row is added.
      if (parts != null) for (int i = 0; i < parts.Count; i++) if (i == 0 || Math.Abs(parts[i].Amount) >= 0.005f) shown.Add(parts[i]);
      float remainder = total - Sum(shown);
      if (Math.Abs(remainder) >= 0.5f) shown.Add(new StatPart(Other, remainder));
      return shown;
    }

    // Largest-remainder rounding, ties by original part order, so the rounded
    // rows sum to the rounded total exactly as the sheet's "Total" does. The
    // sheet must never print "449 + 210 + 14 + 4 + 8" under a Total of 684:
    // independent round-half-up calls each exceed their own exact part by
    // up to 0.5.
    public static int[] Whole(IList<StatPart> parts, float total) {
      int count = parts == null ? 0 : parts.Count;
      int[] result = new int[count];
      if (count == 0) return result;
      // The floors are subtracted from the rounded total, leaving the units that still have to be
      // handed out.
      int remainder = Round(total);
      int[] order = new int[count];
      double[] fraction = new double[count];
      for (int i = 0; i < count; i++) {
        double floor = Math.Floor(parts[i].Amount);
        result[i] = (int)floor;
        fraction[i] = parts[i].Amount - floor;
        order[i] = i;
        remainder -= result[i];
      }
      // The largest fraction comes first, with the lower index winning ties. Example: 1.6, 2.6 and
      // 0.8 with total 5 floor to 1, 2 and 0, leaving 2 units, which go to the 0.8 and the first
      // 0.6 for 2, 2, 1.
      Array.Sort(order, (a, b) => fraction[a] != fraction[b] ? fraction[b].CompareTo(fraction[a]) : a.CompareTo(b));
      // Each part gets at most one extra unit, and a zero or negative remainder leaves the floors
      // unchanged.
      for (int i = 0; remainder > 0 && i < count; i++, remainder--) result[order[i]]++;
      return result;
    }

    // Ties away from zero, never banker's rounding. Every printed number and
    // every row value routes through here, so the sheet's integers are
    // deliberately presentation; live decision values stay on their exact path.
    public static int Round(float value) { return (int)Math.Round(value, MidpointRounding.AwayFromZero); }
    /// <summary>
    /// The value is rounded away from zero first, so 2.5 prints "3" and -2.5 prints "−3".
    /// </summary>
    public static string Number(float value) { return Text(Round(value)); }

    // Base rows are absolute; bonus and penalty rows are signed deltas. Every
    // row uses the same rounded value as the total, so base plus modifiers
    // equals the final displayed number instead of leaking across a boundary.
    public static string PartText(bool isBase, int amount) { return isBase ? Text(amount) : Signed(amount); }

    /// <summary>
    /// Zero counts as positive and prints "+0"; negatives take Text's typographic minus instead of
    /// "-".
    /// </summary>
    public static string Signed(int amount) { return amount >= 0 ? "+" + amount.ToString(CultureInfo.InvariantCulture) : Text(amount); }

    public static string Baseline(float baseAmount, float total) {
      // Example: base 100.4 and total 112.6 round to 100 and 113, giving "100 + 13"; no gain or a
      // loss returns null.
      int original = Round(baseAmount), final = Round(total) - original;
      return final > 0 ? Text(original) + " + " + Text(final) : null;
    }

    public static string Percent(float share) {
      // Example: 0.125 becomes 12.5, rounds to 13 and prints "+13%"; zero prints "0%" with no
      // sign.
      int value = Round(share * 100f);
      return (value > 0 ? "+" : "") + Text(value) + "%";
    }

    public static string Time(float seconds) {
      if (float.IsNaN(seconds) || seconds <= 0f) return "";
      // Seconds round up, so 61.2 shows "1:02" and any amount just above zero still shows "0:01".
      int total = (int)Math.Ceiling(seconds);
      return (total / 60).ToString(CultureInfo.InvariantCulture) + ":" + (total % 60).ToString("00", CultureInfo.InvariantCulture);
    }

    public static bool Resistance(string modifier, out string text, out StatTone tone) {
      text = null; tone = StatTone.Plain;
      // Unknown modifiers return false with null text and Plain tone; Immune and Ignore share one
      // label.
      switch (modifier) {
      case "SlightlyResistant": text = Lang.T("inventory.slightly_resistant", "Slightly resistant"); tone = StatTone.Up; return true;
      case "Resistant": text = Lang.T("inventory.resistant", "Resistant"); tone = StatTone.Up; return true;
      case "VeryResistant": text = Lang.T("inventory.very_resistant", "Very resistant"); tone = StatTone.Up; return true;
      case "Immune": case "Ignore": text = Lang.T("inventory.immune", "Immune"); tone = StatTone.Up; return true;
      case "SlightlyWeak": text = Lang.T("inventory.slightly_weak", "Slightly weak"); tone = StatTone.Down; return true;
      case "Weak": text = Lang.T("inventory.weak", "Weak"); tone = StatTone.Down; return true;
      case "VeryWeak": text = Lang.T("inventory.very_weak", "Very weak"); tone = StatTone.Down; return true;
      default: return false;
      }
    }

    /// <summary>
    /// Heads take 34 units, rows 25 and details EffectDetail each, with negatives counting as zero:
    /// 2 heads, 10 rows and 1 detail give 68 + 250 + 16 = 334.
    /// </summary>
    public static float SheetHeight(int heads, int rows, int details = 0) { return Math.Max(0, heads) * 34f + Math.Max(0, rows) * 25f + Math.Max(0, details) * EffectDetail; }

    // One decision for the complete surface: the description line's reserved
    // space changing a page's wrap width must not change whether that page
    // scrolls, or the top-anchored scrollbar opens under the title.
    public static bool Scrolls(int heads, int rows, float room, int details = 0) { return SheetHeight(heads, rows, details) > room; }

    // The gutter hosts whichever edge the viewport is clamped against.
    public static float SheetWidth(bool scrolls) { return 254f - (scrolls ? 12f : 0f); }

    // The sort toggle: Level goes to Name, anything else goes to Level.
    public static SkillOrder Next(SkillOrder order) { return order != SkillOrder.Level ? SkillOrder.Level : SkillOrder.Name; }
    /// <summary>
    /// The label is the enum member's name as written, with no translation.
    /// </summary>
    public static string OrderLabel(SkillOrder order) { return order.ToString(); }
    public static string SkillCount(int count) {
      // Only a count of exactly one takes the singular text; zero and negatives use the plural,
      // and negatives are shown as 0.
      return count == 1
        ? Lang.T("inventory.skill_count", "{0} skill", Text(Math.Max(0, count)))
        : Lang.T("inventory.skills_count", "{0} skills", Text(Math.Max(0, count)));
    }

    // A stable order of one rule set for the live panel and the export both.
    // "Level" is descending because it ranks a level; names break ties.
    public static List<SkillLine> Sort(IEnumerable<SkillLine> skills, SkillOrder order) {
      List<SkillLine> result = new List<SkillLine>();
      if (skills != null) result.AddRange(skills);
      // Level order compares level and then progress, both descending. Every order then falls back
      // to a case-insensitive name and finally an ordinal one, so names that differ only in case
      // still order consistently. Null names compare as empty.
      result.Sort((a, b) => {
        if (order == SkillOrder.Level) {
          if (a.Level != b.Level) return b.Level.CompareTo(a.Level);
          if (a.Progress != b.Progress) return b.Progress.CompareTo(a.Progress);
        }
        int byName = string.Compare(a.Name ?? "", b.Name ?? "", StringComparison.OrdinalIgnoreCase);
        return byName != 0 ? byName : string.CompareOrdinal(a.Name ?? "", b.Name ?? "");
      });
      return result;
    }

    // Vanilla caps skills at 100. The number is clamped to that ceiling and the
    // bar remains one exact fraction clamped to the 0..1 range.
    public const int MaxSkillLevel = 100;
    /// <summary>
    /// Levels clamp to 0..100 before formatting, so 120 shows as the maximum and -5 as 0.
    /// </summary>
    public static string SkillLevel(int level) { return Lang.T("inventory.skill_level_max", "{0} / {1}", Math.Max(0, Math.Min(MaxSkillLevel, level)), MaxSkillLevel); }
    /// <summary>
    /// Example: level 45 gives 0.45, and levels above 100 are held at 1 by Progress.
    /// </summary>
    public static float SkillFraction(int level) { return Progress(level / (float)MaxSkillLevel); }

    /// <summary>
    /// NaN and non-positive shares give 0, and shares of 1 or more give 1.
    /// </summary>
    public static float Progress(float share) { return float.IsNaN(share) || share <= 0f ? 0f : share >= 1f ? 1f : share; }

    // Culture-invariant digits, with a typographic minus sign for negatives.
    static string Text(int value) { return value >= 0 ? value.ToString(CultureInfo.InvariantCulture) : "−" + (-(long)value).ToString(CultureInfo.InvariantCulture); }
  }
}
