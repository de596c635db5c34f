/*
 * Decides where gear pushed out by an equip from a bag cell settles: it may swap with the
 * equipped item through the quick bar, or trade into the bag cell the equipped item left.
 */
using System.Collections.Generic;

namespace CyriBex.Inventory;

public static class EquipSwapRules
{
    /// <summary>Facts about one displaced item, in the order Slots.Note lists them.</summary>
    public sealed class Old
    {
        /// <summary>It held the hand the equipped item took.</summary>
        public bool SameHand;
        /// <summary>It sits on the band cell of the equipped item's slot key.</summary>
        public bool InSlot;
        /// <summary>Its quick-bar column, -1 when it is tied to no bar column.</summary>
        public int Column = -1;
        /// <summary>That bar column is bag-locked.</summary>
        public bool Locked;
        /// <summary>That bar column's row-0 cell holds another item.</summary>
        public bool ColumnTaken;
    }

    /// <summary>Indexes into the displaced list; -1 for none. At most one of them is set.</summary>
    public readonly record struct Plan(int Swap, int Trade);

    /// <summary>Bag cells are rows 1 to rows-1: row 0 is the quick bar, rows below the bag are the band.</summary>
    public static bool FromBag(int row, int rows) => row > 0 && row < rows;

    public static Plan Decide(bool fromBag, bool equipped, IReadOnlyList<Old> displaced)
    {
        // Only an equip that started from a bag cell and left the item worn on that cell settles.
        if (!fromBag || !equipped || displaced == null) return new(-1, -1);
        // The item that held the same hand hands over its bar place, unless it has none, its
        // column is bag-locked or another item already holds that column.
        for (var i = 0; i < displaced.Count; i++)
        {
            var old = displaced[i];
            if (old != null && old.SameHand && old.Column >= 0 && !old.Locked && !old.ColumnTaken) return new(i, -1);
        }
        // Otherwise the item on the equipped item's slot cell trades into the freed bag cell.
        for (var i = 0; i < displaced.Count; i++)
            if (displaced[i] != null && displaced[i].InSlot) return new(-1, i);
        return new(-1, -1);
    }
}
