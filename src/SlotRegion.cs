namespace CyriBex.Inventory
{
    /// <summary>
    /// Where a player inventory cell lies.
    /// </summary>
    public enum SlotRegion
    {
        Outside,
        BaseBag,
        PackRows,
        Dedicated
    }
}
