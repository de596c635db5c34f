namespace CyriBex.Inventory
{
    /// <summary>
    /// How a sort orders items. Stored and sent by name.
    /// </summary>
    public enum InventorySortMode
    {
        Category,
        Name,
        Weight,
        ItemId
    }
}
