/*
 * Classifies a grid cell into the base bag, pack rows, a dedicated slot, or outside, using the
 * width, base rows and bag rows. Admits accepts any bag cell. It accepts a dedicated cell only
 * when its slot is enabled, available under the counts, and fits the item kinds.
 */
using CyriBex.Core;

namespace CyriBex.Inventory;

public readonly struct SlotRegionRules
{
    public readonly int Width;
    public readonly int BaseRows, BagRows;

    public SlotRegionRules(int width, int baseRows, int bagRows)
    {
        Width = width;
        BaseRows = baseRows;
        BagRows = bagRows;
    }

    public SlotRegion Region(int x, int y)
    {
        if (x < 0 || x >= Width || y < 0) return SlotRegion.Outside;
        // For example, with BaseRows 4 and BagRows 6, y = 5 is a pack row.
        if (y < BagRows) return y < BaseRows ? SlotRegion.BaseBag : SlotRegion.PackRows;
        // The eight positions; overflow definitions extend this same grid
        // downward in KeyCell order.
        return x >= System.Math.Min(Width, 8) || y > 254 || SlotRegistry.At(x, y, BagRows) < 0 ?
            SlotRegion.Outside : SlotRegion.Dedicated;
    }

    // Effective availability/scarcity closes an eligible gate dynamically.
    public bool Admits(int kinds, int x, int y, bool dedicated, SlotCounts counts)
    {
        SlotRegion region = Region(x, y);
        if (region == SlotRegion.BaseBag || region == SlotRegion.PackRows) return true;
        if (region != SlotRegion.Dedicated) return false;
        var definition = SlotRules.All[SlotRegistry.At(x, y, BagRows)];
        return SlotRules.Enabled(definition.Kind, dedicated) &&
            SlotRules.Available(definition, counts) &&
            SlotRules.Fits(kinds, definition.Kind);
    }
}
