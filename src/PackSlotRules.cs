namespace CyriBex.Inventory;

// Inventory data can change while the backpack remains the same object. Keep
// the existing slot while it still contains that pack; only an explicitly
// remembered old pack reappears after a replacement or reconciliation.
public static class PackSlotRules
{
    public static bool Rewear<T>(T current, T legacy, T item, System.Action<T> adopt)
        where T : class
    {
        // Adopted only if the item is the current pack, or if no pack is current and the item is
        // the remembered legacy one.
        if (item == null || current != item && (current != null || legacy != item))
            return false;
        adopt(item);
        return true;
    }

    public static T Restore<T>(T current, System.Collections.Generic.IList<T> items,
        System.Func<T, bool> isPack, System.Func<T, bool> worn)
        where T : class
    {
        // A pack still present keeps its slot. Otherwise the first worn pack is used, and null is
        // returned when there is none.
        if (current != null && items.Contains(current) && isPack(current))
            return current;
        foreach (var item in items)
            if (isPack(item) && worn(item))
                return item;
        return null;
    }
}
