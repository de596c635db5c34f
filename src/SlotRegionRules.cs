/*
 * Classifies a grid position as base bag rows, pack rows, a dedicated slot cell or outside, using
 * the width and row counts given at construction. Admits builds drop permission on that. Example:
 * with width 8, baseRows 4 and bagRows 5, (2,3) is BaseBag, (2,4) is PackRows, and (2,6) is
 * Dedicated only if SlotRegistry.At finds a slot there.
 */
using System;
using CyriBex.Core;

namespace CyriBex.Inventory;

/// <summary>Which band of the grid a position belongs to, decided by the position alone and never
/// by whether it holds anything.</summary>
public readonly struct SlotRegionRules
{
    public readonly int Width, BaseRows, BagRows;
    public SlotRegionRules(int width, int baseRows, int bagRows)
    {
        Width = width;
        BaseRows = baseRows;
        BagRows = bagRows;
    }
    /// <summary>The base bag rows, the pack rows after them, a dedicated slot cell below the bag
    /// within the first eight columns, or outside.</summary>
    public SlotRegion Region(int x, int y)
    {
        if (x < 0 || x >= Width || y < 0) return SlotRegion.Outside;
        if (y < BagRows) return y < BaseRows ? SlotRegion.BaseBag : SlotRegion.PackRows;
        // Columns 8 and up and rows above 254 are outside whatever the registry holds.
        return x >= Math.Min(Width, 8) || y > 254 || SlotRegistry.At(x, y, BagRows) < 0
            ? SlotRegion.Outside : SlotRegion.Dedicated;
    }
    /// <summary>Whether an item of the given kinds may go to a position: any bag cell, or a
    /// dedicated slot whose kind is enabled, available and fitting.</summary>
    public bool Admits(int kinds, int x, int y, bool dedicated, SlotCounts counts)
    {
        SlotRegion region = Region(x, y);
        // Bag cells admit any kinds without further checks.
        if (region == SlotRegion.BaseBag || region == SlotRegion.PackRows) return true;
        if (region != SlotRegion.Dedicated) return false;
        SlotRules.Def slot = SlotRules.All[SlotRegistry.At(x, y, BagRows)];
        return SlotRules.Enabled(slot.Kind, dedicated)
            && SlotRules.Available(slot, counts) && SlotRules.Fits(kinds, slot.Kind);
    }
}
