namespace CyriBex.Inventory
{
    /// <summary>
    /// What a chest request asks of the chest. Written to saved ledgers as its int value.
    /// </summary>
    public enum ReqKind
    {
        Take,
        Put,
        Sort,
        Fit,
        Label,
        Crafting,
        Open,
        Move,
        Fetch,
        Check,
        AddBag
    }
}
